/*
 * Tests enrolment pricing and each cost bearer's teacher entitlement, and how receipts split
 * payments into teacher shares. It also covers overdue amounts, the checks on payment lines,
 * monthly charges and the figures on a printed receipt.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Core.Tests;

public class EnrollmentAndPaymentTests
{
    [Fact]
    public void LumpSumTakesEachBearersEntitlementAndInstalmentsMustAddUpToTheNetPrice()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var student = t.Student();
        // The price is 100000 with a 10000 discount, so the net price is 90000, and the teacher
        // percent is 40. The plan dates run monthly from today.
        EnrollRequest Request(CostBearer bearer, params long[] plan) => new(student.Id, subject.Id, 100000, 10000, bearer, 40, 0,
            DateTime.Today, plan.Select((amount, i) => new InstallmentPlan(DateTime.Today.AddMonths(i), amount)).ToList());

        // 50000 plus 30000 is 80000, which is not the 90000 net price, so the enrolment is
        // refused.
        Assert.Throws<AccountingException>(() => t.Service.Enroll(Request(CostBearer.Proportional, 50000, 30000), t.Manager));
        var enrolled = new[] { CostBearer.Proportional, CostBearer.Institute, CostBearer.Teacher }
            .Select(b => t.Service.Enroll(Request(b, 30000, 60000), t.Manager)).ToList();

        // Proportional gives 40% of 90000, which is 36000. Institute gives 40% of the full 100000,
        // which is 40000. Teacher gives 40000 minus the whole 10000 discount, which is 30000.
        Assert.Equal([36000L, 40000, 30000], enrolled.Select(e => e.TeacherEntitlement));
        var row = t.Row(enrolled[0]);
        Assert.Equal((90000L, 90000L, "كلي", "فعّال", subject.TeacherId), (row.NetPrice, row.Remaining, row.TypeName, row.StatusName, enrolled[0].TeacherId));
        Assert.Equal([(1, 30000L), (2, 60000L)], t.Service.GetInstallments(row.EnrollmentId).Select(i => (i.Seq, i.Amount)));
    }

    [Fact]
    public void SharesOfTwoReceiptsAddUpToTheEntitlementAndNumbersFollowEachOther()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var e = t.LumpSum(t.Student(), subject, discount: 10000);

        var first = t.Pay(e, 33333);
        var second = t.Pay(e, 56667);

        Assert.Equal(second.Number, first.Number + 1);
        // 33333 times 0.4 rounds to 13333, and the second share is 22667, so the two add up to
        // exactly 36000.
        Assert.Equal((13333L, 22667L), (first.Lines.Single().TeacherShare, second.Lines.Single().TeacherShare));
        Assert.Equal(36000, t.TeacherTotal(subject.TeacherId));
        // After 90000 is paid nothing remains, so even 1 more is refused.
        Assert.Throws<AccountingException>(() => t.Pay(e, 1));
        var row = t.Row(e);
        Assert.Equal((90000L, 0L, 36000L), (row.Paid, row.Remaining, row.Account.TeacherCredited));
    }

    [Fact]
    public void OverdueCountsUnpaidInstalmentsDueBeforeToday()
    {
        using var t = new TestDb();
        var e = t.LumpSum(t.Student(), t.Subject(price: 90000), plan: [(-60, 30000), (0, 30000), (30, 30000)]);

        // Only the instalment due 60 days ago counts as overdue; the one due today does not.
        Assert.Equal(30000, t.Row(e).Overdue);
        t.Pay(e, 20000);

        var row = t.Row(e);
        // The 20000 goes to the oldest instalment first, leaving 10000 of it overdue and 70000
        // remaining.
        Assert.Equal((70000L, 10000L), (row.Remaining, row.Overdue));
    }

    [Fact]
    public void PaymentLinesAreRefusedOverTheFeeOwedAtZeroOrForAnotherStudent()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var e = t.LumpSum(t.Student(), subject, fee: 5000);
        var other = t.LumpSum(t.Student("سامي"), subject);

        t.Pay(e, 0, fee: 3000);
        // 3000 of the 5000 fee is paid, so 2001 is one over the 2000 still owed.
        Assert.Throws<AccountingException>(() => t.Pay(e, 0, fee: 2001));
        Assert.Throws<AccountingException>(() => t.Service.ReceivePayment(e.StudentId, DateTime.Now,
            [new PaymentLine(other.Id, ReceiptLineKind.Tuition, 1000)], null, t.Manager));
        Assert.Throws<AccountingException>(() => t.Service.ReceivePayment(e.StudentId, DateTime.Now,
            [new PaymentLine(e.Id, ReceiptLineKind.Tuition, 0)], null, t.Manager));
        t.Pay(e, 0, fee: 2000);

        Assert.Equal((0L, 5000L), (t.Row(e).FeeRemaining, t.Row(e).Account.RegistrationFeePaid));
        // Registration fees give the teacher nothing.
        Assert.Equal(0, t.TeacherTotal(subject.TeacherId));
    }

    [Fact]
    public void MonthlyIsChargedEachMonthPaidAheadAndOneMonthChanged()
    {
        using var t = new TestDb();
        var subject = t.Subject(monthly: true, price: 25000);
        var e = t.Monthly(t.Student(), subject, monthsAgo: 2, firstMonth: 10000);
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // The first month is charged 10000 and the later months are charged the 25000 price, up to
        // and including this month.
        Assert.Equal([(thisMonth.AddMonths(-2), 10000L), (thisMonth.AddMonths(-1), 25000L), (thisMonth, 25000L)],
            t.Service.GetMonthlyCharges(e.Id).Select(m => (m.Month, m.Amount)));
        var before = t.Row(e).Account;
        // 10000 plus 25000 plus 25000 is 60000 charged. Only the two past months are overdue,
        // which is 35000.
        Assert.Equal((60000L, 60000L, 35000L, 3), (before.Charged, before.TuitionRemaining, before.OverdueAmount, before.UnpaidMonths));

        // The teacher's 40% is taken on the whole 70000, which is 28000, including the 10000
        // beyond the charges that remains as credit.
        Assert.Equal(28000, t.Pay(e, 70000).Lines.Single().TeacherShare);
        var after = t.Row(e).Account;
        Assert.Equal((0L, 0L, 10000L), (after.TuitionRemaining, after.OverdueAmount, after.Credit));
        Assert.All(t.Service.GetMonthlyCharges(e.Id), m => Assert.True(m.IsPaid));

        var classmate = t.Monthly(t.Student("سامي"), subject);
        // A date ten days into the month selects that month. Setting it to 0 raises the credit
        // from 10000 to 35000.
        t.Service.SetMonthAmount(e.Id, thisMonth.AddDays(9), 0, false, t.Manager);
        Assert.Equal(35000, t.Row(e).Credit);
        // With true, the change made on the classmate also sets this enrolment's current month to
        // 5000.
        t.Service.SetMonthAmount(classmate.Id, thisMonth, 5000, true, t.Manager);
        Assert.Equal(5000, t.Service.GetMonthlyCharges(e.Id).Last().Amount);
        Assert.Equal(5000, t.Row(classmate).Remaining);
        // 25001, one above the subject's 25000 price, is refused.
        Assert.Throws<AccountingException>(() => t.Service.SetMonthAmount(e.Id, thisMonth, 25001, false, t.Manager));
    }

    [Fact]
    public void PrintedReceiptShowsWhatRemainedRightAfterIt()
    {
        using var t = new TestDb();
        var e = t.LumpSum(t.Student(), t.Subject(price: 90000, name: "كيمياء"), fee: 5000);
        var first = t.Pay(e, 30000, fee: 5000);
        t.Pay(e, 20000);

        var print = t.Service.GetReceiptForPrint(first.Id);

        // The total is 30000 tuition plus 5000 fee, which is 35000.
        Assert.Equal((first.Number, 35000L, "علي", "المدير"), (print.Number, print.Total, print.Student, print.User));
        // The remaining figures are those right after the first receipt: 90000 minus 30000 leaves
        // 60000, and the fee leaves 0. The later 20000 payment does not change them.
        Assert.Equal([new ReceiptPrintLine("كيمياء", "قسط", 30000, 60000), new ReceiptPrintLine("كيمياء", "رسم تسجيل", 5000, 0)], print.Lines);
        // A receipt id that does not exist is refused.
        Assert.Throws<AccountingException>(() => t.Service.GetReceiptForPrint(999));
    }
}
