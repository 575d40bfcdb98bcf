namespace Jaltario.Core.Services;

/// <summary>صف مادة مع مدرسها وعدد طلابها الفعّالين.</summary>
public record SubjectRow(
    int Id, string Name, int TeacherId, string Teacher, bool IsMonthly,
    long DefaultPrice, decimal DefaultTeacherPercent, long DefaultRegistrationFee,
    bool IsActive, int ActiveStudents)
{
    public string TypeName => IsMonthly ? "شهري" : "كلي";
    /// <summary>How the enrolment form lists it: "مادة - مدرس".</summary>
    public string Display => $"{Name} - {Teacher}";
}
