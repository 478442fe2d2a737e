using System.Text.Json;
using DaldaVo.Core;

namespace DaldaVo.Jobs;

/// <summary>Định dạng đầu ra khi xuất IR.</summary>
public enum OutputFormat
{
    Dxf,
    Dwg,
    Svg,
    Png,
    Ir,
}

/// <summary>Bản quyền gắn với một mã ứng dụng.</summary>
public interface ILicenseGate
{
    /// <summary>Mã ứng dụng</summary>
    string AppCode { get; }

    /// <summary>
    /// Callers here pass the request's "online" flag, which is false when it is absent.
    /// </summary>
    LicenseState Check(bool online);
    LicenseState Activate(string key);
    LicenseState Deactivate();
}
