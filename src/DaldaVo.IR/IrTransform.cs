namespace DaldaVo.IR;

public readonly record struct IrPoint3(double X, double Y, double Z = 0)
{
	public static IrPoint3 operator +(IrPoint3 a, IrPoint3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static IrPoint3 operator -(IrPoint3 a, IrPoint3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

/// <summary>Affine cố định của INSERT. Compose block → block dùng <see cref="Then"/>.</summary>
public readonly record struct IrTransform(IrPoint3 Translation, double ScaleX = 1, double ScaleY = 1, double Rotation = 0)
{
	public static IrTransform Identity => new(default, 1, 1, 0);

	/// <summary>Áp lên điểm: scale → rotate → translate. Rotation tính độ ngược chiều kim đồng hồ như IR.</summary>
	public IrPoint3 Apply(IrPoint3 p)
	{
		// Z is translated but never scaled or rotated.
		double x = p.X * ScaleX, y = p.Y * ScaleY;
		var (s, c) = Math.SinCos(Rotation * Math.PI / 180);
		return new IrPoint3(x * c - y * s + Translation.X, x * s + y * c + Translation.Y, p.Z + Translation.Z);
	}

	/// <summary>Lồng block con qua cha (áp inner vào hệ cha trước).</summary>
	public IrTransform Then(IrTransform inner) => new(
		Translation: Apply(inner.Translation),
		ScaleX: ScaleX * inner.ScaleX,
		ScaleY: ScaleY * inner.ScaleY,
		Rotation + inner.Rotation);
}
