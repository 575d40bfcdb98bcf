/*
 * Checks the reporting queries over a fresh database: expenses and their voiding, the period
 * report and receipts, the debtors list and the dashboard. Each test posts enrolments, payments,
 * withdrawals, payouts and expenses through the service. It then compares the results with totals
 * worked by hand from a 40% teacher share on a 100000 subject.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;

namespace Jaltario.Core.Tests;

public class ReportTests
{
    [Fact]
    public void ExpenseIsListedVoidedOnceAndLeftOutOfTheTotals()
    {
        using var t = new TestDb();
        var rent = t.Service.GetExpenseCategories().First();
        t.Service.AddExpense(rent.Id, 200000, DateTime.Now, "إيجار الشهر", t.Manager);
        t.Service.AddExpense(rent.Id, 1000, DateTime.Now, null, t.Manager);
        Assert.Throws<AccountingException>(() => t.Service.AddExpense(rent.Id, 0, DateTime.Now, null, t.Manager));

        var second = t.Service.GetExpenses(DateTime.Today, DateTime.Today)[1];
        t.Service.VoidExpense(second.Id, "مكرر", t.Manager);
        Assert.Throws<AccountingException>(() => t.Service.VoidExpense(second.Id, "مرة ثانية", t.Manager));

        var rows = t.Service.GetExpenses(DateTime.Today, DateTime.Today);
        Assert.Equal([("إيجار", "المدير", false), ("إيجار", "المدير", true)], rows.Select(r => (r.Category, r.User, r.IsVoided)));
        Assert.Equal("مكرر", rows[1].VoidReason);
        // The voided 1000 row stays listed with its reason, but only the 200000 expense counts in
        // the report.
        Assert.Equal(200000, t.Service.GetPeriodReport(DateTime.Today, DateTime.Today).Expenses);
    }

    [Fact]
    public void PeriodReportAndReceiptsTakeOnlyWhatFallsInsideThePeriodsDays()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        // Eleven at night on the period's last day is inside it, while payments dated twenty days
        // back or today fall outside.
        var inside = DateTime.Today.AddDays(-1).AddHours(23);
        var e = t.LumpSum(t.Student(), subject, fee: 5000);
        t.Pay(e, 10000, date: DateTime.Today.AddDays(-20));
        t.Pay(e, 50000, fee: 5000, date: inside);
        t.Pay(e, 10000, date: DateTime.Today);
        var leaver = t.LumpSum(t.Student("سامي"), subject);
        t.Pay(leaver, 30000, date: inside);
        t.Service.Withdraw(leaver.Id, 10000, CostBearer.Proportional, 0, inside, null, t.Manager);
        t.Service.PayTeacher(subject.TeacherId, 5000, inside, null, t.Manager);
        t.Service.PayTeacher(subject.TeacherId, 2000, inside, null, t.Manager);
        t.Service.VoidTeacherPayout(t.Service.GetTeacherStatement(subject.TeacherId).Last(r => r.Kind == TeacherTxKind.Payout).Id, "خطأ", t.Manager);
        t.Service.AddExpense(t.Service.GetExpenseCategories()[0].Id, 3000, inside, null, t.Manager);

        var report = t.Service.GetPeriodReport(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(-1));

        // Tuition is the 50000 and 30000 paid inside the period; the withdrawal with 10000 due
        // against 30000 paid refunds 20000.
        Assert.Equal((80000L, 5000L, 20000L, 0L), (report.TuitionReceived, report.RegistrationFeesReceived, report.TuitionRefunded, report.RegistrationFeesRefunded));
        // Shares are 20000 on 50000 plus 12000 on 30000, less 8000, the teacher's 40% of the
        // refund; the voided 2000 payout is left out.
        Assert.Equal((5000L, 3000L, 20000L + 12000 - 8000), (report.TeacherPayouts, report.Expenses, report.TeacherSharesAccrued));
        // 80000 + 5000 − 20000 − 5000 − 3000 gives 57000 cash; 60000 net tuition − 24000 shares +
        // 5000 fees − 3000 expenses gives 38000, with payouts not counted.
        Assert.Equal((57000L, 38000L), (report.NetCash, report.InstituteProfit));
        var receipts = t.Service.GetReceipts(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(-1));
        Assert.Equal(["قسط رياضيات 50,000، رسم تسجيل رياضيات 5,000", "قسط رياضيات 30,000"], receipts.Select(r => r.Details));
        Assert.Equal(("علي", "المدير", 55000L), (receipts[0].Student, receipts[0].User, receipts[0].Total));
    }

    [Fact]
    public void DebtorsListEveryEnrolmentStillOwingOverdueFirst()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var late = t.LumpSum(t.Student(), subject, plan: [(-10, 40000), (20, 60000)]);
        t.Pay(late, 10000);
        var onTime = t.LumpSum(t.Student("سامي"), subject, plan: [(10, 100000)]);
        t.Pay(t.LumpSum(t.Student("هدى"), subject), 100000);
        var leaver = t.LumpSum(t.Student("نور"), subject);
        t.Pay(leaver, 10000);
        t.Service.Withdraw(leaver.Id, 30000, CostBearer.Proportional, 0, DateTime.Today, null, t.Manager);

        var debtors = t.Service.GetDebtors(DateTime.Today);

        // The late enrolment owes 90000 with 30000 overdue (40000 due less 10000 paid) and its
        // past instalment as next date; the leaver's 20000 debt is all overdue with no date; the
        // paid-up one is absent.
        Assert.Equal([(late.Id, 90000L, 30000L, (DateTime?)DateTime.Today.AddDays(-10)), (leaver.Id, 20000L, 20000L, null),
            (onTime.Id, 100000L, 0L, DateTime.Today.AddDays(10))], debtors.Select(d => (d.EnrollmentId, d.Remaining, d.Overdue, d.NextDueDate)));
    }

    [Fact]
    public void DashboardGivesTodayTheMonthAndWhatIsOwedNow()
    {
        using var t = new TestDb();
        var today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);
        var math = t.Subject();
        var art = t.Subject(price: 50000, name: "رسم");
        var ali = t.Student();
        var first = t.LumpSum(ali, math, plan: [(-40, 30000), (40, 70000)]);
        t.LumpSum(ali, art, plan: [(40, 50000)]);
        var paidUp = t.LumpSum(t.Student("سامي"), art);
        var leaver = t.LumpSum(t.Student("هدى"), math);
        t.Service.Withdraw(leaver.Id, 0, CostBearer.Proportional, 0, today, null, t.Manager);
        t.Pay(first, 10000, date: today.AddHours(9));
        t.Pay(paidUp, 50000, date: today.AddDays(-3));
        t.Pay(first, 5000, date: today.AddDays(-15));
        t.Service.PayTeacher(art.TeacherId, 25000, today.AddHours(10), null, t.Manager);
        t.Service.AddExpense(t.Service.GetExpenseCategories()[0].Id, 1500, today.AddHours(11), null, t.Manager);

        var d = t.Service.GetDashboard(today);

        Assert.Equal((10000L, 26500L), (d.Today.CashIn, d.Today.CashOut));
        // The month takes 10000 + 50000 but not the 5000 dated in the previous month, and 40% of
        // 60000 gives 24000.
        Assert.Equal((60000L, 1500L, 24000L), (d.Month.CashIn, d.Month.Expenses, d.Month.TeacherSharesAccrued));
        // The withdrawn student drops out of the counts; 135000 is 85000 left on the first plan
        // plus the unpaid 50000, and 15000 is the past 30000 instalment less 15000 paid.
        Assert.Equal((2, 3, 135000L, 15000L), (d.ActiveStudents, d.ActiveEnrollments, d.TotalRemaining, d.TotalOverdue));
        // Each subject has its own teacher: the first earned 6000 with nothing paid out, while the
        // art teacher earned 20000 but received 25000.
        Assert.Equal((6000L, 5000L), (d.OwedToTeachers, d.TeachersOweInstitute));
    }
}
