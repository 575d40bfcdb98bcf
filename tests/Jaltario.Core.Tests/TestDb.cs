using Jaltario.Core.Data;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;
using Microsoft.Data.Sqlite;

namespace Jaltario.Core.Tests;

/// <summary>A fresh encrypted database file, the service over it, and a signed-in manager.</summary>
internal sealed class TestDb : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"jaltario-{Guid.NewGuid():N}.db");
    public JaltarioDbFactory Factory { get; }
    public InstituteService Service { get; }
    public User Manager { get; } = null!;

    public TestDb(bool withManager = true)
    {
        Factory = new JaltarioDbFactory(Path, "test-key");
        Factory.EnsureCreated();
        Service = new InstituteService(Factory);
        if (withManager)
            Manager = Service.CreateUser("manager", "المدير", "secret", UserRole.Manager);
    }

    /// <summary>A teacher and one subject of theirs, saved as the teachers page saves them.</summary>
    public Subject Subject(bool monthly = false, long price = 100000, decimal percent = 40, long fee = 0, string name = "رياضيات")
    {
        var teacher = Service.SaveTeacher(new Teacher { Name = "مدرس " + name }, Manager);
        return Service.SaveSubject(new Subject
        {
            Name = name, TeacherId = teacher.Id, IsMonthly = monthly, DefaultPrice = price,
            DefaultTeacherPercent = percent, DefaultRegistrationFee = fee
        }, Manager);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(Path) + "*"))
            File.Delete(file);
    }
}
