using DaldaVo.IR;

using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

using Attribute = netDxf.Entities.Attribute;

namespace DaldaVo.IO.NetDxf;

/// <summary>
/// Ghi IR ra DXF qua netDxf (thư viện .NET thuần) —
/// không cần AutoCAD hay ODA đi cùng.
///
/// Độ trung thực: IR không giữ biến/thực thể thô nên ghi lại là
/// <i>tái tạo có chủ đích</i>, không phải bản chép y file gốc.
/// </summary>
public static class NetDxfWriter
{
	/// <summary>Ghi DXF AutoCAD-2004 (AC1018) ra file.</summary>
	public static void WriteDxf(IrDocument ir, string path)
	{
		var doc = ToDxf(ir);
		// netDxf trả false khi ghi lỗi — coi là lỗi thay vì im lặng mất file.
		if (!doc.Save(path))
			throw new IOException($"netDxf không ghi được '{path}'.");
	}

	public static DxfDocument ToDxf(IrDocument ir) => new Builder(ir).Build();

	private sealed class Builder
	{
		private readonly IrDocument _ir;
		private readonly DxfDocument _doc = new(DxfVersion.AutoCad2004);
		/// <summary>
		/// Keys ignore case, so names differing only in case share one table entry. A later text
		/// style or block with such a name replaces the earlier one.
		/// </summary>
		private readonly Dictionary<string, Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, TextStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Block> _blocks = new(StringComparer.OrdinalIgnoreCase);

		public Builder(IrDocument ir) => _ir = ir;

		public DxfDocument Build()
		{
			// Bảng layer/text-style trước — entity tham chiếu theo tên.
			foreach (var l in _ir.Layers)
				GetLayer(l.Name).Color = new AciColor(l.Color);
			foreach (var ts in _ir.TextStyles)
				_styles[ts.Name] = new TextStyle(ts.Name,
					// netDxf cần file font mới ghi chữ theo style — mặc định arial.ttf.
					string.IsNullOrEmpty(ts.Font) ? "arial.ttf" : ts.Font)
				{
					WidthFactor = ts.WidthFactor,
				};

			// Block def (BLOCK/ENDBLK trong DXF) — trước entity vì Insert tham chiếu.
			foreach (var b in _ir.Blocks)
			{
				var ents = b.Entities.Where(IrDrawable.Has).Select(Convert).ToList();
				var atts = b.Attributes.Select(a => new AttributeDefinition(
					a.Tag, a.Height, TextStyle.Default)
				{
					Prompt = a.Prompt ?? a.Tag,
					Value = a.Default,
					Position = V(a.Position),
					Alignment = Align(a.Align),
					Layer = GetLayer(a.Layer),
					Flags = a.Invisible ? AttributeFlags.Hidden : AttributeFlags.None,
				});
				_blocks[b.Name] = new Block(b.Name, ents, atts)
				{
					Origin = V(b.BasePoint),
				};
			}

			foreach (var e in _ir.Entities.Where(IrDrawable.Has))
				_doc.Entities.Add(Convert(e));
			return _doc;
		}

		private Layer GetLayer(string name)
		{
			// Layers referenced by entities but absent from _ir.Layers are created here and keep
			// netDxf's default colour.
			if (!_layers.TryGetValue(name, out var l))
				_layers[name] = l = new Layer(name);
			return l;
		}

		private TextStyle Style(string? name)
			=> name != null && _styles.TryGetValue(name, out var ts) ? ts : TextStyle.Default;

		private EntityObject Convert(IrEntity e)
		{
			EntityObject obj = e switch
			{
				IrPointEntity p => new netDxf.Entities.Point(V(p.Location)),
				IrLine l => new Line(V(l.Start), V(l.End)),
				IrCircle c => new Circle(V(c.Center), c.Radius),
				IrArc a => new Arc(V(a.Center), a.Radius, a.StartAngle, a.EndAngle),
				IrPolyline pl => new Polyline2D(
					pl.Vertices.Select(v => new Polyline2DVertex(v.X, v.Y, v.Bulge)),
					pl.Closed)
				{
					Elevation = pl.Elevation,
				},
				IrText t => new Text(t.Value, V(t.Position), t.Height, Style(t.Style))
				{
					Rotation = t.Rotation,
					Alignment = Align(t.Align),
				},
				IrMText m => new MText(string.Join(@"\P", m.Lines), V(m.Position), m.Height,
					m.Width, Style(m.Style))
				{
					Rotation = m.Rotation,
					// IR gốc 0..8; netDxf theo AutoCAD là 1..9 → cộng 1.
					AttachmentPoint = (MTextAttachmentPoint)((int)m.Attachment + 1),
				},
				IrInsert ins => ToInsert(ins),
				IrHatch h => ToHatch(h),
				_ => throw new NotSupportedException(
					$"Entity '{e.GetType().Name}' chưa hỗ trợ."),
			};

			obj.Layer = GetLayer(e.Layer);
			// A null colour leaves the entity's default colour.
			if (e.Color is { } aci)
				// ACI 0 = byblock, 256 = bylayer.
				obj.Color = aci == 0 ? AciColor.ByBlock : aci == 256 ? AciColor.ByLayer : new AciColor(aci);
			return obj;
		}

		private Insert ToInsert(IrInsert i)
		{
			// Blocks are added in IR order, so an insert nested inside a block definition needs
			// its block earlier in _ir.Blocks, or this throws.
			if (!_blocks.TryGetValue(i.Block, out var block))
				throw new InvalidDataException($"Insert tham chiếu block '{i.Block}' không có trong IR.");
			var ins = new Insert(block, V(i.Position))
			{
				Scale = new Vector3(i.ScaleX, i.ScaleY, 1),
				Rotation = i.Rotation,
			};
			// Only tags present in the IR map are overwritten. Other attributes keep the default
			// value copied from the block's definitions.
			if (i.Attributes is { Count: > 0 } attrs)
				foreach (Attribute a in ins.Attributes)
					if (attrs.TryGetValue(a.Tag, out var v))
						a.Value = v;
			return ins;
		}

		private static Hatch ToHatch(IrHatch h)
		{
			HatchPattern pattern;
			switch (h.Pattern.ToUpperInvariant())
			{
				case "SOLID":
					pattern = HatchPattern.Solid;
					break;
				case "NET":
					pattern = HatchPattern.Net;
					break;
				case "LINE":
					pattern = HatchPattern.Line;
					break;
				default:
					// Tên lạ: AutoCAD nạp từ .pat — netDxf lấy mẫu có sẵn thay thế.
					pattern = HatchPattern.Line;
					break;
			}
			// Solid is neither cloned nor given the IR scale or angle.
			if (!ReferenceEquals(pattern, HatchPattern.Solid))
			{
				// Kiểu tham chiếu dùng chung — clone để không sửa mẫu toàn cục.
				pattern = (HatchPattern)pattern.Clone();
				pattern.Scale = h.Scale;
				// Only names that fell back to the Line pattern get 45 added, since SOLID is
				// excluded above. An unknown pattern at angle 0 is written as Line at 45.
				pattern.Angle = h.Angle + (h.Pattern.ToUpperInvariant() is "LINE" or "NET" ? 0 : 45);
			}
			// Invalid loops are dropped. If every loop is dropped, the hatch has no boundary.
			var loops = h.Loops.Where(l => l.IsValid).Select(l =>
				new HatchBoundaryPath(new List<EntityObject>
				{
					new Polyline2D(
						l.Vertices.Select(v => new Polyline2DVertex(v.X, v.Y, v.Bulge)),
						true),
				}));
			// Not associative: the boundary polylines are only geometry and are not linked to
			// drawing entities.
			return new Hatch(pattern, loops, false);
		}
	}

	private static netDxf.Vector3 V(IrPoint3 p) => new(p.X, p.Y, p.Z);

	private static TextAlignment Align(IrTextAlign a) => a switch
	{
		IrTextAlign.MiddleCenter => TextAlignment.MiddleCenter,
		IrTextAlign.Right => TextAlignment.BaselineRight,
		IrTextAlign.Center => TextAlignment.BaselineCenter,
		_ => TextAlignment.BaselineLeft, // Left là mặc định của DXF
	};
}
