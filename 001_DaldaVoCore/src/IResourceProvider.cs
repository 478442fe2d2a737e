using System.Collections.Generic;
using System.IO;

namespace DaldaVo.Core;

public interface IResourceProvider
{
    string Description { get; }
    IEnumerable<string> List(string kind);
    /// <summary>
    /// Names come from List for the same kind; the caller disposes the stream.
    /// </summary>
    Stream Open(string kind, string name);
}
