namespace Jaltario.Core.Licensing;

/// <summary>What the licence client keeps between runs; the store serialises it as JSON.</summary>
public class LicenseState
{
    public string ActivationKey { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>The kill-switch: set by a server refusal, cleared by the next accepted token.</summary>
    public bool RejectedByServer { get; set; }
    /// <summary>Server time minus device time, in seconds, as of the last accepted token.</summary>
    public double ClockOffsetSeconds { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime LastBackupUtc { get; set; }
}
