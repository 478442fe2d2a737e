// Stand-in for the licence server client: no licence server is reachable here, so every check refuses.
using DaldaVo.Jobs;

namespace DaldaVo.Licensing;

/// <summary>Cổng bản quyền của một AppCode trong tiến trình ajscore (MCP/RPC).</summary>
public sealed class ProcessLicenseGate(string appCode) : ILicenseGate
{
    public string AppCode => appCode;
    public LicenseState Check(bool online) => Refused.State(appCode);
    public LicenseState Activate(string key) => Refused.State(appCode);
    public LicenseState Deactivate() => Refused.State(appCode);
}

/// <summary>Cổng bản quyền MIVELIA của một AppCode (lệnh license).</summary>
public sealed class MiveliaLicenseGate(string appCode) : ILicenseGate
{
    public string AppCode => appCode;
    public LicenseState Check(bool online) => Refused.State(appCode);
    public LicenseState Activate(string key) => Refused.State(appCode);
    public LicenseState Deactivate() => Refused.State(appCode);
}

internal static class Refused
{
    public static LicenseState State(string appCode) =>
        new(appCode, false, -1, $"Không liên lạc được máy chủ bản quyền nên chưa kích hoạt được {appCode}.");
}
