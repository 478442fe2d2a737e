namespace DaldaVo.Jobs;

/// <summary>Chỉ cho đọc/ghi tệp dưới các thư mục được phép; đường dẫn tương đối tính từ thư mục đầu.</summary>
public sealed class PathPolicy(IEnumerable<string> roots)
{
    public IReadOnlyList<string> Roots { get; } = [.. roots.Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)))];

    public string Resolve(string reference)
    {
        var path = Path.GetFullPath(reference, Roots.Count > 0 ? Roots[0] : Environment.CurrentDirectory);
        if (Roots.Any(r => path == r || path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
            return path;
        throw new UnauthorizedAccessException($"'{reference}' nằm ngoài các thư mục được phép ({string.Join("; ", Roots)}).");
    }
}
