using Jaltario.Core.Domain;

namespace Jaltario.Core.Services;

/// <summary>
/// ONE installment: due date + amount (whole dinars). The amount is an explicit
/// per-installment value — never derived as Net / count (integer division drops
/// the remainder).
/// </summary>
public record InstallmentPlan(DateTime DueDate, long Amount);

/// <summary>
/// Everything needed to enroll a student into a (teacher, subject) from the
/// UI — the plan is ENTERED, while the snapshot numbers (Price, Discount,
/// DiscountBearer, TeacherPercent, RegistrationFee) are captured AT ENROLLMENT
/// from the catalog/system defaults. The caller passes
/// those snapshot values explicitly; no hidden mutable default capture.
/// </summary>
public record EnrollRequest(
    int StudentId,
    int SubjectId,
    long Price,
    long Discount,
    CostBearer DiscountBearer,
    decimal TeacherPercent,
    long RegistrationFee,
    DateTime StartDate,
    IReadOnlyList<InstallmentPlan> Installments,
    // the enrolled month's share (null when not given)
    long? FirstMonthAmount = null);

/// <summary>
/// ONE recorded payment: WHICH enrollment's account it belongs to, the charge
/// kind (ReceiptLineKind), and the amount in whole dinars.
/// </summary>
public record PaymentLine(int EnrollmentId, ReceiptLineKind Kind, long Amount);
