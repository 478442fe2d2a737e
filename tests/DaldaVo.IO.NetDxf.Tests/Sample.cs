/*
 * Builds the one drawing both export tests share. It registers three layers and a text style, and
 * defines block MARK, with a circle, an arc and two attribute definitions, before any entity
 * refers to them. Top-level entities then draw on those layers, insert MARK with values for both
 * attribute tags, and use the ROMAN style for the text and mtext.
 */
using DaldaVo.IR;

namespace DaldaVo.IO.NetDxf.Tests;

/// <summary>The drawing both tests export: layers, a block with attributes, an insert, text, mtext, a bulged polyline, a hatch.</summary>
static class Sample
{
	/// <summary>
	/// Returns a new document on each call, so one test's changes to it never reach the other.
	/// </summary>
	public static IrDocument Drawing()
	{
		var ir = new IrDocument();
		ir.EnsureLayer("WALL", 1);
		ir.EnsureLayer("NOTE", 5);
		ir.EnsureLayer("FILL", 3);
		// The style named here is the one the IrText and IrMText below refer to, by the name
		// ROMAN.
		ir.EnsureTextStyle("ROMAN", "romans.shx", 0.8);
		// The block is added before the insert that names it, so "MARK" resolves when the entities
		// are exported.
		ir.Blocks.Add(new IrBlock
		{
			Name = "MARK", BasePoint = new(1, 1),
			Entities =
			{
				new IrCircle { Center = new(1, 1), Radius = 2, Layer = "NOTE" },
				new IrArc { Center = new(1, 1), Radius = 1, StartAngle = 30, EndAngle = 200, Color = 0 },
			},
			Attributes =
			{
				new IrAttributeDef { Tag = "NAME", Prompt = "Name", Default = "A", Position = new(4, 1), Height = 1.5 },
				new IrAttributeDef { Tag = "ELEV", Prompt = "Elev", Default = "0", Position = new(4, -1), Height = 1, Invisible = true },
			},
		});
		// The first hatch has a pattern, a scale and an angle, and a third vertex value on one
		// corner; the second hatch leaves all of these at their defaults, so both forms are
		// exported.
		ir.Entities.AddRange(new IrEntity[]
		{
			new IrPolyline { Layer = "WALL", Closed = true, Vertices = { new(0, 0), new(100, 0, 0.5), new(100, 50), new(0, 50) } },
			new IrLine { Layer = "WALL", Start = new(0, 25), End = new(10, 25), Color = 2 },
			new IrHatch { Layer = "FILL", Pattern = "NET", Scale = 2, Angle = 30, Loops = { new IrHatchLoop { Vertices = { new(70, 5), new(90, 5), new(90, 15, -0.4), new(70, 15) } } } },
			new IrHatch { Layer = "FILL", Loops = { new IrHatchLoop { Vertices = { new(10, 10), new(30, 10), new(30, 30), new(10, 30) } } } },
			new IrInsert { Block = "MARK", Position = new(60, 20), Rotation = 30, Layer = "NOTE", Attributes = new() { ["NAME"] = "P1", ["ELEV"] = "12.5" } },
			new IrText { Layer = "NOTE", Value = "Hello", Position = new(50, 45), Height = 3, Rotation = 15, Align = IrTextAlign.Center, Style = "ROMAN" },
			new IrMText { Layer = "NOTE", Value = "L1\nL2", Position = new(40, 30), Height = 2, Width = 20, Attachment = IrAttachment.MiddleCenter, Style = "ROMAN" },
		});
		// The caller owns the returned document; nothing here keeps a reference to it.
		return ir;
	}
}
