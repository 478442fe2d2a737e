// Stand-in for the ACadSharp library: the entity kinds DaldaVo.IO.ACadSharp writes and reads.
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity
{
	public Layer? Layer { get; set; }
	public Color Color { get; set; } = Color.ByLayer;
	public ExtendedDataDictionary ExtendedData { get; } = new();
	/// <summary>DXF entity name (LINE, CIRCLE, …).</summary>
	public abstract string ObjectName { get; }
}

/// <summary>An entity of a kind this stand-in does not model; only its name is kept.</summary>
internal sealed class UnknownEntity(string name) : Entity
{
	public override string ObjectName { get; } = name;
}

public sealed class Point(XYZ location) : Entity
{
	public XYZ Location { get; set; } = location;
	public override string ObjectName => "POINT";
}

public sealed class Line(XYZ start, XYZ end) : Entity
{
	public XYZ StartPoint { get; set; } = start;
	public XYZ EndPoint { get; set; } = end;
	public override string ObjectName => "LINE";
}

public class Circle : Entity
{
	public XYZ Center { get; set; }
	public double Radius { get; set; }
	public override string ObjectName => "CIRCLE";
}

/// <summary>Angles in radians, counter-clockwise.</summary>
public sealed class Arc : Circle
{
	public double StartAngle { get; set; }
	public double EndAngle { get; set; }
	public override string ObjectName => "ARC";
}

public sealed class LwPolyline : Entity
{
	public sealed class Vertex(XY location)
	{
		public XY Location { get; set; } = location;
		public double Bulge { get; set; }
	}

	public List<Vertex> Vertices { get; } = [];
	public bool IsClosed { get; set; }
	public double Elevation { get; set; }
	public override string ObjectName => "LWPOLYLINE";
}

/// <summary>POLYLINE (2D) read with its VERTEX entities; written back as LWPOLYLINE.</summary>
public sealed class Polyline2D : Entity
{
	public List<Vertex2D> Vertices { get; } = [];
	public bool IsClosed { get; set; }
	public double Elevation { get; set; }
	public override string ObjectName => "POLYLINE";
}

public sealed class Vertex2D(XYZ location)
{
	public XYZ Location { get; set; } = location;
	public double Bulge { get; set; }
}

public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Aligned = 3, Middle = 4, Fit = 5 }

public enum TextVerticalAlignmentType { Baseline = 0, Bottom = 1, Middle = 2, Top = 3 }

/// <summary>TEXT; Rotation in radians. AlignmentPoint counts unless Left/Baseline.</summary>
public class TextEntity : Entity
{
	public string Value { get; set; } = "";
	public XYZ InsertPoint { get; set; }
	public XYZ AlignmentPoint { get; set; }
	public double Height { get; set; } = 2.5;
	public double Rotation { get; set; }
	public TextStyle? Style { get; set; }
	public TextHorizontalAlignment HorizontalAlignment { get; set; }
	public TextVerticalAlignmentType VerticalAlignment { get; set; }
	public override string ObjectName => "TEXT";
}

[Flags]
public enum AttributeFlags { None = 0, Hidden = 1, Constant = 2, Verify = 4, Preset = 8 }

public abstract class AttributeBase : TextEntity
{
	public string Tag { get; set; } = "";
	public AttributeFlags Flags { get; set; }
}

public sealed class AttributeDefinition : AttributeBase
{
	public string? Prompt { get; set; }
	public override string ObjectName => "ATTDEF";
}

public sealed class AttributeEntity : AttributeBase
{
	/// <summary>True while the points are still those of the definition, in block coordinates.</summary>
	internal bool InBlockSpace { get; set; }
	public override string ObjectName => "ATTRIB";
}

public enum AttachmentPointType
{
	TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight,
}

public sealed class MText : Entity
{
	/// <summary>Text with MTEXT formatting codes; \P ends a line.</summary>
	public string Value { get; set; } = "";
	public XYZ InsertPoint { get; set; }
	public double Height { get; set; } = 2.5;
	public double RectangleWidth { get; set; }
	/// <summary>Direction of the text (DXF 11/21/31).</summary>
	public XYZ AlignmentPoint { get; set; } = new(1, 0, 0);
	public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
	public TextStyle? Style { get; set; }
	public override string ObjectName => "MTEXT";

	/// <summary>Radians, from the direction vector.</summary>
	public double Rotation
	{
		get => Math.Atan2(AlignmentPoint.Y, AlignmentPoint.X);
		set => AlignmentPoint = new(Math.Cos(value), Math.Sin(value), 0);
	}

	/// <summary>The text's lines without formatting codes.</summary>
	public string[] GetPlainTextLines()
	{
		var sb = new System.Text.StringBuilder();
		var s = Value;
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (c is '{' or '}') continue;
			if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
			char k = s[++i];
			switch (k)
			{
				case 'P': sb.Append('\n'); break;
				case '~': sb.Append(' '); break;
				case '\\' or '{' or '}': sb.Append(k); break;
				case 'L' or 'l' or 'O' or 'o' or 'K' or 'k': break;
				case 'S':
					// \Stop^bottom; → top/bottom
					int end = s.IndexOf(';', i);
					if (end < 0) end = s.Length;
					sb.Append(s[(i + 1)..end].Replace('^', '/').Replace('#', '/'));
					i = end;
					break;
				default:
					// \f…; \H…; \C…; \A…; \W…; \Q…; \T…; and the like run to ';'.
					int semi = s.IndexOf(';', i);
					i = semi < 0 ? s.Length : semi;
					break;
			}
		}
		return sb.ToString().Split('\n');
	}
}

public sealed class Insert : Entity
{
	/// <summary>A reference to <paramref name="block"/>, with one attribute per definition of the block.</summary>
	public Insert(BlockRecord block) : this(block, true) { }

	internal Insert(BlockRecord block, bool withAttributes)
	{
		Block = block;
		if (!withAttributes) return;
		foreach (var d in block.Entities.OfType<AttributeDefinition>())
			Attributes.Add(new AttributeEntity
			{
				Tag = d.Tag, Value = d.Value, Flags = d.Flags, Layer = d.Layer, Color = d.Color, Style = d.Style,
				Height = d.Height, Rotation = d.Rotation, InsertPoint = d.InsertPoint, AlignmentPoint = d.AlignmentPoint,
				HorizontalAlignment = d.HorizontalAlignment, VerticalAlignment = d.VerticalAlignment, InBlockSpace = true,
			});
	}

	public BlockRecord Block { get; internal set; }
	public XYZ InsertPoint { get; set; }
	public double XScale { get; set; } = 1;
	public double YScale { get; set; } = 1;
	public double Rotation { get; set; }
	public List<AttributeEntity> Attributes { get; } = [];
	public override string ObjectName => "INSERT";

	/// <summary>Block coordinates → world (scale, rotate, move the base point onto InsertPoint).</summary>
	internal XYZ ToWorld(XYZ p)
	{
		var b = Block.BlockEntity.BasePoint;
		double x = (p.X - b.X) * XScale, y = (p.Y - b.Y) * YScale;
		var (sin, cos) = Math.SinCos(Rotation);
		return new(InsertPoint.X + x * cos - y * sin, InsertPoint.Y + x * sin + y * cos, InsertPoint.Z + p.Z - b.Z);
	}
}
