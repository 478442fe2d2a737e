using DaldaVo.Core;
using DaldaVo.Modules.Architect;
using DaldaVo.Modules.Survey;

namespace DaldaVo.Jobs;

/// <summary>Catalog mặc định gồm mọi module hợp nhất của dự án (Survey + Architect).</summary>
public static class MiveliaCatalog
{
    /// <summary>
    /// Each call builds a new catalog with Survey generators, then Architect generators.
    /// </summary>
    public static GeneratorCatalog CreateDefault() =>
        new GeneratorCatalog().AddSurvey().AddArchitect();
}
