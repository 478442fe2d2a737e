using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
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
		var (value, num) = Math.SinCos(deg * Math.PI / 180.0);
		return new V2(num, value);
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
		Frame result = this with { Origin = Origin + d };
		return result;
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
		List<V2> result = new List<V2>(4);
		CollectionsMarshal.SetCount(result, 4);
		Span<V2> span = CollectionsMarshal.AsSpan(result);
		span[0] = f.Map(0.0, 0.0);
		span[1] = f.Map(w, 0.0);
		span[2] = f.Map(w, h);
		span[3] = f.Map(0.0, h);
		return result;
	}

	public static double Length(IReadOnlyList<V2> pts, bool closed = false)
	{
		double num = 0.0;
		for (int i = 1; i < pts.Count; i++)
		{
			num += (pts[i] - pts[i - 1]).Length;
		}

		if (!closed || pts.Count <= 1)
		{
			return num;
		}

		return num + (pts[0] - pts[pts.Count - 1]).Length;
	}

	/// <summary>
	/// Drops consecutive points closer than 1e-9 and returns null when fewer than two remain.
	/// Positive d offsets to the left of travel.
	/// </summary>
	public static List<V2>? Offset(IReadOnlyList<V2> input, double d)
	{
		List<V2> list = new List<V2>();
		foreach (V2 item in input)
		{
			if (list.Count == 0 || (item - list[list.Count - 1]).Length > 1E-09)
			{
				list.Add(item);
			}
		}

		if (list.Count < 2)
		{
			return null;
		}

		List<(V2 Point, V2 Direction)> list2 = new List<(V2, V2)>();
		for (int i = 1; i < list.Count; i++)
		{
			V2 item2 = (list[i] - list[i - 1]).Unit;
			// Example: segment (0,0)→(10,0) with d = 2 starts its offset line at (0,2).
			list2.Add((list[i - 1] + item2.Left * d, item2));
		}

		List<V2> list3 = new List<V2> { list2[0].Point };
		for (int j = 1; j < list2.Count; j++)
		{
			var (a, v) = list2[j - 1];
			var (b, v2) = list2[j];
			double num = v.Cross(v2);
			// Each corner is where the two neighbouring offset lines meet; parallel neighbours
			// take the next line's start instead.
			list3.Add((Math.Abs(num) < 1E-12) ? b : (a + v * ((b - a).Cross(v2) / num)));
		}

		list3.Add(list[list.Count - 1] + list2[list2.Count - 1].Direction.Left * d);
		for (int k = 1; k < list3.Count; k++)
		{
			// An offset segment running against its source direction means the offset folded over
			// a corner, so the whole result is null.
			if ((list3[k] - list3[k - 1]).Dot(list2[k - 1].Direction) < -1E-09)
			{
				return null;
			}
		}

		return list3;
	}

	public static bool Intersect(V2 a0, V2 a1, V2 b0, V2 b1, out double t, double tol = 1E-09)
	{
		V2 v = a1 - a0;
		V2 v2 = b1 - b0;
		double num = v.Cross(v2);
		t = 0.0;
		if (Math.Abs(num) < 1E-12)
		{
			return false;
		}

		// t is measured along a0→a1 and is set even when the segments miss; parallel or collinear
		// input returns false with t = 0.
		t = (b0 - a0).Cross(v2) / num;
		double num2 = (b0 - a0).Cross(v) / num;
		return t >= 0.0 - tol && t <= 1.0 + tol && num2 >= 0.0 - tol && num2 <= 1.0 + tol;
	}

	/// <summary>Tham số <c>t∈[0,1]</c> của giao giữa đoạn <c>a0→a1</c> và đường tròn (chưa sort; điểm ở mép tính 1 lần).</summary>
	public static IEnumerable<double> IntersectCircle(V2 a0, V2 a1, V2 c, double radius)
	{
		V2 v = a1 - a0;
		V2 v2 = a0 - c;
		double num = v.Dot(v);
		double num2 = 2.0 * v2.Dot(v);
		double num3 = v2.Dot(v2) - radius * radius;
		double num4 = num2 * num2 - 4.0 * num * num3;
		// A zero-length segment or a negative discriminant yields nothing.
		if (num < 1E-18 || num4 < 0.0)
		{
			yield break;
		}

		double num5 = Math.Sqrt(num4);
		double[] array = new double[2] { (0.0 - num2 - num5) / (2.0 * num), (0.0 - num2 + num5) / (2.0 * num) };
		foreach (double num6 in array)
		{
			if (num6 >= 0.0 && num6 <= 1.0)
			{
				yield return num6;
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
