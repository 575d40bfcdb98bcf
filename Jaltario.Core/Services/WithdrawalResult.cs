namespace Jaltario.Core.Services;

/// <summary>Result of a withdrawal refund calculation.</summary>
public record WithdrawalResult(
    long TuitionRefund,
    long TeacherPortion,
    long InstitutePortion,
    long RegistrationFeeRefund,
    long RemainingDebt);
