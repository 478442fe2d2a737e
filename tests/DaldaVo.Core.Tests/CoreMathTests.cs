/*
 * Checks coordinate conversion and contouring against known numbers. A point in Hà Nội goes from
 * WGS84 to UTM 48N, then to a VN-2000 zone and back, and contours are traced over the Delaunay
 * triangles of a sloped grid.
 */
using DaldaVo.Core.Crs;
using DaldaVo.Core.Geometry;
using Xunit;

namespace DaldaVo.Core.Tests;

public class CoreMathTests
{
    [Fact]
    public void Wgs84ToUtmAndVn2000RoundTrip()
    {
        // Hà Nội: 21.0285 N, 105.8542 E → UTM 48N.
        var utm = new CoordinateTransformer(CoordinateSystem.Parse("wgs84"), CoordinateSystem.Parse("UTM 48N"));
        var (n, e) = utm.Transform(21.0285, 105.8542);
        Assert.Equal(2325539.25, n, 0.05);
        Assert.Equal(588761.59, e, 0.05);

        // 105d45 is 105°45′, which is 105.75°. The Id spells out the parsed meridian and a third
        // field of 3, and a third field of 4 is refused below.
        var vn = CoordinateSystem.Parse("vn2000:105d45");
        Assert.Equal("vn2000:105.75:3", vn.Id);
        var (x, y) = new CoordinateTransformer(CoordinateSystem.Wgs84, vn).Transform(21.0285, 105.8542);
        var (lat, lon) = new CoordinateTransformer(vn, CoordinateSystem.Wgs84).Transform(x, y);
        Assert.Equal(21.0285, lat, 1e-8);
        Assert.Equal(105.8542, lon, 1e-8);
        // The longitude is 0.104° east of 105.75°, about 10.8 km at 21° N. The easting therefore
        // falls near 510 800, consistent with a 500 000 m false easting.
        Assert.InRange(y, 510_000, 511_000);
        Assert.Throws<ArgumentException>(() => CoordinateSystem.Parse("vn2000:105:4"));
        Assert.Throws<ArgumentException>(() => CoordinateSystem.Parse("gk"));
    }

    [Fact]
    public void ContoursOfSlopedGrid()
    {
        // z = x on a 3x3 grid over 0..10: levels 0, 5 and 10 are straight lines x = level.
        var pts = new List<(double X, double Y, double Z)>();
        for (int i = 0; i <= 2; i++)
            for (int j = 0; j <= 2; j++)
                pts.Add((i * 5, j * 5, i * 5));
        // Nine points on a 3×3 grid form four cells of two triangles each, so there are eight
        // triangles.
        var tris = Delaunay.Triangulate([.. pts.Select(p => (p.X, p.Y))]);
        Assert.Equal(8, tris.Count);
        var lines = Contours.Trace(pts, tris, 5);
        // Levels 0 and 10 lie on the grid's left and right borders. Only level 5 runs through the
        // middle, from y = 0 to y = 10, and it stays open because both ends sit on the hull.
        var mid = Assert.Single(lines, c => c.Level == 5);
        Assert.All(mid.Points, p => Assert.Equal(5, p.X, 6));
        Assert.Equal(10, mid.Points.Max(p => p.Y) - mid.Points.Min(p => p.Y), 6);
        Assert.False(mid.Closed);
    }
}
