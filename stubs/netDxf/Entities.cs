// Stand-in for the netDxf library (entities): only what DaldaVo.IO.NetDxf calls; angles in degrees.
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Entities;

public abstract class EntityObject
{
	public Layer Layer { get; set; } = new("0");
	public AciColor Color { get; set; } = AciColor.ByLayer;
}

public sealed class Point(Vector3 location) : EntityObject
{
	internal Vector3 Location { get; } = location;
}

public sealed class Line(Vector3 start, Vector3 end) : EntityObject
{
	internal Vector3 Start { get; } = start;
	internal Vector3 End { get; } = end;
}

public sealed class Circle(Vector3 center, double radius) : EntityObject
{
	internal Vector3 Center { get; } = center;
	internal double Radius { get; } = radius;
}

public sealed class Arc(Vector3 center, double radius, double startAngle, double endAngle) : EntityObject
{
	internal Vector3 Center { get; } = center;
	internal double Radius { get; } = radius;
	internal double StartAngle { get; } = startAngle;
	internal double EndAngle { get; } = endAngle;
}

public sealed class Polyline2DVertex(double x, double y, double bulge)
{
	internal double X { get; } = x;
	internal double Y { get; } = y;
	internal double Bulge { get; } = bulge;
}

public sealed class Polyline2D(IEnumerable<Polyline2DVertex> vertices, bool isClosed) : EntityObject
{
	internal List<Polyline2DVertex> Vertices { get; } = vertices.ToList();
	internal bool IsClosed { get; } = isClosed;
	public double Elevation { get; set; }
}

/// <summary>
/// Only four alignments exist in this stub. netDxf's TextAlignment also has the top, middle and
/// bottom variants, plus Aligned, Middle and Fit.
/// </summary>
public enum TextAlignment { BaselineLeft, BaselineCenter, BaselineRight, MiddleCenter }

public sealed class Text(string value, Vector3 position, double height, TextStyle style) : EntityObject
{
	internal string Value { get; } = value;
	internal Vector3 Position { get; } = position;
	internal double Height { get; } = height;
	internal TextStyle Style { get; } = style;
	public double Rotation { get; set; }
	public TextAlignment Alignment { get; set; }
}

/// <summary>AutoCAD's attachment numbers, 1 (top left) … 9 (bottom right).</summary>
public enum MTextAttachmentPoint
{
	TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight,
}

/// <summary>Value holds lines joined by \P.</summary>
public sealed class MText(string value, Vector3 position, double height, double rectangleWidth, TextStyle style) : EntityObject
{
	internal string Value { get; } = value;
	internal Vector3 Position { get; } = position;
	internal double Height { get; } = height;
	internal double RectangleWidth { get; } = rectangleWidth;
	internal TextStyle Style { get; } = style;
	public double Rotation { get; set; }
	public MTextAttachmentPoint AttachmentPoint { get; set; } = MTextAttachmentPoint.TopLeft;
}

/// <summary>
/// Only Hidden exists in this stub. netDxf's AttributeFlags also has Constant, Verify and
/// Predefined.
/// </summary>
[Flags]
public enum AttributeFlags { None = 0, Hidden = 1 }

public sealed class AttributeDefinition(string tag, double height, TextStyle style)
{
	internal string Tag { get; } = tag;
	internal double Height { get; } = height;
	internal TextStyle Style { get; } = style;
	public string Prompt { get; set; } = "";
	public string Value { get; set; } = "";
	public Vector3 Position { get; set; }
	public TextAlignment Alignment { get; set; }
	public Layer Layer { get; set; } = new("0");
	public AttributeFlags Flags { get; set; }
}

/// <summary>An insert's value for one of its block's attribute definitions.</summary>
public sealed class Attribute(AttributeDefinition definition)
{
	internal AttributeDefinition Definition { get; } = definition;
	public string Tag => Definition.Tag;
	public string? Value { get; set; } = definition.Value;
}

/// <summary>Attributes start as copies of the block's definitions with their default values.</summary>
public sealed class Insert(Block block, Vector3 position) : EntityObject
{
	internal Block Block { get; } = block;
	internal Vector3 Position { get; } = position;
	public Vector3 Scale { get; set; } = new(1, 1, 1);
	public double Rotation { get; set; }
	public IReadOnlyList<Attribute> Attributes { get; } = block.AttributeDefinitions.Select(d => new Attribute(d)).ToList();
}

/// <summary>Line families (angle in degrees, spacing) of a pattern; Solid has none.</summary>
public sealed class HatchPattern(string name, params (double Angle, double Spacing)[] lines) : ICloneable
{
	public static HatchPattern Solid { get; } = new("SOLID");
	public static HatchPattern Line { get; } = new("LINE", (0, 3.175));
	public static HatchPattern Net { get; } = new("NET", (0, 3.175), (90, 3.175));
	internal string Name { get; } = name;
	internal (double Angle, double Spacing)[] Lines { get; } = lines;
	public double Scale { get; set; } = 1;
	public double Angle { get; set; }
	public object Clone() => new HatchPattern(Name, Lines) { Scale = Scale, Angle = Angle };
}

/// <summary>One boundary loop made of edge entities (closed Polyline2D here).</summary>
public sealed class HatchBoundaryPath(List<EntityObject> edges)
{
	internal List<EntityObject> Edges { get; } = edges;
}

public sealed class Hatch(HatchPattern pattern, IEnumerable<HatchBoundaryPath> paths, bool associative) : EntityObject
{
	internal HatchPattern Pattern { get; } = pattern;
	internal List<HatchBoundaryPath> BoundaryPaths { get; } = paths.ToList();
	internal bool Associative { get; } = associative;
}
