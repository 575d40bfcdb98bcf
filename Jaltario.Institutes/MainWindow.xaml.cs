/*
 * Hosts the main shell. A sidebar of grouped radio buttons builds a page each time one is checked,
 * and a side panel summarises the license. On an activated installation, a 20-minute timer renews
 * online, records the last-seen time and checks the license again. An invalid license shuts the
 * application down; otherwise a server backup is tried when the last one is at least 20 hours old.
 * A backup is also tried once when the window loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jaltario.Core.Licensing;
using Jaltario.Core.Services;

namespace Jaltario.Institutes;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops overlapping checks: an async tick can still be running when the next tick fires.
    /// </summary>
    bool _checking;
    readonly System.Windows.Threading.DispatcherTimer _timer;

    public MainWindow()
    {
        InitializeComponent();
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
        Ui.UseWesternDigits(this);
        UserName.Text = Session.User.DisplayName;
        UserRole.Text = InstituteService.RoleName(Session.User.Role);
        AddPage("الرئيسية", () => new Pages.DashboardPage(), true);
        AddPage("الطلاب", () => new Pages.StudentsPage());
        AddPage("المدرسون والمواد", () => new Pages.TeachersPage());
        AddPage("المصروفات", () => new Pages.ExpensesPage());
        AddPage("التقارير", () => new Pages.ReportsPage());
        AddPage("الإعدادات", () => new Pages.SettingsPage());
        ShowLicense();

        // The timer and the load-time backup are set up only when the installation is already
        // activated.
        if (Session.License.IsActivated)
        {
            _timer.Tick += async (_, _) => await PeriodicCheckAsync();
            _timer.Start();
            Loaded += async (_, _) => await AutoBackupAsync();
        }
    }

    async Task PeriodicCheckAsync()
    {
        if (_checking) return;
        _checking = true;
        try
        {
            // The renewal outcome is ignored; the Touch call and the evaluation below decide what
            // happens next.
            await Task.Run(() => Licensing.RenewAsync());
            Licensing.Touch();
            ShowLicense();
            var evaluation = Session.License.Evaluate();
            if (!evaluation.IsValid)
            {
                // The timer is stopped first so that no further check starts while the message box
                // is open and the application is shutting down.
                _timer.Stop();
                Ui.Error(LicenseRules.Message(evaluation.Status) + "\n\nسيُغلق البرنامج الآن. بياناتك محفوظة.");
                System.Windows.Application.Current.Shutdown();
                return;
            }
            await AutoBackupAsync();
        }
        finally
        {
            // Reset in finally so that an exception does not block later ticks for good.
            _checking = false;
        }
    }

    async Task AutoBackupAsync()
    {
        // A LastBackupUtc that was never set is the default value, which makes the difference
        // huge, so the first backup always runs.
        if (DateTime.UtcNow - Session.License.State.LastBackupUtc < TimeSpan.FromHours(20)) return;
        // The returned error message is discarded; the side panel only shows the last backup time.
        await Licensing.BackupToServerAsync();
        ShowLicense();
    }

    void ShowLicense()
    {
        var license = Session.License;
        var evaluation = license.Evaluate();
        var payload = evaluation.Payload;
        if (payload == null) { LicenseInfo.Text = "غير مفعّل"; return; }
        // The connection counts as recent when the payload was issued within 45 minutes of the
        // license's trusted time.
        var onlineRecently = license.TrustedNow - payload.IssuedAt < TimeSpan.FromMinutes(45);
        var backupText = license.State.LastBackupUtc == default
            ? "لا توجد نسخة احتياطية بعد"
            : "آخر نسخة احتياطية: " + license.State.LastBackupUtc.ToLocalTime().ToString("MM/dd HH:mm");
        // The remaining offline days are rounded up and floored at zero, so 2.3 shows as 3 and
        // -1.5 shows as 0.
        LicenseInfo.Text = $"الاشتراك حتى {payload.SubscriptionEnds.ToLocalTime():yyyy/MM/dd}\n"
            + (onlineRecently ? "متصل بالسيرفر"
                : $"بدون اتصال - بقي {Math.Max(0, (int)Math.Ceiling(evaluation.OfflineDaysLeft))} أيام")
            + "\n" + backupText;
        LicenseInfo.Foreground = onlineRecently ? new SolidColorBrush(Color.FromRgb(159, 186, 194)) : Ui.Brush("Accent");
    }

    /// <summary>
    /// create is called on every Checked event, so returning to a page builds a fresh instance.
    /// Checking the selected button after its handler is attached loads that page at once.
    /// </summary>
    void AddPage(string title, Func<UserControl> create, bool selected = false)
    {
        var button = new RadioButton { Content = title, Style = Ui.Style("NavButton"), GroupName = "nav" };
        button.Checked += (_, _) => PageHost.Content = create();
        Nav.Children.Add(button);
        if (selected) button.IsChecked = true;
    }
}
