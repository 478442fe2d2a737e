/*
 * Renders a document to PNG bytes by fitting its extents into the image, minus the margin, with
 * one uniform scale. It flips Y so larger world Y sits higher in the image, draws each flattened
 * shape in its palette color and encodes the surface. The local Map function carries that scale
 * and origin to every draw call and into ToPath. Shapes that match no case in the switch are not
 * drawn.
 */
using SkiaSharp;
using DaldaVo.IR;
using DaldaVo.IO.Svg;

namespace DaldaVo.IO.Png;

/// <summary>
/// Rasterizes an <see cref="IrDocument"/> to PNG via SkiaSharp. Same flattened geometry
/// and ACI colors as <see cref="SvgWriter"/>. Y-up flips into the top-left image frame.
/// </summary>
public static class PngWriter
{
    public static byte[] Write(IrDocument ir, int widthPx = 1200, int heightPx = 800, float marginPx = 20f)
    {
        // With no extents, a unit box at the origin is used, so the scale below stays finite.
        var ext = ir.GetExtents() ?? new IrExtents(0, 0, 1, 1);
        // The floor keeps a zero width or height, such as all points lying on one line, from
        // dividing by zero.
        double w = Math.Max(ext.Width, 1e-6), h = Math.Max(ext.Height, 1e-6);
        // The smaller ratio keeps the aspect ratio: at the default size, 100 by 50 extents give
        // min(1160/100, 760/50) = 11.6.
        double scale = Math.Min((widthPx - 2 * marginPx) / w, (heightPx - 2 * marginPx) / h);

        // Y is measured up from the bottom margin, so MinY lands at heightPx - marginPx.
        SKPoint Map(double x, double y) => new((float)(marginPx + (x - ext.MinX) * scale),
                                               (float)(heightPx - marginPx - (y - ext.MinY) * scale));

        using var surface = SKSurface.Create(new SKImageInfo(widthPx, heightPx));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var tf = SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;

        foreach (var shape in IrFlatten.Flatten(ir))
        {
            var (r, g, b) = AciPalette.ToRgb(shape.Color);
            var col = new SKColor(r, g, b);
            stroke.Color = col;
            fill.Color = col;
            switch (shape)
            {
                case FlatDot d:
                    canvas.DrawCircle(Map(d.X, d.Y), 2f, fill);
                    break;
                case FlatCircle c:
                    // The 0.5 px floor keeps very small circles visible.
                    canvas.DrawCircle(Map(c.X, c.Y), (float)Math.Max(c.Radius * scale, 0.5), stroke);
                    break;
                // ToPath reads pts[0] and needs a segment, so paths with fewer than two points are
                // skipped.
                case FlatPath p when p.Points.Count > 1:
                    using (var path = ToPath(p.Points, p.Closed, Map))
                        canvas.DrawPath(path, stroke);
                    break;
                case FlatFill f:
                    // Even-odd filling lets inner rings cut holes in outer ones.
                    using (var pb = new SKPathBuilder { FillType = SKPathFillType.EvenOdd })
                    {
                        foreach (var ring in f.Rings) pb.AddPoly(ring.Select(q => Map(q.X, q.Y)).ToArray(), close: true);
                        using var path = pb.Detach();
                        // This alpha stays on the fill paint only until the next shape resets its
                        // color.
                        fill.Color = col.WithAlpha(f.Solid ? (byte)150 : (byte)40);
                        canvas.DrawPath(path, fill);
                    }
                    break;
                // Text under 3 px tall after the 1.4 factor is skipped.
                case FlatText text when text.Height * scale * 1.4 >= 3:
                    using (var font = new SKFont(tf, (float)(text.Height * scale * 1.4)))
                    {
                        var align = text.Anchor switch { FlatAnchor.Middle => SKTextAlign.Center, FlatAnchor.End => SKTextAlign.Right, _ => SKTextAlign.Left };
                        var o = Map(text.X, text.Y);
                        // Save and Restore confine the translation and rotation to this one label.
                        canvas.Save();
                        canvas.Translate(o);
                        // The angle is negated because canvas Y points down.
                        canvas.RotateDegrees((float)(-text.Rotation));
                        canvas.DrawText(text.Value, 0, 0, align, font, fill);
                        canvas.Restore();
                    }
                    break;
            }
        }
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// Callers must pass at least one point.
    /// </summary>
    private static SKPath ToPath(IReadOnlyList<(double X, double Y)> pts, bool closed, Func<double, double, SKPoint> map)
    {
        using var b = new SKPathBuilder();
        b.MoveTo(map(pts[0].X, pts[0].Y));
        for (int i = 1; i < pts.Count; i++) b.LineTo(map(pts[i].X, pts[i].Y));
        if (closed) b.Close();
        return b.Detach();
    }
}
