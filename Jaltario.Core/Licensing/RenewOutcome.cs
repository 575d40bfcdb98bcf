namespace Jaltario.Core.Licensing;

/// <summary>
/// Tells whether renewing the license reached the server and what the server answered.
/// </summary>
public enum RenewOutcome
{
    /// <summary>A fresh signed token was received and verified for this device.</summary>
    Renewed,
    /// <summary>The license server could not be reached; the stored token still applies.</summary>
    Offline,
    /// <summary>The server answered but refused.</summary>
    Rejected
}
