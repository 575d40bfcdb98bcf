namespace Jaltario.Core.Services;

using Jaltario.Core.Data;
using Jaltario.Core.Domain;

/// <summary>صف طالب في القائمة مع ملخصه.</summary>
public record StudentRow(
    int Id, string Name, string Phone, string GuardianPhone,
    string? Notes, bool IsArchived, int ActiveSubjects);
