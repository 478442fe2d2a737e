/*
 * Turns user-supplied directories into a resource provider and lists the names available under the
 * standards and symbols categories.
 */
using DaldaVo.Core;
using DaldaVo.Modules.Survey;

namespace DaldaVo.Jobs;

public static class ResourceSetup
{
    /// <summary>Từ thư mục do người dùng nạp → provider (null nếu rỗng).</summary>
    public static IResourceProvider? FromDirectories(IEnumerable<string> dirs)
    {
        IResourceProvider[] providers = [.. dirs
            .Select(d => new DirectoryResourceProvider(d))];
        // An empty list of directories gives null rather than an empty layered provider.
        return providers.Length == 0 ? null : new LayeredResourceProvider(providers);
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<string>> List(
        IResourceProvider? user)
    {
        IResourceProvider all = SurveyResources.Resolve(user);
        // The result always has exactly these two keys.
        return new[] { "standards", "symbols" }
            .ToDictionary(k => k, k => (IReadOnlyList<string>)all.List(k).ToList());
    }
}
