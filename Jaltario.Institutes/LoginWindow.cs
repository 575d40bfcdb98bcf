/*
 * Shows the sign-in dialog, whose mode is fixed at construction by whether any user exists. With
 * no users it runs first-run setup: it asks for a display name and a confirmed password and
 * creates a Manager account. Otherwise it authenticates an existing user. Either success stores
 * the user in Session.User and sets DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Institutes;

public class LoginWindow : Window
{
    readonly bool _firstRun;
    readonly TextBox _username = new();
    readonly TextBox _displayName = new();
    readonly PasswordBox _password = new();
    readonly PasswordBox _confirm = new();

    public LoginWindow()
    {
        // The mode is decided once, so a user created elsewhere while the dialog is open does not
        // switch it.
        _firstRun = !Session.Service.HasAnyUser();
        Title = "مختصر لإدارة المعاهد الأهلية";
        Width = 400; SizeToContent = SizeToContent.Height;
        FlowDirection = FlowDirection.RightToLeft;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.Brush("PageBg");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Ui.UseWesternDigits(this);

        var content = new StackPanel { Margin = new Thickness(28) };
        content.Children.Add(new TextBlock { Text = "مختصر", FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("Primary"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Text = "لإدارة المعاهد الأهلية", FontSize = 15, Foreground = Ui.Brush("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 22) });

        if (_firstRun)
        {
            content.Children.Add(new TextBlock { Text = "التشغيل الأول: أنشئ حساب المدير.", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("Accent"), Margin = new Thickness(0, 0, 0, 12) });
            AddField(content, "الاسم الظاهر", _displayName);
        }
        AddField(content, "اسم المستخدم", _username);
        AddField(content, "كلمة المرور", _password);
        // The confirmation field appears only in first-run mode, because it is compared only when
        // the account is created.
        if (_firstRun) AddField(content, "تأكيد كلمة المرور", _confirm);

        var submit = new Button { Content = _firstRun ? "إنشاء الحساب والدخول" : "دخول", IsDefault = true, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(16, 9, 16, 9) };
        submit.Click += (_, _) => Submit();
        content.Children.Add(submit);
        Content = content;
        // Focus goes to the first field shown: the display name in first-run mode, the username
        // otherwise.
        Loaded += (_, _) => (_firstRun ? _displayName : _username).Focus();
    }

    /// <summary>
    /// Adds a muted caption above the control and gives the control a 12-unit bottom margin, so
    /// fields stack evenly.
    /// </summary>
    static void AddField(StackPanel panel, string label, Control control)
    {
        panel.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = Ui.Brush("Muted"), Margin = new Thickness(0, 0, 0, 4) });
        control.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(control);
    }

    void Submit()
    {
        if (_firstRun)
        {
            // Only the two passwords are compared here. Any other check on the username or
            // password is left to CreateUser.
            if (_password.Password != _confirm.Password)
            {
                Ui.Error("كلمتا المرور غير متطابقتين."); return;
            }
            Ui.Try(() =>
            {
                // DialogResult is set only after CreateUser returns, so an exception from it
                // leaves the dialog open.
                Session.User = Session.Service.CreateUser(_username.Text, _displayName.Text, _password.Password, UserRole.Manager);
                DialogResult = true;
            });
            return;
        }
        // A null result means the username or password did not match.
        var user = Session.Service.Authenticate(_username.Text, _password.Password);
        if (user == null)
        {
            Ui.Error("اسم المستخدم أو كلمة المرور غير صحيحة.");
            // Only the password is cleared, which keeps the typed username for the next attempt.
            _password.Clear(); _password.Focus();
            return;
        }
        Session.User = user;
        DialogResult = true;
    }
}
