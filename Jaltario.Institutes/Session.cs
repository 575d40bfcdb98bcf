using Jaltario.Core.Data;
using Jaltario.Core.Domain;
using Jaltario.Core.Licensing;
using Jaltario.Core.Services;

namespace Jaltario.Institutes;

/// <summary>
/// Per-session state shared across windows: active database, current service and the
/// signed-in user.
/// </summary>
public static class Session
{
    public static InstituteService Service { get; set; } = null!;
    public static JaltarioDbFactory Factory { get; set; } = null!;
    public static User? User { get; set; }
    public static string DataFolder { get; set; } = "";
    public static string DbKey { get; set; } = "";
    public static LicenseClient? License { get; set; }

    /// <summary>
    /// Throws when no user is signed in; only call after the login dialog has succeeded.
    /// </summary>
    public static bool IsManager => User!.Role == UserRole.Manager;
}
