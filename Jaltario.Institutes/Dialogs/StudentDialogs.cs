/*
 * Builds the modal forms for managing students: editing their details, enrolling them in a
 * subject, taking a receipt payment, settling a withdrawal, and viewing instalments or monthly
 * charges. Each method fills a FormDialog with inputs, wires change handlers that recompute
 * preview text from the current field values, and passes a save callback to Run. The callback
 * checks the inputs, builds a request and hands it to the shared InstituteService inside Ui.Try.
 * Money amounts are long values parsed with Ui.TryMoney. Price, discount, percent and withdrawal
 * settlement controls are restricted to managers through Session.IsManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Institutes.Dialogs;

/// <summary>
/// حوارات إدارة الطلاب: إضافة/تعديل، اشتراك في مادة، وصل قبض، انسحاب.
/// </summary>
public static class StudentDialogs
{
    /// <summary>
    /// Reads Session.Service on every access rather than caching it, so each dialog uses whatever
    /// service the session holds at that moment.
    /// </summary>
    static InstituteService Svc => Session.Service;

    /// <summary>
    /// Shared by the enrolment and withdrawal dialogs; the array order is the order shown in their
    /// combos, and both read the chosen Value back through an Option&lt;CostBearer&gt; cast.
    /// </summary>
    public static readonly Option<CostBearer>[] Bearers =
    {
        new(CostBearer.Proportional, "حسب النسب (المعهد والمدرس)"),
        new(CostBearer.Institute, "المعهد كاملاً"),
        new(CostBearer.Teacher, "المدرس كاملاً"),
    };

    /// <summary>
    /// A null existing row creates a new student with Id 0; otherwise the same Id is saved back.
    /// Returns the saved student's id, or null when Run does not report success.
    /// </summary>
    public static int? EditStudent(StudentRow? existing)
    {
        var d = new FormDialog(existing == null ? "طالب جديد" : "تعديل بيانات الطالب", "حفظ", 460);
        var name = d.AddText("اسم الطالب", existing?.Name);
        var phone = d.AddText("هاتف الطالب", existing?.Phone);
        var guardian = d.AddText("هاتف ولي الأمر", existing?.GuardianPhone);
        var notes = d.AddText("ملاحظات", existing?.Notes, multiline: true);

        // Captured by the save closure and set only after SaveStudent returns, so it stays null if
        // saving fails.
        int? id = null;
        return d.Run(() => Ui.Try(() =>
        {
            var s = new Student
            {
                Id = existing?.Id ?? 0,
                Name = name.Text,
                Phone = phone.Text,
                GuardianPhone = guardian.Text,
                Notes = notes.Text,
            };
            id = Svc.SaveStudent(s, Session.User).Id;
        })) ? id : null;
    }

    public static bool Enroll(int studentId)
    {
        // Only active subjects are offered; with none, an error is shown and no dialog opens.
        var subjects = Svc.GetSubjects(activeOnly: true);
        if (subjects.Count == 0)
        {
            Ui.Error("لا توجد مواد. أضف مادة أولاً من شاشة «المدرسون والمواد».");
            return false;
        }

        var d = new FormDialog("اشتراك جديد", "تسجيل الاشتراك", 540);
        var subject = d.AddCombo("المادة والمدرس", subjects, "Display");
        var price = d.AddMoney("سعر المادة", 0L);
        var discount = d.AddMoney("الخصم", 0L);
        var bearer = d.AddCombo("من يتحمل الخصم", Bearers, "Name");
        var percent = d.Add("نسبة المدرس %", new TextBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight });
        var fee = d.AddMoney("رسم التسجيل (للمعهد كاملاً)", 0L);
        var start = d.AddDate("تاريخ البدء", null);
        var count = d.AddCombo("طريقة الدفع", new[] { "نقداً (دفعة واحدة)", "قسطان", "3 أقساط", "4 أقساط", "5 أقساط", "6 أقساط" }, null);
        var firstMonth = d.AddMoney("مبلغ الشهر الأول (يُخفَّض عند التسجيل في منتصف الشهر)", 0L);
        var planPanel = d.AddRaw(new StackPanel());
        var summary = d.AddNote("", "Primary");
        summary.FontWeight = FontWeights.SemiBold;

        // تعديل السعر والخصم والنسبة من صلاحية المدير فقط.
        if (!Session.IsManager)
        {
            // Disabled fields still hold the subject defaults filled in by OnSubjectChanged, and
            // those values are still sent with the request.
            price.IsEnabled = discount.IsEnabled = bearer.IsEnabled = percent.IsEnabled = fee.IsEnabled = firstMonth.IsEnabled = false;
            d.AddNote("تعديل السعر أو الخصم أو النسبة من صلاحية المدير.", "Muted");
        }

        // Kept in step with the rows in planPanel: RebuildPlan clears and refills both together,
        // and TrySave reads the instalments in this order.
        var plan = new List<(DatePicker Date, TextBox Amount)>();

        bool IsMonthlySubject() => subject.SelectedItem is SubjectRow s && s.IsMonthly;

        void UpdateSummary()
        {
            // Any unparseable price, discount or percent replaces the whole summary with one
            // warning; an AccountingException from the share calculation is shown in its place.
            if (!Ui.TryMoney(price.Text, out var p) || !Ui.TryMoney(discount.Text, out var disc) || !Ui.TryPercent(percent.Text, out var pct))
            { summary.Text = "تحقق من الأرقام المدخلة."; return; }
            try
            {
                var by = ((Option<CostBearer>)bearer.SelectedItem).Value;
                var entitlement = Jaltario.Core.Accounting.ShareCalculator.TeacherEntitlement(p, disc, pct, by);
                var net = p - disc;
                // في الاشتراك الشهري لا توجد أقساط.
                if (IsMonthlySubject())
                {
                    summary.Text = $"القسط الشهري: {Ui.M(net)}   |   حصة المدرس من كل شهر: {Ui.M(entitlement)}   |   حصة المعهد: {Ui.M(net - entitlement)}"
                        + "\nيُستحق قسط جديد في بداية كل شهر حتى يوقف المدير الاشتراك.";
                    return;
                }
                // Unparseable instalment amounts count as zero here, so the mismatch warning shows
                // while the user is still typing.
                var sum = plan.Sum(r => Ui.TryMoney(r.Amount.Text, out var v) ? v : 0L);
                summary.Text = $"المطلوب من الطالب: {Ui.M(net)}   |   حصة المدرس: {Ui.M(entitlement)}   |   حصة المعهد: {Ui.M(net - entitlement)}"
                    + (sum != net ? $"\nمجموع الأقساط {Ui.M(sum)} لا يساوي المطلوب." : "");
            }
            catch (Jaltario.Core.Accounting.AccountingException ex) { summary.Text = ex.Message; }
        }

        // Rebuilding discards any instalment dates or amounts the user has edited, so changing the
        // start date, count, price or discount resets the plan.
        void RebuildPlan()
        {
            plan.Clear();
            planPanel.Children.Clear();

            var monthly = IsMonthlySubject();
            // Monthly subjects hide the instalment count and show the first-month field;
            // fixed-price subjects do the reverse.
            d.SetVisible(count, !monthly);
            d.SetVisible(firstMonth, monthly);

            // With an invalid price or discount the plan stays empty and the summary is not
            // refreshed.
            if (!Ui.TryMoney(price.Text, out var p) || !Ui.TryMoney(discount.Text, out var disc)) return;
            // في الاشتراك الشهري لا توجد أقساط.
            if (monthly) { firstMonth.Text = Ui.M(Math.Max(0, p - disc)); UpdateSummary(); return; }
            var net = Math.Max(0, p - disc);
            // The combo's items are in order 1 to 6 payments, so the selected index plus one is
            // the instalment count. AddCombo preselects the first item, so the count is at least 1.
            var n = count.SelectedIndex + 1;
            // Each instalment is rounded down to a multiple of 1000 once it reaches 1000, and the
            // last one takes the remainder. For net 250000 over 3 payments, each is 83333 rounded
            // to 83000, and the last is 250000 - 166000 = 84000. For net 2500 over 3 payments,
            // each stays 833 and the last is 834.
            var each = net / n;
            if (each >= 1000) each -= each % 1000;
            // Instalment i falls due i months after this date, so the first falls due on the start
            // date itself.
            var first = start.SelectedDate ?? DateTime.Today;

            for (int i = 0; i < n; i++)
            {
                var amount = i == n - 1 ? net - each * (n - 1) : each;
                var date = new DatePicker { SelectedDate = first.AddMonths(i), Width = 150, Margin = new Thickness(0, 0, 10, 0) };
                var amt = Ui.MoneyBox(amount, 150);
                // Editing an amount only refreshes the summary and never rebuilds the plan, so the
                // user's edits are kept until another rebuild.
                amt.TextChanged += (_, _) => UpdateSummary();
                var label = Ui.Text(n == 1 ? "الدفعة" : $"القسط {i + 1}", 13, brush: "Muted");
                label.Width = 70;
                var row = Ui.Row(label, date, amt);
                row.Margin = new Thickness(0, 0, 0, 6);
                planPanel.Children.Add(row);
                plan.Add((Date: date, Amount: amt));
            }
            UpdateSummary();
        }

        // Loads the chosen subject's default price, teacher percent and registration fee, clears
        // the discount, then rebuilds the plan. A zero default fee leaves the fee box blank.
        void OnSubjectChanged()
        {
            if (subject.SelectedItem is not SubjectRow s) return;
            price.Text = Ui.M(s.DefaultPrice);
            percent.Text = s.DefaultTeacherPercent.ToString("0.##");
            fee.Text = s.DefaultRegistrationFee == 0 ? "" : Ui.M(s.DefaultRegistrationFee);
            discount.Text = "";
            RebuildPlan();
        }

        subject.SelectionChanged += (_, _) => OnSubjectChanged();
        count.SelectionChanged += (_, _) => RebuildPlan();
        start.SelectedDateChanged += (_, _) => RebuildPlan();
        // Price and discount rebuild the plan on focus loss rather than on every keystroke, so
        // typing does not keep wiping the instalment rows.
        price.LostFocus += (_, _) => RebuildPlan();
        discount.LostFocus += (_, _) => RebuildPlan();
        // Bearer and percent affect only the share split, not the amounts, so they refresh the
        // summary without a rebuild.
        bearer.SelectionChanged += (_, _) => UpdateSummary();
        percent.TextChanged += (_, _) => UpdateSummary();

        // Runs once up front so the form opens already filled with the preselected subject's
        // defaults and plan.
        OnSubjectChanged();

        // Any parse failure shows an error and returns false, which keeps the dialog open. The
        // instalment rows are read in display order, and every row needs a parsed amount and a
        // selected date.
        bool TrySave()
        {
            if (subject.SelectedItem is not SubjectRow s) return false;
            if (!Ui.TryMoney(price.Text, out var p) || !Ui.TryMoney(discount.Text, out var disc)
                || !Ui.TryMoney(fee.Text, out var f) || !Ui.TryPercent(percent.Text, out var pct))
            { Ui.Error("تحقق من الأرقام المدخلة."); return false; }

            var installments = new List<InstallmentPlan>();
            foreach (var r in plan)
            {
                if (!Ui.TryMoney(r.Amount.Text, out var amt) || r.Date.SelectedDate is not { } date)
                { Ui.Error("تحقق من مبالغ وتواريخ الأقساط."); return false; }
                installments.Add(new InstallmentPlan(date, amt));
            }

            // الاشتراك الشهري لا يستخدم جدول الأقساط.
            long? firstMonthCharge = null;
            // For monthly subjects the instalment list is emptied and the first-month amount is
            // sent instead; fixed-price enrolments send a null first-month charge.
            if (s.IsMonthly)
            {
                if (!Ui.TryMoney(firstMonth.Text, out var first))
                { Ui.Error("تحقق من مبلغ الشهر الأول."); return false; }
                firstMonthCharge = first;
                installments.Clear();
            }

            // The start date falls back to today when none was picked, the same default
            // RebuildPlan used for the first instalment date.
            var req = new EnrollRequest(studentId, s.Id, p, disc,
                ((Option<CostBearer>)bearer.SelectedItem).Value, pct, f,
                start.SelectedDate ?? DateTime.Today, installments, firstMonthCharge);
            return Ui.Try(() => Svc.Enroll(req, Session.User));
        }

        return d.Run(TrySave);
    }

    public static int? Pay(StudentRow student)
    {
        // Keeps enrolments with unpaid tuition or fee, plus every active monthly one even if
        // nothing is currently due, so that months can be paid in advance.
        var rows = Svc.GetStudentEnrollments(student.Id).Where(e => e.Remaining > 0 || e.FeeRemaining > 0
            || (e.IsMonthly && e.Status == EnrollmentStatus.Active)).ToList();
        if (rows.Count == 0) { Ui.Info("لا يوجد مبلغ مستحق على هذا الطالب."); return null; }

        var d = new FormDialog("وصل قبض - " + student.Name, "حفظ الوصل", 520);
        d.AddNote("أدخل المبلغ المدفوع لكل مادة. اترك الحقل فارغاً للمادة التي لم يُدفع لها.", "Muted");

        // Each input box is tied to the enrolment and line kind it pays, and the save loop turns
        // them into PaymentLine entries in this order.
        var inputs = new List<(EnrollmentRow Row, ReceiptLineKind Kind, TextBox Box)>();
        var total = Ui.Text("", 16, bold: true, brush: "Primary");

        // Registers the box with UpdateTotal, a local function declared further down, so every
        // amount edit refreshes the running total.
        void Add(EnrollmentRow row, ReceiptLineKind kind, string label)
        {
            var box = d.Add(label, Ui.MoneyBox(0, 200));
            box.TextChanged += (_, _) => UpdateTotal();
            inputs.Add((row, kind, box));
        }

        foreach (var row in rows)
        {
            // Withdrawn enrolments that still appear here are marked so the tuition line reads as
            // debt after withdrawal.
            var termination = row.Status == EnrollmentStatus.Withdrawn ? " (دين بعد الانسحاب)" : "";
            // Active monthly enrolments always get a tuition box even when Remaining is zero;
            // other enrolments get one only when tuition is still owed.
            if (row.IsMonthly && row.Status == EnrollmentStatus.Active)
            {
                // الشهور المفتوحة تُدفع مقدماً متى شاء ولي الأمر.
                Add(row, ReceiptLineKind.Tuition,
                    $"{row.Subject} - {row.Teacher} (شهري {Ui.M(row.NetPrice)})"
                    + $"   |   المستحق {Ui.M(row.Remaining)}"
                    + (row.Credit > 0 ? $"   |   مدفوع مقدماً {Ui.M(row.Credit)}" : "")
                    + "   |   يمكن دفع أشهر مقدماً");
            }
            else if (row.Remaining > 0)
                Add(row, ReceiptLineKind.Tuition,
                    $"{row.Subject} - {row.Teacher}{termination}"
                    + $"   |   المتبقي {Ui.M(row.Remaining)}"
                    + (row.Overdue > 0 ? $"   |   المتأخر {Ui.M(row.Overdue)}" : ""));
            // No registration-fee box is offered for withdrawn enrolments, even when their fee is
            // still unpaid.
            if (row.FeeRemaining > 0 && row.Status != EnrollmentStatus.Withdrawn)
                Add(row, ReceiptLineKind.RegistrationFee,
                    $"رسم تسجيل {row.Subject}   |   المتبقي {Ui.M(row.FeeRemaining)}");
        }

        var date = d.AddDate("تاريخ الوصل", null);
        var note = d.AddText("ملاحظة (اختياري)");
        d.AddRaw(total);

        void UpdateTotal()
        {
            // Boxes that do not parse count as zero in the displayed total.
            var sum = inputs.Sum(i => Ui.TryMoney(i.Box.Text, out var v) ? v : 0L);
            total.Text = "مجموع الوصل: " + Ui.M(sum);
        }
        UpdateTotal();

        int? receiptId = null;
        return d.Run(() =>
        {
            var lines = new List<PaymentLine>();
            foreach (var (row, kind, box) in inputs)
            {
                // One unparseable box rejects the whole receipt; zero amounts are skipped, and at
                // least one positive line is required.
                if (!Ui.TryMoney(box.Text, out var v)) { Ui.Error("تحقق من المبالغ المدخلة."); return false; }
                if (v > 0) lines.Add(new PaymentLine(row.EnrollmentId, kind, v));
            }
            if (lines.Count == 0) { Ui.Error("أدخل مبلغاً واحداً على الأقل."); return false; }
            // Takes the calendar day from the picker (today if empty) and adds the current time of
            // day.
            var when = (date.SelectedDate ?? DateTime.Today).Date + DateTime.Now.TimeOfDay;
            return Ui.Try(() => receiptId = Svc.ReceivePayment(student.Id, when, lines, note.Text, Session.User).Id);
        }) ? receiptId : null;
    }

    /// <summary>
    /// Returns false straight away for non-managers without opening the form.
    /// </summary>
    public static bool Withdraw(StudentRow student, EnrollmentRow e)
    {
        // لا يسوّي الانسحاب إلا من موافقة المدير.
        if (!Session.IsManager) { Ui.Error("تسوية الانسحاب من صلاحية المدير فقط."); return false; }

        var acc = e.Account;
        var d = new FormDialog("تسوية انسحاب - " + student.Name, "تنفيذ التسوية", 540);
        d.AddNote(
            $"المادة: {e.Subject} - {e.Teacher}\n"
            + (acc.IsMonthly
                ? $"اشتراك شهري {Ui.M(acc.NetPrice)}   |   مجموع الأشهر المحتسبة: {Ui.M(acc.Charged)}"
                : $"سعر المادة بعد الخصم: {Ui.M(acc.NetPrice)}")
            + $"   |   المدفوع: {Ui.M(acc.TuitionPaid)}"
            + $"   |   حصة المدرس المحتسبة: {Ui.M(acc.TeacherCredited)}"
            + (acc.IsMonthly ? "\nبعد التسوية يتوقف استحقاق الأشهر الجديدة." : ""), "Text");

        // المبلغ المستحق: مجموع الأشهر المحتسبة في الاشتراك الشهري، أو سعر المادة في الدفعة الواحدة
        var maxDue = acc.IsMonthly ? acc.Charged : acc.NetPrice;
        // Monthly enrolments default to all months charged so far. Fixed-price ones default to the
        // tuition already paid, which opens with neither a refund nor a debt.
        var due = d.AddMoney("المبلغ المستحق على الطالب عن مدة دراسته", acc.IsMonthly ? acc.Charged : acc.TuitionPaid);
        var bearer = d.AddCombo("من يتحمل المبلغ المُرجع", Bearers, "Name");
        // A registration-fee refund can be entered only when some fee was paid; otherwise fr stays
        // 0 when saving.
        TextBox? feeRefund = acc.RegistrationFeePaid > 0
            ? d.AddMoney($"إرجاع من رسم التسجيل (المدفوع {Ui.M(acc.RegistrationFeePaid)})", 0L)
            : null;
        var date = d.AddDate("تاريخ الانسحاب", null);
        var note = d.AddText("ملاحظة / سبب الانسحاب", multiline: true);
        var outcome = d.AddNote("", "Primary");
        outcome.FontWeight = FontWeights.SemiBold;
        outcome.FontSize = 15;

        // Refund and debt come from comparing the amount due with tuition paid. With 300000 paid,
        // a due amount of 200000 gives a refund of 100000, while 350000 gives a debt of 50000. The
        // bearer choice is enabled only while there is a refund. A due amount above maxDue shows a
        // warning and leaves the bearer state as it was.
        void Update()
        {
            if (!Ui.TryMoney(due.Text, out var v)) { outcome.Text = "تحقق من المبلغ."; return; }
            if (v > maxDue) { outcome.Text = acc.IsMonthly ? "المستحق أكبر من مجموع الأشهر المحتسبة." : "المستحق أكبر من سعر المادة بعد الخصم."; return; }
            var refund = Math.Max(0, acc.TuitionPaid - v);
            var debt = Math.Max(0, v - acc.TuitionPaid);
            bearer.IsEnabled = refund > 0;
            if (refund > 0)
            {
                var by = ((Option<CostBearer>)bearer.SelectedItem).Value;
                // The teacher's share of the refund depends on the refund, the tuition paid, what
                // the teacher has already been credited, and who bears it; the institute takes the
                // rest.
                var teacherPart = Jaltario.Core.Accounting.ShareCalculator.TeacherPortionOfRefund(
                    refund, acc.TuitionPaid, acc.TeacherCredited, by);
                outcome.Text = $"يُرجع للطالب: {Ui.M(refund)}\nعلى المدرس: {Ui.M(teacherPart)}   |   على المعهد: {Ui.M(refund - teacherPart)}";
            }
            else
                outcome.Text = debt > 0 ? "يبقى ديناً على الطالب: " + Ui.M(debt) : "لا إرجاع ولا دين. يُغلق الاشتراك.";
        }
        due.TextChanged += (_, _) => Update();
        bearer.SelectionChanged += (_, _) => Update();
        // Fills in the outcome for the default due amount before the dialog appears.
        Update();

        return d.Run(() =>
        {
            long fr = 0;
            // The fee refund is parsed only when its box exists, so fr keeps 0 otherwise.
            if (!Ui.TryMoney(due.Text, out var v) || (feeRefund != null && !Ui.TryMoney(feeRefund.Text, out fr)))
            { Ui.Error("تحقق من المبالغ المدخلة."); return false; }
            // The confirmation repeats the current outcome preview, and declining leaves the
            // dialog open without calling the service.
            if (!Ui.Confirm($"سيُنقل اشتراك {e.Subject} إلى الأرشيف ولا يمكن التراجع عن التسوية.\n\n{outcome.Text}\n\nهل تريد المتابعة؟"))
                return false;
            return Ui.Try(() =>
            {
                // The bearer is passed even when its combo is disabled because there is no refund.
                var r = Svc.Withdraw(e.EnrollmentId, v, ((Option<CostBearer>)bearer.SelectedItem).Value,
                    fr,
                    date.SelectedDate ?? DateTime.Today,
                    note.Text, Session.User);
                // The final message reports a refund first (tuition plus fee), then any remaining
                // debt, and otherwise a plain closure.
                var refunded = r.TuitionRefund + r.RegistrationFeeRefund;
                Ui.Info(refunded > 0 ? "تمت التسوية. سلّم الطالب مبلغ " + Ui.M(refunded) + "." :
                    r.RemainingDebt > 0 ? "تمت التسوية. بقي على الطالب دين " + Ui.M(r.RemainingDebt) + "." :
                    "تمت التسوية وأُغلق الاشتراك.");
            });
        });
    }

    /// <summary>
    /// يعرض أقساط الاشتراك مع حالة كل قسط.
    /// </summary>
    public static void ShowInstallments(EnrollmentRow e)
    {
        // في الاشتراك الشهري لا توجد أقساط ثابتة، بل شهر مفتوح لكل فترة دفع.
        if (e.IsMonthly) { ShowMonths(e); return; }

        // Payments are matched to instalments in the order they are returned, against a running
        // total. With three instalments of 100 and 150 paid, the first is paid, the second is paid
        // 50, and the third is marked overdue or not yet due by its date. A cancelled instalment
        // still adds to the running total.
        var d = new FormDialog("أقساط " + e.Subject, "إغلاق", 460);
        long cumulative = 0;
        var paid = e.Account.TuitionPaid;
        foreach (var i in Svc.GetInstallments(e.EnrollmentId))
        {
            var before = cumulative; cumulative += i.Amount;
            var status = i.IsCancelled ? "ملغى (انسحاب)" : paid >= cumulative ? "مسدد" :
                paid > before ? "مسدد منه " + Ui.M(paid - before) : i.DueDate.Date < DateTime.Today ? "متأخر" : "لم يحن";
            // The colour is chosen by comparing the status text, so only the fully unpaid overdue
            // and fully paid states get Danger or Success.
            d.AddNote($"القسط {i.Seq}   |   {i.DueDate:yyyy/MM/dd}   |   {Ui.M(i.Amount)}   |   {status}",
                status == "متأخر" ? "Danger" : status == "مسدد" ? "Success" : "Text");
        }
        // A read-only view; its callback always succeeds, so the button just closes the dialog.
        d.Run(() => true);
    }

    /// <summary>
    /// يعرض الأشهر المستحقة في الاشتراك الشهري، ويتيح للمدير تعديل مبلغ شهر واحد
    /// (عطلة أو تعويض درس) لطالب بعينه أو لجميع الطلاب المشتركين في المادة.
    /// </summary>
    static void ShowMonths(EnrollmentRow e)
    {
        // The list is loaded once per pass, so after a successful edit the outer dialog is closed
        // and the loop runs again to reload and redraw the months.
        bool again;
        do
        {
            again = false;
            var months = Svc.GetMonthlyCharges(e.EnrollmentId);
            var d = new FormDialog("أشهر " + e.Subject, "إغلاق", 480);
            foreach (var m in months)
            {
                var status = m.IsPaid ? "مسدد" : m.PaidPortion > 0 ? "مسدد منه " + Ui.M(m.PaidPortion) : "غير مسدد";
                d.AddNote($"{m.Month:yyyy/MM}   |   {Ui.M(m.Amount)}   |   {status}",
                    m.IsPaid ? "Success" : m.PaidPortion > 0 ? "Text" : "Danger");
            }

            // التعديل للمدير فقط، وعن الاشتراك الحالي (الطالب المعروض في الصفحة).
            if (Session.IsManager && e.Status == EnrollmentStatus.Active && months.Count > 0)
            {
                var edit = Ui.Button("تعديل مبلغ شهر (عطلة مثلاً)", () =>
                {
                    var form = new FormDialog("تعديل مبلغ شهر", "حفظ", 440);
                    var month = form.AddCombo("الشهر",
                        months.Select(m => new Option<DateTime>(m.Month, m.Month.ToString("yyyy/MM"))).ToList(), "Name");
                    // Preselects the most recent month, the last item in the returned list.
                    month.SelectedIndex = months.Count - 1;
                    var amount = form.AddMoney("المبلغ الجديد لهذا الشهر", 0L);
                    var all = form.AddCheck("تطبيق على كل طلاب هذه المادة", false);
                    form.AddNote("المبلغ لا يتجاوز القسط الشهري للطالب. اتركه فارغاً لإعفاء الشهر كاملاً.", "Muted");

                    // Only a successful save sets again and closes the months dialog; cancelling
                    // the edit form leaves it open unchanged.
                    if (form.Run(() =>
                    {
                        if (!Ui.TryMoney(amount.Text, out var v)) { Ui.Error("أدخل مبلغاً صحيحاً."); return false; }
                        return Ui.Try(() => Svc.SetMonthAmount(e.EnrollmentId,
                            ((Option<DateTime>)month.SelectedItem).Value, v, all.IsChecked == true, Session.User));
                    }))
                    { again = true; d.Close(); }
                }, "SecondaryButton");
                edit.HorizontalAlignment = HorizontalAlignment.Left;
                d.AddRaw(edit);
            }

            // Blocks until closed, either by the user or by the edit handler, and the loop
            // condition then decides whether to reopen.
            d.Run(() => true);
        } while (again);
    }
}
