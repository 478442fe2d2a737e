namespace DaldaVo.Jobs;

/// <summary>Quyền thao tác console.</summary>
public sealed record LicenseState(
    string AppCode,
    bool Licensed,
    int StatusCode,
    string Message,
    string? Customer = null,
    string? LicenseKey = null,
    string? LicenseType = null,   // "Trial" | "Free" | "Perpetual" | "Subscription"
    DateTime? ExpiresAtUtc = null,
    int? DaysRemaining = null,
    bool OfflineGrace = false,    // chạy dựa vào cache + grace, không liên lạc được server
    string? HardwareId = null,
    TrialLimits? Trial = null,    // giới hạn dùng thử (chỉ khi LicenseType = "Trial")
    string BuyUrl = LicensePolicy.BuyUrl);

/// <summary>Giới hạn của bản dùng thử.</summary>
public sealed record TrialLimits(int MaxPoints, bool DwgExport);
