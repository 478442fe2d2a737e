/*
 * Registers the plan-view stair generator under a fixed id with its catalogue entry. Check rejects
 * a zero or negative step height through Validate. Build first adds the three THA layers to the
 * document, then appends the entities that CauThangMatBang.Build returns for the parameters and
 * group.
 */
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

/// <summary>Vẽ mặt bằng cầu thang 3 đoạn, port từ THA.</summary>
public sealed class CauThangMatBangGenerator : Generator<CauThangParams>
{
    public const string Id = "arch.cau-thang";

    public override GeneratorInfo Info { get; } = new(
        Id,
        "Mặt bằng cầu thang",
        "Kiến trúc",
        "Vẽ mặt bằng cầu thang 3 đoạn (đoạn 1, đoạn 2, đoạn 3) với chiếu nghỉ phẳng hoặc bậc chéo, đường bao, mũi tên hướng lên và số bậc. Port từ THA (lệnh THAMB).",
        GeneratorInput.None, ["cau thang", "mat bang", "stair", "tha", "thamb"], "THA");

    protected override void Check(CauThangParams p)
    {
        Validate(p);
    }

    protected override void Build(CauThangParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        ThaLayers.Ensure(doc);
        doc.Entities.AddRange(CauThangMatBang.Build(p, groupId, true).Entities);
    }

    internal static void Validate(CauThangParams p)
    {
        // The parameter's Range attribute still allows 0, so this check is what rules out a step
        // height of exactly 0.
        if (p.ChieuCaoBac <= 0) throw new GeneratorException("Chiều cao bậc phải dương.");
    }
}
