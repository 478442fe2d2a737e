/*
 * Summarizes a loaded SurveyPointSet for display: its count, source, first few points, issues and
 * coordinate ranges.
 */
using DaldaVo.Core;

namespace DaldaVo.Import;

/// <summary>Tóm tắt một tập điểm: số điểm, nguồn, mẫu, lỗi dữ liệu, phạm vi tọa độ.</summary>
public sealed record InputSummary(
    int PointCount, string? Source, IReadOnlyList<SurveyPoint> Sample,
    IReadOnlyList<DataIssue> Issues, InputExtents? Extents)
{
    public static InputSummary From(SurveyPointSet set, int sampleCount)
    {
        var p = set.Points;
        // Only points that have an elevation count toward the elevation range.
        var z = p.Where(q => q.Elevation is not null).Select(q => q.Elevation!.Value).ToList();
        // An empty set has no extents. If no point has an elevation, both elevation bounds are
        // null.
        var extents = p.Count == 0 ? null : new InputExtents(
            p.Min(q => q.North), p.Max(q => q.North), p.Min(q => q.East), p.Max(q => q.East),
            z.Count > 0 ? z.Min() : null, z.Count > 0 ? z.Max() : null);
        // Take returns all points when sampleCount exceeds the count.
        return new(p.Count, set.Source, p.Take(sampleCount).ToList(), set.Issues, extents);
    }
}

public sealed record InputExtents(
    double MinNorth, double MaxNorth, double MinEast, double MaxEast,
    double? MinElevation, double? MaxElevation);
