/*
 * Request and reply bodies that the activate and renew calls send and read as JSON.
 */
namespace Jaltario.Core.Licensing;

public record ActivateRequest(string Key, string DeviceId, string Product, string Version);

public record LicenseResponse(bool Ok, string? Token, string? Error);
