using Jaltario.Core.Domain;

namespace Jaltario.Core.Services;

/// <summary>A teacher's running balance: shares earned minus payouts.</summary>
public record TeacherBalanceRow(
    int TeacherId, string Name, bool IsActive, long Balance);

/// <summary>One line in a teacher's statement.</summary>
public record TeacherStatementRow(
    int Id, DateTime Date, TeacherTxKind Kind, string KindName,
    long Amount, long BalanceAfter, string? Note, bool IsVoided);

/// <summary>A student with money outstanding — one enrolment.</summary>
public record DebtorRow(
    int EnrollmentId, int StudentId, string Student, string? Phone,
    string Subject, string Teacher, EnrollmentStatus Status,
    long Remaining, long Overdue, DateTime? NextDueDate);

/// <summary>A period's cash movements and profit.</summary>
public record PeriodReport(
    DateTime From, DateTime To,
    long TuitionReceived, long RegistrationFeesReceived,
    long TuitionRefunded, long RegistrationFeesRefunded,
    long TeacherPayouts, long Expenses,
    long TeacherSharesAccrued)
{
    /// <summary>
    /// Both refund kinds count as cash paid out, so CashOut includes them here rather than netting
    /// them against CashIn; with 500 received and 100 refunded, CashIn stays 500.
    /// </summary>
    public long RefundsPaid => TuitionRefunded + RegistrationFeesRefunded;

    /// <summary>
    /// Only received amounts count here; refunds are never subtracted.
    /// </summary>
    public long CashIn => TuitionReceived + RegistrationFeesReceived;
    /// <summary>
    /// Teacher payouts count as cash out, but InstituteProfit uses accrued shares instead, so
    /// paying a teacher late changes NetCash but not profit.
    /// </summary>
    public long CashOut => RefundsPaid + TeacherPayouts + Expenses;

    /// <summary>Money actually received minus money actually paid out. This is about cash only; it is not the institute's profit.</summary>
    public long NetCash => CashIn - CashOut;

    /// <summary>Net tuition minus teacher shares, plus net registration fees, minus expenses.</summary>
    public long InstituteProfit =>
        TuitionReceived - TuitionRefunded - TeacherSharesAccrued +
        RegistrationFeesReceived - RegistrationFeesRefunded - Expenses;
}
