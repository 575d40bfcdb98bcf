/*
 * Covers withdrawing from an enrolment: splitting the tuition refund by cost bearer and charging
 * it to the teacher, fee refunds, debt left when less was paid than is due, and limits on the due
 * amount. Subjects default to 100000 at 40%.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Core.Tests;

public class WithdrawalTests
{
    [Fact]
    public void RefundIsSplitByEachBearerAndChargedToTheTeacher()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var results = new List<WithdrawalResult>();
        foreach (var bearer in new[] { CostBearer.Proportional, CostBearer.Institute, CostBearer.Teacher })
        {
            var e = t.LumpSum(t.Student(bearer.ToString()), subject, discount: 10000);
            t.Pay(e, 60000);
            // Net price is 90000 with 60000 paid and 45000 due, so each withdrawal refunds 15000.
            results.Add(t.Service.Withdraw(e.Id, 45000, bearer, 0, DateTime.Today, "انتقل", t.Manager));
        }

        // Proportional puts 40%, 6000, on the teacher; Institute puts none; Teacher puts all
        // 15000.
        Assert.Equal([(15000L, 6000L, 9000L), (15000L, 0L, 15000L), (15000L, 15000L, 0L)],
            results.Select(r => (r.TuitionRefund, r.TeacherPortion, r.InstitutePortion)));
        // Each enrolment accrued 24000, 40% of 60000, before the teacher portions were taken back.
        Assert.Equal(3 * 24000 - 6000 - 15000, t.TeacherTotal(subject.TeacherId));
        var row = t.Service.GetStudentEnrollments(t.Service.GetStudents().First().Id).Single();
        Assert.Equal(("منسحب", 45000L, 0L, 0L), (row.StatusName, row.Paid, row.Remaining, row.Overdue));
        Assert.All(t.Service.GetInstallments(row.EnrollmentId), i => Assert.True(i.IsCancelled));
    }

    [Fact]
    public void FeeIsRefundedUpToWhatWasPaid()
    {
        using var t = new TestDb();
        var e = t.LumpSum(t.Student(), t.Subject(), fee: 5000);
        t.Pay(e, 10000, fee: 5000);

        Assert.Throws<AccountingException>(() => t.Service.Withdraw(e.Id, 10000, CostBearer.Institute, 5001, DateTime.Today, null, t.Manager));
        var result = t.Service.Withdraw(e.Id, 10000, CostBearer.Institute, 2000, DateTime.Today, null, t.Manager);

        // Due 10000 equals the tuition paid, so nothing is refunded or owed; only 2000 of the fee
        // goes back, and 5001 exceeds the 5000 paid.
        Assert.Equal((0L, 2000L, 0L), (result.TuitionRefund, result.RegistrationFeeRefund, result.RemainingDebt));
        Assert.Equal(2000, t.Row(e).Account.RegistrationFeeRefunded);
    }

    [Fact]
    public void DebtLeftBySettlementIsCollectedLater()
    {
        using var t = new TestDb();
        var subject = t.Subject(price: 90000);
        var e = t.LumpSum(t.Student(), subject);
        t.Pay(e, 20000);

        // 45000 due against 20000 paid leaves 25000, all overdue, and a payment above it is
        // refused.
        Assert.Equal(25000, t.Service.Withdraw(e.Id, 45000, CostBearer.Proportional, 0, DateTime.Today, null, t.Manager).RemainingDebt);
        Assert.Equal((25000L, 25000L), (t.Row(e).Remaining, t.Row(e).Overdue));
        Assert.Throws<AccountingException>(() => t.Pay(e, 25001));
        var line = t.Pay(e, 25000).Lines.Single();

        Assert.True(line.AfterWithdrawal);
        // The settlement payment still earns 40%, 10000, which with the 8000 from the first
        // payment makes 18000.
        Assert.Equal(10000, line.TeacherShare);
        Assert.Equal(0, t.Row(e).Remaining);
        Assert.Equal(18000, t.TeacherTotal(subject.TeacherId));
    }

    [Fact]
    public void DueAboveTheLimitAndASecondWithdrawalAreRefused()
    {
        using var t = new TestDb();
        var lumpSum = t.LumpSum(t.Student(), t.Subject(price: 90000));
        var monthly = t.Monthly(t.Student("سامي"), t.Subject(monthly: true, price: 25000, name: "لغة"), monthsAgo: 1);

        Assert.Throws<AccountingException>(() => t.Service.Withdraw(lumpSum.Id, 90001, CostBearer.Proportional, 0, DateTime.Today, null, t.Manager));
        // Started a month ago at 25000, the monthly enrolment accepts 50000 due but not 50001;
        // once it is withdrawn, a second withdrawal is refused.
        Assert.Throws<AccountingException>(() => t.Service.Withdraw(monthly.Id, 50001, CostBearer.Proportional, 0, DateTime.Today, null, t.Manager));
        Assert.Equal(50000, t.Service.Withdraw(monthly.Id, 50000, CostBearer.Proportional, 0, DateTime.Today, null, t.Manager).RemainingDebt);
        Assert.Throws<AccountingException>(() => t.Service.Withdraw(monthly.Id, 0, CostBearer.Proportional, 0, DateTime.Today, null, t.Manager));
        Assert.Equal(EnrollmentStatus.Withdrawn, t.Row(monthly).Status);
    }
}
