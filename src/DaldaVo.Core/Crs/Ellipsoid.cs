namespace DaldaVo.Core.Crs;

/// <summary>Ellipsoid tham khảo.</summary>
/// <param name="A">Bán trục lớn (m).</param>
/// <param name="InverseFlattening">Nghịch đảo độ dẹt.</param>
public sealed record Ellipsoid(string Name, double A, double InverseFlattening)
{
    /// <summary>WGS84 (EPSG 7030).</summary>
    public static Ellipsoid Wgs84 { get; } = new("WGS84", 6_378_137.0, 298.257223563);

    /// <summary>Airy 1830.</summary>
    public static Ellipsoid Airy1830 { get; } = new("Airy 1830", 6_377_563.396, 299.3249646);

    public double F => 1.0 / InverseFlattening;          // độ dẹt
    /// <summary>
    /// For WGS84, f ≈ 1/298.257 gives e² ≈ 0.00669438.
    /// </summary>
    public double E2 => F * (2 - F);                      // độ lệch tâm bình phương
    public double E => Math.Sqrt(E2);

    /// <summary>φ/λ (độ), H (m) → X/Y/Z (m) trong hệ geocentric cùng ellipsoid.</summary>
    public (double X, double Y, double Z) ToGeocentric(double latDeg, double lonDeg, double h)
    {
        var (sinPhi, cosPhi) = Math.SinCos(latDeg * Math.PI / 180);
        var (sinLam, cosLam) = Math.SinCos(lonDeg * Math.PI / 180);
        // This is the prime vertical radius of curvature N at φ.
        var n = A / Math.Sqrt(1 - E2 * sinPhi * sinPhi);
        return ((n + h) * cosPhi * cosLam,
                (n + h) * cosPhi * sinLam,
                (n * (1 - E2) + h) * sinPhi);
    }

    /// <summary>X/Y/Z (m) → (φ, λ) độ, H (m). Lặp tối đa 20 vòng, dừng khi φ thay đổi dưới 1e-12 rad.</summary>
    public (double LatDeg, double LonDeg, double H) ToGeodetic(double x, double y, double z)
    {
        var lon = Math.Atan2(y, x);
        var p = Math.Sqrt(x * x + y * y);
        // The first guess assumes h = 0; the loop then refines φ and h together.
        var lat = Math.Atan2(z, p * (1 - E2));
        double h = 0;
        for (var i = 0; i < 20; i++)
        {
            var sin = Math.Sin(lat);
            var n = A / Math.Sqrt(1 - E2 * sin * sin);
            h = p / Math.Cos(lat) - n;
            var next = Math.Atan2(z, p * (1 - E2 * n / (n + h)));
            // If φ never changes by less than 1e-12 rad, the estimate from the 20th pass is
            // returned.
            if (Math.Abs(next - lat) < 1e-12) { lat = next; break; }
            lat = next;
        }
        return (lat * 180 / Math.PI, lon * 180 / Math.PI, h);
    }
}
