namespace DaldaVo.Jobs;

/// <summary>Cổng cho appCode miễn phí 100%: luôn Licensed, không cần key (xem <see cref="LicensePolicy.IsFree"/>).</summary>
public sealed class FreeLicenseGate(string appCode) : ILicenseGate
{
    public string AppCode => appCode;

    public LicenseState Check(bool online) => State();

    public LicenseState Activate(string key) => State();

    public LicenseState Deactivate() => State();

    /// <summary>
    /// Check, Activate and Deactivate all return this same state; the key and online flag are never
    /// read.
    /// </summary>
    private LicenseState State() => new(AppCode, true, 0, LicensePolicy.FreeMessage, LicenseType: "Free");
}
