/*
 * IR drawing entities serialize polymorphically, with a "type" field naming the subclass. Each
 * entity carries a layer, an optional color and the GroupId of the generator run that made it.
 * IrDrawable decides which entities writers emit, and IrInsert.GetTransform places a block's
 * entities in drawing coordinates.
 */
using System.Text.Json.Serialization;

namespace DaldaVo.IR;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(IrPointEntity), "point")]
[JsonDerivedType(typeof(IrLine), "line")]
[JsonDerivedType(typeof(IrCircle), "circle")]
[JsonDerivedType(typeof(IrArc), "arc")]
[JsonDerivedType(typeof(IrPolyline), "polyline")]
[JsonDerivedType(typeof(IrText), "text")]
[JsonDerivedType(typeof(IrMText), "mtext")]
[JsonDerivedType(typeof(IrInsert), "insert")]
[JsonDerivedType(typeof(IrHatch), "hatch")]
public abstract class IrEntity
{
	/// <summary>
	/// Entities default to layer "0".
	/// </summary>
	public string Layer { get; set; } = "0";
	/// <summary>ACI; null = ByLayer, 0 = ByBlock.</summary>
	public short? Color { get; set; }
	/// <summary>
	/// Matches IrGroup.Id of the run that produced the entity.
	/// </summary>
	public string? GroupId { get; set; }
}

public sealed class IrPointEntity : IrEntity
{
	public IrPoint3 Location { get; set; }
}

public sealed class IrLine : IrEntity
{
	public IrPoint3 Start { get; set; }
	public IrPoint3 End { get; set; }
}

public sealed class IrCircle : IrEntity
{
	public IrPoint3 Center { get; set; }
	public double Radius { get; set; }
}

/// <summary>Góc tính độ, ngược chiều kim đồng hồ từ StartAngle tới EndAngle.</summary>
public sealed class IrArc : IrEntity
{
	public IrPoint3 Center { get; set; }
	public double Radius { get; set; }
	public double StartAngle { get; set; }
	public double EndAngle { get; set; }
}

public sealed class IrPolyline : IrEntity
{
	public List<IrVertex> Vertices { get; set; } = [];
	public bool Closed { get; set; }
	public double Elevation { get; set; }
}

public sealed class IrText : IrEntity
{
	public string Value { get; set; } = "";
	public IrPoint3 Position { get; set; }
	public double Height { get; set; } = 2.5;
	public double Rotation { get; set; }
	public IrTextAlign Align { get; set; }
	public string? Style { get; set; }
}

public sealed class IrMText : IrEntity
{
	public string Value { get; set; } = "";
	/// <summary>
	/// Not serialized; each '\n' in Value starts a new line.
	/// </summary>
	[JsonIgnore] public string[] Lines => Value.Split('\n');
	public IrPoint3 Position { get; set; }
	public double Height { get; set; } = 2.5;
	public double Width { get; set; }
	public double Rotation { get; set; }
	public IrAttachment Attachment { get; set; }
	public string? Style { get; set; }
}

public sealed class IrInsert : IrEntity
{
	public string Block { get; set; } = "";
	public IrPoint3 Position { get; set; }
	/// <summary>
	/// Scale defaults to 1, so an insert that omits scale keeps the block's size.
	/// </summary>
	public double ScaleX { get; set; } = 1;
	public double ScaleY { get; set; } = 1;
	public double Rotation { get; set; }
	/// <summary>Tag → giá trị; null = giữ giá trị mặc định của định nghĩa.</summary>
	public Dictionary<string, string?>? Attributes { get; set; }

	/// <summary>Biến đổi đưa BasePoint của block về Position (scale → xoay → dời).</summary>
	public IrTransform GetTransform(IrBlock block)
	{
		// The transform is built first with zero translation, to find where scaling and rotation
		// move BasePoint.
		var t = new IrTransform(default, ScaleX, ScaleY, Rotation);
		// The translation is then chosen so BasePoint lands on Position. For example, BasePoint
		// (1,0), ScaleX 2 and rotation 0 give (2,0); with Position (10,5) the translation is
		// (8,5), and (2,0)+(8,5) = (10,5).
		return t with { Translation = Position - t.Apply(block.BasePoint) };
	}
}

public sealed class IrHatch : IrEntity
{
	/// <summary>
	/// An empty pattern name is not used as a default; a hatch is solid unless another pattern is
	/// named.
	/// </summary>
	public string Pattern { get; set; } = "SOLID";
	public double Scale { get; set; } = 1;
	public double Angle { get; set; }
	public List<IrHatchLoop> Loops { get; set; } = [];
}

/// <summary>Bộ lọc của các writer: entity vẽ được.</summary>
public static class IrDrawable
{
	/// <summary>
	/// A polyline needs at least two vertices, texts need non-empty values, and a hatch needs at
	/// least one loop with three or more vertices. Points, lines, circles, arcs and inserts always
	/// pass.
	/// </summary>
	public static bool Has(IrEntity e) => e switch
	{
		IrPolyline pl => pl.Vertices.Count >= 2,
		IrText t => !string.IsNullOrEmpty(t.Value),
		IrMText m => !string.IsNullOrEmpty(m.Value),
		IrHatch h => h.Loops.Any(l => l.IsValid),
		_ => true,
	};
}
