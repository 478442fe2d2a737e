namespace DaldaVo.Jobs;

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
