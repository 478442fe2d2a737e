// Stand-in for the ACadSharp library: table entries (layers, styles, app ids, blocks).
using ACadSharp.Entities;

namespace ACadSharp.Tables;

public abstract class TableEntry(string name)
{
	public string Name { get; } = name;
}

public sealed class LineType(string name) : TableEntry(name);

public sealed class Layer(string name) : TableEntry(name)
{
	public Color Color { get; set; } = new(7);
	public LineType? LineType { get; set; }
}

public sealed class TextStyle(string name) : TableEntry(name)
{
	public string? Filename { get; set; }
	public double Width { get; set; } = 1;
}

public sealed class AppId(string name) : TableEntry(name);

/// <summary>A block: its BLOCK entity (base point, description) and its entities.</summary>
public sealed class BlockRecord(string name) : TableEntry(name)
{
	public Block BlockEntity { get; } = new();
	public List<Entity> Entities { get; } = [];
}

public sealed class Block
{
	public CSMath.XYZ BasePoint { get; set; }
	public string? Comments { get; set; }
}
