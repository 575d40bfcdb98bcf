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

    public Student Student(string name = "علي") => Service.SaveStudent(new Student { Name = name }, Manager);

    /// <summary>A lump sum at the subject's price, by the given instalments (days from today; one due today when none).</summary>
    public Enrollment LumpSum(Student student, Subject subject, long discount = 0, long fee = 0, params (int Days, long Amount)[] plan)
        => Service.Enroll(new EnrollRequest(student.Id, subject.Id, subject.DefaultPrice, discount, CostBearer.Proportional,
            subject.DefaultTeacherPercent, fee, DateTime.Today,
            (plan.Length == 0 ? [(0, subject.DefaultPrice - discount)] : plan)
                .Select(p => new InstallmentPlan(DateTime.Today.AddDays(p.Days), p.Amount)).ToList()), Manager);

    /// <summary>A monthly enrolment at the subject's price that started the given months ago.</summary>
    public Enrollment Monthly(Student student, Subject subject, int monthsAgo = 0, long? firstMonth = null)
        => Service.Enroll(new EnrollRequest(student.Id, subject.Id, subject.DefaultPrice, 0, CostBearer.Proportional,
            subject.DefaultTeacherPercent, 0, DateTime.Today.AddMonths(-monthsAgo), [], firstMonth), Manager);

    /// <summary>A receipt as the payment dialog sends it: a tuition line and a fee line where each is above zero.</summary>
    public Receipt Pay(Enrollment e, long tuition, long fee = 0, DateTime? date = null)
    {
        var lines = new List<PaymentLine>();
        if (tuition > 0) lines.Add(new PaymentLine(e.Id, ReceiptLineKind.Tuition, tuition));
        if (fee > 0) lines.Add(new PaymentLine(e.Id, ReceiptLineKind.RegistrationFee, fee));
        return Service.ReceivePayment(e.StudentId, date ?? DateTime.Now, lines, null, Manager);
    }

    public EnrollmentRow Row(Enrollment e) => Service.GetStudentEnrollments(e.StudentId).Single(r => r.EnrollmentId == e.Id);

    public long TeacherTotal(int teacherId)
    {
        using var db = Factory.Create();
        return db.TeacherTransactions.Where(x => x.TeacherId == teacherId).Select(x => x.Amount).ToList().Sum();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(Path) + "*"))
            File.Delete(file);
    }
}
