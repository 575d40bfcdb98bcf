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

/// <summary>An expense as the expenses page lists it.</summary>
public record ExpenseRow(
    int Id, DateTime Date, string Category, long Amount, string? Note,
    string User, bool IsVoided, string? VoidReason);

/// <summary>The dashboard's figures: today, this month so far, and where things stand now.</summary>
public record DashboardSummary(
    PeriodReport Today, PeriodReport Month,
    int ActiveStudents, int ActiveEnrollments,
    long TotalRemaining, long TotalOverdue,
    long OwedToTeachers, long TeachersOweInstitute);

/// <summary>One enrolment on a teacher's account sheet: what its student paid in the period.</summary>
public record TeacherSheetRow(
    int EnrollmentId, string Student, string Subject, string StatusName,
    long Paid, long Remaining, int RemainingInstallments, long TeacherShare);

/// <summary>One payout the teacher received in the period, as a positive amount.</summary>
public record TeacherPayoutRow(int Id, DateTime Date, long Amount, string? Note);

/// <summary>A teacher's account sheet for a period.</summary>
public record TeacherSheet(
    string Teacher, DateTime From, DateTime To,
    IReadOnlyList<TeacherSheetRow> Students, IReadOnlyList<TeacherPayoutRow> Payouts,
    long PreviousBalance, long OtherMovements)
{
    public long TotalPaid => Students.Sum(s => s.Paid);
    public long TotalRemaining => Students.Sum(s => s.Remaining);
    public long TotalShare => Students.Sum(s => s.TeacherShare);
    public long TotalReceived => Payouts.Sum(p => p.Amount);

    /// <summary>The balance at the end of the period: shares, plus what came before and other movements, less payouts.</summary>
    public long FinalAmount => TotalShare + PreviousBalance + OtherMovements - TotalReceived;
}
