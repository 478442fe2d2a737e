namespace DaldaVo.Jobs;

/// <summary>Where bytes come from and go. A localhost app reads/writes locally; a hosted one will fetch/upload
/// (NFR-8) without the rest of the jobs layer changing.</summary>
public interface IMiveliaFileAccess
{
    /// <summary>Human hint of what a reference is (a local path for the local app), for error messages.</summary>
    string ReferenceHint { get; }

    /// <summary>Resolves an input reference to a local file path.</summary>
    string ResolveInput(string reference);

    /// <summary>Writes a result. <paramref name="write"/> writes the file to a path it is given; the implementation
    /// may materialise that elsewhere (local: the file as given; hosted: a temporary file to upload, then removed).
    /// Returns what was produced.</summary>
    StoredFile Save(string name, bool overwrite, Action<string> write);
}

/// <summary>
/// Url is null for local saves; Bytes is the length of the file after writing.
/// </summary>
public sealed record StoredFile(string Reference, string? Url, long Bytes);
