namespace Jaltario.Core.Licensing;

/// <summary>Identity of the shipped product on the licensing server.</summary>
public static class JaltarioPlatform
{
    /// <summary>Production endpoint.</summary>
    public const string DefaultServerUrl = "https://api.license-vendor.example";

    /// <summary>Authenticates the payloads the licensing server signs.</summary>
    public const string LicensePublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExF0loSMCMiXicdpNF4V3WR8nnpnc
        fcsPAmQzwIqgXEoKh5F8uitHnDXJ/DXNdF20msnnpDISwWE/tiQTsumAnA==
        -----END PUBLIC KEY-----
        """;

    /// <summary>The endpoint this software used under its former name, now retired.</summary>
    public const string RetiredServerUrl = "https://api.former-vendor.example";
}
