/*
 * Holds the settings that TrienDiemGenerator reads to plot survey points: map scale, text and
 * symbol sizes in paper millimetres, which labels to draw, elevation precision, 3D mode and layer
 * names. Build multiplies each paper size by Scale/1000, so the defaults (1:500, 2 mm text, 1 mm
 * symbol) give text 1 unit high and a symbol radius of 0.25.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DaldaVo.Core;

namespace DaldaVo.Modules.Survey;

/// <summary>Tham số generator triển điểm đo.</summary>
/// <remarks>Chữ/ký hiệu/nét ở đây là kích thước trên GIẤY (mm);
/// generator quy đổi sang mm trên hệ CAD theo <see cref="Scale"/>.</remarks>
public sealed class TrienDiemParams
{
    [Display(Name = "Tỷ lệ bản đồ (1:n)")]
    [Description("Mẫu số tỷ lệ; kích thước chữ/ký hiệu tính theo mm trên giấy ở tỷ lệ này.")]
    [Range(1, 1_000_000)]
    public double Scale { get; set; } = 500;

    [Display(Name = "Chiều cao chữ (mm giấy)")]
    [Range(0.1, 50)]
    public double TextHeightMm { get; set; } = 2;

    [Display(Name = "Ký hiệu điểm")]
    public PointSymbol Symbol { get; set; } = PointSymbol.CircleCross;

    /// <summary>
    /// Treated as a diameter: the generator halves it for the radius, and CircleCross arms reach
    /// 1.5 times that radius.
    /// </summary>
    [Display(Name = "Cỡ ký hiệu (mm giấy)")]
    [Range(0.1, 50)]
    public double SymbolSizeMm { get; set; } = 1;

    [Display(Name = "Ghi tên điểm")]
    public bool ShowName { get; set; } = true;

    [Display(Name = "Ghi cao độ")]
    public bool ShowElevation { get; set; } = true;

    /// <summary>
    /// Becomes an "F" format specifier, so 2 prints 12.3456 as 12.35.
    /// </summary>
    [Display(Name = "Số chữ số thập phân cao độ")]
    [Range(0, 4)]
    public int ElevationDecimals { get; set; } = 2;

    [Display(Name = "Vẽ 3D (Z = cao độ)")]
    public bool Use3D { get; set; }

    [Display(Name = "Ghi mã điểm")]
    public bool ShowCode { get; set; }

    [Display(Name = "Layer điểm")]
    public string PointLayer { get; set; } = "DIEM_DO";

    [Display(Name = "Layer tên điểm")]
    public string NameLayer { get; set; } = "SO_HIEU";

    [Display(Name = "Layer cao độ")]
    public string ElevationLayer { get; set; } = "CAO_DO";

    [Display(Name = "Layer mã điểm")]
    public string CodeLayer { get; set; } = "MA_DIEM";
}
