// Stand-in for the ACadSharp library: reads an ASCII DXF (any version from R12 on) into a CadDocument.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO;

public static class DxfReader
{
	public static CadDocument Read(string path) => Read(path, null);

	public static CadDocument Read(string path, NotificationEventHandler? notification)
	{
		var bytes = File.ReadAllBytes(path);
		// Binary DXF is refused in this stub, whereas ACadSharp's DxfReader reads binary DXF as
		// well as ASCII.
		if (bytes.AsSpan().StartsWith("AutoCAD Binary DXF"u8))
			throw new InvalidDataException($"'{Path.GetFileName(path)}' là DXF nhị phân, chưa đọc được: hãy lưu lại dạng DXF ASCII.");
		string text;
		try { text = new UTF8Encoding(false, true).GetString(bytes); }
		catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
		return FromText(text, Path.GetFileName(path), notification);
	}

	internal static CadDocument FromText(string text, string name, NotificationEventHandler? notification)
	{
		var lines = text.Split('\n');
		var tags = new List<Tag>(lines.Length / 2);
		for (int i = 0; i + 1 < lines.Length; i += 2)
		{
			if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
				throw new InvalidDataException($"'{name}' không phải DXF ASCII hợp lệ (dòng {i + 1}).");
			tags.Add(new Tag(code, Unescape(lines[i + 1].TrimEnd('\r'))));
		}
		return new Input(tags, notification).Run();
	}

	static string Unescape(string s) => s.Contains("\\U+")
		? Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString())
		: s;

	internal readonly record struct Tag(int Code, string Value)
	{
		public double D => double.TryParse(Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
		public int I => int.TryParse(Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (int)D;
	}

	/// <summary>One record: "0 TYPE" and the tags up to the next code 0.</summary>
	sealed record Rec(string Type, List<Tag> Tags)
	{
		int At(int code) => Tags.FindIndex(t => t.Code == code);
		public bool Has(int code) => At(code) >= 0;
		public string? S(int code) => At(code) is var k and >= 0 ? Tags[k].Value : null;
		public double D(int code, double def = 0) => At(code) is var k and >= 0 ? Tags[k].D : def;
		public int I(int code, int def = 0) => At(code) is var k and >= 0 ? Tags[k].I : def;
		public XYZ Pt(int code) => new(D(code), D(code + 10), D(code + 20));
	}

	sealed class Cursor(List<Tag> tags)
	{
		int _i;
		public bool End => _i >= tags.Count;
		public bool Is(int code, int ahead = 0) => _i + ahead < tags.Count && tags[_i + ahead].Code == code;
		public Tag Peek(int ahead = 0) => _i + ahead < tags.Count ? tags[_i + ahead] : new Tag(-1, "");
		public Tag Next() => tags[_i++];
		public double D(int code, double def = 0) => Is(code) ? Next().D : def;
		public int I(int code, int def = 0) => Is(code) ? Next().I : def;
	}

	sealed class Input(List<Tag> tags, NotificationEventHandler? notify)
	{
		readonly CadDocument _doc = new(ACadVersion.AC1015);
		readonly HashSet<string> _unknown = [];
		readonly Cursor _c = new(tags);

		public CadDocument Run()
		{
			while (!_c.End)
			{
				var t = _c.Next();
				if (t is { Code: 0, Value: "EOF" }) break;
				if (t is not { Code: 0, Value: "SECTION" } || _c.End) continue;
				var name = _c.Next().Value.Trim();
				var recs = Section();
				switch (name)
				{
					case "HEADER": Header(recs); break;
					case "TABLES": foreach (var r in recs) TableEntry(r); break;
					case "BLOCKS": Blocks(recs); break;
					case "ENTITIES": Entities(recs, 0, recs.Count, _doc.Entities); break;
					case "OBJECTS": Objects(recs); break;
				}
			}
			return _doc;
		}

		List<Rec> Section()
		{
			var recs = new List<Rec>();
			// Tags before the first code 0 (the HEADER's variables) form a record of their own.
			var current = new Rec("", []);
			while (!_c.End)
			{
				var t = _c.Next();
				if (t.Code != 0) { current.Tags.Add(t); continue; }
				recs.Add(current);
				if (t.Value == "ENDSEC") break;
				current = new Rec(t.Value.Trim(), []);
			}
			return recs;
		}

		/// <summary>
		/// Only $ACADVER is taken from the header here, unlike ACadSharp, which reads the other
		/// header variables into CadHeader too.
		/// </summary>
		void Header(List<Rec> recs)
		{
			var vars = recs.SelectMany(r => r.Tags).ToList();
			int at = vars.FindIndex(t => t is { Code: 9, Value: "$ACADVER" });
			if (at < 0 || at + 1 >= vars.Count) return;
			var v = vars[at + 1].Value.Trim();
			_doc.Header.Version = Enum.TryParse<ACadVersion>(v, out var parsed) && Enum.IsDefined(parsed) ? parsed
				: string.CompareOrdinal(v, "AC1015") < 0 ? ACadVersion.AC1015 : ACadVersion.AC1032;
		}

		/// <summary>
		/// Only names, layer colour and line type, and a style's font file and width are kept from
		/// table records. ACadSharp reads the other fields and tables as well, such as DIMSTYLE and
		/// VPORT.
		/// </summary>
		void TableEntry(Rec r)
		{
			var name = r.S(2);
			if (string.IsNullOrEmpty(name) && r.Type != "STYLE") return;
			switch (r.Type)
			{
				case "LAYER":
					var layer = GetLayer(name!);
					layer.Color = r.Has(420) ? new Color(r.I(420), true) : new Color((short)Math.Abs(r.I(62, 7)));
					if (r.S(6) is { Length: > 0 } lt) layer.LineType = GetLineType(lt);
					break;
				case "LTYPE": GetLineType(name!); break;
				case "STYLE":
					// Shape files (flag 1) are not text styles.
					if ((r.I(70) & 1) != 0 || string.IsNullOrEmpty(name)) return;
					var style = GetStyle(name);
					style.Filename = r.S(3);
					style.Width = r.D(41, 1);
					break;
				case "APPID": GetAppId(name!); break;
				case "BLOCK_RECORD": GetBlock(name!); break;
			}
		}

		void Blocks(List<Rec> recs)
		{
			for (int j = 0; j < recs.Count; j++)
			{
				if (recs[j].Type != "BLOCK") continue;
				var b = GetBlock(recs[j].S(2) ?? "");
				b.BlockEntity.BasePoint = recs[j].Pt(10);
				if (recs[j].S(4) is { Length: > 0 } comments) b.BlockEntity.Comments = comments;
				int end = recs.FindIndex(j + 1, r => r.Type == "ENDBLK");
				if (end < 0) end = recs.Count;
				Entities(recs, j + 1, end, b.Entities);
				j = end;
			}
		}

		void Entities(List<Rec> recs, int from, int to, List<Entity> target)
		{
			for (int j = from; j < to; j++)
			{
				var r = recs[j];
				if (r.Type is "" or "SEQEND" or "VERTEX" or "ATTRIB") continue;
				var (main, xdata) = Split(r.Tags);
				var m = r with { Tags = main };
				var e = Entity(m);
				// Followers: ATTRIB … SEQEND of an INSERT, VERTEX … SEQEND of a POLYLINE.
				bool hasFollowers = r.Type == "POLYLINE" || r.Type == "INSERT" && m.I(66) == 1;
				for (; hasFollowers && j + 1 < to && recs[j + 1].Type is "ATTRIB" or "VERTEX"; j++)
				{
					var f = recs[j + 1] with { Tags = Split(recs[j + 1].Tags).Main };
					if (e is Insert ins && f.Type == "ATTRIB" && Entity(f) is AttributeEntity a) ins.Attributes.Add(a);
					if (e is Polyline2D pl && f.Type == "VERTEX" && (f.I(70) & 16) == 0)
						pl.Vertices.Add(new Vertex2D(f.Pt(10)) { Bulge = f.D(42) });
				}
				// Entities marked with code 67 = 1 are dropped in this stub, while ACadSharp keeps
				// them in the paper-space block.
				if (m.I(67) == 1) continue; // paper space
				XData(e, xdata);
				target.Add(e);
			}
		}

		/// <summary>The entity's own tags (without 102 groups and embedded objects) and its XDATA.</summary>
		static (List<Tag> Main, List<Tag> XData) Split(List<Tag> tags)
		{
			var main = new List<Tag>();
			int i = 0;
			for (; i < tags.Count && tags[i].Code != 1001; i++)
			{
				if (tags[i].Code == 101) { while (i + 1 < tags.Count && tags[i + 1].Code != 1001) i++; continue; }
				if (tags[i].Code == 102 && tags[i].Value.StartsWith('{'))
				{
					while (i + 1 < tags.Count && !(tags[i + 1].Code == 102 && tags[i + 1].Value == "}")) i++;
					i++;
					continue;
				}
				main.Add(tags[i]);
			}
			return (main, tags.GetRange(i, tags.Count - i));
		}

		Entity Entity(Rec r)
		{
			const double rad = Math.PI / 180;
			// Kinds not listed, and 3D or mesh POLYLINEs, become UnknownEntity holding only their
			// name. ACadSharp reads many more kinds, such as ELLIPSE, SPLINE and 3D polylines.
			Entity e = r.Type switch
			{
				"POINT" => new Entities.Point(r.Pt(10)),
				"LINE" => new Entities.Line(r.Pt(10), r.Pt(11)),
				"CIRCLE" => new Circle { Center = r.Pt(10), Radius = r.D(40) },
				"ARC" => new Arc { Center = r.Pt(10), Radius = r.D(40), StartAngle = r.D(50) * rad, EndAngle = r.D(51) * rad },
				"LWPOLYLINE" => LwPolyline(r),
				"POLYLINE" when (r.I(70) & (8 | 16 | 64)) == 0 => new Polyline2D { IsClosed = (r.I(70) & 1) != 0, Elevation = r.D(30) },
				"TEXT" => Text(new TextEntity(), r, 73),
				"ATTDEF" => Text(new AttributeDefinition { Tag = r.S(2) ?? "", Prompt = r.S(3), Flags = (AttributeFlags)r.I(70) }, r, 74),
				"ATTRIB" => Text(new AttributeEntity { Tag = r.S(2) ?? "", Flags = (AttributeFlags)r.I(70) }, r, 74),
				"MTEXT" => MText(r),
				"INSERT" => new Insert(GetBlock(r.S(2) ?? ""), false)
				{
					InsertPoint = r.Pt(10), XScale = r.D(41, 1), YScale = r.D(42, 1), Rotation = r.D(50) * rad,
				},
				"HATCH" => Hatch(r.Tags),
				_ => new UnknownEntity(r.Type),
			};
			if (e is UnknownEntity && _unknown.Add(r.Type))
				notify?.Invoke(this, new NotificationEventArgs($"Entity {r.Type} chưa đọc được, chỉ giữ tên.", NotificationType.NotImplemented));
			// Of the common entity properties only layer and colour are read, unlike ACadSharp,
			// which also reads line type, lineweight and the other shared fields.
			e.Layer = GetLayer(r.S(8) ?? "0");
			if (r.Has(420)) e.Color = new Color(r.I(420), true);
			else if (r.Has(62)) e.Color = new Color((short)r.I(62));
			return e;
		}

		static LwPolyline LwPolyline(Rec r)
		{
			var lw = new LwPolyline { IsClosed = (r.I(70) & 1) != 0, Elevation = r.D(38) };
			LwPolyline.Vertex? v = null;
			foreach (var t in r.Tags)
				switch (t.Code)
				{
					case 10: lw.Vertices.Add(v = new LwPolyline.Vertex(new XY(t.D, 0))); break;
					case 20 when v is not null: v.Location = v.Location with { Y = t.D }; break;
					case 42 when v is not null: v.Bulge = t.D; break;
				}
			return lw;
		}

		TextEntity Text(TextEntity t, Rec r, int verticalCode)
		{
			t.Value = r.S(1) ?? "";
			t.InsertPoint = r.Pt(10);
			t.AlignmentPoint = r.Has(11) ? r.Pt(11) : t.InsertPoint;
			t.Height = r.D(40, 2.5);
			t.Rotation = r.D(50) * Math.PI / 180;
			t.Style = r.S(7) is { Length: > 0 } s ? GetStyle(s) : null;
			t.HorizontalAlignment = (TextHorizontalAlignment)r.I(72);
			t.VerticalAlignment = (TextVerticalAlignmentType)r.I(verticalCode);
			return t;
		}

		MText MText(Rec r)
		{
			var m = new MText
			{
				Value = string.Concat(r.Tags.Where(t => t.Code == 3).Select(t => t.Value)) + (r.S(1) ?? ""),
				InsertPoint = r.Pt(10), Height = r.D(40, 2.5), RectangleWidth = r.D(41),
				AttachmentPoint = (AttachmentPointType)Math.Clamp(r.I(71, 1), 1, 9),
				Style = r.S(7) is { Length: > 0 } s ? GetStyle(s) : null,
			};
			if (r.Has(11)) m.AlignmentPoint = r.Pt(11);
			else m.Rotation = r.D(50) * Math.PI / 180;
			return m;
		}

		static Hatch Hatch(List<Tag> tags)
		{
			var h = new Hatch();
			var c = new Cursor(tags);
			string name = "ANSI31";
			var lines = new List<HatchPattern.Line>();
			while (!c.End)
			{
				var t = c.Next();
				switch (t.Code)
				{
					case 2: name = t.Value.Trim(); break;
					case 70: h.IsSolid = t.I == 1; break;
					case 91: for (int n = t.I; n > 0; n--) h.Paths.Add(Path(c)); break;
					case 52: h.PatternAngle = t.D * Math.PI / 180; break;
					case 41: h.PatternScale = t.D; break;
					case 78:
						for (int n = t.I; n > 0; n--)
						{
							var l = new HatchPattern.Line { Angle = c.D(53) * Math.PI / 180 };
							l.BasePoint = new XY(c.D(43), c.D(44));
							l.Offset = new XY(c.D(45), c.D(46));
							// Each dash length is read past and dropped, unlike ACadSharp, which
							// stores the dash lengths on the pattern line.
							for (int k = c.I(79); k > 0; k--) c.D(49);
							lines.Add(l);
						}
						break;
				}
			}
			h.Pattern = h.IsSolid ? HatchPattern.Solid : new HatchPattern(name);
			h.Pattern.Lines.AddRange(lines);
			return h;
		}

		static Hatch.BoundaryPath Path(Cursor c)
		{
			var path = new Hatch.BoundaryPath();
			int flags = c.I(92);
			if ((flags & 2) != 0)
			{
				c.I(72);
				bool closed = c.I(73) != 0;
				var points = new List<XYZ>();
				for (int n = c.I(93); n > 0; n--)
				{
					double x = c.D(10), y = c.D(20);
					points.Add(new XYZ(x, y, c.D(42)));
				}
				path.Edges.Add(new Hatch.BoundaryPath.Polyline(points, closed));
			}
			else
				for (int n = c.I(93); n > 0; n--) path.Edges.Add(Edge(c));
			for (int n = c.I(97); n > 0; n--) c.Next();
			return path;
		}

		static Hatch.BoundaryPath.Edge Edge(Cursor c)
		{
			XY Xy(int code) { double x = c.D(code); return new XY(x, c.D(code + 10)); }
			switch (c.I(72))
			{
				case 2:
					return new Hatch.BoundaryPath.Arc
					{
						Center = Xy(10), Radius = c.D(40), StartAngle = c.D(50), EndAngle = c.D(51), CounterClockWise = c.I(73, 1) != 0,
					};
				case 3:
					return new Hatch.BoundaryPath.Ellipse
					{
						Center = Xy(10), MajorAxisEndPoint = Xy(11), MinorToMajorRatio = c.D(40),
						StartAngle = c.D(50), EndAngle = c.D(51), CounterClockWise = c.I(73, 1) != 0,
					};
				case 4:
					var s = new Hatch.BoundaryPath.Spline { Degree = c.I(94, 3) };
					c.I(73); c.I(74);
					int knots = c.I(95), points = c.I(96);
					for (; knots > 0; knots--) s.Knots.Add(c.D(40));
					for (; points > 0; points--) { var p = Xy(10); s.ControlPoints.Add(new XYZ(p.X, p.Y, c.D(42, 1))); }
					// R2010+ fit data; a 97 that is the path's source count is left for the path.
					if (c.Is(97) && (c.Peek().I > 0 && c.Is(11, 1) || c.Peek().I == 0 && c.Peek(1).Code is 12 or 13 or 72 or 97))
					{
						for (int n = c.Next().I; n > 0; n--) s.FitPoints.Add(Xy(11));
						if (c.Is(12)) Xy(12);
						if (c.Is(13)) Xy(13);
					}
					return s;
				default:
					return new Hatch.BoundaryPath.Line { Start = Xy(10), End = Xy(11) };
			}
		}

		/// <summary>
		/// Only DICTIONARY and XRECORD objects are read, unlike ACadSharp, which also reads
		/// layouts, groups and other objects.
		/// </summary>
		void Objects(List<Rec> recs)
		{
			var byHandle = new Dictionary<string, NonGraphicalObject>(StringComparer.OrdinalIgnoreCase);
			var dictionaries = new List<(CadDictionary Dict, List<(string Name, string Handle)> Entries)>();
			foreach (var r0 in recs)
			{
				var r = r0 with { Tags = Split(r0.Tags).Main };
				var handle = r.S(5) ?? "";
				if (r.Type == "DICTIONARY")
				{
					// The first dictionary is the root.
					var dict = dictionaries.Count == 0 ? _doc.RootDictionary : new CadDictionary("");
					var entries = new List<(string, string)>();
					for (int k = 0; k + 1 < r.Tags.Count; k++)
						if (r.Tags[k].Code == 3 && r.Tags[k + 1].Code is 350 or 360)
							entries.Add((r.Tags[k].Value, r.Tags[k + 1].Value.Trim()));
					dictionaries.Add((dict, entries));
					byHandle[handle] = dict;
				}
				else if (r.Type == "XRECORD")
				{
					var xr = new XRecord("");
					int start = r.Tags.FindIndex(t => t is { Code: 100, Value: "AcDbXrecord" }) + 1;
					if (start < r.Tags.Count && r.Tags[start].Code == 280) start++;
					foreach (var t in r.Tags.Skip(start)) xr.CreateEntry(t.Code, Value(t));
					byHandle[handle] = xr;
				}
			}
			foreach (var (dict, entries) in dictionaries)
				foreach (var (name, handle) in entries)
					if (byHandle.TryGetValue(handle, out var o) && o != _doc.RootDictionary)
					{
						o.Name = name;
						dict.Add(o);
					}
		}

		static object Value(Tag t) => t.Code switch
		{
			>= 10 and < 60 or >= 110 and < 150 or >= 210 and < 240 or >= 460 and < 470 or >= 1010 and < 1060 => t.D,
			>= 60 and < 100 or >= 170 and < 180 or >= 270 and < 290 or >= 370 and < 390 or >= 400 and < 410 or >= 1060 and < 1072 => t.I,
			_ => t.Value,
		};

		void XData(Entity e, List<Tag> tags)
		{
			AppId? app = null;
			List<ExtendedDataRecord> records = [];
			foreach (var t in tags.Append(new Tag(1001, "")))
			{
				if (t.Code != 1001) { records.Add(t.Code == 1000 ? new ExtendedDataString(t.Value) : new ExtendedDataRaw(t.Code, t.Value)); continue; }
				if (app is not null) e.ExtendedData.Add(app, records);
				app = t.Value.Length > 0 ? GetAppId(t.Value) : null;
				records = [];
			}
		}

		Layer GetLayer(string name) => Get(_doc.Layers, name, n => new Layer(n));
		TextStyle GetStyle(string name) => Get(_doc.TextStyles, name, n => new TextStyle(n));
		AppId GetAppId(string name) => Get(_doc.AppIds, name, n => new AppId(n));
		BlockRecord GetBlock(string name) => Get(_doc.BlockRecords, name, n => new BlockRecord(n));
		LineType GetLineType(string name) => Get(_doc.LineTypes, name, n => new LineType(n));

		static T Get<T>(Table<T> table, string name, Func<string, T> create) where T : TableEntry
		{
			if (!table.TryGetValue(name, out var item)) table.Add(item = create(name));
			return item;
		}
	}
}
