using System;
using System.Collections.Generic;
using System.Linq;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

/// <summary>Vector phẳng tối giản. Y hướng lên trên trên mặt phẳng model.</summary>
internal readonly record struct V2(double X, double Y)
{
	public static V2 operator +(V2 a, V2 b)
	{
		return new V2(a.X + b.X, a.Y + b.Y);
	}

	public static V2 operator -(V2 a, V2 b)
	{
		return new V2(a.X - b.X, a.Y - b.Y);
	}

	public static V2 operator -(V2 a)
	{
		return new V2(0.0 - a.X, 0.0 - a.Y);
	}

	public static V2 operator *(V2 a, double k)
	{
		return new V2(a.X * k, a.Y * k);
	}

	public double Dot(V2 b)
	{
		return X * b.X + Y * b.Y;
	}

	public double Cross(V2 b)
	{
		return X * b.Y - Y * b.X;
	}

	/// <summary>
	/// A zero length makes Unit below produce NaN components.
	/// </summary>
	public double Length => Math.Sqrt(X * X + Y * Y);

	/// <summary>Vector đơn vị cùng hướng.</summary>
	public V2 Unit => this * (1.0 / Length);

	/// <summary>Vuông góc trái (quay +90°).</summary>
	public V2 Left => new V2(0.0 - Y, X);

	public V2 Right => new V2(Y, 0.0 - X);

	/// <summary>Đổi độ (chiều dương ngược kim đồng hồ) thành vector đơn vị; dùng để quay vuông góc.</summary>
	public static V2 FromDegrees(double deg)
	{
		// SinCos returns the sine first, so X gets the cosine: 90° gives about (0, 1).
		var (sin, cos) = Math.SinCos(deg * Math.PI / 180.0);
		return new V2(cos, sin);
	}

	public IrPoint3 ToIr()
	{
		return new IrPoint3(X, Y, 0.0);
	}

	public IrVertex ToVertex()
	{
		return new IrVertex(X, Y, 0.0);
	}
}

/// <summary>Hệ toạ độ phẳng: gốc + 2 trục (không giả định vuông góc hay chuẩn hoá).</summary>
internal readonly record struct Frame(V2 Origin, V2 AxisX, V2 AxisY)
{
	/// <summary>Điểm (x, y) trong hệ cục bộ.</summary>
	public V2 Map(double x, double y)
	{
		return Origin + AxisX * x + AxisY * y;
	}

	public V2 Map(V2 p)
	{
		return Map(p.X, p.Y);
	}

	public Frame Shift(V2 d)
	{
		//dịch gốc hệ toạ độ theo vector d, giữ nguyên hướng hai trục
		return this with { Origin = Origin + d };
	}
}

/// <summary>
/// Thuần đại số polyline 2D: dựng, đo, offset (giao đỉnh, chặn trượt trái), giao đoạn thẳng / tròn,
/// nội suy theo chiều dài.
/// </summary>
internal static class Polyline2
{
	/// <summary>Hình chữ nhật <paramref name="w"/>×<paramref name="h"/> trong hệ toạ độ <paramref name="f"/> (CCW từ gốc).</summary>
	public static List<V2> Rect(Frame f, double w, double h)
	{
		return [f.Map(0.0, 0.0), f.Map(w, 0.0), f.Map(w, h), f.Map(0.0, h)];
	}

	public static double Length(IReadOnlyList<V2> pts, bool closed = false)
	{
		double total = 0.0;
		for (int i = 1; i < pts.Count; i++)
		{
			total += (pts[i] - pts[i - 1]).Length;
		}

		if (!closed || pts.Count <= 1)
		{
			return total;
		}

		return total + (pts[0] - pts[pts.Count - 1]).Length;
	}

	/// <summary>
	/// Drops consecutive points closer than 1e-9 and returns null when fewer than two remain.
	/// Positive d offsets to the left of travel.
	/// </summary>
	public static List<V2>? Offset(IReadOnlyList<V2> input, double d)
	{
		List<V2> points = new List<V2>();
		foreach (V2 item in input)
		{
			if (points.Count == 0 || (item - points[points.Count - 1]).Length > 1E-09)
			{
				points.Add(item);
			}
		}

		if (points.Count < 2)
		{
			return null;
		}

		List<(V2 Point, V2 Direction)> segments = new();
		for (int i = 1; i < points.Count; i++)
		{
			V2 dir = (points[i] - points[i - 1]).Unit;
			// Example: segment (0,0)→(10,0) with d = 2 starts its offset line at (0,2).
			segments.Add((points[i - 1] + dir.Left * d, dir));
		}

		List<V2> result = new List<V2> { segments[0].Point };
		for (int j = 1; j < segments.Count; j++)
		{
			var (a, da) = segments[j - 1];
			var (b, db) = segments[j];
			double cross = da.Cross(db);
			// Each corner is where the two neighbouring offset lines meet; parallel neighbours
			// take the next line's start instead.
			result.Add((Math.Abs(cross) < 1E-12) ? b : (a + da * ((b - a).Cross(db) / cross)));
		}

		result.Add(points[points.Count - 1] + segments[segments.Count - 1].Direction.Left * d);
		for (int k = 1; k < result.Count; k++)
		{
			// An offset segment running against its source direction means the offset folded over
			// a corner, so the whole result is null.
			if ((result[k] - result[k - 1]).Dot(segments[k - 1].Direction) < -1E-09)
			{
				return null;
			}
		}

		return result;
	}

	public static bool Intersect(V2 a0, V2 a1, V2 b0, V2 b1, out double t, double tol = 1E-09)
	{
		V2 da = a1 - a0;
		V2 db = b1 - b0;
		double denom = da.Cross(db);
		t = 0.0;
		if (Math.Abs(denom) < 1E-12)
		{
			return false;
		}

		// t is measured along a0→a1 and is set even when the segments miss; parallel or collinear
		// input returns false with t = 0.
		t = (b0 - a0).Cross(db) / denom;
		double u = (b0 - a0).Cross(da) / denom;
		return t >= 0.0 - tol && t <= 1.0 + tol && u >= 0.0 - tol && u <= 1.0 + tol;
	}

	/// <summary>Tham số <c>t∈[0,1]</c> của giao giữa đoạn <c>a0→a1</c> và đường tròn (chưa sort; điểm ở mép tính 1 lần).</summary>
	public static IEnumerable<double> IntersectCircle(V2 a0, V2 a1, V2 c, double radius)
	{
		V2 d = a1 - a0;
		V2 f = a0 - c;
		double qa = d.Dot(d);
		double qb = 2.0 * f.Dot(d);
		double qc = f.Dot(f) - radius * radius;
		double disc = qb * qb - 4.0 * qa * qc;
		// A zero-length segment or a negative discriminant yields nothing.
		if (qa < 1E-18 || disc < 0.0)
		{
			yield break;
		}

		double sqrtDisc = Math.Sqrt(disc);
		double[] roots = new double[2] { (0.0 - qb - sqrtDisc) / (2.0 * qa), (0.0 - qb + sqrtDisc) / (2.0 * qa) };
		foreach (double t in roots)
		{
			if (t >= 0.0 && t <= 1.0)
			{
				yield return t;
			}
		}
	}

	public static V2 PointAt(IReadOnlyList<V2> pts, double dist)
	{
		for (int i = 1; i < pts.Count; i++)
		{
			double length = (pts[i] - pts[i - 1]).Length;
			// A distance past the total length lands on the last point, and a negative one is
			// clamped to the first. An empty list throws.
			if (dist <= length || i == pts.Count - 1)
			{
				return pts[i - 1] + (pts[i] - pts[i - 1]) * ((length == 0.0) ? 0.0 : Math.Clamp(dist / length, 0.0, 1.0));
			}

			dist -= length;
		}

		return pts[pts.Count - 1];
	}

	public static List<V2> Translate(IEnumerable<V2> pts, V2 d)
	{
		return pts.Select((V2 p) => p + d).ToList();
	}

	public static V2 Mirror(V2 p, V2 m, V2 dir)
	{
		// Reflects across the line through m along dir; dir must be non-zero.
		V2 v = dir.Unit.Left;
		return p - v * (2.0 * (p - m).Dot(v));
	}
}

/// <summary>Hướng chiều nghỉ <i>tuyệt đối</i> (do sketch quyết, không còn theo chiều chạy).
/// Hai giá trị giữ nguyên giá trị cũ (THA): 0 = lệch phải, 1 = lệch trái.</summary>
public enum HuongChieuNghi
{
	Phai,
	Trai,
}
