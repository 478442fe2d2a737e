/*
 * Round-trips an IrDocument through AcadWriter and AcadReader in DXF and DWG. One Sample is
 * written, read back and compared entity by entity as Sig strings, with numbers rounded by F.
 * Further tests spoil one of the two group stores in the DXF text and show the other alone
 * restores the group. Others check which DWG version AcadConvert picks or refuses.
 */
using System.Text.Json;
using DaldaVo.IO.ACadSharp;
using DaldaVo.IR;
using Xunit;

namespace DaldaVo.IO.ACadSharp.Tests;

public class AcadTests
{
	/// <summary>
	/// A new GUID per call gives every test its own file in the temp folder.
	/// </summary>
	static string Temp(string ext) => Path.Combine(Path.GetTempPath(), $"acad-{Guid.NewGuid():N}{ext}");

	/// <summary>Every entity kind, a block with two attributes (one hidden), two inserts, a style, coloured layers, a group.</summary>
	static IrDocument Sample()
	{
		var d = new IrDocument();
		d.EnsureLayer("Ranh giới", 1); d.EnsureLayer("CHU", 3, "DASHED");
		d.EnsureTextStyle("VN", "arial.ttf", 0.8);
		d.Blocks.Add(new IrBlock
		{
			Name = "MOC", BasePoint = new(1, 1), Description = "Mốc",
			Entities = [new IrCircle { Center = new(1, 1), Radius = 0.5 }, new IrLine { Start = new(0, 1), End = new(2, 1), Color = 0 }],
			Attributes =
			[
				new IrAttributeDef { Tag = "SO", Prompt = "Số", Default = "0", Position = new(1, 2), Height = 1, Align = IrTextAlign.Center },
				new IrAttributeDef { Tag = "GHI", Default = "-", Position = new(1, 0), Height = 0.5, Invisible = true, Layer = "CHU" },
			],
		});
		// Builds 120 properties p0..p119 with values 0, 1.5, … 178.5, so the group's Params JSON
		// is long.
		var big = string.Join(",", Enumerable.Range(0, 120).Select(i => $"\"p{i}\":{i * 1.5}"));
		d.Groups.Add(new IrGroup
		{
			Id = "g1", GeneratorId = "survey.luoi",
			Params = JsonDocument.Parse("{" + big + "}").RootElement.Clone(),
			Source = JsonDocument.Parse("{\"file\":\"điểm.csv\"}").RootElement.Clone(),
		});
		d.Entities =
		[
			new IrPointEntity { Location = new(5, 6, 7), Layer = "Ranh giới", GroupId = "g1" },
			new IrLine { Start = new(0, 0), End = new(10, 5), Color = 5, GroupId = "g1" },
			new IrCircle { Center = new(3, 3), Radius = 2, GroupId = "g1" },
			new IrArc { Center = new(4, 4), Radius = 1.5, StartAngle = 30, EndAngle = 200 },
			new IrPolyline { Vertices = [new(0, 0), new(10, 0, 0.5), new(10, 10, -0.25)], Closed = true, Elevation = 2.5, Layer = "Ranh giới" },
			new IrMText { Value = "Dòng một\nDòng hai", Position = new(20, 20), Height = 2, Width = 40, Rotation = 15, Attachment = IrAttachment.MiddleCenter, Style = "VN", Layer = "CHU" },
			new IrInsert { Block = "MOC", Position = new(50, 50), ScaleX = 2, ScaleY = 2, Rotation = 45, Attributes = new() { ["SO"] = "12", ["GHI"] = "ẩn" } },
			new IrInsert { Block = "MOC", Position = new(60, 50) },
			new IrHatch { Pattern = "SOLID", Loops = [new() { Vertices = [new(0, 0), new(4, 0), new(4, 4)] }] },
			new IrHatch { Pattern = "ANSI31", Scale = 2, Angle = 30, Loops = [new() { Vertices = [new(0, 0), new(8, 0), new(8, 8), new(0, 8)] }, new() { Vertices = [new(2, 2), new(3, 2, 1), new(3, 3)] }] },
		];
		// Four texts, one per alignment, at x = 0, 10, 20, 30 with rotations 0°, 10°, 20°, 30°.
		// Only the first names style VN, and all four join group g1.
		foreach (var (a, i) in new[] { IrTextAlign.Left, IrTextAlign.Center, IrTextAlign.Right, IrTextAlign.MiddleCenter }.Select((a, i) => (a, i)))
			d.Entities.Add(new IrText { Value = $"Nhà {a}", Position = new(i * 10, 30), Height = 2.5, Rotation = 10 * i, Align = a, Style = i == 0 ? "VN" : null, Layer = "CHU", GroupId = "g1" });
		return d;
	}

	/// <summary>
	/// Rounds to 6 decimals and drops trailing zeros, so 2.5000000001 and 2.5 both print as 2.5
	/// after the file's text round trip.
	/// </summary>
	static string F(double v) => Math.Round(v, 6).ToString("0.######");
	static string F(IrPoint3 p) => $"({F(p.X)},{F(p.Y)},{F(p.Z)})";
	static string Vs(IEnumerable<IrVertex> vs) => string.Join(" ", vs.Select(v => $"{F(v.X)},{F(v.Y)},{F(v.Bulge)}"));

	/// <summary>
	/// Packs type, layer, colour, group and geometry into one string. Comparing sequences of these
	/// checks order and values in one assert and shows the differing entity on failure.
	/// </summary>
	static string Sig(IrEntity e) => $"{e.GetType().Name} {e.Layer} {e.Color} {e.GroupId} " + e switch
	{
		IrPointEntity p => F(p.Location),
		IrLine l => F(l.Start) + F(l.End),
		IrCircle c => F(c.Center) + F(c.Radius),
		IrArc a => $"{F(a.Center)} {F(a.Radius)} {F(a.StartAngle)} {F(a.EndAngle)}",
		IrPolyline p => $"{p.Closed} {F(p.Elevation)} {Vs(p.Vertices)}",
		IrText t => $"{t.Value} {F(t.Position)} {F(t.Height)} {F(t.Rotation)} {t.Align} {t.Style}",
		IrMText m => $"{m.Value} {F(m.Position)} {F(m.Height)} {F(m.Width)} {F(m.Rotation)} {m.Attachment} {m.Style}",
		IrInsert i => $"{i.Block} {F(i.Position)} {F(i.ScaleX)} {F(i.ScaleY)} {F(i.Rotation)}",
		IrHatch h => $"{h.Pattern} {F(h.Scale)} {F(h.Angle)} " + string.Join(" | ", h.Loops.Select(l => Vs(l.Vertices))),
		_ => "?",
	};

	/// <summary>
	/// A null prompt falls back to the tag, so GHI, which has no prompt, compares equal whether the
	/// reader returns null or the tag.
	/// </summary>
	static string Sig(IrAttributeDef a) => $"{a.Tag} {a.Prompt ?? a.Tag} {a.Default} {F(a.Position)} {F(a.Height)} {a.Align} {a.Layer} {a.Invisible}";

	static void AssertGroup(IrGroup expected, IrDocument read)
	{
		var g = Assert.Single(read.Groups);
		Assert.Equal((expected.Id, expected.GeneratorId), (g.Id, g.GeneratorId));
		// Params and Source are compared as serialised text, since JsonElement values do not
		// compare by content.
		Assert.Equal(JsonSerializer.Serialize(expected.Params), JsonSerializer.Serialize(g.Params));
		Assert.Equal(JsonSerializer.Serialize(expected.Source), JsonSerializer.Serialize(g.Source));
	}

	[Theory]
	[InlineData("R2000", ".dxf")]
	[InlineData("R2018", ".dxf")]
	[InlineData("R2004", ".dwg")]
	public void WritesAndReadsBackTheDrawing(string version, string ext)
	{
		var ir = Sample();
		var path = Temp(ext);
		if (ext == ".dxf") AcadWriter.WriteDxf(ir, path, version); else AcadWriter.WriteDwg(ir, path, version);
		var (read, warnings) = AcadReader.ReadFile(path);

		Assert.Empty(warnings);
		foreach (var l in ir.Layers) Assert.Contains(read.Layers, r => r.Name == l.Name && r.Color == l.Color);
		// The read layers are exactly the written ones plus layer 0, which every AutoCAD drawing
		// holds.
		Assert.Equal(ir.Layers.Select(l => l.Name).Append("0").Order(), read.Layers.Select(l => l.Name).Order());
		Assert.Contains(read.TextStyles, s => s is { Name: "VN", Font: "arial.ttf", WidthFactor: 0.8 });
		// Entities must come back in the written order, with the same layer, colour, group and
		// geometry.
		Assert.Equal(ir.Entities.Select(Sig), read.Entities.Select(Sig));
		var (b0, b1) = (ir.Blocks[0], Assert.Single(read.Blocks));
		Assert.Equal((b0.Name, F(b0.BasePoint), b0.Description), (b1.Name, F(b1.BasePoint), b1.Description));
		Assert.Equal(b0.Entities.Select(Sig), b1.Entities.Select(Sig));
		Assert.Equal(b0.Attributes.Select(Sig), b1.Attributes.Select(Sig));
		var inserts = read.Entities.OfType<IrInsert>().ToList();
		// The first insert keeps its overrides. The second was given no Attributes, so it reads
		// back the block defaults "0" and "-".
		Assert.Equal(new Dictionary<string, string?> { ["SO"] = "12", ["GHI"] = "ẩn" }, inserts[0].Attributes);
		Assert.Equal(new Dictionary<string, string?> { ["SO"] = "0", ["GHI"] = "-" }, inserts[1].Attributes);
		AssertGroup(ir.Groups[0], read);
	}

	[Theory]
	[InlineData("\r\n1000\r\nG:", "\r\n1000\r\nX:")] // no generator in the extended data: XRecord only
	[InlineData("DALDAVO_GROUPS", "OTHER_GROUPS")] // no group dictionary: extended data only
	public void RecoversTheGroupFromEitherStore(string find, string replace)
	{
		var ir = Sample();
		var path = Temp(".dxf");
		AcadWriter.WriteDxf(ir, path);
		var text = File.ReadAllText(path);
		// The text must contain the marker, so the replacement is known to remove one store.
		Assert.Contains(find, text);
		File.WriteAllText(path, text.Replace(find, replace));

		var read = AcadReader.ReadFile(path).Document;
		AssertGroup(ir.Groups[0], read);
		// Seven entities carry g1: the point, the line, the circle and the four texts.
		Assert.Equal(7, read.Entities.Count(e => e.GroupId == "g1"));
	}

	/// <summary>
	/// With no version asked, R2000 gives R2004, R2007 gives R2010 and R2018 stays. An asked name
	/// matches regardless of case (r2013), while R2007, AC1021 and R14 as asked values throw
	/// ArgumentException.
	/// </summary>
	[Theory]
	[InlineData("R2000", null, "R2004")]
	[InlineData("R2007", null, "R2010")]
	[InlineData("R2018", null, "R2018")]
	[InlineData("R2018", "r2013", "R2013")]
	[InlineData("R2000", "R2007", null)]
	[InlineData("R2000", "AC1021", null)]
	[InlineData("R2000", "R14", null)]
	public void DxfToDwgPicksTheVersion(string source, string? asked, string? expected)
	{
		var (dxf, dwg) = (Temp(".dxf"), Temp(".dwg"));
		AcadWriter.WriteDxf(Sample(), dxf, source);
		// A null expected version means the conversion must throw.
		if (expected is null)
		{
			Assert.Throws<ArgumentException>(() => AcadConvert.DxfToDwg(dxf, dwg, asked));
			return;
		}
		var result = AcadConvert.DxfToDwg(dxf, dwg, asked);
		Assert.Equal(expected, result.Version);
		// The DWG read back must hold as many entities as the sample written to the DXF.
		Assert.Equal(Sample().Entities.Count, AcadReader.ReadFile(dwg).Document.Entities.Count);
	}
}
