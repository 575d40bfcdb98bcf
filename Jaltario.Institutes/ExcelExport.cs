/*
 * Builds spreadsheet sheets for export and saves them through a save dialog. TeacherSheet lays out
 * a teacher's account: heading, student table, payouts table, settlement lines and signatures.
 * FromGrid copies any screen grid, column by column. Both return an XlsxSheet that is filled top
 * to bottom through Wide, Row and Blank calls. Each MergeLast call comes right after the Row whose
 * cells it joins. The finished sheet is then handed to SaveWithDialog.
 */
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;
using Jaltario.Core.Services;

namespace Jaltario.Institutes;

/// <summary>
/// تصدير الشاشات والتقارير إلى Excel باستخدام القالب ونفس البيانات المنسّقة.
/// </summary>
public static class ExcelExport
{
    /// <summary>
    /// Shorthand for an XCell with Text style by default, used for nearly every cell in this file.
    /// </summary>
    private static XCell T(object? v, XStyle s = XStyle.Text) => new(v, s);

    /// <summary>يحفظ الورقة بعد سؤال المستخدم، ويعرض الرسالة عند فشل الحفظ (مثلاً الملف مفتوح في Excel).</summary>
    public static void SaveWithDialog(XlsxSheet sheet, string suggestedName)
    {
        // The suggested name gets today's date appended as year-month-day with an .xlsx extension.
        var dialog = new SaveFileDialog
        {
            FileName = $"{suggestedName}-{DateTime.Now:yyyy-MM-dd}.xlsx",
            Filter = "Excel|*.xlsx",
        };
        // If the dialog is cancelled or closed, nothing is written.
        if (dialog.ShowDialog() != true) return;
        // Only IO and access errors are caught and shown to the user; any other exception
        // propagates to the caller.
        try { sheet.Save(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Error("تعذر حفظ الملف. إذا كان مفتوحاً في Excel فأغلقه ثم أعد المحاولة.\n" + ex.Message);
            // Returning here skips the offer to open a file that was not saved.
            return;
        }
        if (Ui.Confirm("تم حفظ الملف. هل تريد فتحه الآن؟"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    public static XlsxSheet TeacherSheet(TeacherSheet data, string institute, bool wholeHistory)
    {
        // The same label heads the payouts section and appears in the deduction line near the end,
        // so both match the chosen mode.
        var received = wholeHistory ? "المبالغ المستلمة سابقاً" : "المبالغ المستلمة خلال الفترة";
        // After the sheet name come seven widths, one per column of the student table.
        var sheet = new XlsxSheet("حساب المدرس", 6, 30, 26, 16, 16, 17, 16);

        // The institute line is written only when a name was given.
        if (institute.Length > 0) sheet.Wide(institute, XStyle.Title);
        sheet.Wide("قائمة حساب المدرس: " + data.Teacher, XStyle.Title);
        if (wholeHistory)
        {
            // For the whole history only the end date is shown; otherwise the sheet shows the
            // From–To range.
            sheet.Row(T(null, XStyle.Plain), T("الحساب الكامل حتى تاريخ", XStyle.Plain), new XCell(data.To, XStyle.Date));
        }
        else
        {
            sheet.Row(T(null, XStyle.Plain), T("الفترة من", XStyle.Plain), new XCell(data.From, XStyle.Date),
                      T("إلى", XStyle.Centered), new XCell(data.To, XStyle.Date));
        }
        sheet.Blank();

        sheet.Row(T("ت", XStyle.Header), T("اسم الطالب", XStyle.Header), T("المادة", XStyle.Header),
                  T("القسط المدفوع", XStyle.Header), T("المبلغ المتبقي", XStyle.Header),
                  T("الأقساط المتبقية", XStyle.Header), T("حصة المدرس", XStyle.Header));
        var index = 1;
        foreach (var s in data.Students)
        {
            // A withdrawn student stays in the list with a marker appended, but only when
            // StatusName matches that exact text.
            var name = s.StatusName == "منسحب" ? s.Student + " (منسحب)" : s.Student;
            // The row counter starts at 1 and uses the Money style so it aligns like the number
            // columns.
            sheet.Row(T(index++, XStyle.Money), T(name), T(s.Subject),
                      T(s.Paid, XStyle.Money), T(s.Remaining, XStyle.Money),
                      T(s.RemainingInstallments, XStyle.Money), T(s.TeacherShare, XStyle.Money));
        }
        // With no students, a single notice row is merged across all seven columns so the table is
        // not left empty.
        if (data.Students.Count == 0)
        {
            sheet.Row(T(wholeHistory ? "لا توجد دفعات لطلاب هذا المدرس." : "لم يدفع أي طالب لهذا المدرس خلال الفترة.", XStyle.Centered),
                      T(null), T(null), T(null), T(null), T(null), T(null));
            sheet.MergeLast(1, 7);
        }
        // The totals label spans columns 1–3, and column 6 is left blank because remaining
        // installments are not summed.
        sheet.Row(T("مجموع القائمة", XStyle.TextTotal), T(null, XStyle.TextTotal), T(null, XStyle.TextTotal),
                  T(data.TotalPaid, XStyle.MoneyTotal), T(data.TotalRemaining, XStyle.MoneyTotal),
                  T(null, XStyle.TextTotal), T(data.TotalShare, XStyle.MoneyTotal));
        sheet.MergeLast(1, 3);
        sheet.Blank();

        // The payouts table has four columns, so its section title is padded to four header cells
        // and merged across them.
        sheet.Row(T(received, XStyle.Header), T(null, XStyle.Header), T(null, XStyle.Header), T(null, XStyle.Header));
        sheet.MergeLast(1, 4);
        sheet.Row(T("ت", XStyle.Header), T("التاريخ", XStyle.Header), T("البيان", XStyle.Header), T("المبلغ", XStyle.Header));
        index = 1;
        foreach (var payout in data.Payouts)
        {
            sheet.Row(T(index++, XStyle.Money), new XCell(payout.Date, XStyle.Date),
                      T(payout.Note ?? "صرف / سلفة"), T(payout.Amount, XStyle.Money));
        }
        if (data.Payouts.Count == 0)
        {
            sheet.Row(T(wholeHistory ? "لم يستلم المدرس أي مبلغ." : "لم يستلم المدرس أي مبلغ خلال الفترة.", XStyle.Centered), T(null), T(null), T(null));
            sheet.MergeLast(1, 4);
        }
        sheet.Row(T("مجموع المستلم", XStyle.TextTotal), T(null, XStyle.TextTotal), T(null, XStyle.TextTotal),
                  T(data.TotalReceived, XStyle.MoneyTotal));
        sheet.MergeLast(1, 3);
        sheet.Blank();

        // Local helper for a settlement line: the label is merged over columns 1–3 and the amount
        // goes in column 4, with total styles when total is true.
        void Row(string label, long amount, bool total = false)
        {
            sheet.Row(T(label, total ? XStyle.TextTotal : XStyle.Text), T(null, total ? XStyle.TextTotal : XStyle.Text),
                      T(null, total ? XStyle.TextTotal : XStyle.Text), T(amount, total ? XStyle.MoneyTotal : XStyle.MoneyBold));
            sheet.MergeLast(1, 3);
        }
        // Optional lines appear only when their value is non-zero, and the sign goes into the
        // label while the printed amount stays positive; for example, a PreviousBalance of -500
        // prints the deduction line with 500.
        Row("حصة المدرس من القائمة", data.TotalShare);
        if (data.PreviousBalance > 0) Row("يُضاف: رصيد سابق للمدرس قبل الفترة", data.PreviousBalance);
        if (data.PreviousBalance < 0) Row("يُطرح: سلف سابقة بذمة المدرس قبل الفترة", -data.PreviousBalance);
        if (data.OtherMovements > 0) Row("يُضاف: تعديلات من الإدارة", data.OtherMovements);
        if (data.OtherMovements < 0) Row("يُطرح: تعديلات من الإدارة", -data.OtherMovements);
        Row("يُطرح: " + received + " (السلف والدفعات)", data.TotalReceived);
        // FinalAmount is taken from the data as given, not recomputed from the lines above; zero
        // is shown as an amount owed to the teacher.
        if (data.FinalAmount >= 0) Row("المبلغ النهائي المستحق للمدرس", data.FinalAmount, true);
        else Row("المبلغ النهائي: بذمة المدرس للمعهد (سلفة زائدة)", -data.FinalAmount, true);

        sheet.Blank();
        sheet.Blank();
        // Teacher signature over columns 1–3, accountant signature over columns 4–7.
        sheet.Row(T("توقيع المدرس: ....................", XStyle.Plain), T(null, XStyle.Plain), T(null, XStyle.Plain),
                  T("توقيع المحاسب: ....................", XStyle.Plain));
        sheet.MergeLast(1, 3);
        sheet.MergeLast(4, 7);
        return sheet;
    }

    /// <summary>يحوّل شبكة شاشة إلى ورقة بنفس أعمدتها المرئية وترتيبها وصيغها.</summary>
    public static XlsxSheet FromGrid(DataGrid grid, string title)
    {
        // Only bound columns are exported, so the widths, headers and values all share the same
        // column index.
        var columns = grid.Columns.OfType<DataGridBoundColumn>().ToList();
        // Star columns get a fixed width of 32; other columns use their rendered width, or the
        // declared width if not yet rendered, divided by 7 and clamped to 8–60. For example, 140
        // gives 20, and 700 gives 60.
        var widths = columns.Select(c => c.Width.IsStar ? 32.0 : Math.Clamp(c.ActualWidth > 0 ? c.ActualWidth / 7 : c.Width.Value / 7, 8, 60)).ToArray();
        var sheet = new XlsxSheet(title, widths);
        sheet.Wide(title, XStyle.Title);
        sheet.Blank();
        sheet.Row(columns.Select(c => T(c.Header?.ToString() ?? "", XStyle.Header)).ToArray());
        // Rows follow grid.Items, the order and filter currently shown in the grid.
        foreach (var item in grid.Items)
        {
            var row = new XCell[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                var binding = columns[i].Binding as System.Windows.Data.Binding;
                object? value = item;
                // The binding path is walked one dotted property at a time by reflection; an
                // unknown property or a null along the way gives null, and an empty path keeps the
                // row item itself.
                foreach (var part in (binding?.Path?.Path ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries))
                    value = value?.GetType().GetProperty(part)?.GetValue(value);
                // A DateTime whose StringFormat shows hours becomes invariant text with the time,
                // and other dates become date cells. long and int values become money cells. A
                // decimal is written with at most two decimals, for example 12.50 becomes "12.5".
                // true prints the yes word and false prints nothing.
                row[i] = value switch
                {
                    DateTime d => binding?.StringFormat?.Contains("HH") == true
                        ? T(d.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), XStyle.Centered)
                        : new XCell(d, XStyle.Date),
                    long or int => T(value, XStyle.Money),
                    decimal n => T(n.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), XStyle.Centered),
                    bool b => T(b ? "نعم" : "", XStyle.Centered),
                    _ => T(value?.ToString() ?? "", XStyle.Text),
                };
            }
            sheet.Row(row);
        }
        return sheet;
    }
}
