/*
 * Builds the front elevation of the three-flight stair into a ThaSketch. Flight 1 profiles climb
 * right from the origin, flight 3 profiles climb left from above its top, and a stack of tread
 * rectangles between them marks the turn and flight 2, with winders recolored. BanThang turns each
 * walking line into a closed slab outline by offsetting it by ChieuDayBeTong and trimming the
 * offset against a cut segment; it is used once under flight 1 (color 4) and once for flight 3
 * (color 5).
 */
using System.Globalization;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

internal static class CauThangMatDung
{
    public static ThaSketch Build(CauThangParams p, string groupId)
    {
        var s = new ThaSketch(groupId, p.ChieuCaoChu);
        double w = p.ChieuRongBac, run = p.ChieuDaiBac, rise = p.ChieuCaoBac;
        double h = p.ChieuCaoChu, thickness = p.ChieuDayBeTong;
        int doan1 = p.SoBuocDoan1, doan2 = p.SoBuocDoan2, doan3 = p.SoBuocDoan3, doanCheo = p.SoBuocDoanCheo;
        // cross here is SoBacCheo plus DieuChinhCheo, unlike the side view's Math.Max(1,
        // SoBuocDoanCheo).
        int up1 = p.Buoc1Len3, cross = p.SoBacCheo + p.DieuChinhCheo;

        // --- Đoạn 1 ---
        for (int i = 0; i < doan1; i++)
        {
            var o = new V2(w * i, rise * i);
            s.AddPolyline([o, o + new V2(0, rise), o + new V2(w, rise)], true, ThaLayers.BacThang);
            s.AddText(o + new V2(w / 2, rise + 1.25 * h), (1 + i).ToString(CultureInfo.InvariantCulture));
        }
        // Walking line from the floor to flight 1's last nosing, then up one rise and along one
        // run; its inset is trimmed on the floor between x 0 and run.
        var line1 = new List<V2> { new(0, 0), new(doan1 * w, doan1 * rise), new(doan1 * w, doan1 * rise + rise), new(doan1 * w + run, doan1 * rise + rise) };
        var stair1 = BanThang(s, line1, thickness, true, new V2(0, 0), new V2(run, 0), true);
        stair1.Color = 4;

        // --- Đoạn 3 ---
        IrText? edge = null;
        List<V2>? line3 = null;
        for (int i = 0; i < doan3; i++)
        {
            // Flight 3 profiles run leftward from x doan1·w, starting up1 + doan1 − 1 rises up,
            // and continue the numbering.
            var o = new V2(w * doan1 - w * i, rise * i + (up1 + doan1 - 1) * rise);
            line3 = [o, o + new V2(0, rise), o + new V2(-w, rise)];
            s.AddPolyline(line3, true, ThaLayers.BacThang);
            edge = s.AddText(o + new V2(-w / 2, rise + 1.25 * h), (1 + i + doan1 + up1 - 1).ToString(CultureInfo.InvariantCulture));
        }
        // One step beyond flight 3 gets a label from ThaText.Increase and a rectangle on layer
        // Dam, color 11, spanning that step's width from 1.5 rises below its base up to
        // ChieuCaoThang.
        if (line3 != null && edge != null)
        {
            var d = new V2(-w, rise);
            s.AddText(new V2(edge.Position.X, edge.Position.Y) + d, ThaText.Increase(edge.Value));
            double dx0 = line3.Min(q => q.X) + d.X, dx1 = line3.Max(q => q.X) + d.X;
            double y0 = line3.Min(q => q.Y) + d.Y - 1.5 * rise;
            s.AddPolyline([new V2(dx0, y0), new V2(dx1, y0), new V2(dx1, p.ChieuCaoThang), new V2(dx0, p.ChieuCaoThang)], true,
                ThaLayers.Dam, 11);
        }

        var crossTops = new List<(IrPolyline Poly, IrText Text)>();
        // cross + doan2 − 2 tread rectangles stack above flight 1 at x doan1·w, color 2, numbered
        // after flight 1.
        for (int i = 0; i < cross + doan2 - 2; i++)
        {
            double y = (doan1 + i) * rise + rise;
            var poly = s.AddPolyline([new V2(doan1 * w, y), new V2(doan1 * w + run, y), new V2(doan1 * w + run, y + rise), new V2(doan1 * w, y + rise)],
                true, ThaLayers.BacThang, 2);
            var text = s.AddText(new V2(doan1 * w + run / 2, y + rise / 2), (1 + i + doan1).ToString(CultureInfo.InvariantCulture), 2);
            crossTops.Add((poly, text));
        }
        // With winders and at least 2·(doanCheo − 1) rectangles, the first doanCheo and last
        // doanCheo − 1 become color 4; e.g. 5 rectangles and doanCheo 2 recolor the first two and
        // the last one.
        if (doanCheo > 0 && crossTops.Count >= 2 * (doanCheo - 1))
            foreach (var (poly, text) in crossTops.Take(doanCheo).Concat(crossTops.AsEnumerable().Reverse().Take(doanCheo - 1)))
            {
                poly.Color = 4;
                text.Color = 4;
            }
        // The stack's top gets one more label a rise higher, in the same color.
        if (crossTops.Count > 0)
        {
            var last = crossTops[^1].Text;
            s.AddText(new V2(last.Position.X, last.Position.Y + rise), ThaText.Increase(last.Value), last.Color);
        }

        // diff ends as −rise when doanCheo is 0 and doan2 is 0 or more, otherwise 0.
        double diff = (doan2 + doanCheo == 0 ? -1 : 0) * rise;
        if (doanCheo == 0 && doan2 > 0) diff = -rise;
        // Landing edge of the flight-3 slab: with winders, up1 + doan1 − 1 − (doanCheo − 1) rises;
        // without, up1 + doan1 − 2 rises.
        double y1 = doanCheo > 0 ? (up1 + doan1 - 1 - Math.Max(0, doanCheo - 1)) * rise : (up1 + doan1 - 2) * rise;
        double dy = 0;
        var last2 = new V2((doan1 - doan3) * w, (doan1 + doan2 + doan3 + cross - 1) * rise + diff);
        // Only the first two points carry diff; the later lift by dy, which equals −diff whenever
        // diff is nonzero, restores them and raises the y1 edge one rise instead.
        var line2 = new List<V2> { last2, new(doan1 * w, (doan1 + up1 - 1) * rise + diff), new(doan1 * w, y1), new(doan1 * w + run, y1) };
        // The cut runs straight down from last2 for one run, trimming the longer inset where it
        // crosses that vertical.
        var stair2 = BanThang(s, line2, thickness, false, last2, last2 + new V2(0, -run), false);
        if (doanCheo == 0 && doan2 > 0) dy += rise;
        if (doan2 + doanCheo == 0) dy -= diff;
        if (dy != 0) stair2.Vertices = stair2.Vertices.Select(v => v with { Y = v.Y + dy }).ToList();
        stair2.Color = 5;
        return s;
    }

    /// <summary>
    /// The inset is the ±t offset shorter (shorter true) or longer than the line; its first point
    /// moves to the single crossing with cut0–cut1 and line plus inset form one closed outline. No
    /// suitable offset or any other crossing count leaves the line open and returns it.
    /// </summary>
    private static IrPolyline BanThang(ThaSketch s, List<V2> line, double t, bool shorter, V2 cut0, V2 cut1, bool lowFirst)
    {
        double len = Polyline2.Length(line);
        var offsets = new[] { Polyline2.Offset(line, t), Polyline2.Offset(line, -t) }.OfType<List<V2>>()
            .Where(o => shorter ? Polyline2.Length(o) < len : Polyline2.Length(o) > len)
            .OrderBy(o => shorter ? Polyline2.Length(o) : -Polyline2.Length(o)).ToList();
        if (offsets.Count == 0) return s.AddPolyline(line, false, ThaLayers.BaoThang);
        var inset = offsets[0];
        var cuts = new List<V2>();
        for (int i = 1; i < inset.Count; i++)
            if (Polyline2.Intersect(cut0, cut1, inset[i - 1], inset[i], out double par))
            {
                var pt = cut0 + (cut1 - cut0) * par;
                // Crossings within 1e-6 are merged, so a cut through a shared vertex counts once.
                if (!cuts.Any(q => (q - pt).Length < 1e-6)) cuts.Add(pt);
            }
        if (cuts.Count != 1)
        {
            var fallback = s.AddPolyline(line, false, ThaLayers.BaoThang);
            // In the fallback only a longer inset is still drawn.
            if (!shorter) s.AddPolyline(inset, false, ThaLayers.BaoThang);
            return fallback;
        }
        // lowFirst puts the lower end of the inset first, otherwise the upper end; that first
        // point is the one replaced by the cut.
        if (lowFirst ? inset[^1].Y < inset[0].Y : inset[^1].Y > inset[0].Y) inset.Reverse();
        inset[0] = cuts[0];
        var ring = new List<V2>(line);
        // The inset is appended starting from whichever end lies nearer the line's last point.
        ring.AddRange(inset[^1] - line[^1] is var t2 && t2.Length <= (inset[0] - line[^1]).Length ? inset.AsEnumerable().Reverse() : inset);
        ring = ring.Where((q, i) => i == 0 || (q - ring[i - 1]).Length > 1e-9).ToList();
        return s.AddPolyline(ring, true, ThaLayers.BaoThang);
    }
}
