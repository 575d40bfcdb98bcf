/*
 * Builds a two-tab reporting page for a chosen date range. The first tab has a date-range bar, a
 * strip of summary tiles and a receipts grid, and the second tab has a debtors grid. `Load` fills
 * both the tiles and the receipts from `_range.Start` and `_range.End`. It is handed to
 * `_range.Build` as its callback, and it also runs once in the constructor. The debtors grid is
 * filled only once, at construction, and `Load` never touches it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Institutes.Pages;

public class ReportsPage : UserControl
{
    /// <summary>
    /// Reads `Session.Service` on every access, so the page always uses whatever service the
    /// session holds at that moment.
    /// </summary>
    private static InstituteService Svc => Session.Service;

    private readonly DataGrid _receipts;
    private readonly DataGrid _debtors;
    /// <summary>
    /// `Start` and `End` are the only inputs to both queries in `Load`.
    /// </summary>
    private readonly DateRange _range = new();
    /// <summary>
    /// Holds the summary tiles and is emptied and refilled on every `Load`.
    /// </summary>
    private readonly WrapPanel _summary = new();

    public ReportsPage()
    {
        _receipts = Ui.Grid(
            Ui.Col("رقم", nameof(ReceiptRow.Number), 70),
            Ui.DateCol("التاريخ", nameof(ReceiptRow.Date)),
            Ui.Col("الطالب", nameof(ReceiptRow.Student), 200),
            Ui.MoneyCol("المبلغ", nameof(ReceiptRow.Total)),
            Ui.Col("التفاصيل", nameof(ReceiptRow.Details)),
            Ui.Col("المستخدم", nameof(ReceiptRow.User), 110),
            Ui.Col("ملغى", nameof(ReceiptRow.VoidReason), 150));

        _debtors = Ui.Grid(
            Ui.Col("الطالب", nameof(DebtorRow.Student)),
            Ui.Col("الهاتف", nameof(DebtorRow.Phone), 130, "\u200E{0}"),
            Ui.Col("المادة", nameof(DebtorRow.Subject), 230),
            Ui.Col("المدرس", nameof(DebtorRow.Teacher), 160),
            Ui.MoneyCol("المتبقي", nameof(DebtorRow.Remaining)),
            Ui.MoneyCol("المتأخر", nameof(DebtorRow.Overdue)),
            Ui.DateCol("القسط القادم", nameof(DebtorRow.NextDueDate), 115));

        // التقرير المالي
        var financeTab = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // `Load` is the range bar's refresh callback, and the two buttons sit beside it in the
        // bar.
        var topFinance = _range.Build(Load, Ui.Button("طباعة وصل", () =>
        {
            // Prints only when a receipt row is selected; with no selection the click does
            // nothing.
            if (_receipts.SelectedItem is ReceiptRow row) ReceiptPrinter.Print(row.Id);
        }, "SecondaryButton"), Ui.Button("تصدير الوصولات Excel", () => Ui.ExportExcel(_receipts, "الوصولات"), "SecondaryButton"));
        // Top-docked children stack in the order they are added. The grid is added last and
        // undocked, so it fills the remaining space.
        DockPanel.SetDock(topFinance, Dock.Top);
        DockPanel.SetDock(_summary, Dock.Top);
        financeTab.Children.Add(topFinance);
        financeTab.Children.Add(_summary);
        financeTab.Children.Add(_receipts);

        // الديون
        var debtsTab = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var topDebts = Ui.Row(Ui.Button("تصدير Excel", () => Ui.ExportExcel(_debtors, "ديون الطلاب"), "SecondaryButton"));
        DockPanel.SetDock(topDebts, Dock.Top);
        debtsTab.Children.Add(topDebts);
        debtsTab.Children.Add(_debtors);

        Content = new TabControl
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Items =
            {
                new TabItem { Header = "الإيرادات والمصروفات", Content = financeTab },
                new TabItem { Header = "ديون الطلاب والمتأخرون", Content = debtsTab },
            },
        };

        // Shows data for the range's initial `Start` and `End` as soon as the page opens.
        Load();
        // Debts are computed against today's date once; changing the range does not refresh them.
        _debtors.ItemsSource = Svc.GetDebtors(DateTime.Today);
    }

    private void Load()
    {
        var report = Svc.GetPeriodReport(_range.Start, _range.End);
        // Clearing first stops repeated loads from adding a second set of tiles.
        _summary.Children.Clear();
        _summary.Children.Add(Ui.Stat("أقساط مقبوضة", Ui.M(report.TuitionReceived), "Success"));
        _summary.Children.Add(Ui.Stat("رسوم تسجيل", Ui.M(report.RegistrationFeesReceived), "Success"));
        _summary.Children.Add(Ui.Stat("مُرجع للمنسحبين", Ui.M(report.RefundsPaid), "Danger"));
        _summary.Children.Add(Ui.Stat("مصروف للمدرسين", Ui.M(report.TeacherPayouts), "Danger"));
        _summary.Children.Add(Ui.Stat("مصروفات", Ui.M(report.Expenses), "Danger"));
        _summary.Children.Add(Ui.Stat("صافي الصندوق", Ui.M(report.NetCash)));
        _summary.Children.Add(Ui.Stat("حصص المدرسين المستحقة", Ui.M(report.TeacherSharesAccrued)));
        // The tile colour follows the sign of the profit: -50 gives "Danger", while 0 or more
        // gives "Success".
        _summary.Children.Add(Ui.Stat("ربح المعهد", Ui.M(report.InstituteProfit), report.InstituteProfit < 0 ? "Danger" : "Success"));
        _receipts.ItemsSource = Svc.GetReceipts(_range.Start, _range.End);
    }
}
