using System.IO;
using System.Windows;
using Jaltario.Core.Data;
using Jaltario.Core.Services;

namespace Jaltario.Institutes;

public partial class App : Application
{
    private static string DefaultDataFolder()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var modern = Path.Combine(common, "Mukhtasar", "Institutes");
        var legacy = Path.Combine(common, "Jaltario", "Institutes");
        // Move the legacy folder only when the new one is absent and the old one exists; otherwise
        // the new path is used as is.
        if (Directory.Exists(modern) || !Directory.Exists(legacy))
            return modern;
        try
        {
            Directory.CreateDirectory(Path.Combine(common, "Mukhtasar"));
            Directory.Move(legacy, modern);
            return modern;
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            // If the move fails, keep using the legacy folder so existing data stays reachable.
            return legacy;
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnUnhandledException;

        try
        {
            // The active database lives in the shared folder when one is set;
            // fall back to our own folder otherwise.
            var shared = Environment.GetEnvironmentVariable("JALTARIO_DATA");
            var folder = string.IsNullOrEmpty(shared) ? DefaultDataFolder() : shared;
            Directory.CreateDirectory(folder);

            Session.DataFolder = folder;
            var dbPath = Path.Combine(folder, "institute.db");
            // A pending restore is applied before the key is loaded and the database opened, so
            // the restored file is what gets opened.
            Licensing.ApplyPendingRestore(dbPath);
            Session.DbKey = LoadOrCreateDatabaseKey(folder);
            Session.Factory = new JaltarioDbFactory(dbPath, Session.DbKey);
            Session.Factory.EnsureCreated();
            Session.Service = new InstituteService(Session.Factory);
            Session.License = Licensing.CreateClient(folder);
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذر فتح قاعدة البيانات:\n" + ex.Message,
                "مختصر لإدارة المعاهد الأهلية", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (!CheckLicense())
        {
            Shutdown();
            return;
        }

        var login = new LoginWindow();
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        // Set only now: until the main window exists, closing the login or licence dialogs must
        // not end the app implicitly.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    /// <summary>Gate every start: silently top up, then block while the licence is invalid.</summary>
    private static bool CheckLicense()
    {
        // Renewal is tried only for an activated licence and is capped at six seconds so start-up
        // does not hang offline.
        if (Session.License!.IsActivated)
            Licensing.Wait(() => Licensing.RenewAsync(TimeSpan.FromSeconds(6)));
        Licensing.Touch();
        // Keeps showing the licence window until the licence evaluates as valid; cancelling it
        // ends the start-up.
        while (!Session.License.Evaluate().IsValid)
        {
            if (new LicenseWindow().ShowDialog() != true)
                return false;
            Licensing.Touch();
        }
        return true;
    }

    /// <summary>
    /// Loads (or creates) the per-install database key. Stored encrypted with Windows
    /// DPAPI next to the database.
    /// </summary>
    private static string LoadOrCreateDatabaseKey(string folder)
    {
        var keyPath = Path.Combine(folder, "institute.key");
        if (File.Exists(keyPath))
        {
            // LocalMachine scope lets any account on this machine decrypt the key, so a shared
            // folder works for every user here, but the key file cannot be read on another
            // machine.
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(keyPath), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);
            // The 32 key bytes become a 64-character hex string, the same form returned when a new
            // key is created.
            return Convert.ToHexString(raw);
        }

        // A database without its key can't be decrypted: refuse rather than minting a
        // new key over data it can no longer open.
        if (File.Exists(Path.Combine(folder, "institute.db")))
            throw new InvalidOperationException(
                "ملف مفتاح قاعدة البيانات مفقود. لا يمكن فتح البيانات بدونه.");

        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(keyPath,
            System.Security.Cryptography.ProtectedData.Protect(
                bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine));
        return Convert.ToHexString(bytes);
    }

    /// <summary>Logs unexpected errors and keeps the app alive where possible.</summary>
    private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            File.AppendAllText(Path.Combine(Session.DataFolder, "errors.log"),
                $"{DateTime.Now:u}\n{e.Exception}\n\n");
        }
        catch (Exception)
        {
            // The crash log itself must never crash the handler.
        }
        MessageBox.Show("حدث خطأ غير متوقع:\n" + e.Exception.Message,
            "مختصر لإدارة المعاهد الأهلية", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message instead of
        // terminating.
        e.Handled = true;
    }
}
