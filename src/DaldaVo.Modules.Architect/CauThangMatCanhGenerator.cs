/*
 * Computes where the front and side elevations go and emits the side elevation. Offsets builds the
 * front, side and plan sketches only to measure their extents; the side offset is the front offset
 * plus a fixed shift to the right, so the two views move together. The generator checks with the
 * plan's rules, builds the side view, shifts it and appends its entities.
 */
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

internal static class MatDungMatCanhLayout
{
    public static (V2 MatDung, V2 MatCanh) Offsets(CauThangMatDungParams p, string groupId)
    {
        var front = CauThangMatDung.Build(p, groupId);
        var fr = front.Extents(false);
        // fb covers only the front's polylines, falling back to the full extents when it yields
        // none.
        var fb = new IrDocument {
            Entities = front.Entities.OfType<IrPolyline>().ToList<IrEntity>()
        }.GetExtents() ?? fr;
        var sr = CauThangMatCanh.Build(p, groupId).Extents(false);
        // The side sketch is shifted right by the front's full MaxX past its polyline MinX plus
        // 6.25 rises, and vertically by the gap between the two MinY values.
        var side = new V2(fr.MaxX - fb.MinX + 6.25 * p.ChieuCaoBac, fr.MinY - fb.MinY);
        // With both MatDungX and MatDungY set, the front's lower-left extent is moved onto that
        // point.
        var frontOffset = p.MatDungX is double x && p.MatDungY is double y ? new V2(x - fr.MinX, y - fr.MinY) : default;
        if (p.MatDungX == null || p.MatDungY == null)
        {
            // Otherwise the lower-left corner of front plus shifted side goes one ChieuRongBac
            // left of the plan's MinX and 7.5 rises above its MaxY, text included.
            double minx = Math.Min(fr.MinX, sr.MinX + side.X), miny = Math.Min(fr.MinY, sr.MinY + side.Y);
            var plan = CauThangMatBang.Build(p, groupId, true).Extents(true);
            frontOffset = new V2(plan.MinX - p.ChieuRongBac - minx, plan.MaxY + 7.5 * p.ChieuCaoBac - miny);
        }
        return (frontOffset, frontOffset + side);
    }
}

/// <summary>Vẽ mặt cạnh cầu thang 3 đoạn, port từ THA.</summary>
public sealed class CauThangMatCanhGenerator : Generator<CauThangMatDungParams>
{
    public const string Id = "arch.cau-thang-mat-canh";

    public override GeneratorInfo Info { get; } = new(
        Id,
        "Mặt cạnh cầu thang",
        "Kiến trúc",
        "Vẽ mặt cạnh cầu thang 3 đoạn: bậc đoạn 1 và đoạn 3, profile đoạn 2, số bậc và bản bê tông chiếu nghỉ. Mặc định đặt bên phải mặt đứng như lệnh THAMDMC. Port từ THA.",
        GeneratorInput.None, ["cau thang", "mat canh", "mat cat", "stair", "tha", "thamdmc"], "THA");

    protected override void Check(CauThangMatDungParams p)
    {
        CauThangMatBangGenerator.Validate(p);
    }

    protected override void Build(CauThangMatDungParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        ThaLayers.Ensure(doc);
        var side = CauThangMatCanh.Build(p, groupId);
        side.Translate(MatDungMatCanhLayout.Offsets(p, groupId).MatCanh);
        doc.Entities.AddRange(side.Entities);
    }
}
