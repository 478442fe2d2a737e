/*
 * Writes the shared Sample drawing with NetDxfWriter and reads it back with AcadReader. Layers,
 * styles, blocks and entities are compared as rounded IR JSON, and an unwritable path must raise
 * IOException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaVo.IO.ACadSharp;
using DaldaVo.IR;
using Xunit;

namespace DaldaVo.IO.NetDxf.Tests;

public class NetDxfRoundTripTests
{
	// IR JSON with numbers rounded, so DXF's decimal text and degree/radian turns compare equal.
	static string Json<T>(T value) => Round(JsonSerializer.SerializeToNode(value, IrJson.Options))?.ToJsonString() ?? "null";
	/// <summary>
	/// Rounds every number to 6 decimals, recursing through objects and arrays. Adding 0.0 turns −0
	/// into 0, so a tiny negative like −1e−9 prints the same as 0.
	/// </summary>
	static JsonNode? Round(JsonNode? n) => n switch
	{
		JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, Round(kv.Value)))),
		JsonArray a => new JsonArray(a.Select(Round).ToArray()),
		JsonValue v when v.TryGetValue<double>(out var d) => JsonValue.Create(Math.Round(d, 6) + 0.0),
		_ => n?.DeepClone(),
	};

	[Fact]
	public void Netdxf_export_reads_back_with_AcadReader_to_the_same_drawing()
	{
		var ir = Sample.Drawing();
		ir.Entities.Add(new IrLine { Layer = "WALL", Start = new(0, 30), End = new(10, 30), Color = 256 });
		var path = Path.Combine(Path.GetTempPath(), $"netdxf-{Guid.NewGuid():N}.dxf");
		try
		{
			NetDxfWriter.WriteDxf(ir, path);
			ir.Entities[^1].Color = null; // 256 = ByLayer, which reads back as no colour
			// AC1018 is the version code of DXF 2004 in the file header.
			Assert.Contains("AC1018", File.ReadAllText(path));
			var back = AcadReader.ReadFile(path).Document;

			// The layers read back must include every written name and colour. Extra layers, such
			// as 0, are allowed.
			Assert.Subset(back.Layers.Select(l => (l.Name, l.Color)).ToHashSet(), ir.Layers.Select(l => (l.Name, l.Color)).ToHashSet());
			Assert.Contains(back.TextStyles, s => s is { Name: "ROMAN", Font: "romans.shx", WidthFactor: 0.8 });
			Assert.Equal(Json(ir.Blocks), Json(back.Blocks));
			Assert.Equal(Json(ir.Entities), Json(back.Entities));
		}
		finally { File.Delete(path); }
	}

	[Fact]
	public void Unwritable_path_is_an_IOException()
	{
		var path = Path.Combine(Path.GetTempPath(), $"no-dir-{Guid.NewGuid():N}", "x.dxf");
		// The parent directory does not exist. Assert.Throws matches the exact type, so a
		// DirectoryNotFoundException would fail this test.
		Assert.Throws<IOException>(() => NetDxfWriter.WriteDxf(Sample.Drawing(), path));
	}
}
