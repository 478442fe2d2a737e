/*
 * Turns a list of survey points into map features. It loads the named symbol standard, adds all of
 * its layers to the document and loads its symbol blocks. It then walks the points in file order,
 * cutting them into runs of consecutive points whose codes match ignoring case, and matches each
 * run's first code against the standard. Point codes and unknown codes put a block insert or a
 * plain point at every point of the run. Line and polygon codes draw one polyline through the run,
 * polygons may also get a hatch, and symbols are inserted on those points as well. Unknown codes
 * are gathered once each and reported in a single warning.
 */
using System.Collections.Generic;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>
/// Vẽ địa vật theo mã điểm qua chuẩn ký hiệu: các điểm liên tiếp cùng mã (theo thứ tự file)
/// là một đối tượng; mã điểm → block ký hiệu, mã đường → polyline, mã vùng → polyline khép
/// kín (+ hatch). Mã lạ vẽ điểm trên DefaultLayer.
/// </summary>
public sealed class DiaVatGenerator : Generator<DiaVatParams>
{
    public const string Id = "survey.dia-vat";

    public override GeneratorInfo Info { get; } = new(
        Id,
        "Địa vật theo mã",
        "Trắc địa",
        "Vẽ địa vật từ mã điểm đo theo chuẩn ký hiệu: ký hiệu điểm, đường (ranh giới, đường giao thông), vùng khép kín có tô (nhà, ao), mỗi mã trên layer của chuẩn.",
        GeneratorInput.Points,
        ["dia vat", "ma diem", "ky hieu", "feature code", "chuan"]);

    protected override void Build(DiaVatParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        List<SurveyPoint>? points = context.Points?.Points;
        if (points is null || points.Count == 0)
        {
            throw new GeneratorException("Cần dữ liệu điểm đo (inputId hoặc --input).");
        }

        SurveyStandard std = SurveyResources.LoadStandard(context.Resources, p.Standard);
        foreach (IrLayer l in std.Layers)
        {
            doc.EnsureLayer(l.Name, l.Color, l.LineType);
        }
        List<IrBlock> symbols = std.SymbolLibrary is null ? [] : SurveyResources.LoadSymbols(context.Resources, std.SymbolLibrary);

        // Ký hiệu vẽ theo mm giấy: 1:500 → hệ số 0.5.
        double k = p.Scale / 1000.0;
        var unknown = new List<string>();

        // Đối tượng = dãy điểm liên tiếp cùng mã.
        for (int i = 0, j; i < points.Count; i = j)
        {
            // Advances j past every following point with the same code, ignoring case: codes A, a,
            // B, A give the runs [0..1], [2], [3]. A null code matches only another null code.
            for (j = i + 1; j < points.Count && string.Equals(points[j].Code, points[i].Code, StringComparison.OrdinalIgnoreCase); j++) { }
            List<SurveyPoint> run = points.GetRange(i, j - i);
            SurveyCode? code = std.Match(points[i].Code);
            string layer = code?.Layer ?? std.DefaultLayer;
            doc.EnsureLayer(layer, 7);

            IrBlock? symbol = code?.Symbol is { } name ? symbols.Find(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
            // A symbol block is copied into the document only the first time a run needs it, so
            // unused symbols of the library stay out.
            if (symbol is not null && doc.FindBlock(symbol.Name) is null)
            {
                doc.Blocks.Add(symbol);
            }

            if (code is null || code.Kind == FeatureKind.Point)
            {
                // Blank codes, and codes already listed under any casing, are kept out of the
                // warning list.
                if (code is null && !string.IsNullOrWhiteSpace(points[i].Code) && !unknown.Contains(points[i].Code!, StringComparer.OrdinalIgnoreCase))
                {
                    unknown.Add(points[i].Code!);
                }
                foreach (SurveyPoint sp in run)
                {
                    doc.Entities.Add(symbol is null
                        ? new IrPointEntity { Location = sp.ToCad(), Layer = layer, GroupId = groupId }
                        : Insert(symbol, sp, k, layer, groupId));
                }
                continue;
            }

            // East becomes X and North becomes Y, with no elevation, and the points join in their
            // file order.
            List<IrVertex> verts = run.ConvertAll(sp => new IrVertex(sp.East, sp.North));
            bool polygon = code.Kind == FeatureKind.Polygon;
            doc.Entities.Add(new IrPolyline { Vertices = verts, Closed = polygon, Layer = layer, GroupId = groupId });
            // The hatch reuses the polygon's vertex list as its only loop and scales its pattern
            // by the same paper factor as the symbols.
            if (polygon && !string.IsNullOrEmpty(code.Hatch))
            {
                doc.Entities.Add(new IrHatch
                {
                    Pattern = code.Hatch,
                    Scale = k,
                    Loops = [new IrHatchLoop { Vertices = verts }],
                    Layer = layer,
                    GroupId = groupId,
                });
            }
            if (symbol is not null)
            {
                foreach (SurveyPoint sp in run)
                {
                    doc.Entities.Add(Insert(symbol, sp, k, layer, groupId));
                }
            }
        }

        if (unknown.Count > 0)
        {
            context.Warnings.Add($"Mã không có trong chuẩn '{std.Name}', vẽ điểm trên layer {std.DefaultLayer}: {string.Join(", ", unknown)}.");
        }
    }

    private static IrInsert Insert(IrBlock symbol, SurveyPoint sp, double k, string layer, string groupId) =>
        new() { Block = symbol.Name, Position = sp.ToCad(), ScaleX = k, ScaleY = k, Layer = layer, GroupId = groupId };
}
