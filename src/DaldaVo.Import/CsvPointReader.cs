using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>
/// Column options for CSV/text and Excel. Columns: roles name, north, east, elev, code, skip.
/// Format (A6 … A2, Auto) replaces Columns when given.
/// </summary>
public sealed class CsvPointOptions
{
    public string Columns { get; set; } = "name,north,east,elev,code";
    public string? Sheet { get; set; }
    public string? Format { get; set; }
    public bool XIsNorth { get; set; } = true;
}

/// <summary>Đọc điểm từ CSV/text: phân cách dấu phẩy, chấm phẩy, tab hoặc khoảng trắng.</summary>
public static class CsvPointReader
{
    public static SurveyPointSet ReadFile(string path, CsvPointOptions? options = null) =>
        ReadText(File.ReadAllText(path), options, path);

    public static SurveyPointSet ReadText(string text, CsvPointOptions? options, string? source)
    {
        var lines = text.Split('\n').Select((l, i) => (Line: i + 1, Text: l.TrimEnd('\r')))
            .Where(l => l.Text.Trim().Length > 0).ToList();
        var split = Splitter(lines.Take(30).Select(l => l.Text).ToList());
        return PointTable.ToSet(lines.Select(l => (l.Line, split(l.Text))).ToList(), options, source);
    }

    /// <summary>
    /// Semicolon or tab when most lines hold one; otherwise comma or runs of spaces, whichever
    /// yields more numbers (a space-separated file may use decimal commas).
    /// </summary>
    static Func<string, string[]> Splitter(List<string> sample)
    {
        static Func<string, string[]> By(char d) =>
            s => s.Split(d).Select(c => c.Trim().Trim('"')).ToArray();
        static string[] Spaces(string s) => s.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        static int Numbers(IEnumerable<string[]> rows) => rows.Sum(r => r.Count(c => PointTable.TryParseNumber(c, out _)));

        foreach (var d in new[] { ';', '\t' })
            if (sample.Count(l => l.Contains(d)) * 2 >= sample.Count && sample.Count > 0)
                return By(d);
        var comma = By(',');
        return Numbers(sample.Select(Spaces)) > Numbers(sample.Select(comma)) ? Spaces : comma;
    }
}
