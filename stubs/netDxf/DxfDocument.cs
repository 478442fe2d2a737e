// Stand-in for the netDxf library (document, vector, colour): only what DaldaVo.IO.NetDxf calls;
// Save hands the drawing to the ACadSharp stand-in's DXF writer.
using ACadSharp;
using ACadSharp.IO;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using Cad = ACadSharp.Entities;
using CadTables = ACadSharp.Tables;

namespace netDxf;

public readonly record struct Vector3(double X, double Y, double Z);

/// <summary>AutoCAD colour index 1..255; ByBlock (0) and ByLayer (256) only as the two statics.</summary>
public sealed class AciColor
{
	public static AciColor ByBlock { get; } = new() { Index = 0 };
	public static AciColor ByLayer { get; } = new() { Index = 256 };
	internal short Index { get; private init; }

	AciColor() { }

	public AciColor(short index) => Index = index is >= 1 and <= 255 ? index
		: throw new ArgumentOutOfRangeException(nameof(index), index, "ACI color index must be 1..255.");
}

/// <summary>Layers, text styles and blocks are those its entities use.</summary>
public sealed class DxfDocument(DxfVersion version)
{
	/// <summary>
	/// A plain list in this stub. In netDxf, DxfDocument.Entities is a drawing-entities collection
	/// with its own Add methods.
	/// </summary>
	public List<EntityObject> Entities { get; } = [];

	/// <summary>Writes an ASCII DXF; false when the file cannot be written.</summary>
	public bool Save(string file)
	{
		// Only AutoCad2004 is accepted here, written as AC1018. netDxf itself saves several DXF
		// versions.
		var av = version switch { DxfVersion.AutoCad2004 => ACadVersion.AC1018, _ => throw new NotSupportedException(version.ToString()) };
		var cad = new CadExport(new CadDocument(av)).Build(Entities);
		try { DxfWriter.Write(file, cad, false); return true; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
	}
}

/// <summary>Builds the ACadSharp graph of the held entities (angles to radians).</summary>
internal sealed class CadExport(CadDocument doc)
{
	readonly Dictionary<string, CadTables.Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<Block, CadTables.BlockRecord> _blocks = [];

	static CSMath.XYZ P(Vector3 v) => new(v.X, v.Y, v.Z);
	static double Rad(double deg) => deg * Math.PI / 180.0;

	public CadDocument Build(IEnumerable<EntityObject> entities)
	{
		foreach (var e in entities) doc.Entities.Add(Convert(e));
		return doc;
	}

	CadTables.Layer GetLayer(Tables.Layer layer)
	{
		if (_layers.TryGetValue(layer.Name, out var l)) return l;
		if (!doc.Layers.TryGetValue(layer.Name, out l)) { l = new CadTables.Layer(layer.Name); doc.Layers.Add(l); }
		l.Color = new Color(layer.Color.Index);
		return _layers[layer.Name] = l;
	}

	/// <summary>Null for the default style, which the ACadSharp document already holds.</summary>
	CadTables.TextStyle? Style(Tables.TextStyle s)
	{
		if (ReferenceEquals(s, Tables.TextStyle.Default)) return null;
		if (!doc.TextStyles.TryGetValue(s.Name, out var cad)) { cad = new CadTables.TextStyle(s.Name); doc.TextStyles.Add(cad); }
		cad.Filename = s.Font;
		cad.Width = s.WidthFactor;
		return cad;
	}

	static void Align(Cad.TextEntity t, TextAlignment a, Vector3 position)
	{
		if (a == TextAlignment.BaselineLeft) return;
		t.HorizontalAlignment = a == TextAlignment.BaselineRight ? Cad.TextHorizontalAlignment.Right : Cad.TextHorizontalAlignment.Center;
		if (a == TextAlignment.MiddleCenter) t.VerticalAlignment = Cad.TextVerticalAlignmentType.Middle;
		t.AlignmentPoint = P(position);
	}

	CadTables.BlockRecord GetBlock(Block b)
	{
		if (_blocks.TryGetValue(b, out var rec)) return rec;
		rec = new CadTables.BlockRecord(b.Name);
		rec.BlockEntity.BasePoint = P(b.Origin);
		foreach (var e in b.Entities) rec.Entities.Add(Convert(e));
		foreach (var a in b.AttributeDefinitions)
		{
			var ad = new Cad.AttributeDefinition
			{
				Tag = a.Tag, Prompt = a.Prompt, Value = a.Value,
				InsertPoint = P(a.Position), Height = a.Height, Layer = GetLayer(a.Layer),
			};
			if (a.Flags.HasFlag(AttributeFlags.Hidden)) ad.Flags |= Cad.AttributeFlags.Hidden;
			if (Style(a.Style) is { } st) ad.Style = st;
			Align(ad, a.Alignment, a.Position);
			rec.Entities.Add(ad);
		}
		doc.BlockRecords.Add(rec);
		return _blocks[b] = rec;
	}

	Cad.Entity Convert(EntityObject e)
	{
		Cad.Entity ent;
		switch (e)
		{
			case Point p: ent = new Cad.Point(P(p.Location)); break;
			case Line l: ent = new Cad.Line(P(l.Start), P(l.End)); break;
			case Circle c: ent = new Cad.Circle { Center = P(c.Center), Radius = c.Radius }; break;
			case Arc a:
				ent = new Cad.Arc { Center = P(a.Center), Radius = a.Radius, StartAngle = Rad(a.StartAngle), EndAngle = Rad(a.EndAngle) };
				break;
			case Polyline2D pl:
				var lw = new Cad.LwPolyline { Elevation = pl.Elevation, IsClosed = pl.IsClosed };
				foreach (var v in pl.Vertices) lw.Vertices.Add(new Cad.LwPolyline.Vertex(new CSMath.XY(v.X, v.Y)) { Bulge = v.Bulge });
				ent = lw;
				break;
			case Text t:
				var text = new Cad.TextEntity { Value = t.Value, InsertPoint = P(t.Position), Height = t.Height, Rotation = Rad(t.Rotation) };
				if (Style(t.Style) is { } ts) text.Style = ts;
				Align(text, t.Alignment, t.Position);
				ent = text;
				break;
			case MText m:
				var mt = new Cad.MText
				{
					Value = m.Value, InsertPoint = P(m.Position), Height = m.Height, RectangleWidth = m.RectangleWidth,
					AlignmentPoint = new CSMath.XYZ(Math.Cos(Rad(m.Rotation)), Math.Sin(Rad(m.Rotation)), 0),
					AttachmentPoint = (Cad.AttachmentPointType)m.AttachmentPoint,
				};
				if (Style(m.Style) is { } ms) mt.Style = ms;
				ent = mt;
				break;
			case Insert i:
				var ins = new Cad.Insert(GetBlock(i.Block))
				{
					InsertPoint = P(i.Position), XScale = i.Scale.X, YScale = i.Scale.Y, Rotation = Rad(i.Rotation),
				};
				foreach (var a in ins.Attributes)
					if (i.Attributes.FirstOrDefault(x => x.Tag == a.Tag) is { Value: { } v }) a.Value = v;
				ent = ins;
				break;
			case Hatch h:
				bool solid = ReferenceEquals(h.Pattern, HatchPattern.Solid);
				var hatch = new Cad.Hatch
				{
					IsSolid = solid,
					Pattern = solid ? Cad.HatchPattern.Solid : CadPattern(h.Pattern),
					PatternScale = h.Pattern.Scale,
					PatternAngle = Rad(h.Pattern.Angle),
				};
				foreach (var path in h.BoundaryPaths)
				{
					var bp = new Cad.Hatch.BoundaryPath();
					foreach (var pl in path.Edges.OfType<Polyline2D>())
						bp.Edges.Add(new Cad.Hatch.BoundaryPath.Polyline(pl.Vertices.Select(v => new CSMath.XYZ(v.X, v.Y, v.Bulge)), pl.IsClosed));
					hatch.Paths.Add(bp);
				}
				ent = hatch;
				break;
			default: throw new NotSupportedException(e.GetType().Name);
		}
		ent.Layer = GetLayer(e.Layer);
		if (e.Color.Index != AciColor.ByLayer.Index)
			ent.Color = e.Color.Index == 0 ? Color.ByBlock : new Color(e.Color.Index);
		return ent;
	}

	static Cad.HatchPattern CadPattern(HatchPattern p)
	{
		var cad = new Cad.HatchPattern(p.Name);
		foreach (var (deg, spacing) in p.Lines)
		{
			double a = Rad(deg + p.Angle), s = spacing * p.Scale;
			cad.Lines.Add(new Cad.HatchPattern.Line { Angle = a, BasePoint = new CSMath.XY(0, 0), Offset = new CSMath.XY(-Math.Sin(a) * s, Math.Cos(a) * s) });
		}
		return cad;
	}
}
