/*
 * Tests how the service saves, edits and lists students, teachers and subjects. It also checks how
 * active enrolments are counted, how inactive records are filtered, and that blank names are
 * refused. Each test works on its own fresh TestDb.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;

namespace Jaltario.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void StudentTeacherAndSubjectAreSavedEditedAndListed()
    {
        using var t = new TestDb();
        var student = t.Service.SaveStudent(new Student { Name = " سارة ", Phone = "0770", GuardianPhone = " " }, t.Manager);
        // Passing the existing Id makes this an edit, so the list must still hold exactly one
        // student.
        t.Service.SaveStudent(new Student { Id = student.Id, Name = "سارة علي", Phone = "0771" }, t.Manager);
        var subject = t.Subject(monthly: true, price: 25000, percent: 50, fee: 5000);
        t.Service.SaveSubject(new Subject
        {
            Id = subject.Id, Name = "فيزياء", TeacherId = subject.TeacherId, IsMonthly = true,
            DefaultPrice = 30000, DefaultTeacherPercent = 45, DefaultRegistrationFee = 5000, IsActive = true
        }, t.Manager);
        // The single teacher is the one made for the subject. Renaming it must show up in the
        // subject row's Teacher and Display.
        var teacher = t.Service.GetTeachers(false).Single();
        t.Service.SaveTeacher(new Teacher { Id = teacher.Id, Name = "أ. كريم", IsActive = true }, t.Manager);

        var row = Assert.Single(t.Service.GetStudents());
        Assert.Equal((student.Id, "سارة علي", "0771", ""), (row.Id, row.Name, row.Phone, row.GuardianPhone));
        var s = Assert.Single(t.Service.GetSubjects(activeOnly: true));
        Assert.Equal(("فيزياء", "أ. كريم", 30000L, 45m), (s.Name, s.Teacher, s.DefaultPrice, s.DefaultTeacherPercent));
        Assert.Equal(("شهري", "فيزياء - أ. كريم"), (s.TypeName, s.Display));
        // The limit of 10 is above the expected seven, so the assertion counts every logged change
        // rather than the cap.
        Assert.Equal(7, t.Service.GetAudit(10).Count);
    }

    [Fact]
    public void ActiveCountsTakeActiveEnrolmentsAndActiveOnlyHidesInactive()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        var other = t.Subject(name: "كيمياء");
        var student = t.Service.SaveStudent(new Student { Name = "علي" }, t.Manager);
        using (var db = t.Factory.Create())
        {
            // Enrolments are written straight through the context, one active and one withdrawn,
            // without the service's checks.
            foreach (var (subjectId, status) in new[] { (subject.Id, EnrollmentStatus.Active), (other.Id, EnrollmentStatus.Withdrawn) })
                db.Enrollments.Add(new Enrollment
                {
                    StudentId = student.Id, SubjectId = subjectId, TeacherId = subject.TeacherId, Price = 1, Status = status
                });
            db.SaveChanges();
        }
        t.Service.SaveSubject(new Subject { Id = other.Id, Name = "كيمياء", TeacherId = other.TeacherId, IsActive = false }, t.Manager);
        var teacher = t.Service.GetTeachers(true).First();
        t.Service.SaveTeacher(new Teacher { Id = teacher.Id, Name = teacher.Name, IsActive = false }, t.Manager);

        // Only the active enrolment counts, so the result is 1 and not 2.
        Assert.Equal(1, t.Service.GetStudents().Single().ActiveSubjects);
        // When not filtering, the deactivated subject is still listed, with 0 active students
        // because its only enrolment is withdrawn.
        Assert.Equal([("رياضيات", 1), ("كيمياء", 0)], t.Service.GetSubjects(false).Select(s => (s.Name, s.ActiveStudents)));
        Assert.Equal(["رياضيات"], t.Service.GetSubjects(true).Select(s => s.Name));
        Assert.Single(t.Service.GetTeachers(true));
        // Two teachers exist, and the one set inactive is hidden only by the true filter.
        Assert.Equal(2, t.Service.GetTeachers(false).Count);
    }

    [Fact]
    public void BlankNamesAreRefused()
    {
        using var t = new TestDb();
        var subject = t.Subject();
        // Spaces only, empty and a single space are all refused, and no student is left saved.
        Assert.Throws<AccountingException>(() => t.Service.SaveStudent(new Student { Name = "  " }, t.Manager));
        Assert.Throws<AccountingException>(() => t.Service.SaveTeacher(new Teacher { Name = "" }, t.Manager));
        Assert.Throws<AccountingException>(() => t.Service.SaveSubject(new Subject { Name = " ", TeacherId = subject.TeacherId }, t.Manager));
        Assert.Empty(t.Service.GetStudents());
    }
}
