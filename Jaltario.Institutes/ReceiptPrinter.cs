// طباعة وصل القبض على طابعة حرارية/تقليدية عبر حوار الطباعة النظامي
// (تنسيق أصغر لطابعات الوصولات الضيقة، واتجاه من اليمين لليسار).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Jaltario.Core.Services;

namespace Jaltario.Institutes;

public static class ReceiptPrinter
{
    public static void Print(int receiptId)
    {
        try
        {
            // The receipt is fetched before the print dialog opens, so an AccountingException from
            // the lookup is shown as an error without asking for a printer.
            var r = Session.Service.GetReceiptForPrint(receiptId);

            var dlg = new PrintDialog();
            // Cancelling the dialog returns without printing; ShowDialog gives true only on
            // confirmation.
            if (dlg.ShowDialog() != true) return;
            double width = dlg.PrintableAreaWidth;
            // PrintableAreaWidth is in device-independent units of 1/96 inch, so anything under
            // 400 (about 4.2 inches) is treated as a narrow receipt printer and gets smaller fonts
            // and padding.
            bool narrow = width < 400; // طابعة وصولات ضيقة

            // ColumnWidth is set to infinity so the FlowDocument lays out as one full-width column
            // instead of splitting the page into several columns.
            var doc = new FlowDocument
            {
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = narrow ? 11 : 14,
                PageWidth = width,
                PageHeight = dlg.PrintableAreaHeight,
                PagePadding = new Thickness(narrow ? 8 : 40),
                ColumnWidth = double.PositiveInfinity
            };

            string name = Session.Service.GetSetting("InstituteName", "المعهد");
            string phone = Session.Service.GetSetting("InstitutePhone", "");
            string address = Session.Service.GetSetting("InstituteAddress", "");

            doc.Blocks.Add(Line(name, narrow ? 15 : 22, true, TextAlignment.Center));
            // Blank address or phone values are dropped before joining; with both blank the
            // contact line is left out entirely.
            string contact = string.Join("  -  ", new[] { address, phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (contact.Length > 0) doc.Blocks.Add(Line(contact, narrow ? 10 : 12, false, TextAlignment.Center));
            doc.Blocks.Add(Line(r.IsVoided ? "وصل قبض (ملغى)" : "وصل قبض", narrow ? 13 : 17, true, TextAlignment.Center));
            doc.Blocks.Add(Line($"رقم الوصل: {r.Number}          التاريخ: {r.Date:yyyy/MM/dd}", doc.FontSize, false, TextAlignment.Right));
            doc.Blocks.Add(Line("استلمنا من الطالب: " + r.Student, doc.FontSize, true, TextAlignment.Right));

            var table = new Table
            {
                CellSpacing = 0,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Margin = new Thickness(0, 8, 0, 8)
            };
            // The three star columns split the width 3:2:2 between description, amount and
            // remaining balance.
            table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

            var body = new TableRowGroup();
            body.Rows.Add(Row(true, "البيان", "المبلغ", "المتبقي"));
            // Each receipt line adds one row showing its kind and subject, its amount and its
            // RemainingAfter value.
            foreach (var l in r.Lines)
            {
                body.Rows.Add(Row(false, $"{l.Kind} - {l.Subject}", Ui.M(l.Amount), Ui.M(l.RemainingAfter)));
            }
            table.RowGroups.Add(body);
            doc.Blocks.Add(table);

            doc.Blocks.Add(Line("المجموع: " + Ui.M(r.Total) + " دينار", narrow ? 13 : 17, true, TextAlignment.Right));
            if (!string.IsNullOrWhiteSpace(r.Note))
                doc.Blocks.Add(Line("ملاحظة: " + r.Note, doc.FontSize, false, TextAlignment.Right));
            doc.Blocks.Add(Line("المستلم: " + r.User + "          التوقيع: ....................", doc.FontSize, false, TextAlignment.Right));

            // The document is printed through its paginator, which splits it into pages of the
            // printable height set above; the job name carries the receipt number.
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, $"وصل {r.Number}");
        }
        catch (Jaltario.Core.Accounting.AccountingException ex)
        {
            Ui.Error(ex.Message);
        }
        catch (System.Printing.PrintSystemException ex)
        {
            Ui.Error("تعذرت الطباعة: " + ex.Message);
        }
    }

    /// <summary>
    /// Under the document's RightToLeft flow WPF mirrors Left to the right edge, so a requested
    /// Right alignment is mapped to Left to put the text on the right; Center passes through
    /// unchanged.
    /// </summary>
    private static Paragraph Line(string text, double size, bool bold, TextAlignment alignment)
    {
        return new Paragraph(new Run(text))
        {
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = alignment == TextAlignment.Right ? TextAlignment.Left : alignment,
            Margin = new Thickness(0, 0, 0, 6)
        };
    }

    /// <summary>
    /// Header rows are bold with a 1-unit bottom rule, body rows get a thinner 0.5 rule, and cell
    /// paragraphs have zero margin so the cell padding alone sets the spacing.
    /// </summary>
    private static TableRow Row(bool header, params string[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(c)) { Margin = new Thickness(0) })
            {
                Padding = new Thickness(4, 5, 4, 5),
                FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 0, header ? 1 : 0.5)
            });
        }
        return row;
    }
}
