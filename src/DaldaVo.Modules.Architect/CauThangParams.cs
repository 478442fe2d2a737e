using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DaldaVo.Core;

namespace DaldaVo.Modules.Architect;

/// <summary>Tham số cầu thang 3 đoạn (mm), dùng chung cho mặt bằng, mặt đứng và mặt cạnh.</summary>
public class CauThangParams : IDerivedParams
{
    [Display(Name = "Chiều cao bậc (mm)")]
    [Range(0, 1000)]
    public double ChieuCaoBac { get; set; } = 150;

    [Display(Name = "Chiều rộng bậc (mm)")]
    [Description("Bề rộng mặt bậc theo hướng đi.")]
    [Range(1, 2000)]
    public double ChieuRongBac { get; set; } = 270;

    [Display(Name = "Chiều dài bậc (mm)")]
    [Description("Bề rộng vế thang.")]
    [Range(1, 10000)]
    public double ChieuDaiBac { get; set; } = 1000;

    [Display(Name = "Số bước đoạn 1")]
    [Range(1, 100)]
    public int SoBuocDoan1 { get; set; } = 9;

    [Display(Name = "Số bước đoạn 2")]
    [Description("Số bước giữa hai chiếu nghỉ (vế đầu thang).")]
    [Range(0, 100)]
    public int SoBuocDoan2 { get; set; } = 4;

    [Display(Name = "Số bước đoạn 3")]
    [Range(1, 100)]
    public int SoBuocDoan3 { get; set; } = 8;

    [Display(Name = "Số bước chéo mỗi góc")]
    [Description("0 = chiếu nghỉ phẳng; lớn hơn 0 = số bậc chéo (bậc rẻ quạt) ở góc quay.")]
    [Range(0, 10)]
    public int SoBuocDoanCheo { get; set; }

    [Display(Name = "Khoảng quay đầu tối thiểu (mm)")]
    [Description("Khoảng cách tối thiểu giữa đoạn 1 và đoạn 3.")]
    [Range(0, 10000)]
    public double KhoangQuayDauToiThieu { get; set; } = 200;

    [Display(Name = "Chiều dày bê tông (mm)")]
    [Range(1, 1000)]
    public double ChieuDayBeTong { get; set; } = 120;

    [Display(Name = "Chiều cao chữ (mm)")]
    [Range(1, 1000)]
    public double ChieuCaoChu { get; set; } = 100;

    [Display(Name = "Hướng chiếu nghỉ")]
    public HuongChieuNghi HuongChieuNghi { get; set; } = HuongChieuNghi.Phai;

    /// <summary>Bậc chéo cả hai góc: SoBuocDoanCheo ở góc 1 và SoBuocDoanCheo − 1 ở góc 2.</summary>
    [JsonIgnore]
    public int SoBacCheo => SoBuocDoanCheo > 0 ? 2 * SoBuocDoanCheo - 1 : 0;

    /// <summary>Chiếu nghỉ phẳng tính như một bậc chéo.</summary>
    [JsonIgnore]
    public int DieuChinhCheo => SoBuocDoanCheo > 0 ? 0 : 1;

    /// <summary>Số bậc từ đỉnh đoạn 1 tới đầu đoạn 3: hai góc quay và đoạn 2.</summary>
    [JsonIgnore]
    public int Buoc1Len3 => 2 * Math.Max(1, SoBuocDoanCheo) + SoBuocDoan2 - 1;

    [JsonIgnore]
    public int TongSoBac => SoBuocDoan1 + Buoc1Len3 + SoBuocDoan3;

    [JsonIgnore]
    public double ChieuCaoThang => TongSoBac * ChieuCaoBac;

    public IEnumerable<DerivedValue> Derived() =>
    [
        new("tongSoBac", "Tổng số bậc", TongSoBac),
        new("buoc1Len3", "Số bậc từ đoạn 1 lên đoạn 3", Buoc1Len3),
        new("soBacCheo", "Số bậc chéo", SoBacCheo),
        new("chieuCaoThang", "Chiều cao thang", ChieuCaoThang, "mm"),
    ];
}

/// <summary>Tham số mặt đứng / mặt cạnh: thêm điểm đặt góc dưới trái của mặt đứng.</summary>
public sealed class CauThangMatDungParams : CauThangParams
{
    [Display(Name = "Mặt đứng X")]
    [Description("Bỏ trống X hoặc Y: đặt phía trên mặt bằng cùng tham số.")]
    public double? MatDungX { get; set; }

    [Display(Name = "Mặt đứng Y")]
    public double? MatDungY { get; set; }
}
