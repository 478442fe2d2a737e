namespace DaldaVo.Core.Geometry;

/// <summary>
/// Delaunay triangulation via Bowyer-Watson with a super-triangle.
/// Deliberately a small dependency-free implementation: it triangulates
/// site points only (no Voronoi), which is all ground / TIN generation
/// needs, and it keeps the Core free of third-party packages.
/// The output is triangle vertex topology; hulls are computed by the caller.
/// </summary>
public readonly record struct Triangle(int A, int B, int C);

public static class Delaunay
{
    /// <summary>
    /// Triangulate 'input' (translated to its centroid for numerical
    /// stability) and return triangles as indices into 'input'.
    /// </summary>
    public static List<Triangle> Triangulate(IReadOnlyList<(double X, double Y)> input)
    {
        int n = input.Count;
        // Fewer than three points cannot form a triangle.
        if (n < 3)
            return [];

        // Subtracting the centroid keeps coordinates small. Large grid values would otherwise lose
        // precision when squared in Circum.
        double cx = input.Average(p => p.X);
        double cy = input.Average(p => p.Y);

        var pts = new List<(double X, double Y)>(n + 3);
        pts.AddRange(input.Select(p => (p.X - cx, p.Y - cy)));

        double span = Math.Max(
            pts.Max(p => Math.Abs(p.X)),
            pts.Max(p => Math.Abs(p.Y)));
        // The +1 keeps the super-triangle non-degenerate when every point coincides (span 0). With
        // points within ±50 of the centroid, span becomes 1001, far enough out to enclose them
        // all.
        span = span * 20 + 1;

        // Super-triangle vertices, indices n, n+1, n+2.
        pts.Add((-span, -span));
        pts.Add((span, -span));
        pts.Add((0, span));

        // Seed with the super-triangle: indices plus circumcentre/radius².
        var triangles = new List<(int A, int B, int C, double Ux, double Uy, double R2)>
        {
            Circum(pts, n, n + 1, n + 2),
        };

        for (int i = 0; i < n; i++)
        {
            var (px, py) = pts[i];
            // An edge shared by two removed triangles counts 2 and is interior to the cavity.
            var edges = new Dictionary<(int, int), int>(); // undirected edge -> count

            // Find every triangle whose circumcircle contains the point,
            // removing it and remembering its boundary edges.
            for (int t = triangles.Count - 1; t >= 0; t--)
            {
                var tri = triangles[t];
                double dx = px - tri.Ux, dy = py - tri.Uy;
                // The test is strict >, so a point exactly on a circumcircle counts as inside.
                if (dx * dx + dy * dy > tri.R2)
                    continue;

                AddEdge(edges, tri.A, tri.B);
                AddEdge(edges, tri.B, tri.C);
                AddEdge(edges, tri.C, tri.A);
                // Swap-remove is O(1). Because the loop runs backwards, the triangle moved into
                // slot t was already visited.
                triangles[t] = triangles[^1];
                triangles.RemoveAt(triangles.Count - 1);
            }

            // An edge seen only once is on the cavity boundary and connects to the new point.
            foreach (var (edge, count) in edges)
            {
                var (a, b) = edge;
                if (count == 1)
                    triangles.Add(Circum(pts, a, b, i));
            }
        }

        // Drop triangles touching the super-triangle; orient CCW.
        var result = new List<Triangle>();
        foreach (var t in triangles)
        {
            // Indices n and above are the super-triangle vertices.
            if (t.A >= n || t.B >= n || t.C >= n)
                continue;
            result.Add(Orient(pts, t.A, t.B, t.C));
        }
        return result;
    }

    private static void AddEdge(Dictionary<(int, int), int> edges, int a, int b)
    {
        // Ordering the pair makes a→b and b→a the same key.
        var key = a < b ? (a, b) : (b, a);
        edges[key] = edges.GetValueOrDefault(key) + 1;
    }

    /// <summary>Counter-clockwise ordering (non-negative cross product).</summary>
    private static Triangle Orient(List<(double X, double Y)> p, int a, int b, int c)
    {
        double cross = (p[b].X - p[a].X) * (p[c].Y - p[a].Y) -
                       (p[b].Y - p[a].Y) * (p[c].X - p[a].X);
        // The y-up convention applies. Zero-area triangles are kept as given.
        return cross >= 0 ? new Triangle(a, b, c) : new Triangle(a, c, b);
    }

    private static (int A, int B, int C, double Ux, double Uy, double R2) Circum(
        List<(double X, double Y)> p, int a, int b, int c)
    {
        var (ax, ay) = p[a];
        var (bx, by) = p[b];
        var (cx, cy) = p[c];

        double den = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
        // Centre (0,0) with radius² MaxValue means every later point falls inside, so this
        // triangle is always removed.
        if (Math.Abs(den) < 1e-12)
            // Degenerate (collinear): a huge circle so any point re-triangulates.
            return (a, b, c, 0, 0, double.MaxValue);

        double a2 = ax * ax + ay * ay;
        double b2 = bx * bx + by * by;
        double c2 = cx * cx + cy * cy;
        double ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / den;
        double uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / den;
        double dxr = ax - ux, dyr = ay - uy;
        return (a, b, c, ux, uy, dxr * dxr + dyr * dyr);
    }
}
