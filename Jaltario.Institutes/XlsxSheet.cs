using ClosedXML.Excel;

namespace Jaltario.Institutes;

/// <summary>
/// One right-to-left worksheet written row by row from column 1, as the exports build it.
/// </summary>
public class XlsxSheet
{
    private readonly XLWorkbook _book = new();
    private readonly IXLWorksheet _sheet;
    private readonly int _columns;
    private int _row;

    /// <summary>Excel refuses a sheet name longer than 31 characters, so the title is cut there.</summary>
    public XlsxSheet(string title, params double[] widths)
    {
        _sheet = _book.Worksheets.Add(title.Length > 31 ? title[..31] : title);
        _sheet.RightToLeft = true;
        _columns = widths.Length;
        for (var i = 0; i < widths.Length; i++)
            _sheet.Column(i + 1).Width = widths[i];
    }

    /// <summary>A row whose one cell is merged over all the columns.</summary>
    public void Wide(string text, XStyle style)
    {
        Row(new XCell(text, style));
        if (_columns > 1)
            MergeLast(1, _columns);
    }

    public void Row(params XCell[] cells)
    {
        _row++;
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = _sheet.Cell(_row, i + 1);
            cell.Value = XLCellValue.FromObject(cells[i].Value);
            if (cells[i].Style is { } style)
                Apply(cell.Style, style);
        }
    }

    public void Blank() => _row++;

    /// <summary>Merges the 1-based columns first to last of the row written last.</summary>
    public void MergeLast(int first, int last) => _sheet.Range(_row, first, _row, last).Merge();

    public void Save(string path) => _book.SaveAs(path);

    private static void Apply(IXLStyle s, XStyle style)
    {
        if (style == XStyle.Title)
        {
            s.Font.Bold = true;
            s.Font.FontSize = 15;
            s.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            return;
        }
        if (style == XStyle.Plain)
            return;

        s.Border.OutsideBorder = XLBorderStyleValues.Thin;
        s.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        switch (style)
        {
            case XStyle.Header or XStyle.TextTotal or XStyle.MoneyTotal:
                s.Font.Bold = true;
                s.Fill.BackgroundColor = XLColor.FromHtml("#DDE7EA");
                if (style == XStyle.Header)
                    s.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                break;
            case XStyle.Centered or XStyle.Date:
                s.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                break;
            case XStyle.MoneyBold:
                s.Font.Bold = true;
                break;
        }
        if (style == XStyle.Date)
            s.NumberFormat.Format = "yyyy/MM/dd";
        if (style is XStyle.Money or XStyle.MoneyBold or XStyle.MoneyTotal)
            s.NumberFormat.Format = "#,##0";
    }
}
