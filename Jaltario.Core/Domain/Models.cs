namespace Jaltario.Core.Domain;

/// <summary>Who bears a discount or a refund between the institute and the teacher.</summary>
public enum CostBearer
{
    /// <summary>The institute and the teacher each take their own share of the discount.</summary>
    Proportional,
    /// <summary>The institute bears the whole discount; the teacher's share is unaffected by it.</summary>
    Institute,
    /// <summary>The teacher bears the whole discount; the institute's share is unaffected by it.</summary>
    Teacher
}

/// <summary>
/// Enum values are stored as integers, so reordering or inserting members changes the meaning of
/// rows already written.
/// </summary>
public enum EnrollmentStatus { Active, Completed, Withdrawn }

public enum ReceiptLineKind { Tuition, RegistrationFee }

/// <summary>The kind of one movement on a teacher's account.</summary>
public enum TeacherTxKind
{
    /// <summary>
    /// Stored as an integer like the other enums, so new kinds go at the end only.
    /// </summary>
    PaymentShare,
    ShareReversal,
    RefundCharge,
    Payout,
    PayoutReversal,
    Adjustment
}

public class Student
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? GuardianPhone { get; set; }
    public string? Notes { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; }

    public List<Enrollment> Enrollments { get; set; } = new();
}

public class Teacher
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public class Subject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
    /// <summary>Defaults, copied into an enrollment when it is created.</summary>
    public long DefaultPrice { get; set; }
    /// <summary>
    /// A percent from 0 to 100; ShareCalculator rejects anything outside that range.
    /// </summary>
    public decimal DefaultTeacherPercent { get; set; }
    public long DefaultRegistrationFee { get; set; }
    public bool IsMonthly { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Enrollment
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int SubjectId { get; set; }
    public Subject Subject { get; set; } = null!;
    public int TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;

    /// <summary>All amounts are exact: whole Iraqi dinars, integers only.</summary>
    public long Price { get; set; }
    public long Discount { get; set; }
    public CostBearer DiscountBearer { get; set; }
    /// <summary>
    /// A percent from 0 to 100, copied from the subject and checked when the entitlement is
    /// computed.
    /// </summary>
    public decimal TeacherPercent { get; set; }

    /// <summary>How much of <see cref="NetPrice"/> belongs to the teacher, fixed at enrollment.</summary>
    public long TeacherEntitlement { get; set; }

    /// <summary>Not part of the tuition entitlement; 0 means the subject has none.</summary>
    public long RegistrationFee { get; set; }

    /// <summary>A monthly-stream enrollment bills <see cref="MonthlyCharge"/>s instead of installments.</summary>
    public bool IsMonthly { get; set; }

    public EnrollmentStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? WithdrawnAt { get; set; }

    /// <summary>Due from the student when withdrawn.</summary>
    public long? SettledDue { get; set; }
    /// <summary>Set when a withdrawn student's leftover debt was forgiven rather than collected.</summary>
    public bool DebtWrittenOff { get; set; }
    public string? WithdrawalNote { get; set; }

    public List<Installment> Installments { get; set; } = new();
    public List<MonthlyCharge> MonthlyCharges { get; set; } = new();

    /// <summary>
    /// Never negative for an accepted enrollment, since ShareCalculator rejects a discount larger
    /// than the price.
    /// </summary>
    public long NetPrice => Price - Discount;
}

/// <summary>One charge in a monthly-stream enrollment. The unique (enrollment, month) keeps a retried create from doubling a charge.</summary>
public class MonthlyCharge
{
    public int Id { get; set; }
    public int EnrollmentId { get; set; }
    public Enrollment Enrollment { get; set; } = null!;
    /// <summary>
    /// Part of the unique (enrollment, month) key, so every charge for one month has to carry the
    /// same Month value or the index cannot catch a double.
    /// </summary>
    public DateTime Month { get; set; }
    public long Amount { get; set; }
}

/// <summary>One scheduled payment of an enrollment.</summary>
public class Installment
{
    public int Id { get; set; }
    public int EnrollmentId { get; set; }
    public Enrollment Enrollment { get; set; } = null!;
    public int Seq { get; set; }
    public DateTime DueDate { get; set; }
    public long Amount { get; set; }
    public bool IsCancelled { get; set; }
}

public class Receipt
{
    public int Id { get; set; }
    /// <summary>
    /// Kept unique by an index, so two receipts can never share a number.
    /// </summary>
    public int Number { get; set; }
    public DateTime Date { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public long Total { get; set; }
    public int UserId { get; set; }
    public string? Note { get; set; }
    /// <summary>Voiding never deletes; the row stays so the numbering stays gapless.</summary>
    public bool IsVoided { get; set; }
    public DateTime? VoidedAt { get; set; }
    public string? VoidReason { get; set; }
    public List<ReceiptLine> Lines { get; set; } = new();
}

public class ReceiptLine
{
    public int Id { get; set; }
    public int ReceiptId { get; set; }
    public Receipt Receipt { get; set; } = null!;
    public int EnrollmentId { get; set; }
    public Enrollment Enrollment { get; set; } = null!;
    public ReceiptLineKind Kind { get; set; }
    public long Amount { get; set; }
    /// <summary>
    /// The teacher's part of Amount, credited to the teacher's account by a PaymentShare movement.
    /// </summary>
    public long TeacherShare { get; set; }
    /// <summary>Paid after the enrollment was withdrawn.</summary>
    public bool AfterWithdrawal { get; set; }
}

public class Refund
{
    public int Id { get; set; }
    public int EnrollmentId { get; set; }
    public Enrollment Enrollment { get; set; } = null!;
    public DateTime Date { get; set; }
    public long TuitionAmount { get; set; }
    public CostBearer Bearer { get; set; }
    /// <summary>
    /// TeacherPortion and InstitutePortion split TuitionAmount; the registration fee is not part of
    /// that split.
    /// </summary>
    public long TeacherPortion { get; set; }
    public long InstitutePortion { get; set; }
    /// <summary>Refunded on its own, never folded into the tuition amount.</summary>
    public long RegistrationFeeAmount { get; set; }
    public int UserId { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// This is what the student gets back: tuition plus registration fee.
    /// </summary>
    public long Total => TuitionAmount + RegistrationFeeAmount;
}

/// <summary>One movement on a teacher's account.</summary>
public class TeacherTransaction
{
    public int Id { get; set; }
    public int TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
    public DateTime Date { get; set; }
    public TeacherTxKind Kind { get; set; }
    /// <summary>
    /// Whole dinars, like every other amount.
    /// </summary>
    public long Amount { get; set; }
    /// <summary>The receipt line a payment share was credited by, for tracing it back.</summary>
    public int? ReceiptLineId { get; set; }
    /// <summary>The refund a refund charge was taken for.</summary>
    public int? RefundId { get; set; }
    public int? EnrollmentId { get; set; }
    /// <summary>A reversal points at what it undoes.</summary>
    public int? ReversesId { get; set; }
    public bool IsVoided { get; set; }
    public int UserId { get; set; }
    public string? Note { get; set; }
}

public class ExpenseCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>An institute cost.</summary>
public class Expense
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public int CategoryId { get; set; }
    public ExpenseCategory Category { get; set; } = null!;
    public long Amount { get; set; }
    public string? Note { get; set; }
    public int UserId { get; set; }
    public bool IsVoided { get; set; }
    public string? VoidReason { get; set; }
}

public enum UserRole { Manager, Accountant }

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;

    public string RoleName => Role == UserRole.Manager ? "مدير" : "محاسب";
    public string StateName => IsActive ? "فعّال" : "موقوف";

    /// <summary>Grids and the Excel export show a user by this name.</summary>
    public override string ToString() => DisplayName;
}

public class AuditEntry
{
    public int Id { get; set; }
    public DateTime At { get; set; }
    public int UserId { get; set; }
    public User User { get; set; } = null!;
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
}

public class Setting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
