using System.Security.Cryptography;
using System.Text.Json;

namespace Jaltario.Core.Licensing;

/// <summary>
/// Offline-verifiable license token: base64url(payloadJson) + "." + base64url(ECDSA-P256 signature),
/// signature computed over the exact payload bytes. No network needed to verify.
/// </summary>
public record LicensePayload(
    int LicenseId,
    string Product,
    string Customer,
    string DeviceId,
    DateTime IssuedAt,
    DateTime OfflineUntil,
    DateTime SubscriptionEnds);

/// <summary>
/// Tokens are checked only with a public key, so a valid signature means the payload came from the
/// private-key holder.
/// </summary>
public static class LicenseCodec
{
    /// <summary>Sign a payload with the server's private EC key.</summary>
    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact serialized bytes, and Verify checks those bytes before
        // parsing, so field order and formatting never matter.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var sig = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256);
        return Base64Url(payloadBytes) + "." + Base64Url(sig);
    }

    /// <summary>Verify a token with the public key; returns null when missing/forged/malformed.</summary>
    public static LicensePayload? Verify(string? token, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var parts = token.Split('.');
        // A token must have exactly one dot; extra segments are rejected rather than ignored.
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            var payloadBytes = FromBase64Url(parts[0]);
            var sig = FromBase64Url(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            if (!ecdsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256))
            {
                return null;
            }

            return JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (Exception ex) when (ex is FormatException or JsonException
            or CryptographicException or ArgumentException)
        {
            // Garbage token field (hand-edited file, disk corruption) is a
            // "tampered" verdict, never a crash.
            return null;
        }
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding removed by Base64Url; for example, a 22-character segment is
        // padded to 24.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
