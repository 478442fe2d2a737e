using System.Collections.Generic;
using System.Text.Json;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>
/// Một mã ký hiệu của chuẩn trắc địa: khớp theo tên/cột <c>Code</c> của
/// đối tượng để đặt đúng layer, ký hiệu và hatch vùng.
/// </summary>
public sealed class SurveyCode
{
    /// <summary>
    /// Compared without regard to case, both for exact lookups and for stripped stems.
    /// </summary>
    public required string Code { get; set; }

    public string? Title { get; set; }

    public FeatureKind Kind { get; set; }

    public string? Layer { get; set; }

    /// <summary>Tên block symbol vẽ tại đỉnh (điểm hoặc đỉnh pline/vùng) nếu có.</summary>
    public string? Symbol { get; set; }

    /// <summary>Hatch pattern phủ vùng nếu vùng cần tô (vd ao, vườn, cây).</summary>
    public string? Hatch { get; set; }
}

/// <summary>
/// Một chuẩn ký hiệu trắc địa: bộ mã + cách ánh xạ sang layer/symbol/hatch CAD.
/// </summary>
public sealed class SurveyStandard
{
    public required string Name { get; set; }

    public string? Title { get; set; }

    /// <summary>Layer mặc định cho mã lạ chưa có trong chuẩn.</summary>
    public string DefaultLayer { get; set; } = "DIA_VAT_KHAC";

    /// <summary>Danh sách layer cần tạo cho chuẩn này.</summary>
    public List<IrLayer> Layers { get; set; } = [];

    public List<SurveyCode> Codes { get; set; } = [];

    /// <summary>Thư viện ký hiệu block kèm theo chuẩn (tra cứu tập trung theo tên).</summary>
    public string? SymbolLibrary { get; set; }

    /// <summary>
    /// Tra mã: so nguyên văn (không phân biệt hoa thường) trước; thất bại thì
    /// thử bỏ đuôi số thứ tự ("PHA01", "CHECK_1", "RANH GIOI-2").
    /// Không thấy trả null — generator dùng DefaultLayer, không symbol, không hatch.
    /// </summary>
    public SurveyCode? Match(string? code)
    {
        // Null or blank codes never match, so the generator falls back to DefaultLayer.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Find returns the first entry, so when codes differ only by case the earlier one wins.
        SurveyCode? exact = Codes.Find(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        // Bỏ phần số thứ tự ở đuôi rồi tra lại mã gốc.
        string stem = System.Text.RegularExpressions.Regex.Replace(code, @"[\s_\-.]*\d+$", "");
        // The regex strips only the final number and any space, underscore, hyphen or dot before
        // it: "PHA01" gives "PHA" and "A1-2" gives "A1". When nothing was stripped, the stem
        // equals the code that already failed, so the second lookup is skipped.
        return stem.Length != code.Length
            ? Codes.Find(c => string.Equals(c.Code, stem, StringComparison.OrdinalIgnoreCase))
            : null;
    }
}
