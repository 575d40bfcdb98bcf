/*
 * Follows one teacher's account as payments, payouts, adjustments and voids are posted, checking
 * the running statement, the balance list and the period sheet. A 30000 payment on a 100000
 * subject at 40% gives the 12000 share the figures start from.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;

namespace Jaltario.Core.Tests;

public class TeacherAccountTests
{
    [Fact]
    public void PayoutsAdjustmentsAndVoidsMoveTheBalanceStatedByRunningBalance()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var teacherId = subject.TeacherId;
        t.Pay(t.LumpSum(t.Student(), subject), 30000);

        t.Service.PayTeacher(teacherId, 20000, DateTime.Now, null, t.Manager);
        // 12000 share less the 20000 payout leaves −8000.
        Assert.Equal(-8000, t.Service.GetTeacherBalances().Single().Balance);
        t.Service.AdjustTeacher(teacherId, 5000, DateTime.Now, "مكافأة", t.Manager);
        t.Service.AdjustTeacher(teacherId, -2000, DateTime.Now, "غياب", t.Manager);
        Assert.Throws<AccountingException>(() => t.Service.PayTeacher(teacherId, 0, DateTime.Now, null, t.Manager));
        Assert.Throws<AccountingException>(() => t.Service.AdjustTeacher(teacherId, 0, DateTime.Now, "لا شيء", t.Manager));

        var payout = t.Service.GetTeacherStatement(teacherId).Single(r => r.Kind == TeacherTxKind.Payout);
        t.Service.VoidTeacherPayout(payout.Id, "خطأ", t.Manager);
        Assert.Throws<AccountingException>(() => t.Service.VoidTeacherPayout(payout.Id, "مرة ثانية", t.Manager));
        // Index 0 is the share row, which cannot be voided as a payout.
        var share = t.Service.GetTeacherStatement(teacherId)[0];
        Assert.Throws<AccountingException>(() => t.Service.VoidTeacherPayout(share.Id, "ليس صرفاً", t.Manager));

        var statement = t.Service.GetTeacherStatement(teacherId);
        // Adjustments take −8000 to −3000 then −5000; voiding appends a +20000 reversal reaching
        // 15000, while the payout keeps its own balance and is only flagged.
        Assert.Equal([("حصة من قسط طالب", 12000L), ("صرف / سلفة", -8000L), ("تعديل من الإدارة", -3000L), ("تعديل من الإدارة", -5000L), ("إلغاء صرف", 15000L)],
            statement.Select(r => (r.KindName, r.BalanceAfter)));
        Assert.True(statement[1].IsVoided);
        Assert.Equal(15000, t.Service.GetTeacherBalances().Single().Balance);
    }

    [Fact]
    public void PeriodSheetEndsOnTheBalanceAtItsEndAndTheWholeHistoryOnTodays()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var teacherId = subject.TeacherId;
        var e = t.LumpSum(t.Student(), subject);
        DateTime Day(int days) => DateTime.Today.AddDays(days).AddHours(10);
        t.Pay(e, 30000, date: Day(-40));
        t.Service.PayTeacher(teacherId, 5000, Day(-35), null, t.Manager);
        t.Pay(e, 20000, date: Day(-10));
        t.Service.PayTeacher(teacherId, 7000, Day(-5), "دفعة", t.Manager);
        t.Service.AdjustTeacher(teacherId, 1000, Day(-3), "مكافأة", t.Manager);
        t.Service.PayTeacher(teacherId, 3000, Day(-2), null, t.Manager);
        // At this point the last statement row is the 3000 payout of two days ago.
        t.Service.VoidTeacherPayout(t.Service.GetTeacherStatement(teacherId).Last().Id, "خطأ", t.Manager);
        t.Pay(e, 10000, date: Day(0));

        var sheet = t.Service.GetTeacherSheet(teacherId, Day(-15), Day(-1));

        var row = Assert.Single(sheet.Students);
        // Paid and share count only the 20000 inside the period, while the 40000 remaining already
        // deducts today's 10000.
        Assert.Equal((20000L, 8000L, 40000L, 1), (row.Paid, row.TeacherShare, row.Remaining, row.RemainingInstallments));
        Assert.Equal([7000L], sheet.Payouts.Select(p => p.Amount));
        // The previous balance is 12000 − 5000; other movements are the +1000 adjustment and the
        // voided 3000 payout, whose reversal falls after the period: 7000 + 8000 − 7000 − 2000 =
        // 6000.
        Assert.Equal((7000L, -2000L, 6000L), (sheet.PreviousBalance, sheet.OtherMovements, sheet.FinalAmount));

        var whole = t.Service.GetTeacherSheet(teacherId, new DateTime(2000, 1, 1), DateTime.Today);
        Assert.Equal((60000L, 24000L, 0L), (whole.TotalPaid, whole.TotalShare, whole.PreviousBalance));
        Assert.Equal([5000L, 7000L], whole.Payouts.Select(p => p.Amount));
        // Over the whole history the void nets to zero: 24000 − 12000 + 1000 = 13000.
        Assert.Equal(t.Service.GetTeacherBalances().Single().Balance, whole.FinalAmount);
    }
}
