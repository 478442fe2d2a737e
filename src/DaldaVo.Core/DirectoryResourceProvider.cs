using System.IO;

namespace DaldaVo.Core;

/// <summary>
/// Reads built-ins from a directory, one sub-directory per kind. This is the
/// escape hatch for editing resources without recompiling.
///
/// A missing directory simply lists nothing and opens nothing, so pointing this
/// at an empty or half-built directory is harmless.
/// </summary>
public sealed class DirectoryResourceProvider : IResourceProvider
{
    private readonly string _root;

    /// <summary>
    /// Resolved once, so Description and every later path use an absolute root even if the working
    /// directory changes.
    /// </summary>
    public DirectoryResourceProvider(string root) =>
        _root = Path.GetFullPath(root);

    public string Description => _root;

    public IEnumerable<string> List(string kind)
    {
        var dir = Path.Combine(_root, kind);
        // Only files directly inside the kind folder are listed. Nested folders are not searched.
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir).Select(Path.GetFileName).OfType<string>()
            : [];
    }

    public Stream? Open(string kind, string name)
    {
        // No path traversal. Ever.
        if (name.IndexOfAny(['/', '\\']) >= 0 || name.Contains("..", StringComparison.Ordinal))
            return null;

        var path = Path.Combine(_root, kind, name);
        // File.Exists is false for a directory of that name, so such a name opens nothing.
        return File.Exists(path)
            ? File.OpenRead(path)
            : null;
    }
}
