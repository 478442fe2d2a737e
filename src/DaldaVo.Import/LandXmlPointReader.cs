/*
 * Collects CgPoint elements from a LandXML file into a SurveyPointSet. Unreadable points become
 * issues, and names go through PointTable.Add.
 */
using System.Xml;
using System.Xml.Linq;
using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>Đọc điểm CgPoint từ LandXML (mọi namespace): "Bắc Đông [cao độ]", tên và mã.</summary>
public static class LandXmlPointReader
{
    public static SurveyPointSet ReadFile(string path)
    {
        var set = new SurveyPointSet { Source = path };
        XDocument doc;
        try
        {
            // Line info lets each issue point to the element's line.
            doc = XDocument.Load(path, LoadOptions.SetLineInfo);
        }
        catch (XmlException ex)
        {
            // Malformed XML returns right away with only this error. Finish is not reached, so no
            // "no-points" issue is added.
            set.Issues.Add(new(IssueSeverity.Error, "bad-xml", ex.Message, ex.LineNumber));
            return set;
        }

        var names = new HashSet<string>();
        // Matching on the local name accepts CgPoint in any namespace.
        foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "CgPoint"))
        {
            var line = ((IXmlLineInfo)el).HasLineInfo() ? ((IXmlLineInfo)el).LineNumber : (int?)null;
            if (el.Value.Trim().Length == 0 && el.Attribute("pntRef") is not null)
                continue; // a reference to a point given elsewhere
            // A null separator splits on any whitespace.
            var v = el.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => PointTable.TryParseNumber(s, out var d) ? d : (double?)null).ToList();
            // Needs at least north and east, and every token must be numeric.
            if (v.Count < 2 || v.Any(d => d is null))
            {
                set.Issues.Add(new(IssueSeverity.Error, "bad-row", $"CgPoint '{el.Value.Trim()}' không đọc được tọa độ, bỏ qua.", line));
                continue;
            }
            var name = ((string?)el.Attribute("name"))?.Trim() ?? "";
            // The order is north, east, then an optional elevation. An empty code attribute
            // becomes null.
            PointTable.Add(set, names, new(name, v[0]!.Value, v[1]!.Value, v.Count > 2 ? v[2] : null,
                ((string?)el.Attribute("code")) is { Length: > 0 } c ? c : null), line);
        }
        return PointTable.Finish(set);
    }
}
