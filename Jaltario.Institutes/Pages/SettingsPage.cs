/*
 * Builds the settings page, with its tabs chosen from the session's role and licence state. Every
 * user gets the institute-data form and a change-own-password button, and only managers can edit
 * the form. Managers also get the users and audit tabs, plus a backup tab when the licence is
 * activated. The user actions run through `FormDialog` or a selected grid row. They pass
 * `Session.User` to the service and reload the users grid only on success. The backup tab's
 * handlers share a status label, a busy label and a button list. Both restore paths end in
 * `RestoreBackupFile`, which prepares the restore and then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Institutes.Pages;

public class SettingsPage : UserControl
{
    private static InstituteService Svc => Session.Service;

    private readonly DataGrid _users;
    private readonly DataGrid _audit;

    public SettingsPage()
    {
        // المستخدمون
        _users = Ui.Grid(
            Ui.Col("اسم المستخدم", nameof(User.Username), 160),
            Ui.Col("الاسم الظاهر", nameof(User.DisplayName)),
            Ui.Col("الصلاحية", nameof(User.RoleName), 110),
            Ui.Col("الحالة", nameof(User.StateName), 90));

        _audit = Ui.Grid(
            Ui.Col("الوقت", nameof(AuditEntry.At), 150, "{0:yyyy/MM/dd HH:mm}"),
            Ui.Col("المستخدم", nameof(AuditEntry.User), 130),
            Ui.Col("العملية", nameof(AuditEntry.Action), 160),
            Ui.Col("التفاصيل", nameof(AuditEntry.Details)));

        // بيانات المعهد
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        // Each field starts from the stored setting, or from an empty string when the setting is
        // absent.
        var name = new TextBox { Text = Svc.GetSetting("InstituteName", "") };
        var phone = new TextBox { Text = Svc.GetSetting("InstitutePhone", "") };
        var address = new TextBox { Text = Svc.GetSetting("InstituteAddress", "") };

        var form = new StackPanel();
        AddField(form, "اسم المعهد (يظهر في الوصل المطبوع)", name);
        AddField(form, "هاتف المعهد", phone);
        AddField(form, "عنوان المعهد", address);

        var save = Ui.Button("حفظ", () =>
        {
            // Values are trimmed before saving, so a name typed with surrounding spaces is stored
            // without them.
            Svc.SetSetting("InstituteName", name.Text.Trim());
            Svc.SetSetting("InstitutePhone", phone.Text.Trim());
            Svc.SetSetting("InstituteAddress", address.Text.Trim());
            Ui.Info("تم الحفظ.");
        });
        save.HorizontalAlignment = HorizontalAlignment.Left;
        // The chained assignment gives all four controls the manager flag. Non-managers see the
        // saved values but cannot edit or save them.
        phone.IsEnabled = address.IsEnabled = name.IsEnabled = save.IsEnabled = Session.IsManager;
        form.Children.Add(save);
        panel.Children.Add(Ui.Card(form));

        // Always targets the logged-in user, whatever their role, so anyone can change their own
        // password.
        var changePassword = Ui.Button("تغيير كلمة المرور الخاصة بي", () => ChangePassword(Session.User.Id, Session.User.DisplayName), "SecondaryButton");
        changePassword.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(changePassword);

        // Starts with the institute tab only; the backup, users and audit tabs are appended after
        // it according to role.
        var tabs = new TabControl
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Items = { new TabItem { Header = "بيانات المعهد", Content = panel } },
        };

        // النسخ الاحتياطي (مدير فقط)
        if (Session.IsManager && Session.License.IsActivated)
            tabs.Items.Add(new TabItem { Header = "النسخ الاحتياطي", Content = BuildBackupTab() });

        // المستخدمون وسجل العمليات (مدير فقط)
        if (Session.IsManager)
        {
            var usersTab = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Password change and toggle act on the selected row; with no selection, password
            // change does nothing.
            var top = Ui.Row(
                Ui.Button("+ مستخدم", AddUser, "AccentButton"),
                Ui.Button("تغيير كلمة المرور", () => { if (_users.SelectedItem is User u) ChangePassword(u.Id, u.DisplayName); }, "SecondaryButton"),
                Ui.Button("إيقاف / تفعيل", ToggleUser, "SecondaryButton"));
            DockPanel.SetDock(top, Dock.Top);
            usersTab.Children.Add(top);
            usersTab.Children.Add(_users);
            tabs.Items.Add(new TabItem { Header = "المستخدمون", Content = usersTab });

            var auditTab = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var topAudit = Ui.Row(
                Ui.Button("تصدير Excel", () => Ui.ExportExcel(_audit, "سجل العمليات"), "SecondaryButton"));
            DockPanel.SetDock(topAudit, Dock.Top);
            auditTab.Children.Add(topAudit);
            auditTab.Children.Add(_audit);
            tabs.Items.Add(new TabItem { Header = "سجل العمليات", Content = auditTab });

            // Both grids are filled only for managers. The audit grid is loaded once with the
            // argument 500 and is not refreshed by later user actions.
            LoadUsers();
            _audit.ItemsSource = Svc.GetAudit(500);
        }

        Content = tabs;
    }

    /// <summary>
    /// Puts a muted label above the control, and the bottom margins space out consecutive fields.
    /// </summary>
    private static void AddField(Panel panel, string label, Control control)
    {
        var title = Ui.Text(label, 13, brush: "Muted");
        title.Margin = new Thickness(0, 0, 0, 4);
        panel.Children.Add(title);
        control.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(control);
    }

    /// <summary>تبويب النسخ الاحتياطي السحابي.</summary>
    private static UIElement BuildBackupTab()
    {
        // `Session.License` is captured once, and the nested helpers read its state on each call.
        var license = Session.License;
        var status = Ui.Text("", 14, bold: true, brush: "Primary");
        // A `LastBackupUtc` equal to `default(DateTime)` means no upload is recorded. Any other
        // value is converted from UTC to local time for display.
        void Status()
        {
            status.Text = license.State.LastBackupUtc == default
                ? "لم تُرفع أي نسخة احتياطية إلى السيرفر بعد."
                : "آخر نسخة على السيرفر: " + license.State.LastBackupUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
        }
        Status();

        var busy = Ui.Text("", 13, brush: "Muted");
        var buttons = new List<Button>();
        // Disables every button in `buttons` while work runs and shows the working text. The
        // `finally` block re-enables the buttons, clears the text and refreshes the status even if
        // `work` throws.
        async Task Run(string working, Func<Task> work)
        {
            // `buttons` is filled after `Run` is declared. `Run` only executes on a click, so by
            // then all four buttons are in the list.
            buttons.ForEach(b => b.IsEnabled = false);
            busy.Text = working;
            try { await work(); }
            finally { busy.Text = ""; buttons.ForEach(b => b.IsEnabled = true); Status(); }
        }

        buttons.Add(Ui.Button("نسخ احتياطي إلى السيرفر الآن", async () =>
        {
            await Run("جارٍ رفع النسخة...", async () =>
            {
                // A null result means the upload succeeded; any other value is the message to
                // show.
                var error = await Licensing.BackupToServerAsync();
                if (error == null) { Ui.Info("تم رفع النسخة الاحتياطية."); return; }
                Ui.Error(error);
            });
        }, "AccentButton"));

        // نسخة في ملف تُحفظ خارج هذه الحاسبة.
        buttons.Add(Ui.Button("حفظ نسخة في ملف", () =>
        {
            // The suggested name carries a `yyyyMMdd-HHmm` stamp, so saves made in different
            // minutes get different names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"mukhtasar-backup-{DateTime.Now:yyyyMMdd-HHmm}.rbk",
                Filter = "نسخة احتياطية|*.rbk",
            };
            // `ShowDialog` returns `bool?`; a cancel or null result leaves without saving.
            if (dlg.ShowDialog() != true) return;
            // Only IO and SQLite exceptions are turned into an error message; any other exception
            // propagates. This button and the file-restore button do not go through `Run`, so they
            // do not disable the other buttons.
            try
            {
                Licensing.CreateBackupFile(dlg.FileName);
                Ui.Info("تم حفظ النسخة. احتفظ بها خارج هذه الحاسبة (فلاش مثلاً).");
            }
            catch (Exception ex) when (ex is System.IO.IOException or Microsoft.Data.Sqlite.SqliteException)
            {
                Ui.Error("تعذر حفظ النسخة: " + ex.Message);
            }
        }, "SecondaryButton"));

        // استرجاع من ملف كان على فلاش.
        buttons.Add(Ui.Button("استرجاع من ملف", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "نسخة احتياطية|*.rbk" };
            if (dlg.ShowDialog() == true) RestoreBackupFile(dlg.FileName);
        }, "SecondaryButton"));

        buttons.Add(Ui.Button("استرجاع آخر نسخة من السيرفر", async () =>
        {
            await Run("جارٍ تنزيل النسخة...", async () =>
            {
                // The download always goes to the same file name inside the data folder.
                var file = System.IO.Path.Combine(Session.DataFolder, "backup-download.rbk");
                // Restore is attempted only when the download reports success. Otherwise the
                // licence's `LastError` is shown, or a generic message when that is null.
                if (await license.DownloadLatestBackupAsync(file))
                {
                    // This runs inside `Run`; if the user confirms and preparation succeeds, the
                    // application shuts down from here.
                    RestoreBackupFile(file);
                    return;
                }
                Ui.Error(license.LastError ?? "تعذر تنزيل النسخة.");
            });
        }, "DangerButton"));

        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        var card = new StackPanel();
        card.Children.Add(status);
        var note = Ui.Text("يرفع البرنامج نسخة مشفّرة إلى السيرفر تلقائياً مرة كل يوم عند توفر الإنترنت. النسخة لا تُفتح إلا بترخيص هذا المعهد.", 13, brush: "Muted");
        note.Margin = new Thickness(0, 6, 0, 14);
        card.Children.Add(note);
        var row = new WrapPanel();
        foreach (var button in buttons)
        {
            // The right and bottom margins keep buttons apart when the `WrapPanel` wraps them onto
            // a new line.
            button.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(button);
        }
        card.Children.Add(row);
        // The busy label sits under the buttons and is empty except while `Run` is working.
        card.Children.Add(busy);
        panel.Children.Add(Ui.Card(card));
        return panel;
    }

    /// <summary>
    /// Reloads the whole user list from the service; it is called after each successful create or
    /// toggle.
    /// </summary>
    private void LoadUsers() => _users.ItemsSource = Svc.GetUsers();

    private void AddUser()
    {
        var form = new FormDialog("مستخدم جديد");
        var display = form.AddText("الاسم الظاهر");
        var username = form.AddText("اسم المستخدم");
        var password = form.AddPassword("كلمة المرور");
        var role = form.AddCombo("الصلاحية", new[] { "محاسب", "مدير" });
        form.AddNote("المحاسب يقبض ويصرف ويطبع. الخصم والتسوية وإلغاء الوصولات وشطب الديون للمدير فقط.");

        // `LoadUsers` runs only when `form.Run` returns true. Role index 1 maps to Manager, and
        // any other index, including -1 for no selection, maps to Accountant.
        if (form.Run(() => Ui.Try(() => Svc.CreateUser(
            username.Text, display.Text, password.Password,
            role.SelectedIndex == 1 ? UserRole.Manager : UserRole.Accountant, Session.User)))) LoadUsers();
    }

    private void ChangePassword(int userId, string displayName)
    {
        var form = new FormDialog("تغيير كلمة مرور " + displayName);
        var first = form.AddPassword("كلمة المرور الجديدة");
        var second = form.AddPassword("تأكيد كلمة المرور");
        if (form.Run(() =>
        {
            // A mismatch shows an error and returns false before the service is called, so the
            // service only sees confirmed passwords.
            if (first.Password != second.Password) { Ui.Error("كلمتا المرور غير متطابقتين."); return false; }
            return Ui.Try(() => Svc.ChangePassword(userId, first.Password, Session.User));
        })) Ui.Info("تم تغيير كلمة المرور.");
    }

    private void ToggleUser()
    {
        // Does nothing when no user row is selected.
        if (_users.SelectedItem is not User u) return;
        // Blocks the logged-in user from toggling their own account before the service is called.
        if (u.Id == Session.User.Id) { Ui.Error("لا يمكنك إيقاف حسابك."); return; }
        // Sends the inverse of the row's current `IsActive`, then reloads so the state column
        // shows the new value.
        if (Ui.Try(() => Svc.SetUserActive(u.Id, !u.IsActive, Session.User))) LoadUsers();
    }

    /// <summary>يجهّز الاسترجاع ثم يغلق البرنامج؛ عند فتحه مرة أخرى يستخدم النسخة.</summary>
    internal static void RestoreBackupFile(string file)
    {
        // Declining the confirmation leaves everything untouched.
        if (!Ui.Confirm("سيُستبدل كل ما في البرنامج الآن ببيانات النسخة الاحتياطية.\nالبيانات الحالية تُحفظ في ملف جانبي ولا تُحذف.\n\nهل تريد المتابعة؟"))
            return;
        // `PrepareRestore` returns null on success and an error message otherwise; on error the
        // application keeps running.
        var error = Licensing.PrepareRestore(file);
        if (error != null) { Ui.Error(error); return; }

        Ui.Info("النسخة جاهزة. سيُغلق البرنامج الآن، وعند فتحه تظهر البيانات المسترجعة.");
        // Shutdown comes only after a successful preparation and the user acknowledging the
        // message.
        Application.Current.Shutdown();
    }
}
