/*
 * Holds the settings for a map frame: title-block text fields, an outer-frame offset in paper
 * millimetres limited to 1–100, and a layer name. It adds these to the bounds, scale and margin
 * inherited from MapBoundsParams.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

public sealed class KhungBanDoParams : MapBoundsParams
{
    [Display(Name = "Tên bản đồ")]
    public string Title { get; set; } = "BẢN ĐỒ ĐỊA HÌNH";

    [Display(Name = "Địa danh / dự án")]
    public string? Subtitle { get; set; }

    [Display(Name = "Hệ tọa độ, độ cao")]
    public string CrsNote { get; set; } = "Hệ tọa độ VN-2000, độ cao Hòn Dấu";

    [Display(Name = "Đơn vị đo vẽ")]
    public string? Author { get; set; }

    [Display(Name = "Ngày lập")]
    [Description("Bỏ trống = ngày hiện tại.")]
    public string? Date { get; set; }

    [Display(Name = "Khoảng cách khung ngoài (mm giấy)")]
    [Range(1, 100)]
    public double OuterOffsetMm { get; set; } = 10;

    [Display(Name = "Layer")]
    public string Layer { get; set; } = "KHUNG";
}
