namespace DaldaVo.IR;

/// <summary>Tài liệu IR: layer, kiểu chữ, block, entity và group của các lần sinh.</summary>
public sealed class IrDocument
{
	public string IrVersion { get; set; } = IrJson.Version;
	public List<IrLayer> Layers { get; set; } = [];
	public List<IrTextStyle> TextStyles { get; set; } = [];
	public List<IrBlock> Blocks { get; set; } = [];
	public List<IrEntity> Entities { get; set; } = [];
	public List<IrGroup> Groups { get; set; } = [];

	/// <summary>Thêm layer nếu chưa có (so tên không phân biệt hoa thường); layer đã có giữ nguyên.</summary>
	public IrLayer EnsureLayer(string name, short color, string lineType = "Continuous")
	{
		var layer = Layers.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		if (layer is null) Layers.Add(layer = new IrLayer(name, color, lineType));
		return layer;
	}

	public IrTextStyle EnsureTextStyle(string name, string font, double widthFactor = 1)
	{
		var style = TextStyles.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		if (style is null) TextStyles.Add(style = new IrTextStyle(name, font, widthFactor));
		return style;
	}

	public IrBlock? FindBlock(string name) =>
		Blocks.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

	/// <summary>Phạm vi của mọi thứ được vẽ (block qua insert); null khi không có gì.</summary>
	public IrExtents? GetExtents()
	{
		double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
		void Add(double x, double y, double r = 0)
		{
			minX = Math.Min(minX, x - r); minY = Math.Min(minY, y - r);
			maxX = Math.Max(maxX, x + r); maxY = Math.Max(maxY, y + r);
		}
		foreach (var s in IrFlatten.Flatten(this))
		{
			switch (s)
			{
				case FlatDot d: Add(d.X, d.Y); break;
				case FlatCircle c: Add(c.X, c.Y, c.Radius); break;
				case FlatText t: Add(t.X, t.Y); break;
				case FlatPath p: foreach (var (x, y) in p.Points) Add(x, y); break;
				case FlatFill f: foreach (var (x, y) in f.Rings.SelectMany(r => r)) Add(x, y); break;
			}
		}
		return minX > maxX ? null : new IrExtents(minX, minY, maxX, maxY);
	}

	/// <summary>Gộp tài liệu khác vào: layer, kiểu chữ, block chưa có; mọi entity và group.</summary>
	public void Merge(IrDocument other)
	{
		foreach (var l in other.Layers) EnsureLayer(l.Name, l.Color, l.LineType);
		foreach (var s in other.TextStyles) EnsureTextStyle(s.Name, s.Font, s.WidthFactor);
		foreach (var b in other.Blocks)
			if (FindBlock(b.Name) is null) Blocks.Add(b);
		Entities.AddRange(other.Entities);
		Groups.AddRange(other.Groups);
	}
}
