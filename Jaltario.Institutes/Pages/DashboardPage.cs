// الرئيسية — شاشة افتتاحية موجزة: ما هو مطلوب الآن فقط.
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Services;

namespace Jaltario.Institutes.Pages;

public class DashboardPage : UserControl
{
    public DashboardPage()
    {
        // All figures come from one dashboard snapshot for today's date, read once here in the
        // constructor; nothing on the page reads it again, so only a new instance shows updated
        // numbers.
        var d = Session.Service.GetDashboard(DateTime.Today);

        var root = new StackPanel();
        string name = Session.Service.GetSetting("InstituteName", "");
        // An empty or missing InstituteName setting falls back to the generic home title.
        var title = Ui.Text(string.IsNullOrEmpty(name) ? "الرئيسية" : name, 22, true, "Primary");
        title.Margin = new System.Windows.Thickness(0, 0, 0, 4);
        root.Children.Add(title);
        var date = Ui.Text(DateTime.Today.ToString("yyyy/MM/dd"), 13, brush: "Muted");
        date.Margin = new System.Windows.Thickness(0, 0, 0, 16);
        root.Children.Add(date);

        root.Children.Add(Section("اليوم"));
        root.Children.Add(Stats(
            Ui.Stat("المقبوض", Ui.M(d.Today.CashIn), "Success"),
            Ui.Stat("المصروف (مدرسون + مصروفات + إرجاع)", Ui.M(d.Today.CashOut), "Danger"),
            Ui.Stat("صافي الصندوق", Ui.M(d.Today.NetCash))));

        root.Children.Add(Section("هذا الشهر"));
        root.Children.Add(Stats(
            Ui.Stat("المقبوض", Ui.M(d.Month.CashIn), "Success"),
            Ui.Stat("المصروفات", Ui.M(d.Month.Expenses), "Danger"),
            Ui.Stat("حصص المدرسين", Ui.M(d.Month.TeacherSharesAccrued))));

        root.Children.Add(Section("الوضع الحالي"));
        // Overdue instalments and teacher advances switch to the Danger brush only when strictly
        // positive; zero or negative values stay in Primary.
        root.Children.Add(Stats(
            Ui.Stat("طلاب فعّالون", d.ActiveStudents.ToString()),
            Ui.Stat("اشتراكات فعّالة", d.ActiveEnrollments.ToString()),
            Ui.Stat("المتبقي على الطلاب", Ui.M(d.TotalRemaining)),
            Ui.Stat("أقساط متأخرة", Ui.M(d.TotalOverdue), d.TotalOverdue > 0 ? "Danger" : "Primary"),
            Ui.Stat("مستحق للمدرسين", Ui.M(d.OwedToTeachers)),
            Ui.Stat("سلف على المدرسين", Ui.M(d.TeachersOweInstitute), d.TeachersOweInstitute > 0 ? "Danger" : "Primary")));

        // The stacked sections sit inside a ScrollViewer, so the page scrolls vertically when the
        // card rows are taller than the window.
        Content = new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = root };
    }

    private static System.Windows.Controls.TextBlock Section(string text)
    {
        var block = Ui.Text(text, 15, true);
        block.Margin = new System.Windows.Thickness(0, 6, 0, 10);
        return block;
    }

    /// <summary>
    /// Each group of cards goes into a WrapPanel, so cards move onto a new line when the page is
    /// narrower than the group instead of being clipped.
    /// </summary>
    private static System.Windows.Controls.WrapPanel Stats(params UIElement[] cards)
    {
        var panel = new System.Windows.Controls.WrapPanel();
        foreach (var card in cards) panel.Children.Add(card);
        return panel;
    }
}
