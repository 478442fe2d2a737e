namespace DaldaVo.Core.Geometry;

/// <summary>
/// Bóc các đường đồng mức từ một mặt tam giác (thường là TIN từ <see cref="Delaunay"/>).
/// <para>
/// Mỗi tam giác chỉ tạo nhiều nhất một đoạn cho mỗi mức (phần nó cắt mức đó, nếu có). Các đoạn đó nối
/// đầu-cuối thành đường gấp khúc.
/// </para>
/// </summary>
public static class Contours
{
    /// <summary>Một đường đồng mức: mức giá trị và chuỗi đỉnh trong hệ tọa độ đầu vào.</summary>
    public sealed record Contour(double Level, List<(double X, double Y)> Points, bool Closed);

    /// <param name="pts">Đỉnh (tọa độ bất kỳ; trục toạ độ hay dùng là <c>(East, North)</c>).</param>
    /// <param name="tris">Tam giác trên các đỉnh đó.</param>
    /// <param name="interval">Bước giữa hai đường liên tiếp (&gt; 0). Mức được lấy là bội của <paramref name="interval"/>.</param>
    /// <param name="baseLevel">Mức gốc; mặc định là 0, các mức cách mức gốc một bội số của <paramref name="interval"/>.</param>
    public static List<Contour> Trace(IReadOnlyList<(double X, double Y, double Z)> pts,
        IReadOnlyList<Triangle> tris, double interval, double? baseLevel = null)
    {
        var result = new List<Contour>();
        if (tris.Count == 0 || interval <= 0) return result;

        var zMin = pts.Min(p => p.Z);
        var zMax = pts.Max(p => p.Z);
        var b0 = baseLevel ?? 0;
        // This is the first level on the grid baseLevel + k·interval that is not below zMin. For
        // example, base 0, interval 5 and zMin 12.3 give ceil(2.46)·5 = 15.
        var start = b0 + Math.Ceiling((zMin - b0) / interval) * interval;

        // The 1e-9 slack keeps a level equal to zMax despite drift from repeated addition.
        for (var level = start; level <= zMax + 1e-9; level += interval)
        {
            var l = Math.Round(level, 6);       // ổn định dấu khi so sánh độ cao với mức
            var cuts = new List<((int, int) U, (int, int) V)>();

            foreach (var t in tris)
            {
                var c = new List<(int, int)>(2);
                Cut(pts, t.A, t.B, l, c);
                Cut(pts, t.B, t.C, l, c);
                Cut(pts, t.C, t.A, l, c);
                // Because of the nudge in Z, a triangle crosses a level on zero or two edges,
                // never just one.
                if (c.Count == 2) cuts.Add((c[0], c[1]));
            }

            foreach (var run in Chain(cuts))
            {
                // A run is closed when it has more than two keys and its first key equals its
                // last.
                var closed = run.Count > 2 && run[0] == run[^1];
                result.Add(new Contour(l, [.. run.Select(k => Point(pts, k, l))], closed));
            }
        }
        return result;
    }

    // ------------------------------------------------------------------ chi tiết

    /// <summary>Độ cao, cộng thêm 1e-7 khi đỉnh đúng bằng mức, để đỉnh đó không bị đếm cắt hai lần.</summary>
    private static double Z(IReadOnlyList<(double X, double Y, double Z)> p, int i, double level)
    {
        var z = p[i].Z;
        // The 1e-7 nudge puts a vertex lying on the level just above it, so no edge ends exactly
        // on the level.
        return Math.Abs(z - level) < 1e-9 ? z + 1e-7 : z;
    }

    /// <summary>Nếu cạnh (i,j) bị mức cắt thì cho ra một điểm cắt, khóa bằng cặp chỉ số đỉnh (nhỏ trước).</summary>
    private static void Cut(IReadOnlyList<(double X, double Y, double Z)> p,
        int i, int j, double level, List<(int, int)> cuts)
    {
        var zi = Z(p, i, level);
        var zj = Z(p, j, level);
        if ((zi - level) * (zj - level) >= 0) return;          // cả hai cùng phía
        // Smaller index first, so both triangles sharing an edge produce the same key, and
        // chaining joins segments only through equal keys.
        cuts.Add(i < j ? (i, j) : (j, i));
    }

    private static (double X, double Y) Point(IReadOnlyList<(double X, double Y, double Z)> p, (int I, int J) e, double level)
    {
        var zi = Z(p, e.I, level);
        var zj = Z(p, e.J, level);
        // zi and zj lie on opposite sides of level, so the divisor is non-zero and t falls in
        // (0,1). For example, zi 10, zj 20 and level 15 give t 0.5.
        var t = (level - zi) / (zj - zi);
        return (p[e.I].X + t * (p[e.J].X - p[e.I].X),
                p[e.I].Y + t * (p[e.J].Y - p[e.I].Y));
    }

    /// <summary>
    /// Nối các điểm cắt thành đường. Ưu tiên bắt đầu từ đoạn nằm ở mép
    /// (điểm cắt bậc 1), sau đó mới xử lý đường khép kín.
    /// </summary>
    private static List<List<(int, int)>> Chain(List<((int, int) U, (int, int) V)> segs)
    {
        var adj = new Dictionary<(int, int), List<int>>();
        for (var i = 0; i < segs.Count; i++)
        {
            Add(adj, segs[i].U, i);
            Add(adj, segs[i].V, i);
        }

        var used = new bool[segs.Count];
        var runs = new List<List<(int, int)>>();

        // Segments touching a degree-1 key (a boundary edge) go first, so open lines are traced
        // from an end. OrderBy is stable, so input order is kept within each group.
        foreach (var s in Enumerable.Range(0, segs.Count)
                     .OrderBy(i => adj[segs[i].U].Count == 1 || adj[segs[i].V].Count == 1 ? 0 : 1))
        {
            if (used[s]) continue;
            used[s] = true;
            // Start at the degree-1 end when there is one; a closed loop starts at U.
            var start = adj[segs[s].V].Count == 1 ? segs[s].V : segs[s].U;
            var run = new List<(int, int)> { start, start == segs[s].U ? segs[s].V : segs[s].U };

            while (true)
            {
                var end = run[^1];
                // The walk only extends from the last key. A loop stops when it reaches its first
                // key again and every segment there is used.
                var next = adj[end].FirstOrDefault(k => !used[k], -1);
                if (next < 0) break;
                used[next] = true;
                run.Add(segs[next].U == end ? segs[next].V : segs[next].U);
            }
            runs.Add(run);
        }
        return runs;
    }

    private static void Add(Dictionary<(int, int), List<int>> adj, (int, int) key, int seg)
    {
        if (!adj.TryGetValue(key, out var l)) adj[key] = l = [];
        l.Add(seg);
    }
}
