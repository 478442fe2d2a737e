
namespace DaldaVo.Core.Crs;

/// <summary>
/// Biến đổi tọa độ giữa hai hệ:
/// <code>(x, y) → (φ, λ) hệ nguồn → địa tâm → WGS84 → hệ đích → (φ, λ) → (x, y)</code>
/// Nếu hai hệ cùng phép tịnh tiến (cùng datum) thì bỏ qua phần địa tâm và tịnh tiến.
/// </summary>
public sealed class CoordinateTransformer(CoordinateSystem from, CoordinateSystem to)
{
    public CoordinateSystem From { get; } = from;
    public CoordinateSystem To { get; } = to;

    /// <param name="a"><b>X/Y</b> nếu hệ đó là lưới phẳng, <b>φ/λ (độ)</b> nếu là hệ địa lý.</param>
    /// <returns><b>X/Y</b> (m) nếu hệ đích là lưới phẳng, <b>φ/λ (độ)</b> nếu là hệ địa lý.</returns>
    public (double A, double B) Transform(double a, double b)
    {
        // đưa về (φ, λ) độ trên hệ nguồn
        double lat, lon;
        if (From.Projection is { } fromProj)
        {
            (lat, lon) = fromProj.Inverse(a, b);
        }
        else
        {
            (lat, lon) = (a, b);
        }

        // từ hệ nguồn sang hệ đích qua điểm trung gian WGS84 (bỏ qua khi hai hệ chung datum)
        if (!ReferenceEquals(From.ToWgs84, To.ToWgs84) && From.ToWgs84 != To.ToWgs84)
        {
            // Height is fixed at 0 and the returned height is dropped, so only horizontal position
            // passes through the shift.
            var wgs84 = Ellipsoid.Wgs84;
            var (x, y, z) = wgs84.ToGeocentric(lat, lon, 0);

            // The point goes from the source datum to WGS84, then from WGS84 into the target. A
            // null shift means the system is already WGS84, and that step is skipped.
            if (From.ToWgs84 is { } t1) (x, y, z) = t1.Forward(x, y, z);
            if (To.ToWgs84 is { } t2) (x, y, z) = t2.Inverse(x, y, z);

            (lat, lon, _) = wgs84.ToGeodetic(x, y, z);
        }

        return To.Projection is { } toProj ? toProj.Forward(lat, lon) : (lat, lon);
    }
}

/// <summary>Áp một phép biến đổi tọa độ lên cả lưới điểm.</summary>
public static class SurveyPointSetCrs
{
    /// <summary>
    /// Trả về bản sao đã đổi hệ; báo cáo lỗi của <paramref name="set"/> được giữ lại
    /// và nhãn nguồn có thêm hệ tọa độ để biết điểm đang ở hệ nào.
    /// </summary>
    public static SurveyPointSet Transform(this SurveyPointSet set, CoordinateTransformer t)
    {
        // Each call appends its own [from → to] tag, so repeated transforms stack tags on the
        // label.
        var copy = new SurveyPointSet { Source = $"{set.Source} [{t.From.Id} → {t.To.Id}]" };
        copy.Issues.AddRange(set.Issues);
        foreach (var p in set.Points)
        {
            // North is passed as the first value and East as the second. After a change to a
            // geographic system, North therefore holds φ and East holds λ.
            var (n, e) = t.Transform(p.North, p.East);
            copy.Points.Add(p with { North = n, East = e });
        }
        return copy;
    }
}
