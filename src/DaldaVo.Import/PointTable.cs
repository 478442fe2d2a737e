using System.Globalization;
using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>A fixed-order point table format (see <see cref="PointFormats"/>).</summary>
public sealed record PointFormat(string Code, string Label, string Description, IReadOnlyList<string> Fields);

/// <summary>
/// The step shared by CSV and Excel: rows of cells → SurveyPointSet, with the column roles
/// from the options (Columns, a format code, or Auto). Bad data becomes DataIssue entries.
/// </summary>
public static class PointTable
{
    static readonly string[] Roles = ["name", "north", "east", "elev", "code", "skip"];

    /// <summary>Number with a decimal point, or a single decimal comma (no point present).</summary>
    public static bool TryParseNumber(string s, out double value)
    {
        if (s.Contains(',') && !s.Contains('.') && s.IndexOf(',') == s.LastIndexOf(','))
            s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    public static SurveyPointSet ToSet(IReadOnlyList<(int Line, string[] Cells)> rows, CsvPointOptions? options, string? source)
    {
        options ??= new();
        var set = new SurveyPointSet { Source = source };
        if (rows.Count == 0)
            return Finish(set);

        string columns;
        bool? hasHeader = null;
        if (PointFormats.IsAuto(options.Format ?? ""))
        {
            try
            {
                var detected = PointFormats.Detect(rows, options.XIsNorth);
                (columns, hasHeader) = (detected.Columns, detected.HasHeader);
                set.Issues.Add(new(IssueSeverity.Info, "auto-format", $"Nhận dạng cột {detected.Description}."));
            }
            catch (ArgumentException ex)
            {
                set.Issues.Add(new(IssueSeverity.Error, "auto-format", ex.Message));
                return set;
            }
        }
        else
            columns = string.IsNullOrWhiteSpace(options.Format)
                ? options.Columns
                : PointFormats.ToColumns(options.Format, options.XIsNorth);

        var roles = columns.Split(',', StringSplitOptions.TrimEntries).Select(r => r.ToLowerInvariant()).ToArray();
        if (roles.FirstOrDefault(r => !Roles.Contains(r)) is { } bad)
            throw new ArgumentException($"Cột '{bad}' không hợp lệ. Dùng: {string.Join(", ", Roles)}.");
        int name = Array.IndexOf(roles, "name"), north = Array.IndexOf(roles, "north"),
            east = Array.IndexOf(roles, "east"), elev = Array.IndexOf(roles, "elev"), code = Array.IndexOf(roles, "code");
        if (north < 0 || east < 0)
            throw new ArgumentException("Thứ tự cột cần có north và east.");

        // Without Auto, a first row holding no number at all is a header.
        hasHeader ??= !rows[0].Cells.Any(c => TryParseNumber(c.Trim(), out _));
        var names = new HashSet<string>();
        foreach (var (line, cells) in rows.Skip(hasHeader.Value ? 1 : 0))
        {
            string Cell(int i) => i >= 0 && i < cells.Length ? cells[i].Trim() : "";
            if (cells.All(string.IsNullOrWhiteSpace))
                continue;
            if (!TryParseNumber(Cell(north), out var n) || !TryParseNumber(Cell(east), out var e))
            {
                set.Issues.Add(new(IssueSeverity.Error, "bad-row",
                    $"Không đọc được tọa độ (Bắc '{Cell(north)}', Đông '{Cell(east)}'), bỏ qua dòng.", line));
                continue;
            }
            double? h = null;
            if (elev >= 0)
            {
                if (TryParseNumber(Cell(elev), out var z)) h = z;
                else set.Issues.Add(new(IssueSeverity.Warning, "no-elevation",
                    $"Thiếu hoặc sai cao độ '{Cell(elev)}', điểm giữ lại không có cao độ.", line));
            }
            Add(set, names, new(Cell(name), n, e, h, Cell(code) is { Length: > 0 } c ? c : null), line);
        }
        return Finish(set);
    }

    /// <summary>
    /// Adds a point, named by its number in the set when it has no name, and warns when its name
    /// repeats an earlier one.
    /// </summary>
    internal static void Add(SurveyPointSet set, HashSet<string> names, SurveyPoint point, int? line)
    {
        if (point.Name.Length == 0)
            point = point with { Name = (set.Points.Count + 1).ToString(CultureInfo.InvariantCulture) };
        if (!names.Add(point.Name))
            set.Issues.Add(new(IssueSeverity.Warning, "duplicate-name", $"Tên điểm '{point.Name}' bị trùng.", line));
        set.Points.Add(point);
    }

    /// <summary>A set without any point carries an Error.</summary>
    internal static SurveyPointSet Finish(SurveyPointSet set)
    {
        if (set.Points.Count == 0)
            set.Issues.Add(new(IssueSeverity.Error, "no-points", $"Không có điểm nào trong '{set.Source}'."));
        return set;
    }
}
