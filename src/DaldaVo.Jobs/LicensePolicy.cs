using System.Text.Json;
using System.Text.Json.Serialization;
using DaldaVo.Core;

namespace DaldaVo.Jobs;

/// <summary>
/// Chính sách bản quyền — mọi ngôn ngữ (.NET, AutoLISP, Python) phải <i>giống hệt</i> giá trị ở đây.
///
/// <para>Mô hình đa-appCode: mỗi ngành là 1 appCode; 1 license gồm các appCode.
/// <c>DALDAVO</c> là host + miễn phí 100%.</para>
/// </summary>
public static class LicensePolicy
{
    /// <summary>Trang mua bản quyền.</summary>
    public const string BuyUrl = "https://license.example";

    /// <summary>appCode của host daldaVo — luôn được cấp quyền, không cần license.</summary>
    public const string HostAppCode = "DALDAVO";

    /// <summary>Tùy chọn JSON cho dữ liệu bản quyền: không thụt lề, bỏ qua trường lạ.</summary>
    public static readonly JsonSerializerOptions Json = new(ParamsJson.Options)
    {
        WriteIndented = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    };

    /// <summary>Dùng thử: xem trước (preview) vẽ được — chỉ giới hạn SỐ ĐỈNH xuất ra (<see cref="TrialLimits.MaxPoints"/>).</summary>
    public static TrialLimits Trial { get; } = new(200, DwgExport: false);

    /// <summary>Thông báo cho appCode miễn phí: dùng hoàn toàn miễn phí, không cần key.</summary>
    public const string FreeMessage = "daldaVo miễn phí 100%: không cần kích hoạt bản quyền.";

    /// <summary>Bản dùng thử xuất DWG/DWT (AutoCAD): vẫn lưu được DXF mọi lúc.</summary>
    public const string DwgTrialMessage =
        "Bản dùng thử daldaVo không lưu được DWG/DWT (vẫn lưu DXF). Kích hoạt bản quyền trong menu daldaVo > Bản quyền daldaVo (lệnh ajslicense).";

    /// <summary>Mã lỗi trên lời gọi console: chạy cần license chưa kích hoạt.</summary>
    public const int LicenseRequired = -32010;

    /// <summary>appCode tự cấp quyền, không cần license: hiện chỉ <c>DALDAVO</c>.</summary>
    public static bool IsFree(string appCode) => Covers(HostAppCode, appCode);

    /// <summary>
    /// License có cấp quyền cho <paramref name="required"/> hay không: so khớp CHÍNH XÁC, không phân biệt
    /// HOA/thường.</summary>
    public static bool Covers(string? licensed, string? required) =>
        string.Equals(licensed, required, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Thông báo chuẩn khi console <i>từ chối</i> một nghiệp vụ theo license: giải thích lý do + trỏ
    /// thao tác. Không mang HID theo — kích hoạt vẫn ở hộp thoại ajslicense.
    /// </summary>
    public static string AppRequiredMessage(string title, string appCode, string reason) =>
        $"Nghiệp vụ \"{title}\" cần bản quyền {appCode}: {reason} Kích hoạt trong menu daldaVo > Bản quyền daldaVo, chọn {appCode} " +
        $"(lệnh ajslicense {{\"appCode\":\"{appCode}\",\"key\":\"MIVELIA-…\"}}).";
}
