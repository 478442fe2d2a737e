// Stand-in for the netDxf library (tables): only what DaldaVo.IO.NetDxf calls.
namespace netDxf.Tables;

public sealed class Layer(string name)
{
	internal string Name { get; } = name;
	public AciColor Color { get; set; } = new(7);
}

public sealed class TextStyle(string name, string font)
{
	public static TextStyle Default { get; } = new("Standard", "arial.ttf");
	internal string Name { get; } = name;
	internal string Font { get; } = font;
	public double WidthFactor { get; set; } = 1;
}
