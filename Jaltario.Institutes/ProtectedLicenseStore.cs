/*
 * Stores the license state as JSON encrypted with Windows DPAPI for the current user, plus fixed
 * extra entropy. Load falls back to a default state when the file is missing, cannot be decrypted
 * or read, or holds invalid JSON. Save writes to a temporary file first, then moves it over the
 * target.
 */
using Jaltario.Core.Licensing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltario.Institutes;

/// <summary>
/// تخزين حالة الترخيص مشفّرة بمفتاح محصور بحساب ويندوز الحالي.
/// </summary>
public class ProtectedLicenseStore : ILicenseStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes; with different bytes, Load cannot
    /// decrypt the file and returns a default state.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("jaltario-license-v1");

    private string _path;

    public ProtectedLicenseStore(string path)
    {
        _path = path;
    }

    public LicenseState Load()
    {
        try
        {
            if (!File.Exists(_path)) return new();
            var protectedBytes = File.ReadAllBytes(_path);
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // JSON that deserializes to null also gives a default state.
            return JsonSerializer.Deserialize<LicenseState>(json) ?? new();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return new();
        }
    }

    public void Save(LicenseState state)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        var tmp = _path + ".tmp";
        // The existing file is replaced only after the temporary file has been fully written;
        // errors in Save are not caught.
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, _path, true);
    }
}
