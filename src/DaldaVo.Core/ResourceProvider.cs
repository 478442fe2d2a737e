using System.IO;

namespace DaldaVo.Core;

/// <summary>
/// A provider serves named resources grouped by kind.
///
/// <para>There are three providers:</para>
///
/// <list type="bullet">
///   <item><term><see cref="EmbeddedResourceProvider"/></term><description>
///     The built-ins, compiled in. Single-file and works from anywhere — there
///     is no directory to go missing.
///   </description></item>
///   <item><term><see cref="DirectoryResourceProvider"/></term><description>
///     A directory at a path.
///   </description></item>
///   <item><term><see cref="LayeredResourceProvider"/></term><description>
///     Several, in priority order, the first provider that has a name wins.
///   </description></item>
/// </list>
/// </summary>
public interface IResourceProvider
{
    /// <summary>
    /// List the available resource names of a kind. An empty list, never null.
    /// </summary>
    IEnumerable<string> List(string kind);

    /// <summary>
    /// Open a resource for reading, or <c>null</c> if this
    /// provider doesn't have it. Missing is not an error here —
    /// <see cref="LayeredResourceProvider"/> walks on.
    ///
    /// <para>The caller disposes the stream.</para>
    /// </summary>
    Stream? Open(string kind, string name);

    /// <summary>
    /// A short human-readable description of where this provider reads from.
    /// </summary>
    string Description { get; }
}

/// <summary>
/// Convenience overloads on <see cref="IResourceProvider"/>.
/// </summary>
public static class ResourceProviderExtensions
{
    /// <summary>Read a resource's text, or null if absent.</summary>
    public static string? ReadText(this IResourceProvider p, string kind, string name)
    {
        // Open may return null. A using declaration on null is allowed and disposes nothing.
        using var stream = p.Open(kind, name);
        if (stream == null)
            return null;
        // The reader detects a byte-order mark and otherwise assumes UTF-8. Disposing the reader
        // also disposes the stream; the second dispose is harmless.
        using var reader = new StreamReader(stream);
        // The whole resource is read into memory, so this suits small style files only.
        return reader.ReadToEnd();
    }
}
