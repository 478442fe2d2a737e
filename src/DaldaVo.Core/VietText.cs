using System.Globalization;
using System.Text;

namespace DaldaVo.Core;

/// <summary>
/// Shared Vietnamese normalization.
///
/// Fold for comparison: strip every tone and vowel mark, map đ/Đ to d,
/// lower-case, and return the result in NFC.
/// </summary>
public static class VietText
{
    public static string Fold(string? s)
    {
        // Null and empty both fold to the empty string.
        if (string.IsNullOrEmpty(s))
            return string.Empty;

        // Decompose to strip every combining mark (tone, composed and
        // extension alike) — robust across the whole range rather than
        // enumerating code points.
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);

        foreach (var ch in decomposed)
        {
            // FormD splits letters such as ư or ấ into a base letter plus combining marks.
            // Dropping the marks leaves the plain letter, e.g. "Đường" folds to "duong".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue; // tone or vowel-extension mark — drop

            // Đ/đ has no canonical decomposition, so it survives FormD and must be mapped by hand.
            builder.Append(ch == 'Đ' || ch == 'đ' ? 'd' : char.ToLowerInvariant(ch));
        }

        // Recompose for storage / further comparison.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
