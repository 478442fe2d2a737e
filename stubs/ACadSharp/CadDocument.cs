// Stand-in for the ACadSharp library: the document, its header, colours and tables.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace ACadSharp;

/// <summary>DXF/DWG versions by their $ACADVER names.</summary>
public enum ACadVersion { AC1015 = 1015, AC1018 = 1018, AC1021 = 1021, AC1024 = 1024, AC1027 = 1027, AC1032 = 1032 }

public sealed class CadHeader
{
	/// <summary>
	/// Only the version is held in this stub, unlike ACadSharp, whose CadHeader also carries the
	/// drawing's other header variables.
	/// </summary>
	public ACadVersion Version { get; set; }
}

public sealed class CadDocument
{
	public CadHeader Header { get; } = new();
	public Table<Layer> Layers { get; } = new();
	public Table<TextStyle> TextStyles { get; } = new();
	public Table<BlockRecord> BlockRecords { get; } = new();
	public Table<AppId> AppIds { get; } = new();
	internal Table<LineType> LineTypes { get; } = new();
	public CadDictionary RootDictionary { get; } = new("");
	internal BlockRecord ModelSpace { get; }
	/// <summary>Entities of the model space.</summary>
	public List<Entity> Entities => ModelSpace.Entities;

	public CadDocument(ACadVersion version)
	{
		Header.Version = version;
		foreach (var lt in new[] { "ByBlock", "ByLayer", "Continuous" }) LineTypes.Add(new LineType(lt));
		Layers.Add(new Layer("0"));
		TextStyles.Add(new TextStyle("Standard") { Filename = "txt" });
		AppIds.Add(new AppId("ACAD"));
		BlockRecords.Add(ModelSpace = new BlockRecord("*Model_Space"));
		BlockRecords.Add(new BlockRecord("*Paper_Space"));
	}
}

/// <summary>ACI colour (0 ByBlock, 256 ByLayer) or a true colour.</summary>
public readonly struct Color
{
	public short Index { get; }
	public bool IsTrueColor { get; }
	internal int TrueColor { get; }
	public Color(short index) => Index = index;
	internal Color(int rgb, bool _) { Index = -1; IsTrueColor = true; TrueColor = rgb; }
	public static Color ByBlock => new(0);
	internal static Color ByLayer => new(256);
	public bool IsByLayer => !IsTrueColor && Index == 256;
	public bool IsByBlock => !IsTrueColor && Index == 0;
}

/// <summary>Symbol table: entries by name, ignoring case, in insertion order.</summary>
public sealed class Table<T> : IEnumerable<T> where T : TableEntry
{
	readonly List<T> _items = [];
	readonly Dictionary<string, T> _byName = new(StringComparer.OrdinalIgnoreCase);

	public void Add(T item)
	{
		if (!_byName.TryAdd(item.Name, item))
			throw new ArgumentException($"'{item.Name}' đã có trong bảng.");
		_items.Add(item);
	}

	public bool TryGetValue(string name, [MaybeNullWhen(false)] out T item) => _byName.TryGetValue(name, out item);

	public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
