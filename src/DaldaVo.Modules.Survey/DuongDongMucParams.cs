/*
 * Holds the settings for drawing contour lines: the map scale, the contour interval in metres, how
 * many intervals lie between major contours, a maximum triangle edge length, whether to draw the
 * triangle mesh, the label height in paper millimetres, whether major contours are labelled, and
 * the three layer names.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DaldaVo.Modules.Survey;

/// <summary>Tham số generator đường đồng mức.</summary>
/// <remarks>Khoảng cao đều tính bằng mét; chữ ghi tính bằng mm giấy ở <see cref="Scale"/>.</remarks>
public sealed class DuongDongMucParams
{
    [Display(Name = "Tỷ lệ bản đồ (1:n)")]
    [Description("Mẫu số tỷ lệ; chiều cao chữ ghi tính theo mm trên giấy ở tỷ lệ này.")]
    [Range(1, 1_000_000)]
    public double Scale { get; set; } = 500;

    [Display(Name = "Khoảng cao đều (m)")]
    [Description("Chênh cao giữa hai đường đồng mức kề nhau.")]
    [Range(0.01, 1000)]
    public double Interval { get; set; } = 1;

    /// <summary>
    /// With the default 1 m interval and a value of 5, one contour in five is major, which puts
    /// major contours 5 m apart in height.
    /// </summary>
    [Display(Name = "Đường cái sau mỗi (số đường)")]
    [Description("Cứ bấy nhiêu khoảng cao đều thì có một đường đồng mức cái.")]
    [Range(1, 100)]
    public int MajorEvery { get; set; } = 5;

    [Display(Name = "Cạnh tam giác tối đa (m)")]
    [Description("Bỏ tam giác có cạnh dài hơn; 0 = không lọc.")]
    [Range(0, 1_000_000)]
    public double MaxEdgeLength { get; set; } = 50;

    [Display(Name = "Vẽ lưới tam giác (TIN)")]
    public bool DrawTin { get; set; }

    [Display(Name = "Chiều cao chữ (mm giấy)")]
    [Range(0.1, 50)]
    public double TextHeightMm { get; set; } = 2;

    [Display(Name = "Ghi số đường cái")]
    public bool LabelMajor { get; set; } = true;

    [Display(Name = "Layer đường con")]
    public string MinorLayer { get; set; } = "DONG_MUC_CON";

    [Display(Name = "Layer đường cái")]
    public string MajorLayer { get; set; } = "DONG_MUC_CAI";

    [Display(Name = "Layer TIN")]
    public string TinLayer { get; set; } = "TIN";
}
