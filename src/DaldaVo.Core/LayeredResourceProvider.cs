using System.IO;

namespace DaldaVo.Core;

/// <summary>
/// Stacks providers so an earlier one shadows a later one by name:
/// <see cref="Open"/> returns the first provider's stream that is not null.
/// Names stay the lookup key.
/// </summary>
public sealed class LayeredResourceProvider : IResourceProvider
{
    public IReadOnlyList<IResourceProvider> Providers { get; }

    public LayeredResourceProvider(params IResourceProvider[] providers) =>
        Providers = providers;

    public string Description =>
        string.Join(" → ", Providers.Select(p => p.Description));

    /// <summary>
    /// Names that differ only in case collapse into one entry. The spelling from the earliest
    /// provider survives.
    /// </summary>
    public IEnumerable<string> List(string kind) =>
        Providers.SelectMany(p => p.List(kind))
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Select is lazy, so providers after the first hit are never opened and no stray stream is
    /// left undisposed.
    /// </summary>
    public Stream? Open(string kind, string name) =>
        Providers.Select(p => p.Open(kind, name)).FirstOrDefault(s => s != null);
}
