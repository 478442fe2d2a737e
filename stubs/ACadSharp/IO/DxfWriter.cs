// Stand-in for the ACadSharp library: writes a CadDocument as an ASCII DXF of its header's version.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO;

public static class DxfWriter
{
	/// <summary>Writes <paramref name="doc"/> to <paramref name="path"/> as ASCII DXF; binary DXF is not written.</summary>
	public static void Write(string path, CadDocument doc, bool binary)
	{
		// Binary output throws NotSupportedException in this stub, unlike ACadSharp, whose
		// DxfWriter can also write binary DXF.
		if (binary) throw new NotSupportedException("Chưa ghi được DXF nhị phân, chỉ ghi DXF ASCII.");
		// No notification handler is passed here, so the messages Run sends for skipped entity
		// types are lost when writing through this method.
		File.WriteAllText(path, ToText(doc, null), Encoding(doc.Header.Version));
	}

	// R2007+ files are UTF-8; older ones are ASCII with \U+XXXX for other characters.
	internal static Encoding Encoding(ACadVersion v) =>
		v >= ACadVersion.AC1021 ? new UTF8Encoding(false) : System.Text.Encoding.ASCII;

	internal static string ToText(CadDocument doc, NotificationEventHandler? notify) => new Output(doc, notify).Run();

	sealed class Output(CadDocument doc, NotificationEventHandler? notify)
	{
		readonly StringBuilder _sb = new();
		readonly bool _utf8 = doc.Header.Version >= ACadVersion.AC1021;
		readonly HashSet<string> _skipped = [];
		/// <summary>
		/// Handles are numbered afresh from 1 on each write, so an object's handle depends on where
		/// it falls in the writing order, unlike ACadSharp, which writes the handle each object
		/// already carries.
		/// </summary>
		int _next = 1;

		string NewHandle() => (_next++).ToString("X");

		void T(int code, object value)
		{
			_sb.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n");
			_sb.Append(value switch
			{
				double d => Num(d),
				bool b => b ? "1" : "0",
				string s => Str(s),
				IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
				_ => Str(value.ToString() ?? ""),
			}).Append("\r\n");
		}

		void P(int code, XYZ p) { T(code, p.X); T(code + 10, p.Y); T(code + 20, p.Z); }
		void P(int code, XY p) { T(code, p.X); T(code + 10, p.Y); }

		static string Num(double d)
		{
			if (double.IsNaN(d) || double.IsInfinity(d)) d = 0;
			var s = d.ToString("R", CultureInfo.InvariantCulture);
			if (s.Contains('E')) s = d.ToString("0.0###################", CultureInfo.InvariantCulture);
			return s.Contains('.') ? s : s + ".0";
		}

		string Str(string s)
		{
			s = s.Replace("\r", "").Replace('\n', ' ');
			if (_utf8 || s.All(c => c < 127)) return s;
			var sb = new StringBuilder();
			foreach (var c in s)
				if (c < 127) sb.Append(c); else sb.Append("\\U+").Append(((int)c).ToString("X4"));
			return sb.ToString();
		}

		public string Run()
		{
			var model = doc.ModelSpace;
			var blocks = doc.BlockRecords.ToList();
			var layers = doc.Layers.ToList();
			// Line types named by layers are listed too (as continuous lines).
			foreach (var lt in layers.Select(l => l.LineType).OfType<LineType>())
				if (!doc.LineTypes.TryGetValue(lt.Name, out _)) doc.LineTypes.Add(lt);

			// Handles of the tables, their entries and the block records are given first.
			var tableNames = new[] { "VPORT", "LTYPE", "LAYER", "STYLE", "VIEW", "UCS", "APPID", "DIMSTYLE", "BLOCK_RECORD" };
			var tables = tableNames.ToDictionary(n => n, _ => NewHandle());
			var entryHandles = new Dictionary<TableEntry, string>();
			foreach (var e in doc.LineTypes.Cast<TableEntry>().Concat(layers).Concat(doc.TextStyles).Concat(doc.AppIds).Concat(blocks))
				entryHandles[e] = NewHandle();
			string dimStandard = NewHandle(), root = NewHandle();

			// Everything else is written into a buffer first; the header needs $HANDSEED.
			Section("TABLES");
			EmptyTable("VPORT", tables);
			Table("LTYPE", tables, doc.LineTypes, lt =>
			{
				T(100, "AcDbLinetypeTableRecord"); T(2, lt.Name); T(70, 0);
				T(3, lt.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase) ? "Solid line" : "");
				T(72, 65); T(73, 0); T(40, 0.0);
			}, entryHandles);
			Table("LAYER", tables, layers, l =>
			{
				T(100, "AcDbLayerTableRecord"); T(2, l.Name); T(70, 0);
				T(62, l.Color.IsTrueColor ? (short)7 : l.Color.Index is > 0 and < 256 ? l.Color.Index : (short)7);
				if (l.Color.IsTrueColor && doc.Header.Version >= ACadVersion.AC1018) T(420, l.Color.TrueColor);
				T(6, l.LineType?.Name ?? "Continuous");
			}, entryHandles);
			Table("STYLE", tables, doc.TextStyles, s =>
			{
				T(100, "AcDbTextStyleTableRecord"); T(2, s.Name); T(70, 0); T(40, 0.0); T(41, s.Width);
				T(50, 0.0); T(71, 0); T(42, 2.5); T(3, s.Filename ?? ""); T(4, "");
			}, entryHandles);
			EmptyTable("VIEW", tables);
			EmptyTable("UCS", tables);
			Table("APPID", tables, doc.AppIds, a => { T(100, "AcDbRegAppTableRecord"); T(2, a.Name); T(70, 0); }, entryHandles);
			// DIMSTYLE: its table has an extra subclass and its entries use code 105 for the handle.
			TableHead("DIMSTYLE", tables["DIMSTYLE"], 1);
			T(100, "AcDbDimStyleTable"); T(71, 0);
			T(0, "DIMSTYLE"); T(105, dimStandard); T(330, tables["DIMSTYLE"]);
			T(100, "AcDbSymbolTableRecord"); T(100, "AcDbDimStyleTableRecord"); T(2, "Standard"); T(70, 0);
			T(0, "ENDTAB");
			Table("BLOCK_RECORD", tables, blocks, b => { T(100, "AcDbBlockTableRecord"); T(2, b.Name); }, entryHandles);
			T(0, "ENDSEC");

			Section("BLOCKS");
			foreach (var b in blocks)
			{
				var owner = entryHandles[b];
				bool hasAttributes = b.Entities.OfType<AttributeDefinition>().Any();
				T(0, "BLOCK"); T(5, NewHandle()); T(330, owner); T(100, "AcDbEntity"); T(8, "0");
				T(100, "AcDbBlockBegin"); T(2, b.Name); T(70, hasAttributes ? 2 : 0); P(10, b.BlockEntity.BasePoint);
				T(3, b.Name); T(1, "");
				if (!string.IsNullOrEmpty(b.BlockEntity.Comments)) T(4, b.BlockEntity.Comments);
				if (b != model)
					foreach (var e in b.Entities) Entity(e, owner);
				T(0, "ENDBLK"); T(5, NewHandle()); T(330, owner); T(100, "AcDbEntity"); T(8, "0"); T(100, "AcDbBlockEnd");
			}
			T(0, "ENDSEC");

			Section("ENTITIES");
			foreach (var e in model.Entities) Entity(e, entryHandles[model]);
			T(0, "ENDSEC");

			Section("OBJECTS");
			Dictionary(doc.RootDictionary, root, "0", ensureGroup: true);
			T(0, "ENDSEC");
			T(0, "EOF");
			var body = _sb.ToString();

			_sb.Clear();
			// This header holds only $ACADVER, $DWGCODEPAGE and $HANDSEED, unlike ACadSharp, which
			// writes the document's header variables.
			Section("HEADER");
			T(9, "$ACADVER"); T(1, doc.Header.Version.ToString());
			T(9, "$DWGCODEPAGE"); T(3, "ANSI_1252");
			T(9, "$HANDSEED"); T(5, NewHandle());
			T(0, "ENDSEC");
			Section("CLASSES");
			T(0, "ENDSEC");
			foreach (var name in _skipped)
				notify?.Invoke(this, new NotificationEventArgs($"Entity {name} không ghi được, đã bỏ qua.", NotificationType.NotImplemented));
			return _sb.Append(body).ToString();
		}

		void Section(string name) { T(0, "SECTION"); T(2, name); }

		void TableHead(string name, string handle, int count)
		{
			T(0, "TABLE"); T(2, name); T(5, handle); T(330, "0"); T(100, "AcDbSymbolTable"); T(70, count);
		}

		void EmptyTable(string name, Dictionary<string, string> tables) { TableHead(name, tables[name], 0); T(0, "ENDTAB"); }

		void Table<TE>(string name, Dictionary<string, string> tables, IEnumerable<TE> entries,
			Action<TE> body, Dictionary<TableEntry, string> handles) where TE : TableEntry
		{
			var list = entries.ToList();
			TableHead(name, tables[name], list.Count);
			foreach (var e in list)
			{
				T(0, name); T(5, handles[e]); T(330, tables[name]); T(100, "AcDbSymbolTableRecord");
				body(e);
			}
			T(0, "ENDTAB");
		}

		void Dictionary(CadDictionary dict, string handle, string owner, bool ensureGroup = false)
		{
			var entries = dict.Select(o => (Obj: o, Handle: NewHandle())).ToList();
			string? group = ensureGroup && !dict.Any(o => o.Name == "ACAD_GROUP") ? NewHandle() : null;
			T(0, "DICTIONARY"); T(5, handle);
			if (owner != "0") { T(102, "{ACAD_REACTORS"); T(330, owner); T(102, "}"); }
			T(330, owner); T(100, "AcDbDictionary"); T(281, 1);
			if (group is not null) { T(3, "ACAD_GROUP"); T(350, group); }
			foreach (var (o, h) in entries) { T(3, o.Name); T(350, h); }
			if (group is not null) Dictionary(new CadDictionary("ACAD_GROUP"), group, handle);
			foreach (var (o, h) in entries)
			{
				if (o is CadDictionary d) { Dictionary(d, h, handle); continue; }
				if (o is not XRecord x) continue;
				T(0, "XRECORD"); T(5, h); T(102, "{ACAD_REACTORS"); T(330, handle); T(102, "}");
				T(330, handle); T(100, "AcDbXrecord"); T(280, 1);
				foreach (var en in x.Entries) T(en.Code, en.Value);
			}
		}

		void Common(Entity e, string handle, string owner, string subclass)
		{
			T(0, e is Polyline2D ? "LWPOLYLINE" : e.ObjectName); T(5, handle); T(330, owner); T(100, "AcDbEntity");
			T(8, e.Layer?.Name ?? "0");
			if (e.Color.IsTrueColor) { if (doc.Header.Version >= ACadVersion.AC1018) T(420, e.Color.TrueColor); }
			else if (!e.Color.IsByLayer) T(62, e.Color.Index);
			T(100, subclass);
		}

		void Entity(Entity e, string owner)
		{
			var h = NewHandle();
			switch (e)
			{
				case Entities.Point p: Common(e, h, owner, "AcDbPoint"); P(10, p.Location); break;
				case Entities.Line l: Common(e, h, owner, "AcDbLine"); P(10, l.StartPoint); P(11, l.EndPoint); break;
				case Arc a:
					Common(e, h, owner, "AcDbCircle"); P(10, a.Center); T(40, a.Radius);
					T(100, "AcDbArc"); T(50, Deg(a.StartAngle)); T(51, Deg(a.EndAngle));
					break;
				case Circle c: Common(e, h, owner, "AcDbCircle"); P(10, c.Center); T(40, c.Radius); break;
				case LwPolyline lw:
					Polyline(e, h, owner, lw.Vertices.Select(v => (v.Location, v.Bulge)).ToList(), lw.IsClosed, lw.Elevation);
					break;
				case Polyline2D pl:
					Polyline(e, h, owner, pl.Vertices.Select(v => (new XY(v.Location.X, v.Location.Y), v.Bulge)).ToList(), pl.IsClosed, pl.Elevation);
					break;
				case TextEntity t: Text(t, h, owner, null); break;
				case MText m:
					Common(e, h, owner, "AcDbMText"); P(10, m.InsertPoint); T(40, m.Height); T(41, m.RectangleWidth);
					T(71, (int)m.AttachmentPoint); T(72, 1);
					var value = Str(m.Value);
					while (value.Length > 250)
					{
						// Chunks of 250 that do not cut a \U+XXXX escape.
						int cut = 250;
						for (int k = 244; k < 250; k++) if (string.CompareOrdinal(value, k, "\\U+", 0, 3) == 0) cut = k;
						T(3, value[..cut]);
						value = value[cut..];
					}
					T(1, value);
					if (m.Style is not null) T(7, m.Style.Name);
					P(11, m.AlignmentPoint);
					break;
				case Insert i:
					Common(e, h, owner, "AcDbBlockReference");
					if (i.Attributes.Count > 0) T(66, 1);
					T(2, i.Block.Name); P(10, i.InsertPoint); T(41, i.XScale); T(42, i.YScale); T(43, 1.0); T(50, Deg(i.Rotation));
					break;
				case Hatch ha: Hatch(ha, h, owner); break;
				default:
					_skipped.Add(e.ObjectName);
					return;
			}
			XData(e);
			if (e is Insert { Attributes.Count: > 0 } ins)
			{
				foreach (var a in ins.Attributes) Text(a, NewHandle(), h, ins);
				T(0, "SEQEND"); T(5, NewHandle()); T(330, h); T(100, "AcDbEntity"); T(8, e.Layer?.Name ?? "0");
			}
		}

		void Polyline(Entity e, string h, string owner, List<(XY Location, double Bulge)> vertices, bool closed, double elevation)
		{
			Common(e, h, owner, "AcDbPolyline");
			T(90, vertices.Count); T(70, closed ? 1 : 0); T(38, elevation);
			foreach (var (p, bulge) in vertices)
			{
				P(10, p);
				if (bulge != 0) T(42, bulge);
			}
		}

		/// <summary>TEXT, ATTDEF and ATTRIB; an attribute still in block space is placed by its insert.</summary>
		void Text(TextEntity t, string h, string owner, Insert? insert)
		{
			var (ins, align, height, rot) = (t.InsertPoint, t.AlignmentPoint, t.Height, t.Rotation);
			if (insert is not null && t is AttributeEntity { InBlockSpace: true })
			{
				(ins, align) = (insert.ToWorld(ins), insert.ToWorld(align));
				(height, rot) = (height * Math.Abs(insert.YScale), rot + insert.Rotation);
			}
			Common(t, h, owner, "AcDbText");
			P(10, ins); T(40, height); T(1, t.Value); T(50, Deg(rot));
			if (t.Style is not null) T(7, t.Style.Name);
			bool aligned = t.HorizontalAlignment != TextHorizontalAlignment.Left || t.VerticalAlignment != TextVerticalAlignmentType.Baseline;
			if (t.HorizontalAlignment != 0) T(72, (int)t.HorizontalAlignment);
			if (aligned) P(11, align);
			switch (t)
			{
				case AttributeDefinition d:
					T(100, "AcDbAttributeDefinition"); T(3, d.Prompt ?? ""); T(2, d.Tag); T(70, (int)d.Flags);
					if (aligned) T(74, (int)t.VerticalAlignment);
					break;
				case AttributeEntity a:
					T(100, "AcDbAttribute"); T(2, a.Tag); T(70, (int)a.Flags);
					if (aligned) T(74, (int)t.VerticalAlignment);
					break;
				default:
					T(100, "AcDbText");
					if (aligned) T(73, (int)t.VerticalAlignment);
					break;
			}
			XData(t);
		}

		void Hatch(Hatch ha, string h, string owner)
		{
			Common(ha, h, owner, "AcDbHatch");
			P(10, new XYZ(0, 0, 0)); P(210, new XYZ(0, 0, 1));
			T(2, ha.IsSolid ? "SOLID" : ha.Pattern?.Name ?? "ANSI31"); T(70, ha.IsSolid ? 1 : 0); T(71, 0);
			T(91, ha.Paths.Count);
			foreach (var path in ha.Paths)
			{
				if (path.Edges is [Hatch.BoundaryPath.Polyline pl])
				{
					bool bulges = pl.Vertices.Any(v => v.Z != 0);
					T(92, 3); T(72, bulges ? 1 : 0); T(73, pl.IsClosed ? 1 : 0); T(93, pl.Vertices.Count);
					foreach (var v in pl.Vertices) { T(10, v.X); T(20, v.Y); if (bulges) T(42, v.Z); }
				}
				else
				{
					T(92, 1); T(93, path.Edges.Count);
					foreach (var edge in path.Edges) Edge(edge);
				}
				T(97, 0);
			}
			T(75, 0); T(76, 1);
			if (!ha.IsSolid)
			{
				var lines = ha.Pattern?.Lines ?? [];
				T(52, Deg(ha.PatternAngle)); T(41, ha.PatternScale); T(77, 0); T(78, lines.Count);
				foreach (var l in lines)
				{
					T(53, Deg(l.Angle)); T(43, l.BasePoint.X); T(44, l.BasePoint.Y); T(45, l.Offset.X); T(46, l.Offset.Y); T(79, 0);
				}
			}
			T(98, 0);
		}

		void Edge(Hatch.BoundaryPath.Edge edge)
		{
			switch (edge)
			{
				case Hatch.BoundaryPath.Line l: T(72, 1); P(10, l.Start); P(11, l.End); break;
				case Hatch.BoundaryPath.Arc a:
					T(72, 2); P(10, a.Center); T(40, a.Radius); T(50, a.StartAngle); T(51, a.EndAngle); T(73, a.CounterClockWise ? 1 : 0);
					break;
				case Hatch.BoundaryPath.Ellipse el:
					T(72, 3); P(10, el.Center); P(11, el.MajorAxisEndPoint); T(40, el.MinorToMajorRatio);
					T(50, el.StartAngle); T(51, el.EndAngle); T(73, el.CounterClockWise ? 1 : 0);
					break;
				case Hatch.BoundaryPath.Spline s:
					bool rational = s.ControlPoints.Any(c => c.Z != 1);
					T(72, 4); T(94, s.Degree); T(73, rational ? 1 : 0); T(74, 0); T(95, s.Knots.Count); T(96, s.ControlPoints.Count);
					foreach (var k in s.Knots) T(40, k);
					foreach (var c in s.ControlPoints) { T(10, c.X); T(20, c.Y); if (rational) T(42, c.Z); }
					if (doc.Header.Version >= ACadVersion.AC1024)
					{
						T(97, s.FitPoints.Count);
						foreach (var f in s.FitPoints) P(11, f);
					}
					break;
				case Hatch.BoundaryPath.Polyline pl:
					// A polyline among other edges is written as its straight pieces.
					var v = pl.Vertices;
					for (int i = 0; i + 1 < v.Count + (pl.IsClosed ? 1 : 0); i++)
					{
						T(72, 1); T(10, v[i].X); T(20, v[i].Y); T(11, v[(i + 1) % v.Count].X); T(21, v[(i + 1) % v.Count].Y);
					}
					break;
			}
		}

		void XData(Entity e)
		{
			foreach (var xd in e.ExtendedData.Items)
			{
				T(1001, xd.App.Name);
				foreach (var r in xd.Records)
					if (r is ExtendedDataString s) T(1000, s.Value);
					else if (r is ExtendedDataRaw raw) T(raw.Code, raw.Value);
			}
		}

		static double Deg(double rad) => rad * 180 / Math.PI;
	}
}
