/*
 * Connects the shared license client to this application's session, settings database and backup
 * files. The device identity and app version are fixed when the client is built, and that client
 * is then used through Session.License. The last-seen time is mirrored into a database setting
 * after local touches and successful online checks. Backups are encrypted with a password taken
 * from the license. A restore is never applied on the spot: it is prepared as a side file next to
 * the database, and ApplyPendingRestore swaps it in before the database is opened at the next
 * start.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Jaltario.Core.Data;
using Jaltario.Core.Licensing;

namespace Jaltario.Institutes;

public static class Licensing
{
    public static string AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public static string DeviceId()
    {
        string? machineId = null;
        try
        {
            // The 64-bit registry view is opened explicitly so that a 32-bit process still reads
            // the machine key rather than a redirected one.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineId = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // When the registry read fails or yields nothing, the machine name is hashed instead, so
        // an identifier is always produced.
        var source = "jaltario|" + (string.IsNullOrEmpty(machineId) ? Environment.MachineName : machineId);
        // SHA-256 gives 32 bytes, which is 64 uppercase hex characters, and the first 32 are kept.
        // The same input always produces the same ID.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32];
    }

    /// <summary>
    /// Name of the database setting that holds the last-seen UTC time in round-trip ("O") form.
    /// </summary>
    const string LastSeenSetting = "Sys.T";

    const string LicensePublicKey =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExF0loSMCMiXicdpNF4V3WR8nnpnc\nfcsPAmQzwIqgXEoKh5F8uitHnDXJ/DXNdF20msnnpDISwWE/tiQTsumAnA==\n-----END PUBLIC KEY-----";

    public static LicenseClient CreateClient(string dataFolder)
    {
        // The license state is kept in license.dat inside the data folder, and the HTTP client
        // gives up after 12 seconds.
        var client = new LicenseClient(
            new ProtectedLicenseStore(Path.Combine(dataFolder, "license.dat")),
            new HttpClient { Timeout = TimeSpan.FromSeconds(12) },
            "institutes", DeviceId(), AppVersion, LicensePublicKey);
        client.ReplaceServer("https://api.old-license.example", "https://api.license-service.example");
        return client;
    }

    // ===== مدة الاستخدام بلا إنترنت =====

    /// <summary>يثبّت آخر ساعة رُصدت داخل قاعدة البيانات (لا في ملف المستخدم).</summary>
    public static void Touch()
    {
        var client = Session.License;
        // RoundtripKind keeps the UTC kind written by ToString("O"). When the setting is empty or
        // does not parse, the stored time is not fed to the client.
        if (DateTime.TryParse(Session.Service.GetSetting(LastSeenSetting, ""), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var storedLastSeen))
            client.Touch(storedLastSeen);
        client.Touch();
        // The client's resulting LastSeenUtc is written back, so the database copy and the client
        // state stay in step.
        Session.Service.SetSetting(LastSeenSetting, client.State.LastSeenUtc.ToString("O"));
    }

    /// <summary>بعد فحص ناجح نحفظ الزمن الموثوق في الإعدادات.</summary>
    public static void SyncAfterOnlineCheck()
        => Session.Service.SetSetting(LastSeenSetting, Session.License.State.LastSeenUtc.ToString("O"));

    /// <summary>فحص أمام السيرفر بمهلة قصيرة (12 ثانية ما لم تُحدَّد).</summary>
    public static async Task<RenewOutcome> RenewAsync(TimeSpan? timeout = null)
    {
        // The token is cancelled after 12 seconds unless another timeout is given. Only a Renewed
        // outcome updates the stored last-seen setting.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(12));
        var outcome = await Session.License.RenewAsync(cts.Token);
        if (outcome == RenewOutcome.Renewed)
            SyncAfterOnlineCheck();
        return outcome;
    }

    /// <summary>
    /// Blocks the caller until the task finishes. Task.Run starts the call on the thread pool, so
    /// its awaits do not need the blocked caller's synchronization context.
    /// </summary>
    public static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    // ===== النسخ الاحتياطي والاسترجاع =====
    public static void CreateBackupFile(string path)
        => DatabaseBackup.Export(Session.Factory.DbPath, Session.DbKey, path, Session.License.BackupPassword());

    /// <summary>
    /// Returns null on success and an error message otherwise.
    /// </summary>
    public static async Task<string?> BackupToServerAsync()
    {
        if (!Session.License.IsActivated) return "البرنامج غير مفعّل.";
        var temp = Path.Combine(Session.DataFolder, "backup-upload.rbk");
        try
        {
            // Building the backup file runs on the thread pool so that the caller's thread is not
            // held.
            await Task.Run(() => CreateBackupFile(temp));
            // A failed upload reports the client's LastError.
            return await Session.License.UploadBackupAsync(temp) ? null : Session.License.LastError;
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            return "تعذر إنشاء النسخة الاحتياطية: " + ex.Message;
        }
        finally { try { File.Delete(temp); } catch (IOException) { } }
    }

    /// <summary>
    /// الاسترجاع لا يستبدل الملف الحالي مباشرة: النسخة تُفكّ وتُتحقق في ملف جانبي،
    /// وتُركَّب عند الإقلاع التالي قبل فتح القاعدة.
    /// </summary>
    public static string? PrepareRestore(string backupFile)
    {
        var licensePassword = Session.License.BackupPassword();
        // The backup must open with the password derived from this license, so a backup from
        // another license is rejected before anything is written.
        if (!DatabaseBackup.IsValid(backupFile, licensePassword))
            return "الملف ليس نسخة احتياطية صالحة لهذا الترخيص.";
        var pending = PendingRestorePath(Session.Factory.DbPath);
        var ready = false;
        try
        {
            // Re-encrypts the backup: the source is read with the license password and written to
            // the side file under the live database key.
            DatabaseBackup.Export(backupFile, licensePassword, pending, Session.DbKey);
            // The output is checked again before it is accepted; an invalid or partial side file is
            // removed below so it is never applied at next start.
            ready = DatabaseBackup.IsValid(pending, Session.DbKey);
            return ready ? null : "تعذر تجهيز النسخة للاسترجاع.";
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            return "تعذر الاسترجاع: " + ex.Message;
        }
        finally { if (!ready) try { File.Delete(pending); } catch (IOException) { } }
    }

    /// <summary>
    /// The side file sits next to the database with ".new" appended to its path.
    /// </summary>
    static string PendingRestorePath(string dbPath) => dbPath + ".new";

    /// <summary>يُستدعى قبل فتح القاعدة: يحتفظ بالملف القديم كما هو ويضع النسخة مكانه.</summary>
    public static void ApplyPendingRestore(string dbPath)
    {
        var pending = PendingRestorePath(dbPath);
        // With no prepared side file this is a no-op, so it can run at every start.
        if (!File.Exists(pending)) return;
        // The current database is kept under a name suffixed with the local time in
        // yyyyMMdd-HHmmss form. It is moved first because File.Move will not overwrite an existing
        // target.
        if (File.Exists(dbPath)) File.Move(dbPath, $"{dbPath}.before-restore-{DateTime.Now:yyyyMMdd-HHmmss}");
        File.Move(pending, dbPath);
    }
}
