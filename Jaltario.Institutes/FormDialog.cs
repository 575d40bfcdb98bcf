/*
 * A modal right-to-left form window whose fields stack vertically in the order they are added,
 * each under its caption. Callers add fields through the Add helpers and then call Run with a save
 * callback. OK runs that callback and closes the window only when it returns true, so a failed
 * validation keeps the form open. The caption map lets SetVisible hide a label together with its
 * field. Prompt shows the full pattern for a single required text field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jaltario.Institutes;

/// <summary>
/// حوار إدخال مع حقول منسّقة وتسميات فوق كل حقل.
/// </summary>
public class FormDialog : Window
{
    /// <summary>
    /// Filled only by Add, so controls added through AddRaw have no caption, and SetVisible hides
    /// only the control itself.
    /// </summary>
    private readonly Dictionary<FrameworkElement, TextBlock> _captions = new();

    public FormDialog(string title, string okText = "حفظ", double width = 460)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        // The height fits the content but is capped at the work area minus 40, so a tall form
        // scrolls inside the ScrollViewer instead of running off screen.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        FlowDirection = FlowDirection.RightToLeft;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Ui.Brush("PageBg");
        FontFamily = new FontFamily("Segoe UI");
        Ui.UseWesternDigits(this);
        // The owner is the currently active window, falling back to the main window; CenterOwner
        // then centres the dialog over it.
        Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

        _ok = new Button { Content = okText, IsDefault = true, MinWidth = 110 };
        // With no callback, OK closes at once. A callback that returns false leaves DialogResult
        // unset, so the window stays open.
        _ok.Click += (_, _) => { if (_onSave == null || _onSave()) DialogResult = true; };
        // IsCancel lets Escape close the dialog, which makes ShowDialog return false.
        var cancel = new Button { Content = "إلغاء", IsCancel = true, Style = Ui.Style("SecondaryButton"), MinWidth = 90 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(_ok);
        buttons.Children.Add(cancel);

        var heading = Ui.Text(title, 17, bold: true, brush: "Primary");
        heading.Margin = new Thickness(0, 0, 0, 14);

        var dock = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(heading);
        dock.Children.Add(buttons);
        // Added last so it fills the space left between the docked heading and the button row.
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows });
        Content = dock;
        // Once loaded, focus moves to the first focusable field.
        Loaded += (_, _) => MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
    }

    public Button OkButton => _ok;

    /// <summary>
    /// The caption is placed directly above the control, and the control's own margin is replaced
    /// with a 12-unit gap below it.
    /// </summary>
    public T Add<T>(string label, T control) where T : FrameworkElement
    {
        var caption = Ui.Text(label, 13, brush: "Muted");
        caption.Margin = new Thickness(0, 0, 0, 4);
        _rows.Children.Add(caption);
        _captions[control] = caption;
        control.Margin = new Thickness(0, 0, 0, 12);
        _rows.Children.Add(control);
        return control;
    }

    /// <summary>إظهار التسمية والحقل معاً أو إخفاؤهما (حقول تتغيّر حسب الاختيارات).</summary>
    public void SetVisible(FrameworkElement control, bool visible)
    {
        var state = visible ? Visibility.Visible : Visibility.Collapsed;
        control.Visibility = state;
        if (_captions.TryGetValue(control, out var caption)) caption.Visibility = state;
    }

    /// <summary>يضيف عنصراً جاهزاً بدون ترتيب تلقائي (مثل شريط الأزرار).</summary>
    public T AddRaw<T>(T control) where T : FrameworkElement
    {
        // Only an unset margin is replaced; a caller's custom margin is kept.
        if (control.Margin == default) control.Margin = new Thickness(0, 0, 0, 12);
        _rows.Children.Add(control);
        return control;
    }

    public TextBox AddText(string label, string? initial = null, bool multiline = false)
    {
        var box = new TextBox { Text = initial ?? "" };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 56;
            box.VerticalContentAlignment = VerticalAlignment.Top;
        }
        return Add(label, box);
    }

    public TextBox AddMoney(string label, long initial = 0) => Add(label, Ui.MoneyBox(initial));

    public PasswordBox AddPassword(string label) => Add(label, new PasswordBox());

    public ComboBox AddCombo(string label, System.Collections.IEnumerable items, string? displayMember = null, object? selected = null)
    {
        var combo = new ComboBox { ItemsSource = items };
        if (displayMember != null) combo.DisplayMemberPath = displayMember;
        // An explicit selection wins; otherwise the first item is selected, and an empty source
        // leaves nothing selected.
        if (selected != null) combo.SelectedItem = selected;
        else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        return Add(label, combo);
    }

    public DatePicker AddDate(string label, DateTime? initial = null)
        => Add(label, new DatePicker
        {
            SelectedDate = initial ?? DateTime.Today,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left,
        });

    public CheckBox AddCheck(string text, bool isChecked)
        => AddRaw(new CheckBox { Content = text, IsChecked = isChecked });

    public TextBlock AddNote(string text, string brush = "Muted")
    {
        var note = Ui.Text(text, 13, brush: brush);
        note.Margin = new Thickness(0, 0, 0, 12);
        return AddRaw(note);
    }

    /// <summary>يعرض الحوار؛ التحقق يمر عبر النافذة الأصلية وتبقى مفتوحة حتى يصحح المستخدم الخطأ.</summary>
    public bool Run(Func<bool> save)
    {
        // The callback must be stored before ShowDialog, because the OK handler reads it while the
        // dialog is open.
        _onSave = save;
        return ShowDialog() == true;
    }

    private Func<bool>? _onSave;
    private readonly StackPanel _rows = new();
    private readonly Button _ok;

    /// <summary>نافذة صغيرة لنص حر (سبب الإيقاف، سبب الحذف). تُرجع null عند الإلغاء.</summary>
    public static string? Prompt(string title, string label, string okText = "تأكيد")
    {
        var form = new FormDialog(title, okText);
        var box = form.AddText(label, multiline: true);
        string? result = null;
        // Whitespace-only input shows an error and returns false, keeping the dialog open.
        // Accepted text is trimmed, and cancelling returns null.
        if (!form.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(box.Text)) { Ui.Error("هذا الحقل مطلوب."); return false; }
                result = box.Text.Trim();
                return true;
            }))
            return null;
        return result;
    }
}
