using DaldaVo.Core;
using DaldaVo.Jobs;

namespace DaldaVo.Mcp;

/// <summary>
/// Container DI nội bộ của MCP server.
/// </summary>
public sealed class MiveliaMcpContext
{
    /// <summary>
    /// Resources and License may be null. Limits never is: a missing value becomes
    /// MiveliaLimits.None, so tools call its checks without a null test.
    /// </summary>
    public MiveliaMcpContext(GeneratorCatalog catalog, SessionStore store, IMiveliaFileAccess files,
        IResourceProvider? resources = null, MiveliaLimits? limits = null, LicenseGuard? license = null)
    {
        Catalog = catalog;
        Store = store;
        Files = files;
        Resources = resources;
        Limits = limits ?? MiveliaLimits.None;
        License = license;
    }

    public GeneratorCatalog Catalog { get; }
    public SessionStore Store { get; }

    /// <summary>Truy cập tệp: bản local theo đường dẫn, bản web theo fileId.</summary>
    public IMiveliaFileAccess Files { get; }

    /// <summary>Chuẩn mã điểm và ký hiệu; có thể null.</summary>
    public IResourceProvider? Resources { get; }

    /// <summary>Hạn mức; mặc định không giới hạn.</summary>
    public MiveliaLimits Limits { get; }

    /// <summary>Kiểm tra giấy phép; null = không kiểm tra.</summary>
    public LicenseGuard? License { get; }
}
