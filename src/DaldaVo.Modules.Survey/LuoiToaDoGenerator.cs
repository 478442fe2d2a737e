/*
 * Draws a coordinate grid over a map area. LuoiToaDoGenerator.Build gets the area from
 * MapBoundsParams.Resolve, turns paper millimetres into drawing units through the scale, and draws
 * either full grid lines or small crosses at the nodes. Grid positions are the multiples of the
 * spacing that fall inside the bounds, produced once by Multiples, and the same lists feed the
 * lines, the crosses and the labels. When labels are on, each X value is written below the bottom
 * edge and each Y value left of the left edge, both formatted by Format.
 */
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>
/// Every millimetre setting here is on paper; Build multiplies it by Scale/1000 to get drawing
/// units.
/// </summary>
public sealed class LuoiToaDoParams : MapBoundsParams
{
    [Display(Name = "Kiểu lưới")]
    public GridStyle Style { get; set; } = GridStyle.Cross;

    [Display(Name = "Khoảng cách lưới (mm giấy)")]
    [Range(10, 1000)]
    public double SpacingMm { get; set; } = 100;

    [Display(Name = "Cỡ dấu chữ thập (mm giấy)")]
    [Range(1, 100)]
    public double CrossSizeMm { get; set; } = 10;

    [Display(Name = "Ghi giá trị tọa độ")]
    public bool Labels { get; set; } = true;

    [Display(Name = "Chiều cao chữ (mm giấy)")]
    [Range(0.5, 20)]
    public double TextHeightMm { get; set; } = 2;

    [Display(Name = "Layer")]
    public string Layer { get; set; } = "LUOI_TOA_DO";
}

/// <summary>
/// Lưới tọa độ: dấu chữ thập hoặc đường kẻ theo bội số của X (Bắc) và Y (Đông),
/// giá trị ghi ngoài mép khung.
/// </summary>
public sealed class LuoiToaDoGenerator : Generator<LuoiToaDoParams>
{
    public const string Id = "survey.luoi-toa-do";

    public override GeneratorInfo Info { get; } = new(
        Id: Id,
        Name: "Lưới tọa độ",
        Category: "Trắc địa",
        Description: "Vẽ lưới tọa độ chữ thập hoặc đường kẻ theo tỷ lệ, ghi giá trị X (Bắc) và Y (Đông) ở mép khung.",
        Input: GeneratorInput.PointsOptional,
        Keywords: ["luoi toa do", "grid", "khung luoi"]);

    protected override void Build(
        LuoiToaDoParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        var bounds = p.Resolve(context);
        // One paper millimetre at 1:n spans n/1000 drawing units; at Scale 500 that is 0.5, so the
        // default 100 mm spacing becomes 50.
        var unit = p.Scale / 1000.0;
        var spacing = p.SpacingMm * unit;

        // Estimates the node count before any entity is added; a 1000 by 1000 area at spacing 50
        // gives (20+1)×(20+1)=441 nodes, well under the 20,000 limit.
        var count = (bounds.Width / spacing + 1) * (bounds.Height / spacing + 1);
        if (count > 20_000)
            throw new GeneratorException($"Lưới quá dày ({count:F0} nút). Tăng khoảng cách lưới.");

        doc.EnsureLayer(p.Layer, 8);
        var textH = p.TextHeightMm * unit;

        var xs = Multiples(bounds.MinX, bounds.MaxX, spacing).ToList();
        var ys = Multiples(bounds.MinY, bounds.MaxY, spacing).ToList();

        // Line style draws one line per grid value across the whole bounds, so xs.Count + ys.Count
        // lines in all.
        if (p.Style == GridStyle.Line)
        {
            foreach (var x in xs)
                doc.Entities.Add(new IrLine
                {
                    Start = new IrPoint3(x, bounds.MinY, 0), End = new IrPoint3(x, bounds.MaxY, 0),
                    Layer = p.Layer, GroupId = groupId,
                });
            foreach (var y in ys)
                doc.Entities.Add(new IrLine
                {
                    Start = new IrPoint3(bounds.MinX, y, 0), End = new IrPoint3(bounds.MaxX, y, 0),
                    Layer = p.Layer, GroupId = groupId,
                });
        }
        else
        {
            // Half the cross arm; each node gets one horizontal and one vertical line centred on
            // it.
            var half = p.CrossSizeMm * unit / 2;
            foreach (var x in xs)
                foreach (var y in ys)
                {
                    doc.Entities.Add(new IrLine
                    {
                        Start = new IrPoint3(x - half, y, 0), End = new IrPoint3(x + half, y, 0),
                        Layer = p.Layer, GroupId = groupId,
                    });
                    doc.Entities.Add(new IrLine
                    {
                        Start = new IrPoint3(x, y - half, 0), End = new IrPoint3(x, y + half, 0),
                        Layer = p.Layer, GroupId = groupId,
                    });
                }
        }

        // Returning here leaves the grid without any coordinate text.
        if (!p.Labels) return;

        // Each X value is centred under its position, 1.5 text heights below the bottom edge.
        foreach (var x in xs)
            doc.Entities.Add(new IrText
            {
                Value = Format(x),
                Position = new IrPoint3(x, bounds.MinY - textH * 1.5, 0),
                Height = textH,
                Align = IrTextAlign.Center,
                Layer = p.Layer, GroupId = groupId,
            });

        // Each Y value is right-aligned to end one text height left of the left edge, lowered by
        // half a text height.
        foreach (var y in ys)
            doc.Entities.Add(new IrText
            {
                Value = Format(y),
                Position = new IrPoint3(bounds.MinX - textH, y - textH / 2, 0),
                Height = textH,
                Align = IrTextAlign.Right,
                Layer = p.Layer, GroupId = groupId,
            });
    }

    private static IEnumerable<double> Multiples(double min, double max, double step)
    {
        // Starts at the first multiple not below min, e.g. min 1234 and step 50 give
        // ceiling(24.68)×50 = 1250. The 1e-9 tolerance keeps a value that lands on max, and
        // rounding to 6 decimals trims error built up by repeated addition.
        var start = Math.Ceiling(min / step) * step;
        for (var v = start; v <= max + 1e-9; v += step)
            yield return Math.Round(v, 6);
    }

    /// <summary>VN-2000 ghi nhiều chữ số, phân cách nhóm ba.</summary>
    private static string Format(double v) =>
        v.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
}
