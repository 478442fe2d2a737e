using System.Text.RegularExpressions;

namespace DaldaVo.Core.Crs;

/// <summary>
/// Hệ tọa độ thường gặp trong khảo sát: WGS84 (φ, λ), VN-2000 (φ, λ), và các lưới phẳng –
/// VN-2000 từng khu vực và UTM.
/// </summary>
public sealed class CoordinateSystem
{
    /// <summary>
    /// With no shift and no projection, this system is geographic and already WGS84.
    /// </summary>
    public static CoordinateSystem Wgs84 { get; } = new("wgs84", "WGS84 (φ, λ)", null, null);

    public static CoordinateSystem Vn2000Geographic { get; } =
        new("vn2000geo", "VN-2000 (φ, λ)", Helmert7.Vn2000ToWgs84, null);

    private CoordinateSystem(string id, string name, Helmert7? toWgs84, TransverseMercator? projection)
    {
        Id = id;
        Name = name;
        ToWgs84 = toWgs84;
        Projection = projection;
    }

    public string Id { get; }

    /// <summary>Tên hiển thị, vd "VN-2000 KTT 105°45' múi 3°".</summary>
    public string Name { get; }

    /// <summary>Phép tịnh tiến ra WGS84 &mdash; <c>null</c> nghĩa là đã là WGS84.</summary>
    public Helmert7? ToWgs84 { get; }

    /// <summary>Phép chiếu &mdash; <c>null</c> nghĩa là (φ, λ).</summary>
    public TransverseMercator? Projection { get; }

    public bool IsGeographic => Projection is null;

    // ---------------- nhà xưởng ----------------

    /// <param name="centralMeridianDeg">KTT theo <b>độ thập phân</b> (105.75 = 105°45').</param>
    /// <param name="zoneWidth">6 độ (k0 = 0,9996) hoặc 3 độ (k0 = 0,9999).</param>
    public static CoordinateSystem Vn2000(double centralMeridianDeg, int zoneWidth = 3)
    {
        if (zoneWidth != 3 && zoneWidth != 6)
            throw new ArgumentException("Múi chiếu VN-2000 phải là 3 hoặc 6 độ.");

        var k0 = zoneWidth == 3 ? 0.9999 : 0.9996;
        // InvariantCulture &mdash; tránh "0,######" khi máy đặt chuẩn Việt.
        var kt = centralMeridianDeg.ToString("0.######",
            System.Globalization.CultureInfo.InvariantCulture);
        // The Id uses the invariant text of the meridian, so 105.75 with a 3-degree zone gives
        // "vn2000:105.75:3". The grid projects on the WGS84 ellipsoid, while the datum shift is
        // carried by Helmert7.
        return new CoordinateSystem(
            $"vn2000:{kt}:{zoneWidth}",
            $"VN-2000 KTT {FormatDms(centralMeridianDeg)} múi {zoneWidth}°",
            Helmert7.Vn2000ToWgs84,
            new TransverseMercator(Ellipsoid.Wgs84, centralMeridianDeg, k0, 500_000, 0, 0));
    }

    public static CoordinateSystem Utm(int zone, bool north = true)
    {
        if (zone is < 1 or > 60) throw new ArgumentException("Số múi UTM phải từ 1 đến 60.");
        var id = $"utm:{zone}{(north ? "n" : "s")}";
        // The central meridian is zone·6 − 183, so zone 48 gives 105°. Southern zones add a
        // 10,000,000 m false northing.
        return new CoordinateSystem(id, $"WGS84 / UTM {zone}{(north ? "N" : "S")}",
            toWgs84: null,
            new TransverseMercator(Ellipsoid.Wgs84, zone * 6 - 183, 0.9996,
                500_000, north ? 0 : 10_000_000, 0));
    }

    /// <summary>
    /// Hiểu chuỗi ngắn gọn: <c>wgs84</c>, <c>vn2000geo</c>, <c>utm:48n</c>, <c>vn2000:105.75</c>,
    /// <c>vn2000:105.75:3</c>, <c>vn2000:105d45</c>.
    /// </summary>
    public static CoordinateSystem Parse(string code)
    {
        // The code is trimmed, lower-cased and stripped of spaces, so "UTM 48N" matches as utm48n.
        var c = code.Trim().ToLowerInvariant().Replace(" ", "");
        if (c is "wgs84" or "epsg:4326") return Wgs84;
        if (c is "vn2000geo" or "vn2000:geo") return Vn2000Geographic;

        // The colon is optional. Zone 0 or zones above 60 pass the pattern and are then rejected
        // by Utm.
        var utm = Regex.Match(c, @"^utm:?(\d{1,2})([ns])$");
        if (utm.Success)
            return Utm(int.Parse(utm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), utm.Groups[2].Value == "n");

        // vn2000:105.75 | vn2000:105.75:3 | vn2000:105d45 | vn2000:105d45:6
        var v = Regex.Match(c, @"^vn2000:([0-9.]+)(?:d([0-9.]+)'?)?(?::(3|6))?$");
        if (v.Success)
        {
            // The value is degrees plus minutes over 60, so "105d45" gives 105 + 45/60 = 105.75.
            var kt = double.Parse(v.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) +
                     (v.Groups[2].Success
                         ? double.Parse(v.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) / 60
                         : 0);
            // Without a suffix the zone width is 3 degrees.
            var w = v.Groups[3].Success ? int.Parse(v.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) : 3;
            return Vn2000(kt, w);
        }
        throw new ArgumentException(
            $"Không hiểu hệ tọa độ '{code}'. Dùng: wgs84, vn2000geo, utm:48n, vn2000:<KTT>[:3|6] (vd vn2000:105d45 hoặc vn2000:105.75:3).");
    }

    public override string ToString() => Name;

    private static string FormatDms(double deg)
    {
        // For positive degrees, 105.75 splits into 105 and 45 minutes and is shown as 105°45'.
        // Whole degrees drop the minutes.
        var d = (int)Math.Floor(deg);
        var m = (deg - d) * 60;
        return Math.Abs(m) < 1e-9
            ? $"{d}°"
            : $"{d}°{m.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}'";
    }
}
