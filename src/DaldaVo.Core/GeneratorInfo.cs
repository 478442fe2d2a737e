namespace DaldaVo.Core;

/// <summary>
/// What the catalog shows of a generator. AppCode null means the host application's own.
/// </summary>
public sealed record GeneratorInfo(
    string Id,
    string Name,
    string Category,
    string Description,
    GeneratorInput Input,
    IReadOnlyList<string> Keywords,
    string? AppCode = null);
