using System.Collections.Generic;
using System.Globalization;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>
/// Sinh khung bản đồ trắc địa: hình chữ nhật
/// bao quanh khu đo (từ MinX/MaxX/MinY/MaxY hoặc từ điểm đo), tên bản
/// đồ, tỷ lệ, và ghi chú hệ tọa độ/độ cao. Trong 1:s các khoảng mm trên giấy
/// quy đổi /1000·s thành mm trên hệ CAD.
/// </summary>
public sealed class KhungBanDoGenerator : Generator<KhungBanDoParams>
{
    public const string Id = "survey.khung-ban-do";

    public override GeneratorInfo Info { get; } = new(
        Id,
        "Khung bản đồ",
        "Trắc địa",
        "Vẽ khung trong/khung ngoài bao phạm vi đo, tên bản đồ, tỷ lệ, ghi chú hệ tọa độ, đơn vị và ngày lập.",
        GeneratorInput.PointsOptional,
        ["khung ban do", "khung ten", "title block", "frame"]);

    protected override void Build(KhungBanDoParams p, GenerateContext context, IrDocument doc, string groupId)
    {
        IrExtents dataBox = p.Resolve(context);
        // At 1:500, k is 0.5, so the 6 mm title becomes 3 drawing units tall and the 12 mm gap
        // becomes 6.
        double k = p.Scale / 1000.0; // mm giấy → mm CAD

        // Khung trong bao data đúng lề; khung ngoài thêm OuterOffsetMm theo tỷ lệ.
        IrExtents inner = dataBox;
        // The offset is given in paper mm and scaled by k, so a 10 mm offset at 1:1000 widens each
        // side by 10 units.
        IrExtents outer = dataBox.Expand(p.OuterOffsetMm * k);

        doc.EnsureLayer(p.Layer, 7, "Continuous");
        doc.EnsureTextStyle("MIVELIA_VN", "arial.ttf"); // chữ tiếng Việt: dựng CAD hiển thị đúng từ IR

        // Hai đường khung (2 pline khép kín).
        doc.Entities.Add(Rect(inner, p.Layer, groupId));
        doc.Entities.Add(Rect(outer, p.Layer, groupId));

        // Tên bản đồ + ghi chú trên khung ngoài.
        double cx = (outer.MinX + outer.MaxX) / 2.0;
        // With bottom-centre attachment, a subtitle line grows the title upward, away from the
        // frame.
        double top = outer.MaxY + 12 * k;
        // Only a null subtitle is dropped; an empty string still adds a line break.
        string title = p.Subtitle is null ? p.Title : p.Title + "\n" + p.Subtitle;
        doc.Entities.Add(new IrMText
        {
            Value = title,
            Position = new IrPoint3(cx, top, 0),
            Height = 6 * k,
            Attachment = IrAttachment.BottomCenter,
            Style = "MIVELIA_VN",
            Layer = p.Layer,
            GroupId = groupId,
        });

        // Tỷ lệ bản đồ.
        doc.Entities.Add(new IrText
        {
            Value = $"TỶ LỆ 1:{p.Scale.ToString("0", CultureInfo.InvariantCulture)}",
            Position = new IrPoint3(cx, outer.MinY - 8 * k, 0),
            Height = 4 * k,
            Align = IrTextAlign.Center,
            Style = "MIVELIA_VN",
            Layer = p.Layer,
            GroupId = groupId,
        });

        // Ghi chú hệ tọa độ/độ cao, đơn vị đo vẽ, ngày lập — góc dưới trái.
        string date = string.IsNullOrWhiteSpace(p.Date)
            ? System.DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : p.Date!;
        // CrsNote is always the first line and the date always the last. The author line appears
        // only when Author is non-blank. A blank Date falls back to today in dd/MM/yyyy.
        var lines = new List<string> { p.CrsNote };
        if (!string.IsNullOrWhiteSpace(p.Author))
        {
            lines.Add($"Đơn vị đo vẽ: {p.Author}");
        }
        lines.Add($"Ngày lập: {date}");

        // Top-left attachment 11 paper mm below the frame, 3 mm lower than the scale text, so
        // extra lines extend downward and stay clear of it.
        doc.Entities.Add(new IrMText
        {
            Value = string.Join('\n', lines),
            Position = new IrPoint3(outer.MinX, outer.MinY - 11 * k, 0),
            Height = 2.5 * k,
            Attachment = IrAttachment.TopLeft,
            Style = "MIVELIA_VN",
            Layer = p.Layer,
            GroupId = groupId,
        });
    }

    /// <summary>
    /// Vertices run from the min corner round to the top-left. Closed supplies the last edge, so
    /// the first vertex is not repeated.
    /// </summary>
    private static IrPolyline Rect(IrExtents e, string layer, string groupId)
    {
        return new IrPolyline
        {
            Vertices = [new IrVertex(e.MinX, e.MinY, 0), new IrVertex(e.MaxX, e.MinY, 0), new IrVertex(e.MaxX, e.MaxY, 0), new IrVertex(e.MinX, e.MaxY, 0)],
            Closed = true,
            Layer = layer,
            GroupId = groupId,
        };
    }
}
