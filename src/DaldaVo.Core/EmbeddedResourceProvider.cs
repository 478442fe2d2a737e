using System.Reflection;

namespace DaldaVo.Core;

/// <summary>
/// Reads built-ins compiled into the assembly — the shipped, offline,
/// single-file default. Manifest resources are looked up under the name
/// <c>daldavo/{kind}/{name}</c>.
/// </summary>
public sealed class EmbeddedResourceProvider : IResourceProvider
{
    private readonly Assembly _assembly;
    private const string Prefix = "daldavo/";
    public EmbeddedResourceProvider(Assembly assembly) => _assembly = assembly;

    public string Description => "built-in (" + _assembly.GetName().Name + ")";

    /// <summary>
    /// Matching is ordinal, so kind and name are case-sensitive here. Results are returned with the
    /// prefix removed, so callers see bare names.
    /// </summary>
    public IEnumerable<string> List(string kind) =>
        _assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix + kind + "/", StringComparison.Ordinal))
            .Select(n => n[(Prefix + kind + "/").Length..]);

    /// <summary>
    /// Returns null when no manifest resource has exactly this name, which fits the Open contract.
    /// </summary>
    public Stream? Open(string kind, string name) =>
        _assembly.GetManifestResourceStream(Prefix + kind + "/" + name);
}
