// أدوات واجهة مشتركة — عربي من اليمين لليسار، ألوان من المحدّد المعتمد.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Jaltario.Core.Accounting;

namespace Jaltario.Institutes;

public static class Ui
{
    public const string AppTitle = "مختصر لإدارة المعاهد الأهلية";

    /// <summary>
    /// Both lookups cast the resource directly: a resource of another type throws
    /// InvalidCastException, while a missing key yields null.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>المبالغ بأعداد غربية حصراً مهما كان إعداد المعهد أو الجهاز.</summary>
    public static string M(long value) => value.ToString(MoneyFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>يقبل المبالغ بالأرقام العربية/الفارسية والفاصلة العربية أو الإنكليزية.</summary>
    public static bool TryMoney(string? text, out long value)
    {
        // Blank input counts as a valid zero, so callers that need a positive amount must check
        // the value themselves. NumberStyles.None then rejects signs, decimal points and any
        // separator not removed above, so "١٬٥٠٠" normalises to 1500 while "-5" or "12.5" fail.
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        var cleaned = NormalizeDigits(text).Replace(",", "").Replace("،", "").Replace(" ", "").Replace("٬", "");
        return long.TryParse(cleaned, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public static bool TryPercent(string? text, out decimal value)
    {
        // Blank input is a valid zero. The Arabic percent and decimal signs are mapped first, so
        // "١٢٫٥٪" becomes "12.5" and parses as 12.5; signs and thousands separators are rejected.
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        var cleaned = NormalizeDigits(text).Replace("%", "").Replace("٪", "").Replace("٫", ".").Trim();
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>الأرقام العربية (٠-٩) والفارسية (۰-۹) إلى أرقام غربية (0-9).</summary>
    public static string NormalizeDigits(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Both digit blocks are contiguous, so the offset from the block's zero gives the
            // Western digit: U+0663 minus U+0660 is 3, giving '3'. Every other character is copied
            // unchanged.
            if (ch >= '\u0660' && ch <= '\u0669') builder.Append((char)('0' + (ch - '\u0660')));
            else if (ch >= '\u06F0' && ch <= '\u06F9') builder.Append((char)('0' + (ch - '\u06F0')));
            else builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>خانة مبلغ تتنسق تلقائياً عند الخروج؛ الاتجاه إنكليزي لمنع بقاء علامة الناقص يمين الرقم.</summary>
    public static TextBox MoneyBox(long initial = 0, double width = 160)
    {
        var box = new TextBox
        {
            Text = initial == 0 ? "" : M(initial),
            Width = width,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        box.LostFocus += (_, _) =>
        {
            // Leaving the box reformats a parseable amount, so typing 1500 shows 1,500 and zero
            // becomes empty. Text that fails to parse is left as typed, for the caller's
            // validation to report.
            if (TryMoney(box.Text, out var parsed)) box.Text = parsed == 0 ? "" : M(parsed);
        };
        box.GotFocus += (_, _) => box.SelectAll();
        return box;
    }

    private const MessageBoxOptions RtlOptions =
        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;

    /// <summary>
    /// Messages use right-to-left reading and right alignment. Confirm makes No the default result,
    /// so pressing Enter declines.
    /// </summary>
    public static void Error(string message) => MessageBox.Show(message, AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning,
        MessageBoxResult.OK, RtlOptions);

    public static void Info(string message) => MessageBox.Show(message, AppTitle, MessageBoxButton.OK, MessageBoxImage.Information,
        MessageBoxResult.OK, RtlOptions);

    public static bool Confirm(string message) =>
        MessageBox.Show(message, AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No, RtlOptions) == MessageBoxResult.Yes;

    /// <summary>
    /// Only AccountingException is turned into a warning and a false result; any other exception
    /// propagates to the caller.
    /// </summary>
    public static bool Try(Action action)
    {
        try { action(); return true; }
        catch (AccountingException ex) { Error(ex.Message); return false; }
    }

    /// <summary>
    /// Bold maps to SemiBold rather than Bold, and a null brush key falls back to the Text
    /// resource.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, bool bold = false, string? brush = null) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            Foreground = Brush(brush ?? "Text"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

    public static Button Button(string text, Action onClick, string? style = null)
    {
        var button = new Button { Content = text };
        if (style is not null) button.Style = Style(style);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Border Card(UIElement child, Thickness? margin = null) => new()
    {
        Background = Brush("CardBg"),
        BorderBrush = Brush("Border"),
        BorderThickness = new Thickness(1),
        CornerRadius = new System.Windows.CornerRadius(8),
        Padding = new Thickness(16),
        Margin = margin ?? new Thickness(0, 0, 0, 12),
        Child = child
    };

    /// <summary>بطاقة إحصاء: تسمية فوق وقيمة كبيرة ملوّنة.</summary>
    public static Border Stat(string caption, string value, string? valueBrush = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(Text(caption, 13, brush: "Muted"));
        // القيمة من اليسار لليمين كي تبقى علامة السالب في موضعها
        var valueText = Text(value, 22, true, valueBrush ?? "Primary");
        valueText.Margin = new Thickness(0, 6, 0, 0);
        valueText.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        valueText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        stack.Children.Add(valueText);
        var card = Card(stack, new Thickness(0, 0, 12, 12));
        // The minimum width stops short values from producing narrow cards in the WrapPanels that
        // hold them.
        card.MinWidth = 190;
        return card;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        // Children are laid out horizontally with a 10-unit gap below; DateRange.Build appends its
        // extra controls to the panel returned here.
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static DataGrid Grid(params DataGridColumn[] columns)
    {
        var grid = new DataGrid();
        foreach (var column in columns) grid.Columns.Add(column);
        return grid;
    }

    public static DataGridTextColumn Col(string header, string path, double width = 0, string? format = null)
    {
        // Bindings are OneWay, so grid cells never write edits back to the row objects.
        var binding = new Binding(path) { Mode = BindingMode.OneWay };
        if (format is not null) binding.StringFormat = format;
        // A positive width gives a fixed column with a 40-unit minimum; zero or negative gives a
        // star column that shares the leftover space, with a 120-unit minimum.
        return new DataGridTextColumn
        {
            Header = header,
            Binding = binding,
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = width > 0 ? 40 : 120
        };
    }

    /// <summary>
    /// Money columns use the same three-part format as M: 1500 renders as 1,500, a negative value
    /// gets a left-to-right mark before its minus, and zero renders as 0.
    /// </summary>
    public static DataGridTextColumn MoneyCol(string header, string path, double width = 120) =>
        Col(header, path, width, "{0:" + MoneyFormat + "}");

    /// <summary>في خانة السالب تبقى العلامة يساراً لا تقفز إلى آخر الرقم في الواجهة العربية.</summary>
    private const string MoneyFormat = "#,##0;\u200E-#,##0;0";

    /// <summary>أرقام غربية في خانات التواريخ والعدادات مهما كان إعداد الجهاز.</summary>
    public static void UseWesternDigits(System.Windows.Window window) =>
        System.Windows.Media.NumberSubstitution.SetSubstitution(window, System.Windows.Media.NumberSubstitutionMethod.European);

    /// <summary>
    /// Dates show in a fixed year, month, day order instead of the machine's short date pattern.
    /// </summary>
    public static DataGridTextColumn DateCol(string header, string path, double width = 105) =>
        Col(header, path, width, "{0:yyyy/MM/dd}");

    /// <summary>تصدير محتوى جدول حالي إلى Excel.</summary>
    public static void ExportExcel(DataGrid grid, string title)
    {
        // FromGrid receives the title unchanged, while the name passed to SaveWithDialog has its
        // spaces replaced by hyphens.
        var content = ExcelExport.FromGrid(grid, title);
        ExcelExport.SaveWithDialog(content, title.Replace(' ', '-'));
    }
}
