/*
 * Lists students in the top grid and the selected student's enrolments below, with buttons above
 * each grid that act on the current selection. Every action that changes a student's data ends in
 * Reload with that student's id, which refills the list, selects the student again and reloads the
 * enrolments. Showing the instalments only reloads the enrolments. The selection helpers show an
 * error and return null when nothing is chosen, so each action simply stops.
 */
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Services;
using Jaltario.Institutes.Dialogs;

namespace Jaltario.Institutes.Pages;

/// <summary>الطلاب واشتراكاتهم: إضافة وتعديل، اشتراك جديد، وصل قبض، الأقساط والانسحاب.</summary>
public class StudentsPage : UserControl
{
    private static InstituteService Svc => Session.Service;
    private readonly DataGrid _students, _enrollments;

    public StudentsPage()
    {
        _students = Ui.Grid(Ui.Col("الطالب", nameof(StudentRow.Name)),
            Ui.Col("هاتف الطالب", nameof(StudentRow.Phone), 140, "\u200E{0}"),
            Ui.Col("هاتف ولي الأمر", nameof(StudentRow.GuardianPhone), 140, "\u200E{0}"),
            Ui.Col("مواد فعّالة", nameof(StudentRow.ActiveSubjects), 100));
        // Any change of student, including the one Reload makes in code, reloads the enrolments.
        _students.SelectionChanged += (_, _) => LoadEnrollments();
        _enrollments = Ui.Grid(Ui.Col("المادة", nameof(EnrollmentRow.Subject)),
            Ui.Col("المدرس", nameof(EnrollmentRow.Teacher), 150),
            Ui.Col("النوع", nameof(EnrollmentRow.TypeName), 70),
            Ui.Col("الحالة", nameof(EnrollmentRow.StatusName), 80),
            Ui.MoneyCol("السعر بعد الخصم", nameof(EnrollmentRow.NetPrice)),
            Ui.MoneyCol("المدفوع", nameof(EnrollmentRow.Paid)),
            Ui.MoneyCol("المتبقي", nameof(EnrollmentRow.Remaining)),
            Ui.MoneyCol("المتأخر", nameof(EnrollmentRow.Overdue)),
            Ui.MoneyCol("رسم التسجيل المتبقي", nameof(EnrollmentRow.FeeRemaining), 140));

        // Edit(null) opens the dialog for a new student. Edit with a row changes that student.
        var studentButtons = Ui.Row(Ui.Button("+ طالب", () => Edit(null), "AccentButton"),
            Ui.Button("تعديل", () => { if (SelectedStudent() is { } s) Edit(s); }, "SecondaryButton"),
            Ui.Button("اشتراك جديد", () => { if (SelectedStudent() is { } s && StudentDialogs.Enroll(s.Id)) Reload(s.Id); }, "SecondaryButton"),
            Ui.Button("وصل قبض", Pay, "AccentButton"));
        var caption = Ui.Text("اشتراكات الطالب", 15, true);
        caption.Margin = new Thickness(0, 0, 16, 0);
        var enrollmentButtons = Ui.Row(caption,
            Ui.Button("الأقساط", ShowInstallments, "SecondaryButton"),
            Ui.Button("انسحاب", Withdraw, "DangerButton"));
        enrollmentButtons.Margin = new Thickness(0, 12, 0, 10);

        // There are four rows: the two button bars take their own height, and the two grids share
        // the rest 3 to 2.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        // The order here must match the row definitions above, because each part's index is used
        // as its row.
        UIElement[] parts = { studentButtons, _students, enrollmentButtons, _enrollments };
        for (var i = 0; i < parts.Length; i++)
        {
            Grid.SetRow(parts[i], i);
            root.Children.Add(parts[i]);
        }
        Content = root;
        // No id matches null, so the first student, if any, is selected on opening.
        Reload(null);
    }

    /// <summary>
    /// Returns null after showing an error, so callers can return early with a pattern test.
    /// </summary>
    private StudentRow? SelectedStudent()
    {
        if (_students.SelectedItem is StudentRow s) return s;
        Ui.Error("اختر طالباً أولاً.");
        return null;
    }

    private EnrollmentRow? SelectedEnrollment()
    {
        if (_enrollments.SelectedItem is EnrollmentRow e) return e;
        Ui.Error("اختر اشتراكاً من جدول اشتراكات الطالب أولاً.");
        return null;
    }

    /// <summary>
    /// Reloads the list and selects the given student again by id, since the rows are new objects;
    /// the first row is taken when that student is not in the list.
    /// </summary>
    private void Reload(int? keep)
    {
        var rows = Svc.GetStudents();
        _students.ItemsSource = rows;
        // Setting the selection raises SelectionChanged, which loads the enrolments. The rows are
        // new objects, so the match is by Id.
        _students.SelectedItem = rows.FirstOrDefault(r => r.Id == keep) ?? rows.FirstOrDefault();
        // This is also called directly because the selection event only fires on a real change.
        // With an empty list, the enrolment grid is still cleared here.
        LoadEnrollments();
    }

    /// <summary>
    /// A null source empties the enrolment grid when no student is selected.
    /// </summary>
    private void LoadEnrollments() =>
        _enrollments.ItemsSource = _students.SelectedItem is StudentRow s ? Svc.GetStudentEnrollments(s.Id) : null;

    private void Edit(StudentRow? existing)
    {
        // The dialog returns the saved student's id, or null when nothing was saved. A new student
        // is selected after the reload.
        if (StudentDialogs.EditStudent(existing) is { } id) Reload(id);
    }

    private void Pay()
    {
        if (SelectedStudent() is not { } s) return;
        // A null result means the receipt was not saved, so nothing is reloaded or printed.
        if (StudentDialogs.Pay(s) is not { } receiptId) return;
        // The reload comes before printing so the grids already show the new paid and remaining
        // amounts.
        Reload(s.Id);
        if (Ui.Confirm("تم حفظ الوصل. هل تريد طباعته؟")) ReceiptPrinter.Print(receiptId);
    }

    private void ShowInstallments()
    {
        if (SelectedEnrollment() is not { } e) return;
        StudentDialogs.ShowInstallments(e);
        // A month's amount may have been changed there, which changes what is owed.
        LoadEnrollments();
    }

    private void Withdraw()
    {
        // The student is read without an error message: enrolment rows exist only while a student
        // is selected, so the enrolment check covers the empty case.
        if (_students.SelectedItem is not StudentRow s || SelectedEnrollment() is not { } e) return;
        if (StudentDialogs.Withdraw(s, e)) Reload(s.Id);
    }
}
