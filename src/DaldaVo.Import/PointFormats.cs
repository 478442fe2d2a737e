using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>
/// Data formats (point tables with a FIXED column order). Format codes:
/// A&lt;columns&gt;&lt;letter&gt;: A6 = 6 columns, A4a/A4b/A4c = three kinds of 4 columns.
/// X and Y are always two data columns. Which of them is the northing is decided
/// by the caller's axis setting (xIsNorth).
/// </summary>
public static class PointFormats
{
    public const string Auto = "Auto";

    /// <summary>Auto: the format is recognised from the content.</summary>
    public static bool IsAuto(string code) =>
        string.Equals(code, Auto, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<PointFormat> All { get; } =
    [
        new("A6",  "[A6] 6 cột",  "STT | Tên | X | Y | Z | Ghi chú", ["stt", "name", "x", "y", "z", "note"]),
        new("A5",  "[A5] 5 cột",  "STT | Tên | X | Y | Z",           ["stt", "name", "x", "y", "z"]),
        new("A4a", "[A4a] 4 cột", "STT | X | Y | Z",                ["stt", "x", "y", "z"]),
        new("A4b", "[A4b] 4 cột", "Tên | X | Y | Z",                ["name", "x", "y", "z"]),
        new("A4c", "[A4c] 4 cột", "STT | Tên | X | Y",              ["stt", "name", "x", "y"]),
        new("A3a", "[A3a] 3 cột", "X | Y | Z",                      ["x", "y", "z"]),
        new("A3b", "[A3b] 3 cột", "Tên | X | Y",                    ["name", "x", "y"]),
        new("A3c", "[A3c] 3 cột", "STT | X | Y",                    ["stt", "x", "y"]),
        new("A2",  "[A2] 2 cột",  "X | Y",                           ["x", "y"]),
        new("Auto","[Auto]",      "Tự động",                          []),
    ];

    /// <summary>Find a format; ArgumentException lists the valid codes.</summary>
    public static PointFormat Get(string? code)
    {
        // A null or unknown code finds no entry, so Get throws.
        var format = All.FirstOrDefault(f =>
            string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase));
        return format ?? throw new ArgumentException(
            $"Không có kiểu dữ liệu '{code}'. Dùng: {string.Join(", ", All.Select(f => f.Code))}.");
    }

    /// <summary>
    /// Columns string for PointImporter with the axis convention.
    /// Fixed columns mapping: stt→skip (or name when there is no name column), name→name,
    /// x→north|east, y→east|north, z→elev, note→code, anything else→skip.
    /// </summary>
    public static string ToColumns(string? code, bool xIsNorth)
    {
        // Auto has no fields. Without this check it would yield an empty columns string.
        if (IsAuto(code))
            throw new ArgumentException("Kiểu Auto được nhận dạng theo dữ liệu, không có thứ tự cột cố định.");
        return MapFields(Get(code).Fields, xIsNorth);
    }

    /// <summary>
    /// The stt→name substitution depends on the whole field list, so fields cannot be mapped one at
    /// a time.
    /// </summary>
    private static string MapFields(IReadOnlyList<string> fields, bool xIsNorth)
    {
        // Without a name column (e.g. A4a) the stt column serves as the point name.
        var hasName = fields.Contains("name");
        return string.Join(',', fields.Select(f => f switch
        {
            "stt"  => hasName ? "skip" : "name",  // stand-in when no name column is present
            "name" => "name",
            "x"    => xIsNorth ? "north" : "east",
            "y"    => xIsNorth ? "east" : "north",
            "n"    => "north",   // recognised headers: the axis is already explicit
            "e"    => "east",    // and is not affected by xIsNorth
            "z"    => "elev",
            "note" => "code",
            _      => "skip",
        }));
    }

    /// <summary>
    /// AUTO recognition from the content (and header). A recognised header row names the
    /// columns. Without a header: if the first numeric column is a rising sequence of integers
    /// it is STT; a text column before the numbers is the name, a text column after them the
    /// note; the first two remaining numeric columns are X and Y, the third Z.
    /// When the coordinate magnitudes clearly show which column is the northing
    /// (around 950,000 m or more) and which the easting (up to 850,000 m), that decides N/E
    /// instead of the X/Y order; otherwise X/Y follows xIsNorth.
    /// </summary>
    public static DetectedFormat Detect(IReadOnlyList<(int Line, string[] Cells)> rows, bool xIsNorth)
    {
        if (rows.Count > 0)
        {
            var fields = FromHeader(rows[0].Cells);
            if (fields is not null)
            {
                // A header with X and Y columns: the magnitudes of the data below,
                // not the names, decide which one is the northing when they are clear.
                var sample = rows.Skip(1).Take(30).Select(r => r.Cells).ToList();
                var fixedByMagnitude = "";
                // Only columns named exactly X and Y are re-checked. Headers already naming N/E
                // keep their explicit axis.
                if (Array.IndexOf(fields, "x") is var hx && hx >= 0 &&
                    Array.IndexOf(fields, "y") is var hy && hy >= 0 &&
                    ByMagnitude(sample, hx, hy) is var (xField, yField))
                {
                    (fields[hx], fields[hy]) = (xField, yField);
                    fixedByMagnitude = "; N/E nhận theo độ lớn tọa độ VN-2000";
                }
                return new(
                    MapFields(fields, xIsNorth),
                    HasHeader: true,
                    $"theo dòng tiêu đề ({string.Join(" | ", rows[0].Cells.Select(c => c.Trim()))}{fixedByMagnitude})");
            }
        }

        // No header was recognised, so row 0 is sampled as data and HasHeader is false.
        var sample2 = rows.Take(30).Select(r => r.Cells).ToList();
        var width = sample2.Select(c => c.Length).DefaultIfEmpty().Max();
        var numeric = Enumerable.Range(0, width)
            .Select(i => sample2.Count(c => i < c.Length && PointTable.TryParseNumber(c[i].Trim(), out _)) * 2 > sample2.Count)
            .ToArray();
        var numCols = Enumerable.Range(0, width).Where(i => numeric[i]).ToList();
        // Columns that are not classified below stay "skip" in the importer string.
        var result = new string[width];
        Array.Fill(result, "skip");

        // STT is taken only when three or more numeric columns exist, so at least X and Y remain
        // after removing it.
        if (numCols.Count >= 3 && IsSequence(sample2, numCols[0]))
        {
            result[numCols[0]] = "stt";
            numCols.RemoveAt(0);
        }
        var textCols = Enumerable.Range(0, width).Where(i => !numeric[i]).ToList();
        // A text column is the name only when it comes before the first numeric column. With no
        // numeric columns left, any text column qualifies.
        if (textCols.Count > 0 && textCols[0] < (numCols.Count > 0 ? numCols[0] : width))
            result[textCols[0]] = "name";
        else if (numCols.Count >= 3 && IsSequence(sample2, numCols[0]))
        {
            result[numCols[0]] = "name"; // a numeric name column (A4b: Name | X | Y | Z)
            numCols.RemoveAt(0);
        }
        // A single text column placed before the numbers is both first and last. It fails this
        // test, so it is never both name and note.
        if (textCols.Count > 0 && numCols.Count > 0 && textCols[^1] > numCols[^1])
            result[textCols[^1]] = "note";

        if (numCols.Count < 2)
            throw new ArgumentException("Không tự nhận được định dạng: cần ít nhất 2 cột số (X, Y). Hãy chọn kiểu dữ liệu.");
        result[numCols[0]] = "x";
        result[numCols[1]] = "y";
        // N/E by magnitude: when the two coordinate columns clearly differ in size,
        // that decides which one is the northing, whatever their order.
        var flipped = false;
        // The "n"/"e" codes bypass xIsNorth in MapFields, so a clear magnitude split overrides the
        // axis setting.
        if (ByMagnitude(sample2, numCols[0], numCols[1]) is var (fx, fy))
        {
            (result[numCols[0]], result[numCols[1]]) = (fx, fy);
            flipped = true;
        }
        if (numCols.Count >= 3)
            result[numCols[2]] = "z";

        var caption = string.Join(" | ", result.Select(f => f switch
        {
            "stt" => "STT", "name" => "Tên", "x" => "X", "y" => "Y",
            "n" => "N (Bắc)", "e" => "E (Đông)", "z" => "Z", "note" => "Ghi chú", _ => "(bỏ)",
        }));
        var note = flipped ? "; N/E nhận theo độ lớn tọa độ VN-2000" : "";
        return new(MapFields(result, xIsNorth), HasHeader: false, $"theo dữ liệu ({caption}{note})");
    }

    /// <summary>
    /// Magnitude reading: if the median of column a is at least 950,000 and that of b is
    /// positive and at most 850,000, then a = N and b = E (and the other way round).
    /// The ranges are deliberately narrow so that two arbitrary numeric columns are not swapped.
    /// </summary>
    private static (string A, string B)? ByMagnitude(List<string[]> sample, int a, int b)
    {
        var medA = Median(sample, a);
        var medB = Median(sample, b);
        // Example: medians 1,210,000 and 580,000 give ("n", "e"). An empty column has median 0 and
        // fails the positive test, so it never decides.
        if (medA >= 950000 && medB > 0 && medB <= 850000)
            return ("n", "e"); // column a is the northing
        if (medB >= 950000 && medA > 0 && medA <= 850000)
            return ("e", "n");
        return null;
    }

    private static double Median(List<string[]> sample, int col)
    {
        var values = sample.Where(c => col < c.Length)
            .Select(c => PointTable.TryParseNumber(c[col].Trim(), out var v) ? v : double.NaN)
            .Where(double.IsFinite).Order().ToList();
        // For an even count this takes the upper middle value: with four values it is index 2, the
        // third smallest.
        return values.Count == 0 ? 0 : values[values.Count / 2];
    }

    private static bool IsSequence(List<string[]> sample, int col)
    {
        var nums = sample.Where(c => col < c.Length)
            .Select(c => PointTable.TryParseNumber(c[col].Trim(), out var v) ? v : double.NaN).ToList();
        // Any unparsable cell, fraction or value beyond 1,000,000 rules out a sequence. A column
        // with zero or one value passes, because Zip yields no pairs.
        if (nums.Any(v => double.IsNaN(v) || v != Math.Floor(v) || Math.Abs(v) > 1_000_000))
            return false;
        // Values must strictly rise, so 1,2,3 qualifies but 1,1,2 or 3,2,1 does not.
        return nums.Zip(nums.Skip(1)).All(p => p.Second > p.First);
    }

    /// <summary>Maps a header row to fields; null when the header row is not recognised.</summary>
    private static string[]? FromHeader(string[] cells)
    {
        // A header has no numeric cells: a row containing numbers is data.
        if (cells.Count(c => PointTable.TryParseNumber(c.Trim(), out _)) > 0)
            return null;

        // Spaces, underscores and dots are removed before matching, so "Ten_diem" and "Ten diem"
        // reach the same key. Unknown cells become "skip".
        var result = cells.Select(c => DaldaVo.Core.VietText.Fold(c.Trim()).Replace(" ", "").Replace("_", "").Replace(".", "") switch
        {
            "stt" or "tt" or "no" or "so" => "stt",
            "ten" or "sh" or "id" or "tendiem" or "name" or "diem" or "point" or "sohieu" => "name",
            "x" => "x",
            "y" => "y",
            "bac" or "xbac" or "north" or "northing" or "n" => "n",
            "easting" or "east" or "dong" or "ydong" or "e" => "e",
            "dh" or "elev" or "caodo" or "elevation" or "h" or "z" => "z",
            "ma" or "code" or "note" or "desc" or "mota" or "madiem" or "ghichu" => "note",
            _ => "skip",
        }).ToArray();
        // At least two coordinate-named cells are required. Otherwise the row falls back to data
        // detection.
        return result.Count(f => f == "x" || f == "y" || f == "n" || f == "e") >= 2 ? result : null;
    }
}

/// <summary>
/// Result of AUTO recognition: the importer columns string, whether the first row is a
/// header, and a description of how the format was recognised.
/// </summary>
public sealed record DetectedFormat(string Columns, bool HasHeader, string Description);
