/*
 * Builds the side view of the three-flight stair into a ThaSketch: flight 1 treads stack at x
 * 0…ChieuDaiBac, flight 3 treads stack at x0 (the same x0 formula as the plan), flight 2 is drawn
 * as step profiles between them, and a concrete landing slab joins the two stacks. Build first
 * collects the tread rectangles as mutable Bac objects, then BanChieuNghi draws the slab and may
 * widen some of them, and only after that are the rectangles emitted. SoBac is also used by the
 * plan view for step numbers.
 */
using System.Globalization;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

internal static class CauThangMatCanh
{
    /// <summary>
    /// True when a lies strictly inside b ± |step|; with rise 150 and step 0.2·rise, Eq(x, 150, 30)
    /// accepts only 120 &lt; x &lt; 180, the ends excluded.
    /// </summary>
    private static bool Eq(double a, double b, double step) =>
        a > b - Math.Abs(step) && a < b + Math.Abs(step);

    public static ThaSketch Build(CauThangParams p, string groupId)
    {
        var s = new ThaSketch(groupId, p.ChieuCaoChu);
        double w = p.ChieuRongBac, run = p.ChieuDaiBac, rise = p.ChieuCaoBac;
        double h = p.ChieuCaoChu;
        int doan1 = p.SoBuocDoan1, doan2 = p.SoBuocDoan2, doanCheo = p.SoBuocDoanCheo;
        int total = p.TongSoBac, up1 = p.Buoc1Len3;
        // When flight 2 has fewer than two steps the turn is widened by half of
        // KhoangQuayDauToiThieu, used to push flight 1's landing edge right and flight 3's left;
        // otherwise 0.
        double dx = doan2 < 2 ? 0.5 * p.KhoangQuayDauToiThieu : 0;
        // A turn counts at least one step even without winders, so a flat landing still takes a
        // step number.
        int cross = Math.Max(1, doanCheo);
        var steps = new List<Bac>();
        var doan1Steps = new List<Bac>();
        Bac? vLast1 = null, top1 = null;
        // --- Đoạn 1 ---
        for (int i = 0; i < doan1 + cross; i++)
        {
            // Indexes above doan1 are winders (color 4); index doan1 itself still gets flight
            // color 1.
            var b = new Bac(0, i * rise, run, i * rise + rise, (short)(i > doan1 ? 4 : 1));
            // Inserting at the front keeps doan1Steps ordered top first, which BanChieuNghi relies
            // on when it takes the first doanCheo entries.
            doan1Steps.Insert(0, b);
            if (b.Color == 4 && vLast1 == null) vLast1 = b;
            top1 = b;
            steps.Add(b);
            s.AddText(new V2(run / 2, b.Y1 + 0.5 * rise), SoBac(1 + i), b.Color);
        }
        // The top step is color 4 exactly when any winder exists, so vLast1 ends as the lowest
        // winder, or as the top step when there are none.
        if (top1 != null && top1.Color == 1) vLast1 = top1;

        // --- Đoạn 3 ---
        double x0 = run + Math.Max(p.KhoangQuayDauToiThieu, doan2 < 2 ? 0 : (doan2 - 1) * w);
        var doan3Steps = new List<Bac>();
        Bac? vLast3 = null;
        // Numbering starts at doan1 + up1 − cross so the first cross steps of flight 3 are the
        // winders (color 4); n counts steps within the flight.
        for (int i = doan1 + up1 - cross, n = 0; i < total; i++, n++)
        {
            var b = new Bac(x0, i * rise, x0 + run, i * rise + rise, (short)(n < cross ? 4 : 3));
            doan3Steps.Add(b);
            // vLast3 is the lowest flight-3 step, the one the slab meets.
            if (vLast3 == null) vLast3 = b;
            steps.Add(b);
            s.AddText(new V2(x0 + run / 2, b.Y1 + 0.5 * rise), SoBac(i + 1), b.Color);
            // The lowest step also shows the number below it, i, half a rise under its lower edge.
            if (n == 0) s.AddText(new V2(x0 + run / 2, b.Y1 - 0.5 * rise), SoBac(i), b.Color);
        }
        // The slab needs both end steps; without flight-1 or flight-3 steps it is skipped.
        if (vLast1 != null && vLast3 != null)
            BanChieuNghi(s, p, vLast1, vLast3, doan1Steps, doan3Steps, dx, cross);

        // --- Đoạn 2 ---
        for (int i = 0; i < doan2 - 1; i++)
        {
            // Flight 2 shows doan2 − 1 profiles climbing right from the top of flight 1 and the
            // turn, each w wide and one rise high.
            var o = new V2(w * i + run, rise * i + (doan1 + cross) * rise);
            s.AddPolyline([o, o + new V2(0, rise), o + new V2(w, rise)], true,
                ThaLayers.BacThang, 2);
            s.AddText(o + new V2(w / 2, rise + 1.25 * h), SoBac(1 + i + doan1 + cross));
        }

        // Emitted only now because BanChieuNghi may have widened some Bac objects with ExtendTo.
        foreach (var b in steps)
            s.AddPolyline([new V2(b.X0, b.Y0), new V2(b.X1, b.Y0), new V2(b.X1, b.Y1), new V2(b.X0, b.Y1)], true,
                ThaLayers.BacThang, b.Color);
        return s;
    }

    private static void BanChieuNghi(ThaSketch s, CauThangParams p, Bac last1, Bac last3,
        List<Bac> doan1, List<Bac> doan3, double dx, int cross)
    {
        double rise = p.ChieuCaoBac, thickness = p.ChieuDayBeTong;
        int doan2 = p.SoBuocDoan2, doanCheo = p.SoBuocDoanCheo;
        // top and bottom are the lower edges of last1 and last3; ya and yb are their upper edges.
        double left = last1.X0, right = last1.X1, top = last1.Y0, ya = last1.Y1, bottom = last3.Y0, yb = last3.Y1;
        double xc = last3.X0, xd = last3.X1;
        List<V2> ring;
        short color;

        // A height gap of about one rise (between 0.8 and 1.2 rise, exclusive) gives a flat band
        // ChieuDayBeTong thick from flight 1 to flight 3, drawn one rise lower.
        if (Eq(Math.Abs(ya - yb), rise, 0.2 * rise))
        {
            double y = Math.Max(ya, yb);
            ring = [
                new V2(left, y),
                new V2(right, y),
                new V2(xc, yb),
                new V2(xd, yb),
                new V2(xd, yb - thickness),
                new V2(xc, yb - thickness),
                new V2(right, y - thickness),
                new V2(left, y - thickness),
            ];
            s.AddPolyline(Polyline2.Translate(ring, new V2(0, -rise)), true, ThaLayers.BaoThang, 11);
            return;
        }

        // Without winders last1 is the top step, so the slab starts one rise above its lower edge.
        double bump = last1.Color == 1 ? rise : 0;
        color = 12;
        ring = [
            new V2(left, top + bump),
            new V2(right, top + bump),
            new V2(right, top + bump + Math.Max(0, doanCheo - 1) * rise),
            new V2(xc, bottom - rise),
            new V2(xc, bottom),
            new V2(xd, bottom),
        ];
        // Flat turn with a single flight-2 step: the landing is widened by dx on both sides and
        // last3 stretched left to meet it.
        if (doanCheo == 0 && doan2 == 1)
        {
            ring = [
                new V2(left, ya),
                new V2(right + dx, ya),
                new V2(right + dx, ya + rise),
                new V2(xc - dx, bottom),
                new V2(xd, bottom),
            ];
            color = 13;
            last3.ExtendTo(xc - dx);
        }
        else if (doan2 == 0 && Eq(Math.Abs(ya - yb), rise * doanCheo, 0.2 * rise))
        {
            // No flight 2 and a gap near doanCheo rises: the slab is widened by dx, and the end
            // steps, the winders among flight 1's top doanCheo steps and flight 3's lowest
            // doanCheo steps are stretched toward the turn.
            ring = [
                new V2(left, top),
                new V2(right + dx, top),
                new V2(right + dx, top + Math.Max(0, doanCheo - 1) * rise),
                new V2(xc - dx, bottom),
                new V2(xd, bottom),
            ];
            color = 14;
            last1.ExtendTo(right + dx);
            last3.ExtendTo(xc - dx);
            for (int i = 0; i < doanCheo && i < doan1.Count && i < doan3.Count; i++)
            {
                var b1 = doan1[i];
                var b3 = doan3[i];
                if (!ReferenceEquals(b1, last1) && b1.Color == 4) b1.ExtendTo(b1.X1 + dx);
                if (!ReferenceEquals(b3, last3)) b3.ExtendTo(b3.X0 - dx);
            }
        }
        // The underside is the ±thickness offset reaching at least as low as the ring, the lower
        // one if both do; with neither, the ring is drawn open.
        double minY = ring.Min(q => q.Y);
        var inset = new[] { Polyline2.Offset(ring, thickness), Polyline2.Offset(ring, -thickness) }.OfType<List<V2>>()
            .Where(o => o.Min(q => q.Y) <= minY + 1e-9)
            .OrderBy(o => o.Min(q => q.Y))
            .FirstOrDefault();
        if (inset == null)
        {
            s.AddPolyline(ring, false, ThaLayers.BaoThang, color);
            return;
        }
        var ring2 = new List<V2>(ring);
        // The inset is appended starting from its end nearer the ring's last point.
        ring2.AddRange(inset[^1] - ring[^1] is var t && t.Length <= (inset[0] - ring[^1]).Length ? inset.AsEnumerable().Reverse() : inset);
        // Consecutive points closer than 1e-9 are dropped, leaving no zero-length segments at the
        // joins.
        ring2 = ring2.Where((q, i) => i == 0 || (q - ring2[i - 1]).Length > 1e-9).ToList();
        s.AddPolyline(ring2, true, ThaLayers.BaoThang, color);
    }

    /// <summary>
    /// Invariant culture keeps the label independent of the current culture.
    /// </summary>
    internal static string SoBac(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Tread rectangle whose color is fixed while its x bounds can still grow after creation.
    /// </summary>
    private sealed class Bac
    {
        public double X0, Y0, X1, Y1;
        public readonly short Color;

        public Bac(double x0, double y0, double x1, double y1, short color)
        {
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
            Color = color;
        }

        /// <summary>
        /// Grows the x range to include x and never shrinks it; the y range stays.
        /// </summary>
        public void ExtendTo(double x)
        {
            X0 = Math.Min(X0, x);
            X1 = Math.Max(X1, x);
        }
    }
}
