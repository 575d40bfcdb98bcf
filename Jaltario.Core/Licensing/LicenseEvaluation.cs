/*
 * Outcome of a license check; a server rejection always reports zero offline days left.
 */
namespace Jaltario.Core.Licensing;

public record LicenseEvaluation(LicenseStatus Status, LicensePayload? Payload,
    double OfflineDaysLeft = 0)
{
    public bool IsValid => Status == LicenseStatus.Valid;
}
