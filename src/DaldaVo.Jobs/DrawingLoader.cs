using DaldaVo.IO.ACadSharp;
using DaldaVo.IR;

namespace DaldaVo.Jobs;

/// <summary>DXF/DWG -> IR and the group summary.</summary>
public static class DrawingLoader
{
    /// <summary>
    /// Delegates entirely to the ACadSharp-backed reader; no path resolution or input-limit check
    /// happens here.
    /// </summary>
    public static AcadReadResult Read(string path) => AcadReader.ReadFile(path);

    /// <summary>Generator/params/source summary per group.</summary>
    public static IReadOnlyList<GroupSummary> Groups(IrDocument ir) =>
        ir.Groups.Select(g => new GroupSummary(g.Id, g.GeneratorId, ir.Entities.Count(e => e.GroupId == g.Id), g.Params, g.Source)).ToList();
}
