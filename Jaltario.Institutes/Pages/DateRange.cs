// مرشّح فترة مشترك (من/إلى).
using System.Windows;
using System.Windows.Controls;

namespace Jaltario.Institutes.Pages;

public class DateRange
{
    /// <summary>
    /// The range defaults to the first day of the current month through today.
    /// </summary>
    public DatePicker From { get; } = new() { SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), Width = 140, Margin = new System.Windows.Thickness(6, 0, 14, 0) };
    public DatePicker To { get; } = new() { SelectedDate = DateTime.Today, Width = 140, Margin = new System.Windows.Thickness(6, 0, 14, 0) };

    /// <summary>
    /// A cleared picker falls back to today rather than null, so callers always get a date.
    /// </summary>
    public DateTime Start => From.SelectedDate ?? DateTime.Today;
    public DateTime End => To.SelectedDate ?? DateTime.Today;

    public StackPanel Build(Action onChanged, params UIElement[] extra)
    {
        // Each call to Build adds another pair of handlers, so calling it twice on one instance
        // runs onChanged twice per change.
        From.SelectedDateChanged += (_, _) => onChanged();
        To.SelectedDateChanged += (_, _) => onChanged();
        var panel = Ui.Row(Ui.Text("من"), From, Ui.Text("إلى"), To);
        foreach (var element in extra) panel.Children.Add(element);
        return panel;
    }
}
