using System.Globalization;
using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>
/// Đọc điểm từ Leica GSI-8/GSI-16: mỗi dòng một khối, mỗi từ "WI info(4) dấu dữ liệu";
/// 11 số hiệu điểm, 71 mã, 81 Đông, 82 Bắc, 83 cao độ. Chữ số đơn vị (vị trí 6) cho bậc đo.
/// </summary>
public static class GsiPointReader
{
    public static SurveyPointSet ReadFile(string path)
    {
        var set = new SurveyPointSet { Source = path };
        var names = new HashSet<string>();
        var lineNo = 0;
        foreach (var line in File.ReadLines(path))
        {
            lineNo++;
            var words = new Dictionary<string, (char Unit, string Data)>();
            foreach (var w in line.TrimStart('*').Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (w.Length > 7 && w[6] is '+' or '-')
                    words[w[..2]] = (w[5], w[6] + w[7..]);
            if (!words.ContainsKey("81") && !words.ContainsKey("82"))
                continue; // a block without coordinates (e.g. an observation)

            var east = Coordinate(words, "81");
            var north = Coordinate(words, "82");
            if (east is null || north is null)
            {
                set.Issues.Add(new(IssueSeverity.Error, "bad-row", "Khối GSI thiếu hoặc sai tọa độ (81/82), bỏ qua.", lineNo));
                continue;
            }
            var name = words.TryGetValue("11", out var id) ? Text(id.Data) : "";
            PointTable.Add(set, names, new(name, north.Value, east.Value, Coordinate(words, "83"),
                words.TryGetValue("71", out var code) && Text(code.Data) is { Length: > 0 } c ? c : null), lineNo);
        }
        return PointTable.Finish(set);
    }

    static string Text(string data) => data[1..].TrimStart('0');

    static double? Coordinate(Dictionary<string, (char Unit, string Data)> words, string wi)
    {
        if (!words.TryGetValue(wi, out var w) ||
            !long.TryParse(w.Data, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var raw))
            return null;
        // 0: mm, 1: 1/1000 ft, 6: 1/10 mm, 7: 1/10000 ft, 8: 1/100 mm.
        return w.Unit switch
        {
            '1' => raw / 1e3 * 0.3048,
            '6' => raw / 1e4,
            '7' => raw / 1e4 * 0.3048,
            '8' => raw / 1e5,
            _ => raw / 1e3,
        };
    }
}
