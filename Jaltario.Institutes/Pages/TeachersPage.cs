/*
 * Page for managing teachers and subjects, built in two tabs. The teachers tab lists balances; the
 * selected row drives the statement grid and title, and every payout, adjustment, void or edit
 * action works on that selection. Every action opens a dialog whose save lambda returns a bool,
 * and the grids reload only when it succeeds. LoadTeachers keeps the selected teacher across
 * reloads, so a teacher stays on screen after an action on their account.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;
using Jaltario.Institutes.Dialogs;

namespace Jaltario.Institutes.Pages;

/// <summary>المدرسون وأرصدتهم، وكشف حساب المدرس، والصرف للمدرس، والمواد والأسعار الافتراضية.</summary>
public class TeachersPage : UserControl
{
    /// <summary>
    /// Expression-bodied, so Session.Service is read again on every use rather than captured once.
    /// </summary>
    private static InstituteService Svc => Session.Service;
    private readonly DataGrid _teachers, _statement, _subjects;
    private readonly TextBlock _statementTitle = Ui.Text("كشف الحساب", 15, true);

    public TeachersPage()
    {
        _teachers = Ui.Grid(Ui.Col("المدرس", nameof(TeacherBalanceRow.Name)), Ui.MoneyCol("الرصيد", nameof(TeacherBalanceRow.Balance), 130));
        // Each selection change, including one made in code by LoadTeachers, rebuilds the
        // statement pane for the newly selected teacher.
        _teachers.SelectionChanged += (_, _) => LoadStatement();
        _statement = Ui.Grid(Ui.DateCol("التاريخ", nameof(TeacherStatementRow.Date), 105),
            Ui.Col("الحركة", nameof(TeacherStatementRow.KindName), 170), Ui.MoneyCol("المبلغ", nameof(TeacherStatementRow.Amount), 115),
            Ui.MoneyCol("الرصيد بعدها", nameof(TeacherStatementRow.BalanceAfter), 120), Ui.Col("البيان", nameof(TeacherStatementRow.Note)));
        _subjects = Ui.Grid(Ui.Col("المادة", nameof(SubjectRow.Name)), Ui.Col("المدرس", nameof(SubjectRow.Teacher)), Ui.Col("النوع", nameof(SubjectRow.TypeName), 95), Ui.MoneyCol("السعر", nameof(SubjectRow.DefaultPrice), 120),
            Ui.Col("نسبة المدرس %", nameof(SubjectRow.DefaultTeacherPercent), 120), Ui.MoneyCol("رسم التسجيل", nameof(SubjectRow.DefaultRegistrationFee), 120),
            Ui.Col("طلاب فعّالون", nameof(SubjectRow.ActiveStudents), 110));

        // —— تبويب المدرسين ——
        var left = new DockPanel { Width = 330, Margin = new Thickness(0, 0, 16, 0) };
        var teacherButtons = Ui.Row(Ui.Button("+ مدرس", () => EditTeacher(null), "AccentButton"),
            Ui.Button("تعديل", () => { if (SelectedTeacher is { } t) EditTeacher(t); }, "SecondaryButton"));
        DockPanel.SetDock(teacherButtons, Dock.Top);
        left.Children.Add(teacherButtons);
        left.Children.Add(_teachers);

        var right = new DockPanel();
        var actions = Ui.Row(Ui.Button("صرف / سلفة", Pay, "AccentButton"),
            Ui.Button("تعديل رصيد", Adjust, "SecondaryButton"),
            Ui.Button("إلغاء صرف", VoidPayout, "DangerButton"),
            Ui.Button("قائمة حساب المدرس Excel", ExportSheet),
            Ui.Button("تصدير الحركات", () => Ui.ExportExcel(_statement, "حركات " + (SelectedTeacher?.Name ?? "المدرس")), "SecondaryButton"));
        _statementTitle.Margin = new Thickness(0, 0, 0, 8);
        _statementTitle.SetValue(DockPanel.DockProperty, Dock.Top);
        DockPanel.SetDock(actions, Dock.Top);
        right.Children.Add(_statementTitle);
        right.Children.Add(actions);
        right.Children.Add(_statement);

        var teachersTab = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(left, Dock.Left);
        teachersTab.Children.Add(left);
        teachersTab.Children.Add(right);

        // —— تبويب المواد ——
        var subjectsTab = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var subjectButtons = Ui.Row(Ui.Button("+ مادة", () => EditSubject(null), "AccentButton"),
            Ui.Button("تعديل", () => { if (_subjects.SelectedItem is SubjectRow s) EditSubject(s); }, "SecondaryButton"));
        DockPanel.SetDock(subjectButtons, Dock.Top);
        subjectsTab.Children.Add(subjectButtons);
        subjectsTab.Children.Add(_subjects);

        Content = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Items =
        {
            new TabItem { Header = "المدرسون وأرصدتهم", Content = teachersTab },
            new TabItem { Header = "المواد", Content = subjectsTab },
        } };
        // Both grids are filled while the page is being built, so the first teacher is already
        // selected and their statement shown when the page appears.
        LoadTeachers();
        LoadSubjects();
    }

    private TeacherBalanceRow? SelectedTeacher => _teachers.SelectedItem as TeacherBalanceRow;

    private void LoadTeachers()
    {
        // The previous teacher's id is captured before ItemsSource is replaced, because the new
        // rows are different objects. The old selection can only be found again by id, falling
        // back to the first row, or to null when there are no teachers.
        var keep = SelectedTeacher?.TeacherId;
        var rows = Svc.GetTeacherBalances();
        _teachers.ItemsSource = rows;
        _teachers.SelectedItem = rows.FirstOrDefault(r => r.TeacherId == keep) ?? rows.FirstOrDefault();
        // Called explicitly because SelectionChanged does not fire when the selection stays null,
        // for example with an empty list, which would leave a stale statement.
        LoadStatement();
    }

    private void LoadStatement()
    {
        var t = SelectedTeacher;
        // A negative balance gets a debtor marker in the title and the danger brush below, the
        // same test Pay uses for its note colour.
        _statementTitle.Text = t == null ? "كشف الحساب" : $"كشف حساب {t.Name}   |   الرصيد الحالي: {Ui.M(t.Balance)}" + (t.Balance < 0 ? "  (مدين للمعهد)" : "");
        _statementTitle.Foreground = Ui.Brush(t is { Balance: < 0 } ? "Danger" : "Text");
        // The service's rows are shown in reversed order. With no teacher selected the grid is
        // emptied rather than left showing the last teacher.
        _statement.ItemsSource = t == null ? null : Svc.GetTeacherStatement(t.TeacherId).AsEnumerable().Reverse().ToList();
    }

    private void LoadSubjects() => _subjects.ItemsSource = Svc.GetSubjects(false);

    private void EditTeacher(TeacherBalanceRow? row)
    {
        // First throws if the row's teacher is missing from the returned list.
        var existing = row == null ? null : Svc.GetTeachers(false).First(t => t.Id == row.TeacherId);
        var f = new FormDialog(existing == null ? "مدرس جديد" : "تعديل بيانات المدرس");
        var name = f.AddText("اسم المدرس", existing?.Name);
        var phone = f.AddText("الهاتف", existing?.Phone);
        var notes = f.AddText("ملاحظات", existing?.Notes, multiline: true);
        var active = f.AddCheck("مدرس فعّال", existing?.IsActive ?? true);
        // Id 0 is passed for a new teacher. A null IsChecked counts as inactive.
        if (!f.Run(() => Ui.Try(() => Svc.SaveTeacher(new Teacher { Id = existing?.Id ?? 0, Name = name.Text, Phone = phone.Text, Notes = notes.Text, IsActive = active.IsChecked == true }, Session.User))))
            return;
        LoadTeachers();
        // Subjects are reloaded too because their grid shows teacher names, which this edit may
        // have changed.
        LoadSubjects();
    }

    private void EditSubject(SubjectRow? existing)
    {
        // For a new subject existing is null, so only active teachers qualify.
        var teachers = Svc.GetTeachers(false).Where(t => t.IsActive || t.Id == existing?.TeacherId).ToList();
        // A subject needs a teacher, and the combo lists the active ones plus the subject's own,
        // so editing keeps it even when inactive. With none, the form would have nothing to select.
        if (teachers.Count == 0) { Ui.Error("أضف مدرساً أولاً."); return; }
        var f = new FormDialog(existing == null ? "مادة جديدة" : "تعديل المادة");
        var name = f.AddText("اسم المادة", existing?.Name);
        // A new subject starts on the first teacher; the save lambda casts SelectedItem directly.
        var teacher = f.AddCombo("المدرس", teachers, nameof(Teacher.Name), teachers.FirstOrDefault(t => t.Id == existing?.TeacherId));
        var monthly = f.AddCheck("اشتراك شهري: لا مبلغ كلي، قسط كل شهر حتى يوقفه المدير", existing?.IsMonthly ?? false);
        var price = f.AddMoney("السعر الكلي، أو القسط الشهري للمادة الشهرية", existing?.DefaultPrice ?? 0);
        // For a new subject the percent field starts empty, so TryPercent must accept input before
        // saving.
        var percent = f.AddText("نسبة المدرس الافتراضية %", existing?.DefaultTeacherPercent.ToString("0.##"));
        var fee = f.AddMoney("رسم التسجيل الافتراضي", existing?.DefaultRegistrationFee ?? 0);
        var active = f.AddCheck("مادة فعّالة (تقبل اشتراكات جديدة)", existing?.IsActive ?? true);
        f.AddNote("تغيير هذه القيم لا يؤثر على الاشتراكات المسجلة سابقاً.", "Muted");
        if (!f.Run(() =>
        {
            // All three fields must parse before anything is saved. Short-circuiting stops at the
            // first bad one, and a single generic error covers every case.
            if (!Ui.TryMoney(price.Text, out var p) || !Ui.TryMoney(fee.Text, out var rf) || !Ui.TryPercent(percent.Text, out var pct))
            { Ui.Error("تحقق من الأرقام المدخلة."); return false; }
            return Ui.Try(() => Svc.SaveSubject(new Subject {
                Id = existing?.Id ?? 0, Name = name.Text, TeacherId = ((Teacher)teacher.SelectedItem).Id,
                DefaultPrice = p, DefaultTeacherPercent = pct, DefaultRegistrationFee = rf,
                IsActive = active.IsChecked == true, IsMonthly = monthly.IsChecked == true,
            }, Session.User));
        })) return;
        LoadSubjects();
    }

    private void Pay()
    {
        // Pay, Adjust and ExportSheet all require a selected teacher and stop with an error
        // otherwise.
        if (SelectedTeacher is not { } t) { Ui.Error("اختر مدرساً أولاً."); return; }
        var f = new FormDialog($"صرف للمدرس {t.Name}", okText: "صرف");
        f.AddNote($"الرصيد الحالي: {Ui.M(t.Balance)}", t.Balance < 0 ? "Danger" : "Primary");
        var amount = f.AddMoney("المبلغ");
        var date = f.AddDate("التاريخ");
        var note = f.AddText("البيان (اختياري)");
        if (!f.Run(() =>
        {
            // Zero and negative amounts are rejected; money-out is expressed only through a
            // positive amount.
            if (!Ui.TryMoney(amount.Text, out var a) || a <= 0) { Ui.Error("أدخل مبلغاً صحيحاً."); return false; }
            // Paying more than the balance is allowed once confirmed. For example, balance 100 and
            // amount 150 warns that the balance will become -50.
            if (a > t.Balance && !Ui.Confirm($"المبلغ أكبر من رصيد المدرس.\nسيصبح رصيده {Ui.M(t.Balance - a)} (سلفة يسددها من أقساط الطلاب القادمة).\n\nهل تريد المتابعة؟")) return false;
            // The picked day is kept and the current clock time is attached. Picking the 3rd at
            // 14:30 records the 3rd at 14:30, and with no date picked today is used.
            var when = (date.SelectedDate ?? DateTime.Today).Date + DateTime.Now.TimeOfDay;
            return Ui.Try(() => Svc.PayTeacher(t.TeacherId, a, when, note.Text, Session.User));
        })) return;
        LoadTeachers();
    }

    private void Adjust()
    {
        if (SelectedTeacher is not { } t) { Ui.Error("اختر مدرساً أولاً."); return; }
        var f = new FormDialog($"تعديل رصيد {t.Name}", okText: "تنفيذ");
        var direction = f.AddCombo("نوع التعديل", new[] { "إضافة إلى الرصيد", "خصم من الرصيد" });
        var amount = f.AddMoney("المبلغ");
        var reason = f.AddText("السبب", multiline: true);
        if (!f.Run(() =>
        {
            if (!Ui.TryMoney(amount.Text, out var a) || a <= 0) { Ui.Error("أدخل مبلغاً صحيحاً."); return false; }
            // Index 0 adds to the balance; any other choice negates the amount. So 500 with the
            // deduct option is sent as -500.
            long signed = direction.SelectedIndex == 0 ? a : -a;
            return Ui.Try(() => Svc.AdjustTeacher(t.TeacherId, signed, DateTime.Now, reason.Text, Session.User));
        })) return;
        LoadTeachers();
    }

    private void ExportSheet()
    {
        if (SelectedTeacher is not { } t) { Ui.Error("اختر مدرساً أولاً."); return; }
        // The default period starts the day after the most recent non-voided payout. For example,
        // a last payout on the 10th gives the 11th. With no such payout it starts on the first of
        // the current month.
        DateTime defaultFrom = Svc.GetTeacherStatement(t.TeacherId)
            .Where(r => r.Kind == TeacherTxKind.Payout && !r.IsVoided)
            .Select(r => (DateTime?)r.Date)
            .Max() is { } last
            ? last.Date.AddDays(1)
            : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // A payout made today would push the default start to tomorrow, so it is clamped back to
        // today.
        if (defaultFrom > DateTime.Today) defaultFrom = DateTime.Today;
        var f = new FormDialog("قائمة حساب " + t.Name, okText: "إنشاء ملف Excel");
        var kind = f.AddCombo("محتوى القائمة", new[] { "الحساب الكامل (مجموع ما دفعه كل طالب)", "فترة محددة" });
        var from = f.AddDate("من تاريخ", defaultFrom);
        var to = f.AddDate("إلى تاريخ", DateTime.Today);
        var note = f.AddNote("", "Muted");

        // Date pickers only apply to the period option. This local function keeps their enabled
        // state and the explanatory note in step with the combo.
        void UpdateTeacherSheetInputs()
        {
            bool period = kind.SelectedIndex == 1;
            from.IsEnabled = to.IsEnabled = period;
            note.Text = period
                ? "تعرض القائمة الطلاب الذين دفعوا خلال الفترة والمبالغ التي استلمها المدرس خلالها. ما قبل الفترة يظهر في سطر واحد كرصيد سابق أو سلف سابقة."
                : "تعرض القائمة كل طلاب المدرس ومجموع ما دفعه كل منهم، وكل المبالغ التي استلمها المدرس بتواريخها.";
        }

        kind.SelectionChanged += (_, _) => UpdateTeacherSheetInputs();
        // Called once before showing the dialog, so the initial state already matches the first
        // option.
        UpdateTeacherSheetInputs();
        TeacherSheet? data = null;
        // Both data and whole are assigned inside the save lambda and read after Run returns.
        // Their initial values matter only if the lambda never runs.
        bool whole = true;
        if (!f.Run(() =>
        {
            whole = kind.SelectedIndex == 0;
            // The whole-account option spans from a fixed early date up to today, so every
            // recorded movement is included.
            DateTime start = whole ? new DateTime(2000, 1, 1) : from.SelectedDate ?? defaultFrom;
            DateTime end = whole ? DateTime.Today : to.SelectedDate ?? DateTime.Today;
            return Ui.Try(() => data = Svc.GetTeacherSheet(t.TeacherId, start, end));
        }))
            return;
        // data is non-null here because Run returning true means the lambda's Ui.Try succeeded
        // after assigning it.
        var sheet = ExcelExport.TeacherSheet(data!, Svc.GetSetting("InstituteName", ""), whole);
        // Spaces in the teacher's name become hyphens in the suggested file name.
        ExcelExport.SaveWithDialog(sheet, "حساب-" + t.Name.Replace(' ', '-'));
    }

    private void VoidPayout()
    {
        // Only payout rows can be voided; selecting any other movement kind gives an error.
        if (_statement.SelectedItem is not TeacherStatementRow row || row.Kind != TeacherTxKind.Payout)
        { Ui.Error("اختر حركة صرف من كشف الحساب أولاً."); return; }
        var reason = FormDialog.Prompt("إلغاء صرف", "سبب إلغاء صرف " + Ui.M(-row.Amount), "تأكيد");
        if (reason == null) return;
        // LoadTeachers refreshes balances and, through it, the statement, while keeping the same
        // teacher selected.
        if (Ui.Try(() => Svc.VoidTeacherPayout(row.Id, reason, Session.User))) LoadTeachers();
    }
}
