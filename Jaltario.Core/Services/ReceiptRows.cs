namespace Jaltario.Core.Services;

using Jaltario.Core.Domain;

/// <summary>قائمة الإيصالات.</summary>
public record ReceiptRow(
    int Id, int Number, DateTime Date, int StudentId, string Student,
    long Total, string Details, bool IsVoided, string? VoidReason, string User);

/// <summary>سطر مادة في طباعة الإيصال.</summary>
public record ReceiptPrintLine(
    string Subject, string Kind, long Amount, long RemainingAfter);

/// <summary>وصل قبض جاهز للطباعة.</summary>
public record ReceiptPrint(
    int Id, int Number, DateTime Date, string Student, long Total, string? Note,
    string User, bool IsVoided, IReadOnlyList<ReceiptPrintLine> Lines);
