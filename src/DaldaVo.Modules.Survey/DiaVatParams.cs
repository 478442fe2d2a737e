using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DaldaVo.Modules.Survey;

/// <summary>Tham số generator vẽ địa vật theo mã điểm.</summary>
/// <remarks>Ký hiệu trong thư viện vẽ theo mm GIẤY; generator chèn với hệ số <see cref="Scale"/>/1000.</remarks>
public sealed class DiaVatParams
{
    [Display(Name = "Tỷ lệ bản đồ (1:n)")]
    [Description("Mẫu số tỷ lệ; ký hiệu và mẫu tô quy đổi theo mm trên giấy ở tỷ lệ này.")]
    [Range(1, 1_000_000)]
    public double Scale { get; set; } = 500;

    [Display(Name = "Chuẩn ký hiệu")]
    [Description("Tên chuẩn trong thư mục resource standards (vd survey-default).")]
    public string Standard { get; set; } = SurveyResources.DefaultStandard;
}
