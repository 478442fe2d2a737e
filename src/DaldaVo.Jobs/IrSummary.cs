using DaldaVo.IR;

namespace DaldaVo.Jobs;

/// <summary>Tóm tắt nội dung bản vẽ (đếm theo loại entity + layer + extents).</summary>
public sealed record IrSummary(
    int EntityCount,
    IReadOnlyDictionary<string, int> ByType,
    IReadOnlyDictionary<string, int> ByLayer,
    IrExtents? Extents)
{
    /// <summary>
    /// Type keys drop every "Ir" and "Entity" and are lowercased, so IrLineEntity is counted under
    /// "line".
    /// </summary>
    public static IrSummary From(IrDocument ir) => new(
        ir.Entities.Count,
        ir.Entities.GroupBy(e => e.GetType().Name.Replace("Ir", "").Replace("Entity", "").ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Count()),
        ir.Entities.GroupBy(e => e.Layer).ToDictionary(g => g.Key, g => g.Count()),
        ir.GetExtents());
}
