/*
 * Shows a fixed-size right-to-left dialog where the user enters an activation key and a server
 * address, both prefilled from the current license state. Submitting renews the existing
 * activation or starts a new one, then evaluates the license again. A valid result stores the
 * trusted time through Licensing.SyncAfterOnlineCheck and closes the dialog with DialogResult
 * true. Otherwise the message and the button label are refreshed through ShowStatus, which also
 * runs once during construction.
 */
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Licensing;

namespace Jaltario.Institutes;

public class LicenseWindow : Window
{
    readonly TextBlock _message;
    readonly TextBox _key;
    readonly TextBox _server;
    readonly Button _action;

    public LicenseWindow()
    {
        _message = Ui.Text("", 14, true, "Danger");
        // The key and server boxes are set to left-to-right so that Latin keys and addresses read
        // correctly inside the right-to-left window.
        _key = new TextBox { FlowDirection = FlowDirection.LeftToRight, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 16 };
        _server = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        _action = new Button { IsDefault = true, Padding = new Thickness(16, 9, 16, 9) };

        Title = "مختصر لإدارة المعاهد الأهلية";
        Width = 460; SizeToContent = SizeToContent.Height;
        FlowDirection = FlowDirection.RightToLeft;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.Brush("PageBg");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Ui.UseWesternDigits(this);
        var license = Session.License;

        var content = new StackPanel { Margin = new Thickness(28) };
        content.Children.Add(new TextBlock { Text = "مختصر", FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("Primary"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Text = "ترخيص البرنامج", FontSize = 15, Foreground = Ui.Brush("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) });
        _message.Margin = new Thickness(0, 0, 0, 14);
        content.Children.Add(_message);
        content.Children.Add(Caption("رمز التفعيل"));
        _key.Text = license.State.ActivationKey;
        _key.Margin = new Thickness(0, 0, 0, 12);
        content.Children.Add(_key);
        content.Children.Add(Caption("عنوان السيرفر"));
        // When no server address has been stored yet (an empty ServerUrl), the box falls back to a
        // built-in default address.
        _server.Text = license.State.ServerUrl.Length > 0 ? license.State.ServerUrl : "https://api.license-service.example";
        _server.Margin = new Thickness(0, 0, 0, 16);
        content.Children.Add(_server);

        _action.Click += async (_, _) => await SubmitAsync();
        var close = new Button { Content = "خروج", IsCancel = true, Style = Ui.Style("SecondaryButton"), Padding = new Thickness(16, 9, 16, 9) };
        content.Children.Add(Ui.Row(_action, close));
        // Only the first 12 of the 32 hex characters returned by DeviceId are shown.
        content.Children.Add(new TextBlock { Text = $"معرّف الحاسبة: {Licensing.DeviceId()[..12]}", FontSize = 11, Foreground = Ui.Brush("Muted") });
        Content = content;
        ShowStatus();
        Loaded += (_, _) => _key.Focus();
    }

    static TextBlock Caption(string text)
        => new() { Text = text, FontSize = 13, Foreground = Ui.Brush("Muted"), Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>
    /// Passing an error replaces the status-derived message. The button reads as a retry only when
    /// the installation is already activated and the status is not NewerVersion; every other case
    /// gets the activate label.
    /// </summary>
    void ShowStatus(string? error = null)
    {
        var evaluation = Session.License.Evaluate();
        _message.Text = error ?? LicenseRules.Message(evaluation.Status);
        _action.Content = Session.License.IsActivated && evaluation.Status != LicenseStatus.NewerVersion
            ? "إعادة المحاولة" : "تفعيل";
    }

    async Task SubmitAsync()
    {
        var license = Session.License;
        // The button stays disabled for the whole network call, which blocks double submits, and
        // the finally block re-enables it even when a call throws.
        _action.IsEnabled = false;
        _message.Foreground = Ui.Brush("Muted");
        _message.Text = "جارٍ الاتصال بالسيرفر...";
        try
        {
            // The key is compared trimmed and case-insensitively. Trailing slashes are stripped
            // from the typed server before an exact comparison, so an address typed with a final
            // '/' still matches the stored one without it.
            var sameActivation = license.IsActivated
                && string.Equals(_key.Text.Trim(), license.State.ActivationKey, StringComparison.OrdinalIgnoreCase)
                && _server.Text.Trim().TrimEnd('/') == license.State.ServerUrl;
            if (sameActivation) await license.RenewAsync();
            else await license.ActivateAsync(_server.Text, _key.Text);
            if (license.Evaluate().IsValid)
            {
                Licensing.SyncAfterOnlineCheck();
                // Setting DialogResult closes a window that was opened with ShowDialog, and the
                // return skips the error display.
                DialogResult = true;
                return;
            }
            _message.Foreground = Ui.Brush("Danger");
            ShowStatus(license.LastError);
        }
        finally { _action.IsEnabled = true; }
    }
}
