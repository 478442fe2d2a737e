using System.Collections.Generic;
using System.Globalization;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>Ký hiệu điểm đo khi triển.</summary>
public enum PointSymbol
{
    Point,       // POINT entity (ký hiệu mặc định của bản vẽ)
    Circle,      // vòng tròn
    Cross,       // chữ thập
    CircleCross  // vòng tròn + chữ thập (ký hiệu điểm đo kiểu bản đồ)
}

/// <summary>
/// Triển các điểm đo (Tên, X, Y, H, Mã) thành ký hiệu điểm kèm ghi chú tên/
/// cao độ/mã, ở tỷ lệ bản đồ. Kích thước chữ/ký hiệu khai báo theo mm giấy
/// và được quy đổi /1000·s sang mm trên hệ CAD.
/// </summary>
public sealed class TrienDiemGenerator : Generator<TrienDiemParams>
{
    public const string Id = "survey.trien-diem";

    public override GeneratorInfo Info { get; } = new(
        Id,
        "Triển điểm đo",
        "Trắc địa",
        "Triển các điểm đo từ file tọa độ (Tên, X, Y, H, Mã) thành ký hiệu điểm kèm ghi chú tên, cao độ, mã theo tỷ lệ bản đồ.",
        GeneratorInput.Points,
        ["trien diem", "diem do", "toa do", "csv", "toan dac", "survey points"]);

    protected override void Build(TrienDiemParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        List<SurveyPoint>? points = context.Points?.Points;
        // Both a missing point set and an empty one are rejected before any layer is created.
        if (points is null || points.Count == 0)
        {
            throw new GeneratorException("Cần dữ liệu điểm đo (inputId hoặc --input).");
        }

        // At 1:500 with 2 mm text and 1 mm symbols, textH is 1 unit and symR is 0.25.
        double k = p.Scale / 1000.0;          // mm giấy → mm CAD
        double textH = p.TextHeightMm * k;    // chiều cao chữ trên bản vẽ
        // SymbolSizeMm is a diameter, so it is halved to get the radius.
        double symR = p.SymbolSizeMm * k / 2; // bán kính ký hiệu trên bản vẽ
        // ElevationDecimals 2 gives "F2", so 12.345 prints as "12.35" whatever the current
        // culture.
        string fmt = "F" + p.ElevationDecimals.ToString(CultureInfo.InvariantCulture);

        // The point layer is always created; label layers are created only when their label is
        // drawn.
        doc.EnsureLayer(p.PointLayer, 1, "Continuous");
        if (p.ShowName)
        {
            doc.EnsureLayer(p.NameLayer, 3, "Continuous");
        }
        if (p.ShowElevation)
        {
            doc.EnsureLayer(p.ElevationLayer, 4, "Continuous");
        }
        if (p.ShowCode)
        {
            doc.EnsureLayer(p.CodeLayer, 6, "Continuous");
        }

        foreach (SurveyPoint sp in points)
        {
            IrPoint3 c = sp.ToCad(p.Use3D);

            AddSymbol(doc, p, groupId, c, symR);

            // Chữ ghi chú đặt lệch phải ký hiệu một khoảng 0.3 lần chiều cao chữ.
            double ox = c.X + symR + textH * 0.3;

            // The name baseline sits 0.3 textH above the point. The elevation sits 1.3 textH below
            // at 0.8 size, so with textH 1 the two labels are 1.6 units apart.
            if (p.ShowName)
            {
                doc.Entities.Add(new IrText
                {
                    Value = sp.Name,
                    Position = c with { X = ox, Y = c.Y + textH * 0.3 },
                    Height = textH,
                    Layer = p.NameLayer,
                    GroupId = groupId,
                });
            }

            // Points without an elevation get no elevation label, even when ShowElevation is on.
            if (p.ShowElevation && sp.Elevation is double h)
            {
                doc.Entities.Add(new IrText
                {
                    Value = h.ToString(fmt, CultureInfo.InvariantCulture),
                    Position = c with { X = ox, Y = c.Y - textH * 1.3 },
                    Height = textH * 0.8,
                    Layer = p.ElevationLayer,
                    GroupId = groupId,
                });
            }

            // The code mirrors the name offset on the left, right-aligned, so it ends just before
            // the symbol.
            if (p.ShowCode && !string.IsNullOrEmpty(sp.Code))
            {
                doc.Entities.Add(new IrText
                {
                    Value = sp.Code!,
                    Position = c with { X = c.X - symR - textH * 0.3, Y = c.Y + textH * 0.3 },
                    Height = textH * 0.8,
                    Align = IrTextAlign.Right,
                    Layer = p.CodeLayer,
                    GroupId = groupId,
                });
            }
        }
    }

    /// <summary>
    /// The Point symbol ignores r. The other symbols use r as the circle radius and as the basis
    /// for the cross arm length.
    /// </summary>
    private static void AddSymbol(IrDocument doc, TrienDiemParams p, string groupId, IrPoint3 c, double r)
    {
        if (p.Symbol == PointSymbol.Point)
        {
            doc.Entities.Add(new IrPointEntity { Location = c, Layer = p.PointLayer, GroupId = groupId });
            return;
        }

        if (p.Symbol is PointSymbol.Circle or PointSymbol.CircleCross)
        {
            doc.Entities.Add(new IrCircle { Center = c, Radius = r, Layer = p.PointLayer, GroupId = groupId });
        }

        if (p.Symbol is PointSymbol.Cross or PointSymbol.CircleCross)
        {
            // Với CircleCross, chữ thập dài 1.5 lần bán kính để nhô ra ngoài vòng tròn.
            double cr = p.Symbol == PointSymbol.Cross ? r : r * 1.5;
            doc.Entities.Add(new IrLine
            {
                Start = c with { X = c.X - cr },
                End = c with { X = c.X + cr },
                Layer = p.PointLayer,
                GroupId = groupId,
            });
            doc.Entities.Add(new IrLine
            {
                Start = c with { Y = c.Y - cr },
                End = c with { Y = c.Y + cr },
                Layer = p.PointLayer,
                GroupId = groupId,
            });
        }
    }
}
