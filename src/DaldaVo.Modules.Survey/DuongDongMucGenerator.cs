using System.Globalization;
using DaldaVo.Core;
using DaldaVo.Core.Geometry;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>
/// Dựng đường đồng mức (đường cùng cao độ) từ điểm đo: tam giác hóa Delaunay trên mặt
/// bằng X,Y, bỏ tam giác có cạnh dài hơn ngưỡng, rồi dò đường đồng mức con/cái theo
/// khoảng cao đều.
/// </summary>
public sealed class DuongDongMucGenerator : Generator<DuongDongMucParams>
{
    public const string Id = "survey.duong-dong-muc";

    public override GeneratorInfo Info { get; } = new(
        Id: Id,
        Name: "Đường đồng mức",
        Category: "Trắc địa",
        Description: "Dựng lưới tam giác (TIN) từ điểm đo có cao độ và nội suy đường đồng mức con/cái theo khoảng cao đều.",
        Input: GeneratorInput.Points,
        Keywords: ["dong muc", "contour", "tin", "dia hinh"]);

    protected override void Build(
        DuongDongMucParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        // ---------- 1. lấy điểm có cao độ, không trùng mặt bằng ----------
        var all = context.Points?.Points
            .Where(pt => pt.Elevation is not null).ToList()
            ?? new List<Core.SurveyPoint>();
        // Points whose East and North agree to three decimals count as one plan position. Only the
        // first in each group is kept, so its elevation wins and the others are dropped.
        var pts = all
            .GroupBy(pt => (Math.Round(pt.East, 3), Math.Round(pt.North, 3)))
            .Select(g => g.First())
            .ToList();

        // Fewer than three distinct plan positions cannot form a single triangle.
        if (pts.Count < 3)
            throw new GeneratorException("Cần ít nhất 3 điểm có cao độ (không trùng mặt bằng) để dựng đồng mức.");

        if (pts.Count < all.Count)
            context.Warnings.Add($"Bỏ {all.Count - pts.Count} điểm trùng mặt bằng khi dựng TIN.");

        // The null-forgiving access holds because points without an elevation were filtered out
        // above.
        var xyz = pts.Select(pt => (pt.East, pt.North, Elev: pt.Elevation!.Value)).ToList();

        // ---------- 2. tam giác hóa Delaunay ----------
        var tris = Delaunay.Triangulate(xyz.Select(q => (q.East, q.North)).ToList());

        // ---------- 3. lọc tam giác theo cạnh tối đa ----------
        // Ngưỡng 0 = không lọc.
        if (p.MaxEdgeLength > 0)
        {
            // Squared lengths are compared, so no square root is needed. For example,
            // MaxEdgeLength 50 gives max2 2500.
            var max2 = p.MaxEdgeLength * p.MaxEdgeLength;
            double D(int i, int j)
            {
                var dx = xyz[i].East - xyz[j].East;
                var dy = xyz[i].North - xyz[j].North;
                return dx * dx + dy * dy;
            }
            tris = tris
                .Where(t => D(t.A, t.B) <= max2 && D(t.B, t.C) <= max2 && D(t.C, t.A) <= max2)
                .ToList();
        }
        // The filter can remove every triangle, so this check also covers an over-tight
        // MaxEdgeLength.
        if (tris.Count == 0)
            throw new GeneratorException("Không dựng được tam giác nào (điểm thẳng hàng hoặc cạnh tối đa quá nhỏ).");

        // ---------- 4. đảm bảo layer ----------
        doc.EnsureLayer(p.MinorLayer, 32);
        doc.EnsureLayer(p.MajorLayer, 30);
        if (p.DrawTin) doc.EnsureLayer(p.TinLayer, 9);

        // ---------- 5. vẽ TIN (nét mắt lưới tam giác mặt bằng) ----------
        if (p.DrawTin)
        {
            foreach (var t in tris)
            {
                doc.Entities.Add(new IrPolyline
                {
                    Vertices =
                    [
                        new IrVertex(xyz[t.A].East, xyz[t.A].North, 0),
                        new IrVertex(xyz[t.B].East, xyz[t.B].North, 0),
                        new IrVertex(xyz[t.C].East, xyz[t.C].North, 0),
                    ],
                    Closed = true,
                    Layer = p.TinLayer,
                    GroupId = groupId,
                });
            }
        }

        // ---------- 6. vẽ đường đồng mức + số ghi ----------
        var h = p.TextHeightMm * p.Scale / 1000.0;
        var majorStep = p.Interval * p.MajorEvery;
        // Label precision follows the interval: 2 gives 0 decimals, 0.5 gives 1 and 0.05 gives 2.
        var decimals = p.Interval >= 1 ? 0 : (p.Interval >= 0.1 ? 1 : 2);

        foreach (var curve in Contours.Trace(xyz, tris, p.Interval))
        {
            // IEEERemainder returns a value between -step/2 and step/2, so a level just under or
            // just over a multiple both come out near zero. For example, with Interval 1 and
            // MajorEvery 5, level 15 is major and 14 is minor.
            var isMajor = Math.Abs(Math.IEEERemainder(curve.Level, majorStep)) < p.Interval * 1e-6;
            var layer = isMajor ? p.MajorLayer : p.MinorLayer;

            // Đóng: bỏ đỉnh cuối (lặp điểm đầu), để Closed khép đường.
            var verts = (!curve.Closed ? curve.Points : curve.Points.SkipLast(1))
                        .Select(q => new IrVertex(q.X, q.Y, 0))
                        .ToList();
            // A curve left with one vertex cannot form a polyline.
            if (verts.Count < 2) continue;

            doc.Entities.Add(new IrPolyline
            {
                Vertices = verts,
                Closed = curve.Closed,
                Elevation = curve.Level,
                Layer = layer,
                GroupId = groupId,
            });

            // Số ghi chỉ ở đường đồng mức cái, đặt giữa dãy đỉnh.
            if (isMajor && p.LabelMajor && verts.Count >= 2)
            {
                // The label sits at the middle of the segment ending at vertex Count/2. With two
                // vertices this is the segment from 0 to 1.
                var i = verts.Count / 2;
                var p0 = verts[Math.Max(i - 1, 0)];
                var p1 = verts[i];
                var angle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) * 180.0 / Math.PI;
                // Turning steep angles by 180 degrees keeps the label text reading left to right,
                // never upside down.
                if (angle > 90 || angle < -90) angle += 180;

                doc.Entities.Add(new IrText
                {
                    Value = curve.Level.ToString("F" + decimals, CultureInfo.InvariantCulture),
                    Position = new IrPoint3((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, 0),
                    Height = h,
                    Rotation = angle,
                    Align = IrTextAlign.MiddleCenter,
                    Layer = p.MajorLayer,
                    GroupId = groupId,
                });
            }
        }
    }
}
