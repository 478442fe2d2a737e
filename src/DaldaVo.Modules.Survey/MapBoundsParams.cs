/*
 * Holds the map-area settings shared by the survey generators that derive from it, and Resolve
 * turns them into drawing extents. Explicit north and east limits are used only when all four are
 * set; otherwise the extents come from the survey points, widened by a margin given in paper
 * millimetres.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>Tự lấy khung bản đồ — dùng chung cho các generator trắc địa có khung.</summary>
public class MapBoundsParams
{
    [Display(Name = "X nhỏ nhất (Bắc)")]
    [Description("Bỏ trống để lấy theo phạm vi điểm đo.")]
    public double? MinNorth { get; set; }
    [Display(Name = "Y nhỏ nhất (Đông)")]
    public double? MinEast { get; set; }
    [Display(Name = "X lớn nhất (Bắc)")]
    public double? MaxNorth { get; set; }
    [Display(Name = "Y lớn nhất (Đông)")]
    public double? MaxEast { get; set; }

    [Display(Name = "Tỷ lệ bản đồ (1:n)")]
    [Range(1, 1_000_000)]
    public double Scale { get; set; } = 500;

    [Display(Name = "Lề quanh điểm đo (mm giấy)")]
    [Range(0, 500)]
    public double MarginMm { get; set; } = 10;

    /// <summary>Lấy phạm vi: tham số nếu đủ, không thì từ điểm đo + lề.</summary>
    public IrExtents Resolve(GenerateContext context)
    {
        // If any of the four limits is null, the point-based path below is taken instead.
        if (MinNorth is { } minNorth && MinEast is { } minEast &&
            MaxNorth is { } maxNorth && MaxEast is { } maxEast)
        {
            if (maxNorth <= minNorth || maxEast <= minEast)
                throw new GeneratorException("Phạm vi không hợp lệ: giá trị lớn nhất phải lớn hơn nhỏ nhất.");
            // IrExtents takes east before north, so drawing X is east and drawing Y is north.
            return new IrExtents(minEast, minNorth, maxEast, maxNorth);
        }

        var pts = context.Points?.Points;
        if (pts is null || pts.Count == 0)
            throw new GeneratorException("Cần phạm vi (minNorth, minEast, maxNorth, maxEast) hoặc dữ liệu điểm đo.");

        // At the default 10 mm and 1:500 this gives a margin of 5, passed to Expand.
        var margin = MarginMm * Scale / 1000.0;
        return new IrExtents(
            pts.Min(p => p.East) , pts.Min(p => p.North),
            pts.Max(p => p.East) , pts.Max(p => p.North)
        ).Expand(margin);
    }
}
