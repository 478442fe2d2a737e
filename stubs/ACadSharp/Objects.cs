// Stand-in for the ACadSharp library: dictionaries and XRecords of the OBJECTS section.
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace ACadSharp.Objects;

public abstract class NonGraphicalObject(string name)
{
	public string Name { get; internal set; } = name;
}

public sealed class CadDictionary(string name) : NonGraphicalObject(name), IEnumerable<NonGraphicalObject>
{
	readonly List<NonGraphicalObject> _entries = [];

	/// <summary>Adds the object under its name; an entry of the same name is replaced.</summary>
	public void Add(NonGraphicalObject value)
	{
		_entries.RemoveAll(e => e.Name == value.Name);
		_entries.Add(value);
	}

	public bool TryGetEntry<T>(string name, [MaybeNullWhen(false)] out T value) where T : NonGraphicalObject
	{
		value = _entries.OfType<T>().FirstOrDefault(e => e.Name == name);
		return value is not null;
	}

	public IEnumerator<NonGraphicalObject> GetEnumerator() => _entries.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class XRecord(string name) : NonGraphicalObject(name)
{
	public sealed record Entry(int Code, object Value);

	public List<Entry> Entries { get; } = [];

	public void CreateEntry(int code, object value) => Entries.Add(new Entry(code, value));
}
