/*
 * Tests the drawing model. A sample holding every entity kind, a block and a group must serialise
 * identically after an IrJson round trip. A document of another major version is refused, extents
 * follow an insert's scale and rotation, and SvgWriter output carries the expected scale, colour,
 * escaping and fill.
 */
using System.Text.Json;
using DaldaVo.IO.Svg;
using DaldaVo.IR;
using Xunit;

namespace DaldaVo.Core.Tests;

public class IrTests
{
    /// <summary>
    /// One entity of each kind, plus block SYM, text style VN and group g1, which the point entity
    /// refers to. A single round trip therefore covers every type.
    /// </summary>
    private static IrDocument Sample()
    {
        var doc = new IrDocument();
        doc.EnsureLayer("A", 1);
        doc.EnsureTextStyle("VN", "arial.ttf", 0.8);
        doc.Blocks.Add(new IrBlock
        {
            Name = "SYM",
            BasePoint = new IrPoint3(1, 0),
            Entities = [new IrLine { Start = new(1, 0), End = new(3, 0) }],
            Attributes = [new IrAttributeDef { Tag = "TEN", Default = "x", Position = new(1, 1), Invisible = true }],
        });
        doc.Entities.AddRange(
        [
            new IrPointEntity { Location = new(0, 0), GroupId = "g1" },
            new IrCircle { Center = new(5, 5), Radius = 1, Color = 3 },
            new IrArc { Center = new(0, 0), Radius = 2, StartAngle = 0, EndAngle = 90 },
            new IrPolyline { Vertices = [new(0, 0, 0.5), new(2, 0), new(2, 2)], Closed = true, Elevation = 4 },
            new IrText { Value = "Tên", Position = new(1, 1), Align = IrTextAlign.MiddleCenter, Style = "VN" },
            new IrMText { Value = "a\nb", Position = new(0, 3), Width = 10, Attachment = IrAttachment.BottomRight },
            new IrInsert { Block = "SYM", Position = new(10, 10), ScaleX = 2, Rotation = 30, Attributes = new() { ["TEN"] = "P1" } },
            new IrHatch { Pattern = "ANSI31", Scale = 2, Loops = [new IrHatchLoop { Vertices = [new(0, 0), new(1, 0), new(1, 1)] }] },
        ]);
        doc.Groups.Add(new IrGroup { Id = "g1", GeneratorId = "x.y", Params = JsonSerializer.SerializeToElement(new { scale = 500 }) });
        return doc;
    }

    [Fact]
    public void JsonRoundTripKeepsEveryKind()
    {
        var doc = Sample();
        var json = IrJson.Serialize(doc);
        var back = IrJson.Deserialize(json);
        // The read-back document must serialise to the very same text, so no field is dropped or
        // reshaped on reading.
        Assert.Equal(json, IrJson.Serialize(back));
        Assert.Equal(doc.Entities.Select(e => e.GetType()), back.Entities.Select(e => e.GetType()));
        // Index 6 is the IrInsert in Sample's order, and its TEN override must survive.
        var ins = Assert.IsType<IrInsert>(back.Entities[6]);
        Assert.Equal("P1", ins.Attributes!["TEN"]);
        Assert.True(back.Blocks[0].Attributes[0].Invisible);
        // Group params stay a JSON element, so scale comes back as 500.
        Assert.Equal(500, back.Groups[0].Params!.Value.GetProperty("scale").GetInt32());
        // The MText value "a\nb" comes back split into two Lines.
        Assert.Equal(["a", "b"], Assert.IsType<IrMText>(back.Entities[5]).Lines);
    }

    [Fact]
    public void OtherIrMajorIsRefused()
    {
        // The written version string is swapped for 1.0.0, and the reader must refuse that
        // document with InvalidDataException.
        var json = IrJson.Serialize(new IrDocument()).Replace($"\"{IrJson.Version}\"", "\"1.0.0\"");
        Assert.Throws<InvalidDataException>(() => IrJson.Deserialize(json));
    }

    [Fact]
    public void ExtentsFollowRotatedScaledInsert()
    {
        // A document with no entities has no extents, so the result is null.
        Assert.Null(new IrDocument().GetExtents());
        var doc = new IrDocument();
        doc.Blocks.Add(new IrBlock { Name = "B", BasePoint = new(1, 0), Entities = [new IrLine { Start = new(1, 0), End = new(2, 0) }] });
        doc.Entities.Add(new IrInsert { Block = "B", Position = new(10, 10), ScaleX = 3, ScaleY = 3, Rotation = 90 });
        // The block line (1,0)–(2,0) is taken relative to base (1,0), giving x 0..1. Scale 3 makes
        // it 0..3, and rotating by 90° turns it along y. Placed at (10,10), it spans x = 10 and y
        // = 10..13.
        var e = doc.GetExtents()!;
        Assert.Equal(10, e.MinX, 6);
        Assert.Equal(10, e.MaxX, 6);
        Assert.Equal(10, e.MinY, 6);
        Assert.Equal(13, e.MaxY, 6);
    }

    [Fact]
    public void SvgDrawsLineCircleTextHatch()
    {
        var doc = new IrDocument();
        doc.EnsureLayer("R", 1);
        doc.Entities.AddRange(
        [
            new IrLine { Start = new(0, 0), End = new(100, 50), Layer = "R" },
            new IrCircle { Center = new(50, 25), Radius = 5 },
            new IrText { Value = "A&B", Position = new(10, 10), Height = 2 },
            new IrHatch { Loops = [new IrHatchLoop { Vertices = [new(0, 0), new(10, 0), new(10, 10)] }] },
        ]);
        // The scale is the smaller of (1200−40)/100 = 11.6 and (800−40)/50 = 15.2, so the width
        // sets it. The circle and text lie inside the line's 100×50 extents.
        var svg = SvgWriter.Write(doc);
        // 1200x800 with margin 20 over 100x50 gives a scale of 11.6; the line is red (ACI 1).
        Assert.Contains("scale(11.6 -11.6)", svg);
        // Points stay in drawing units because the group transform carries scale and flip. The
        // line has no colour of its own, so it takes layer R's red.
        Assert.Contains("<polyline points=\"0,0 100,50\" stroke=\"#e53935\"/>", svg);
        Assert.Contains("<circle cx=\"50\" cy=\"25\" r=\"5\"", svg);
        // The & in the text must be escaped as &amp; to keep the SVG valid XML.
        Assert.Contains(">A&amp;B</text>", svg);
        // The hatch loop is drawn as a filled shape at 0.6 opacity.
        Assert.Contains("fill-opacity=\"0.6\"", svg);
    }
}
