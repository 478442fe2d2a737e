namespace DaldaVo.IR;

/// <summary>Làm phẳng IR thành danh sách hình phẳng.</summary>
public static class IrFlatten
{
	public static List<FlatShape> Flatten(IrDocument doc)
	{
		var layers = doc.Layers.ToDictionary(l => l.Name, l => l.Color, StringComparer.OrdinalIgnoreCase);
		var o = new List<FlatShape>();
		foreach (var e in doc.Entities)
			Emit(doc, layers, e, IrTransform.Identity, null, null, 0, o);
		return o;
	}

	private static void Emit(IrDocument doc, Dictionary<string, short> layers, IrEntity e, IrTransform t,
		string? parentLayer, short? parentColor, int depth, List<FlatShape> o)
	{
		// Only entities inside a block inherit the insert's layer, and only when they are on layer
		// "0". At top level parentLayer is null, so "0" stays.
		string layer = e.Layer == "0" && parentLayer != null ? parentLayer : e.Layer;
		// ByLayer → layer; ByBlock → của block cha; còn lại tuyệt đối.
		short color = e.Color is { } c ? (c == 0 ? parentColor ?? 7 : c)
			: layers.GetValueOrDefault(layer, (short)7);

		switch (e)
		{
			case IrPointEntity pt:
				var pp = t.Apply(pt.Location);
				o.Add(new FlatDot(color, pp.X, pp.Y));
				break;
			case IrLine ln:
				o.Add(new FlatPath(color, [Xy(t.Apply(ln.Start)), Xy(t.Apply(ln.End))], false));
				break;
			case IrCircle ci when IsUniform(t):
				var pc = t.Apply(ci.Center);
				o.Add(new FlatCircle(color, pc.X, pc.Y, ci.Radius * Math.Abs(t.ScaleX)));
				break;
			case IrCircle ci:
			{
				// scale không đều → ellipse xấp xỉ bằng polyline theo vectơ
				var pts = ArcPoints(ci.Center, ci.Radius, 0, 360).Select(p => Xy(t.Apply(p))).ToList();
				o.Add(new FlatPath(color, pts, true));
				break;
			}
			case IrArc ar:
			{
				var pts = ArcPoints(ar.Center, ar.Radius, ar.StartAngle, ar.EndAngle).Select(p => Xy(t.Apply(p)));
				o.Add(new FlatPath(color, pts.ToList(), false));
				break;
			}
			case IrPolyline pl when pl.Vertices.Count > 1:
			{
				var pts = Tessellate(pl.Vertices, pl.Closed)
					.Select(p => Xy(t.Apply(p))).ToList();
				o.Add(new FlatPath(color, pts, pl.Closed));
				break;
			}
			case IrText tx:
			{
				var p = t.Apply(tx.Position);
				// Align → Anchor + lệch dọc. IR gốc-baseline; SVG khoá theo baseline (cap-height≠em).
				var (anchor, dy) = tx.Align switch
				{
					IrTextAlign.Center => (FlatAnchor.Middle, 0.0),
					IrTextAlign.Right => (FlatAnchor.End, 0.0),
					IrTextAlign.MiddleCenter => (FlatAnchor.Middle, -tx.Height / 2),
					_ => (FlatAnchor.Start, 0.0),
				};
				double rot = tx.Rotation + t.Rotation;
				var (st, ct) = Math.SinCos(rot * Math.PI / 180);
				// dy dương = hạ xuống theo trục text (SVG y-xuống), nên trừ trên IR y-lên
				double sc = Math.Abs(t.ScaleY);
				// dy is applied along the text's normal. For MiddleCenter with height 10, rotation
				// 0 and sc 1, dy = -5 and the point moves from y to y - 5.
				o.Add(new FlatText(color, p.X - dy * st * sc, p.Y + dy * ct * sc, tx.Height * sc, rot, anchor, tx.Value));
				break;
			}
			case IrMText mt:
				EmitMText(mt, t, color, o);
				break;
			case IrHatch hatch:
			{
				var fill = hatch.Loops.Where(lp => lp.IsValid)
					.Select(lp => Tessellate(lp.Vertices, true)
						.Select(p => Xy(t.Apply(p))).ToList()).ToList();
				if (fill.Count > 0) o.Add(new FlatFill(color, fill, hatch.Pattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase)));
				break;
			}
			// The depth cap of 16 stops blocks that insert themselves. An insert whose block is
			// not found matches no case and emits nothing.
			case IrInsert ins when doc.FindBlock(ins.Block) is { } blk && depth < 16:
			{
				var tt = t.Then(ins.GetTransform(blk));
				foreach (var ie in blk.Entities)
					Emit(doc, layers, ie, tt, layer, color, depth + 1, o);
				foreach (var a in blk.Attributes.Where(a => !a.Invisible))
				{
					// The insert's own value wins over the definition default, and empty values
					// are skipped. The attribute position is in block coordinates, so it goes
					// through tt.
					string val = ins.Attributes?.GetValueOrDefault(a.Tag) ?? a.Default;
					if (val.Length == 0) continue;
					var txt = new IrText { Value = val, Position = a.Position, Height = a.Height, Align = a.Align, Layer = a.Layer };
					Emit(doc, layers, txt, tt, layer, color, depth + 1, o);
				}
				break;
			}
		}
	}

	/// <summary>MTEXT → mỗi dòng một FlatText, căn theo Attachment.</summary>
	private static void EmitMText(IrMText m, IrTransform t, short color, List<FlatShape> o)
	{
		var lines = m.Lines;
		double lineH = m.Height * 1.6;       // khoảng cách dòng ≈ 1.6 × chiều cao chữ
		// Attachment is read row-major, 0..8. col gives left/center/right and row gives
		// top/middle/bottom.
		int col = (int)m.Attachment % 3, row = (int)m.Attachment / 3;
		var anchor = col == 0 ? FlatAnchor.Start : col == 1 ? FlatAnchor.Middle : FlatAnchor.End;
		double totalH = lineH * (lines.Length - 1) + m.Height;
		// For 3 lines at height 10: lineH = 16 and totalH = 42. topY is -10 for top, 11 for middle
		// and 32 for bottom. With bottom, the last line lands on the insertion point (32 - 2·16 =
		// 0).
		double topY = row == 0 ? -m.Height : row == 1 ? totalH / 2 - m.Height : totalH - m.Height;
		double rot = m.Rotation;
		var (s, c) = Math.SinCos(rot * Math.PI / 180);
		for (int i = 0; i < lines.Length; i++)
		{
			// dòng i xếp -lineH·i dọc trục text → IR
			double dy = topY - i * lineH;
			// The offset is rotated by the MText rotation in its own frame before t is applied. Z
			// is dropped.
			var p = new IrPoint3(m.Position.X - dy * s, m.Position.Y + dy * c, 0);
			var q = t.Apply(p);
			o.Add(new FlatText(color, q.X, q.Y, m.Height * Math.Abs(t.ScaleY), rot + t.Rotation, anchor, lines[i]));
		}
	}

	/// <summary>
	/// Magnitudes are compared, so mirrored uniform scales still count as uniform.
	/// </summary>
	private static bool IsUniform(IrTransform t) => Math.Abs(Math.Abs(t.ScaleX) - Math.Abs(t.ScaleY)) < 1e-9;
	private static (double, double) Xy(IrPoint3 p) => (p.X, p.Y);

	/// <summary>Tessellate arc-segment thành các điểm IR (độ, ngược chiều kim đồng hồ từ start → end).</summary>
	public static IEnumerable<IrPoint3> ArcPoints(IrPoint3 center, double r, double startDeg, double endDeg)
	{
		double sweep = endDeg - startDeg;
		// A sweep of 0 or less wraps by 360, so start == end gives a full circle.
		if (sweep <= 0) sweep += 360;
		// Steps of about 10° with at least 4 segments. This yields n+1 points including both ends;
		// a 95° sweep gives n = 10.
		int n = Math.Max(4, (int)Math.Ceiling(sweep / 10));
		for (int i = 0; i <= n; i++)
		{
			double a = (startDeg + sweep * i / n) * Math.PI / 180;
			yield return new IrPoint3(center.X + r * Math.Cos(a), center.Y + r * Math.Sin(a), center.Z);
		}
	}

	/// <summary>Đa hình → đỉnh thẳng; bulge→cung tròn. Fit xuống từng đoạn 10° (đủ mịn cho plot).</summary>
	public static List<IrPoint3> Tessellate(IReadOnlyList<IrVertex> vs, bool closed)
	{
		// Needs at least one vertex. Emit only calls this with two or more.
		var o = new List<IrPoint3> { new(vs[0].X, vs[0].Y) };
		// A closed outline adds a segment from the last vertex to the first, using the last
		// vertex's bulge.
		int segs = closed ? vs.Count : vs.Count - 1;
		for (int i = 0; i < segs; i++)
		{
			var a = vs[i]; var b = vs[(i + 1) % vs.Count];
			if (Math.Abs(a.Bulge) < 1e-12) { o.Add(new IrPoint3(b.X, b.Y)); continue; }
			// bulge = tan(sweep/4), sweep âm = cùng chiều kim đồng hồ (DXF convention)
			double sweep = 4 * Math.Atan(a.Bulge);
			double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);
			// A bulged segment of zero length adds no point.
			if (d < 1e-12) continue;
			// Bulge 1 gives a sweep of π. With chord 2, r = 1 and h = 0, which is a semicircle.
			double r = d / (2 * Math.Sin(Math.Abs(sweep) / 2));
			double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
			double h = Math.Sqrt(Math.Max(r * r - d * d / 4, 0)) * Math.Sign(a.Bulge)
				* (Math.Abs(sweep) > Math.PI ? -1 : 1); // bulge>1: cung lớn hơn nửa đường tròn
			// The centre sits h along the left normal (-dy, dx)/d of a→b.
			double cx = mx - dy / d * h, cy = my + dx / d * h;
			double a0 = Math.Atan2(a.Y - cy, a.X - cx);
			int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 18)));
			// k starts at 1 because the segment's start point is already in the list.
			for (int k = 1; k <= n; k++)
			{
				double aa = a0 + sweep * k / n;
				o.Add(new IrPoint3(cx + r * Math.Cos(aa), cy + r * Math.Sin(aa)));
			}
		}
		return o;
	}
}
