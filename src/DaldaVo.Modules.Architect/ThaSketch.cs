/*
 * Collects the polylines and texts of one stair view in local coordinates, each tagged with the
 * group id and, for texts, the height given at construction. Translate or Transform then moves or
 * maps all of them at once, and Extents measures them. ThaLayers names the three layers the views
 * draw on and adds them to a document. ThaText steps a numeric step label up by one.
 */
using System.Globalization;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

/// <summary>Entity của một hình chiếu, toạ độ riêng cho tới khi Translate.</summary>
internal sealed class ThaSketch(string groupId, double textHeight)
{
    public List<IrEntity> Entities { get; } = [];

    public IrPolyline AddPolyline(IEnumerable<V2> points, bool closed, string layer, short? color = null)
    {
        var pl = new IrPolyline { Vertices = points.Select(q => q.ToVertex()).ToList(), Closed = closed, Layer = layer, Color = color, GroupId = groupId };
        Entities.Add(pl);
        return pl;
    }

    /// <summary>Chữ canh giữa tại position, trên layer bậc thang.</summary>
    public IrText AddText(V2 position, string value, short? color = null)
    {
        var t = new IrText { Value = value, Position = position.ToIr(), Height = textHeight, Align = IrTextAlign.MiddleCenter,
            Layer = ThaLayers.BacThang, Color = color, GroupId = groupId };
        Entities.Add(t);
        return t;
    }

    public void Translate(V2 d) => Transform(q => q + d);

    internal void Transform(Func<V2, V2> f)
    {
        foreach (var e in Entities)
        {
            // Only polylines and texts are mapped, so any other entity kind in the list keeps its
            // coordinates. Each vertex's point goes through f while its bulge is copied over
            // unchanged.
            if (e is IrPolyline pl) pl.Vertices = pl.Vertices.Select(v => f(new V2(v.X, v.Y)).ToVertex() with { Bulge = v.Bulge }).ToList();
            else if (e is IrText t) t.Position = f(new V2(t.Position.X, t.Position.Y)).ToIr();
        }
    }

    /// <summary>Phạm vi các polyline; withText thêm điểm chèn của chữ. Sketch rỗng → (0, 0, 0, 0).</summary>
    public IrExtents Extents(bool withText)
    {
        var pts = Entities.SelectMany(e => e switch
        {
            IrPolyline pl => pl.Vertices.Select(v => new V2(v.X, v.Y)),
            IrText t when withText => [new V2(t.Position.X, t.Position.Y)],
            _ => [],
        }).ToList();
        // Example: a polyline through (0,0) and (10,5) plus a text at (20,2) gives (0,0,10,5)
        // without text and (0,0,20,5) with it.
        return pts.Count == 0 ? new IrExtents(0, 0, 0, 0)
            : new IrExtents(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y));
    }
}

internal static class ThaLayers
{
    public const string BacThang = "MIVELIA.THA.BACTHANG", BaoThang = "MIVELIA.THA.BaoThang", Dam = "MIVELIA.THA.Dam";

    public static void Ensure(IrDocument doc)
    {
        doc.EnsureLayer(BacThang, 7);
        doc.EnsureLayer(BaoThang, 4);
        doc.EnsureLayer(Dam, 1);
    }
}

internal static class ThaText
{
    /// <summary>Số bậc kế tiếp: "12" → "13"; chữ không phải số giữ nguyên.</summary>
    public static string Increase(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? (n + 1).ToString(CultureInfo.InvariantCulture) : value;
}
