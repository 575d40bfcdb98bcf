/*
 * Turns a stored license payload into a status. The checks run in a fixed order and the first
 * failure is returned, so a payload for another device reports WrongDevice even when its
 * subscription has also ended. Message gives the user text for a status.
 */
namespace Jaltario.Core.Licensing;

public enum LicenseStatus
{
    Valid,
    NotActivated,
    WrongDevice,
    ClockTampered,
    OfflineExpired,
    SubscriptionExpired,
    Rejected,
    NewerVersion
}

public static class LicenseRules
{
    public const int OfflineDays = 7;
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(15);

    public static LicenseEvaluation Evaluate(LicensePayload? payload, string product, string deviceId,
        DateTime nowUtc, DateTime lastSeenUtc)
    {
        if (payload == null || payload.Product != product)
            return new LicenseEvaluation(LicenseStatus.NotActivated, null);
        if (!string.Equals(payload.DeviceId, deviceId, StringComparison.Ordinal))
            return new LicenseEvaluation(LicenseStatus.WrongDevice, payload);
        // Catches a clock set back. With 15 minutes of tolerance, lastSeen at 10:00 and now at
        // 09:50 passes, but now at 09:40 fails.
        if (nowUtc < lastSeenUtc - ClockTolerance || nowUtc < payload.IssuedAt - ClockTolerance)
            return new LicenseEvaluation(LicenseStatus.ClockTampered, payload);
        if (nowUtc > payload.SubscriptionEnds)
            return new LicenseEvaluation(LicenseStatus.SubscriptionExpired, payload);
        if (nowUtc > payload.OfflineUntil)
            return new LicenseEvaluation(LicenseStatus.OfflineExpired, payload);
        // Passes the days left in the offline window as a fraction: OfflineUntil 36 hours ahead
        // gives 1.5.
        return new LicenseEvaluation(LicenseStatus.Valid, payload, (payload.OfflineUntil - nowUtc).TotalDays);
    }

    /// <summary>
    /// Statuses without an arm here, such as NewerVersion, get an empty string.
    /// </summary>
    public static string Message(LicenseStatus status) => status switch
    {
        LicenseStatus.Valid => "الترخيص فعّال.",
        LicenseStatus.NotActivated => "البرنامج غير مفعّل. أدخل رمز التفعيل.",
        LicenseStatus.WrongDevice => "هذا الترخيص مفعّل على حاسبة أخرى. تواصل مع الدعم لنقله.",
        LicenseStatus.ClockTampered => "تاريخ الحاسبة غير صحيح. صحّح التاريخ واتصل بالإنترنت ثم أعد المحاولة.",
        LicenseStatus.OfflineExpired => $"مرّت {OfflineDays} أيام بدون اتصال بالإنترنت. اتصل بالإنترنت ثم أعد المحاولة.",
        LicenseStatus.SubscriptionExpired => "انتهى الاشتراك. تواصل مع الدعم لتجديده.",
        LicenseStatus.Rejected => "الترخيص موقوف. تواصل مع الدعم.",
        _ => ""
    };
}
