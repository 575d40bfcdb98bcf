/*
 * Lists expenses for a date range in a grid, with a total underneath and actions to add, void and
 * export them. The shared DateRange drives reloading: its pickers call Load on every change. Add
 * and VoidSelected call Load again after a successful service call. The grid and total are
 * therefore always re-queried from the service rather than patched row by row.
 */
using System.Windows.Controls;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Institutes.Pages;

public class ExpensesPage : UserControl
{
    private static InstituteService Svc => Session.Service;
    private readonly DateRange _range = new();
    private readonly DataGrid _grid;
    private readonly TextBlock _total = Ui.Text("", brush: "Primary", size: 15, bold: true);

    public ExpensesPage()
    {
        _grid = Ui.Grid(
            Ui.DateCol("التاريخ", nameof(ExpenseRow.Date)),
            Ui.Col("التصنيف", nameof(ExpenseRow.Category), 160),
            Ui.MoneyCol("المبلغ", nameof(ExpenseRow.Amount)),
            Ui.Col("البيان", nameof(ExpenseRow.Note)),
            Ui.Col("المستخدم", nameof(ExpenseRow.User), 120),
            Ui.Col("ملغى", nameof(ExpenseRow.VoidReason), 180));

        var root = new DockPanel();
        var top = _range.Build(Load,
            Ui.Button("+ مصروف", Add, "AccentButton"),
            Ui.Button("إلغاء مصروف", VoidSelected, "DangerButton"),
            Ui.Button("تصدير Excel", () => Ui.ExportExcel(_grid, "المصروفات"), "SecondaryButton"));
        DockPanel.SetDock(top, Dock.Top);
        _total.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        DockPanel.SetDock(_total, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(_total);
        root.Children.Add(_grid);
        Content = root;
        Load();
    }

    private void Load()
    {
        var rows = Svc.GetExpenses(_range.Start, _range.End);
        _grid.ItemsSource = rows;
        // Voided expenses stay visible in the grid but are excluded from the total; an empty
        // period shows a total of zero.
        _total.Text = "مجموع المصروفات في الفترة: " + Ui.M(rows.Where(r => !r.IsVoided).Sum(r => r.Amount));
    }

    private void Add()
    {
        var form = new FormDialog("مصروف جديد");
        var category = form.AddCombo("التصنيف", Svc.GetExpenseCategories(), nameof(ExpenseCategory.Name));
        var amount = form.AddMoney("المبلغ");
        var date = form.AddDate("التاريخ");
        var note = form.AddText("البيان");
        if (!form.Run(() =>
        {
            // TryMoney treats blank input as a successful zero, so the value <= 0 check is what
            // rejects an empty field as well as a zero amount.
            if (!Ui.TryMoney(amount.Text, out var value) || value <= 0) { Ui.Error("أدخل مبلغاً صحيحاً."); return false; }
            // With no category selected the lambda returns false without showing a message.
            if (category.SelectedItem is not ExpenseCategory cat) return false;
            // The picked day is combined with the current time of day; an empty picker means
            // today.
            var when = (date.SelectedDate ?? DateTime.Today).Date + DateTime.Now.TimeOfDay;
            return Ui.Try(() => Svc.AddExpense(cat.Id, value, when, note.Text, Session.User));
        })) return;
        Load();
    }

    private void VoidSelected()
    {
        if (_grid.SelectedItem is not ExpenseRow row || row.IsVoided) { Ui.Error("اختر مصروفاً غير ملغى من الجدول."); return; }
        var reason = FormDialog.Prompt("إلغاء مصروف", "سبب إلغاء مصروف " + Ui.M(row.Amount), "تأكيد");
        // A null reason means the prompt was dismissed, and nothing is changed.
        if (reason is null) return;
        if (Ui.Try(() => Svc.VoidExpense(row.Id, reason, Session.User))) Load();
    }
}
