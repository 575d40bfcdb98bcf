/*
 * Shapes an enrollment for the student's table, with each money figure read live from the attached
 * EnrollmentAccount; MonthlyChargeRow pairs one charged month with its paid part.
 */
namespace Jaltario.Core.Services;

using Jaltario.Core.Data;
using Jaltario.Core.Domain;

/// <summary>صف تسجيل في جدول الطالب مع ملخصه المالي.</summary>
public record EnrollmentRow(
    int EnrollmentId, int SubjectId, string Subject, string Teacher,
    EnrollmentStatus Status, string StatusName, DateTime StartDate, long Price,
    long Discount, string? DiscountBearerName, decimal TeacherPercent,
    EnrollmentAccount Account)
{
    public bool IsMonthly => Account.IsMonthly;
    public string TypeName => Account.IsMonthly ? "شهري" : "كلي";
    public long Credit => Account.Credit;
    public long NetPrice => Account.NetPrice;
    /// <summary>
    /// Paid is net of refunds, so 500 paid with 100 refunded shows 400.
    /// </summary>
    public long Paid => Account.TuitionPaid - Account.TuitionRefunded;
    public long Remaining => Account.TuitionRemaining;
    public long Overdue => Account.OverdueAmount;
    public long FeeRemaining => Account.RegistrationFeeRemaining;
}

/// <summary>شهر محتسب في اشتراك شهري وما سُدد منه.</summary>
public record MonthlyChargeRow(DateTime Month, long Amount, long PaidPortion)
{
    /// <summary>
    /// A month counts as paid once its paid portion reaches or passes the amount, so a zero amount
    /// counts as paid.
    /// </summary>
    public bool IsPaid => PaidPortion >= Amount;
}
