/*
 * Turns an IR drawing into an SVG string. The drawing's extents are fitted into the pixel canvas,
 * and a single group transform flips y so world y points up. Each flattened shape becomes one SVG
 * element in world units, coloured through the colour-index table below. Shapes of kinds the
 * switch does not match produce no output.
 */
using System.Globalization;
using System.Security;
using System.Text;
using DaldaVo.IR;

namespace DaldaVo.IO.Svg;

/// <summary>
/// Serialises an <see cref="IrDocument"/> as SVG for browser preview. Drawing geometry is flattened
/// through <see cref="IrFlatten"/>, including text, hatch fills, and the ACI palette.
/// </summary>
public static class SvgWriter
{
    public static string Write(IrDocument ir, int widthPx = 1200, int heightPx = 800, double marginPx = 20)
    {
        // A document with no extents gets a unit square, so the scale below stays finite.
        IrExtents ext = ir.GetExtents() ?? new IrExtents(0, 0, 1, 1);
        // Clamping keeps a single point or a perfectly horizontal or vertical drawing from
        // dividing by zero.
        double w = Math.Max(ext.Width, 1e-6), h = Math.Max(ext.Height, 1e-6);
        // A uniform scale fits the tighter axis: 1200x800 pixels with a 20 margin and 100x50
        // extents gives min(1160/100, 760/50) = 11.6.
        var scale = Math.Min((widthPx - 2 * marginPx) / w, (heightPx - 2 * marginPx) / h);
        // The stroke width is given in world units so that, after scaling, lines render about one
        // pixel wide.
        double lw = 1.0 / scale;
        double ox = ext.MinX, oy = ext.MinY;

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{widthPx}\" height=\"{heightPx}\" " +
                  $"viewBox=\"0 0 {widthPx} {heightPx}\" style=\"color:#222;background:#fff\">\n");
        // Moves the origin to the bottom-left margin corner, and the negative y scale flips world
        // y upward.
        sb.Append($"<g transform=\"translate({F(marginPx)} {F(heightPx - marginPx)}) scale({F(scale)} {F(-scale)})\" " +
                  $"fill=\"none\" stroke-width=\"{F(lw)}\">\n");

        // Offsets each point by the extents minimum and joins the points as space-separated "x,y"
        // pairs.
        string Pts(IEnumerable<(double x, double y)> pts) =>
            string.Join(' ', pts.Select(p => F(p.x - ox) + "," + F(p.y - oy)));

        foreach (FlatShape s in IrFlatten.Flatten(ir))
        {
            string stroke = AciPalette.Css(s.Color);
            switch (s)
            {
                case FlatDot d:
                    // A radius of 2*lw keeps dots about two pixels wide at any zoom.
                    sb.Append($"<circle cx=\"{F(d.X - ox)}\" cy=\"{F(d.Y - oy)}\" r=\"{F(2 * lw)}\" fill=\"{stroke}\"/>\n");
                    break;
                case FlatCircle c:
                    sb.Append($"<circle cx=\"{F(c.X - ox)}\" cy=\"{F(c.Y - oy)}\" r=\"{F(c.Radius)}\" stroke=\"{stroke}\"/>\n");
                    break;
                case FlatPath p:
                    var tag = p.Closed ? "polygon" : "polyline";
                    sb.Append($"<{tag} points=\"{Pts(p.Points)}\" stroke=\"{stroke}\"/>\n");
                    break;
                case FlatFill f:
                    // Filled hatch: all rings in one path, filled even-odd (outer boundary minus holes).
                    string ff = string.Join(' ', f.Rings.Select(r => "M" + Pts(r).Replace(" ", " L") + " Z"));
                    sb.Append($"<path d=\"{ff}\" fill=\"{stroke}\" fill-opacity=\"{(f.Solid ? "0.6" : "0.15")}\" fill-rule=\"evenodd\" stroke=\"none\"/>\n");
                    break;
                case FlatText t:
                {
                    string anchor = t.Anchor switch { FlatAnchor.Middle => "middle", FlatAnchor.End => "end", _ => "start" };
                    // The inner scale(1 -1) undoes the group's flip so glyphs are not mirrored,
                    // and the rotation is negated because the axis flip reverses its direction.
                    sb.Append($"<text transform=\"translate({F(t.X - ox)} {F(t.Y - oy)}) scale(1 -1) rotate({F(-t.Rotation)})\" font-size=\"{F(t.Height * 1.4)}\" font-family=\"Arial, sans-serif\" text-anchor=\"{anchor}\" fill=\"{stroke}\" stroke=\"none\">{SecurityElement.Escape(t.Value)}</text>\n");
                    break;
                }
            }
        }

        sb.Append("</g>\n</svg>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point, with up to six decimals and trailing zeros
    /// dropped: 2.0 gives "2" and 0.5 gives "0.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>AutoCAD color index → RGB for a subset of the 256 palette.</summary>
public static class AciPalette
{
    private static readonly Dictionary<short, (byte r, byte g, byte b)> Rgb = new()
    {
        [1] = (229, 57, 53),   [2] = (201, 168, 0),   [3] = (46, 158, 68),
        [4] = (0, 163, 196),   [5] = (30, 91, 216),   [6] = (194, 24, 91),
        [7] = (34, 34, 34),    [8] = (128, 128, 128), [9] = (176, 176, 176),
        [30] = (179, 90, 0),   [32] = (201, 134, 74),
    };

    /// <summary>
    /// Any index absent from the table falls back to the same grey.
    /// </summary>
    public static (byte r, byte g, byte b) ToRgb(short aci) =>
        Rgb.GetValueOrDefault(aci, ((byte)85, (byte)85, (byte)85)); // unknown/ByBlock → mid gray

    /// <summary>CSS color: ACI7 (the default) tracks the page's `color` so it reads as "black" on light and white on dark.</summary>
    public static string Css(short aci) => aci == 7
        ? "currentColor"
        : $"#{ToRgb(aci).r:x2}{ToRgb(aci).g:x2}{ToRgb(aci).b:x2}";
}
