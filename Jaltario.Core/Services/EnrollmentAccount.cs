using Jaltario.Core.Domain;

namespace Jaltario.Core.Services;

/// <summary>
/// One enrollment's live account, derived from the ledger.
///
/// Account model:
///   NetPrice        = what the student owes on the contract
///   TuitionRemaining = what the student still owes on the contract (installments)
///   OverdueAmount   = amounts of due installments the student has NOT fully paid
///   RegistrationFee = separate charge
/// </summary>
public record EnrollmentAccount(
    int EnrollmentId,
    EnrollmentStatus Status,
    long NetPrice,            // current NetPrice (post any discount edit)
    long TuitionPaid,
    long TuitionRefunded,
    long TeacherCredited,     // teacher receivable credited so far
    long RegistrationFee,     // roster fee
    long RegistrationFeePaid,
    long RegistrationFeeRefunded,
    long TuitionRemaining,    // what they still owe
    long OverdueAmount,       // unsatisfied-overdue installment amounts
    bool IsMonthly = false,
    long Charged = 0,
    long Credit = 0,
    int UnpaidMonths = 0,
    DateTime? FirstUnpaidMonth = null)
{
    /// <summary>
    /// Clamped at zero, so an overpayment of the fee never shows as a negative amount owed. For
    /// example, a fee of 5000 with 6000 paid gives 0. Refunds are not subtracted from the amount
    /// paid here.
    /// </summary>
    public long RegistrationFeeRemaining =>
        Math.Max(0, RegistrationFee - RegistrationFeePaid);
}
