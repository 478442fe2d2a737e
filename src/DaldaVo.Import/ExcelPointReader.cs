/*
 * Reads a worksheet into uniform rows of text cells and hands them to PointTable.ToSet, the same
 * path CSV input takes.
 */
using System.Globalization;
using ClosedXML.Excel;
using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>Đọc điểm từ Excel (.xlsx/.xlsm): sheet theo tên, mặc định sheet đầu; cột như CSV.</summary>
public static class ExcelPointReader
{
    public static SurveyPointSet ReadFile(string path, CsvPointOptions? options = null)
    {
        using var book = new XLWorkbook(path);
        // The first worksheet is the default. A named Sheet that does not exist raises an error
        // listing the available sheet names.
        IXLWorksheet? sheet = book.Worksheet(1);
        if (!string.IsNullOrEmpty(options?.Sheet) && !book.Worksheets.TryGetWorksheet(options.Sheet, out sheet))
            throw new ArgumentException(
                $"Không có sheet '{options.Sheet}'. Các sheet: {string.Join(", ", book.Worksheets.Select(s => s.Name))}.");

        // Every row is read across the same width, so blank cells become empty strings. An empty
        // sheet gives a width of 0.
        var width = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var rows = sheet.RowsUsed().Select(r => (r.RowNumber(), Enumerable.Range(1, width).Select(i =>
        {
            var value = r.Cell(i).Value;
            // Numbers use the invariant round-trip format, so PointTable.TryParseNumber reads back
            // the exact stored value.
            return value.IsNumber ? value.GetNumber().ToString("R", CultureInfo.InvariantCulture) : value.ToString();
        }).ToArray())).ToList();
        return PointTable.ToSet(rows, options, $"{path} [{sheet.Name}]");
    }
}
