/*
 * Plain value and container types shared by IR entities and documents: vertices, extents, layers,
 * text styles, blocks with attribute definitions, groups, and alignment enums.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaVo.IR;

/// <summary>Đỉnh polyline; Bulge = tan(góc ở tâm / 4), âm = cùng chiều kim đồng hồ.</summary>
public readonly record struct IrVertex(double X, double Y, double Bulge = 0);

public sealed record IrExtents(double MinX, double MinY, double MaxX, double MaxY)
{
	public double Width => MaxX - MinX;
	public double Height => MaxY - MinY;
	/// <summary>
	/// Grows every side by d. For example, a width of 10 expanded by 2 becomes 14.
	/// </summary>
	public IrExtents Expand(double d) => new(MinX - d, MinY - d, MaxX + d, MaxY + d);
}

/// <summary>
/// Layers default to color 7 and the Continuous line type.
/// </summary>
public sealed record IrLayer(string Name, short Color = 7, string LineType = "Continuous");

public sealed record IrTextStyle(string Name, string Font = "", double WidthFactor = 1);

public sealed class IrBlock
{
	public string Name { get; set; } = "";
	public IrPoint3 BasePoint { get; set; }
	public string? Description { get; set; }
	public List<IrEntity> Entities { get; set; } = [];
	public List<IrAttributeDef> Attributes { get; set; } = [];
}

public sealed class IrAttributeDef
{
	public string Tag { get; set; } = "";
	public string? Prompt { get; set; }
	public string Default { get; set; } = "";
	public IrPoint3 Position { get; set; }
	public double Height { get; set; } = 2.5;
	public IrTextAlign Align { get; set; }
	public string Layer { get; set; } = "0";
	public bool Invisible { get; set; }
}

/// <summary>Một lần chạy generator: các entity mang GroupId = Id.</summary>
public sealed class IrGroup
{
	public string Id { get; set; } = "";
	public string GeneratorId { get; set; } = "";
	/// <summary>
	/// Generator.Generate stores the resolved parameters here.
	/// </summary>
	public JsonElement? Params { get; set; }
	public JsonElement? Source { get; set; }
}

public enum IrTextAlign { Left, Center, Right, MiddleCenter }

/// <summary>Điểm gắn MTEXT theo hàng: hàng = giá trị / 3, cột = giá trị % 3.</summary>
public enum IrAttachment
{
	/// <summary>
	/// For example, MiddleCenter = 4 gives row 4 / 3 = 1 and column 4 % 3 = 1.
	/// </summary>
	TopLeft, TopCenter, TopRight,
	MiddleLeft, MiddleCenter, MiddleRight,
	BottomLeft, BottomCenter, BottomRight,
}

public sealed class IrHatchLoop
{
	public List<IrVertex> Vertices { get; set; } = [];
	/// <summary>
	/// Not serialized. A loop needs three vertices to enclose an area, and IrDrawable drops hatches
	/// with no such loop.
	/// </summary>
	[JsonIgnore] public bool IsValid => Vertices.Count >= 3;
}
