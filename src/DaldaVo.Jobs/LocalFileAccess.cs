namespace DaldaVo.Jobs;

/// <summary>Local file access for the same-machine app (NFR-1/NFR-9). Reads must live under a permitted folder, existing
/// files are never silently overwritten, and a hosted studio replaces just this class.</summary>
public sealed class LocalFileAccess : IMiveliaFileAccess
{
    private PathPolicy policy;

    public LocalFileAccess(PathPolicy policy) => this.policy = policy;

    public string ReferenceHint => "đường dẫn tệp trong thư mục được phép (" + string.Join("; ", policy.Roots) + ")";

    public string ResolveInput(string reference) => policy.Resolve(reference);

    public StoredFile Save(string name, bool overwrite, Action<string> write)
    {
        // Output names go through the same path policy as inputs, so saves also stay under the
        // permitted roots.
        var path = policy.Resolve(name);
        // Throws before write runs, so the caller can ask the user and call again with overwrite
        // true.
        if (File.Exists(path) && !overwrite)
        {
            throw new IOException($"'{path}' đã tồn tại. Hỏi người dùng rồi gọi lại với overwrite = true.");
        }

        write(path);
        // The length is read after write, so write must have created the file at path or FileInfo
        // throws.
        return new StoredFile(path, null, new FileInfo(path).Length);
    }
}
