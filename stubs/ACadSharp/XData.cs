// Stand-in for the ACadSharp library: extended data (XDATA) of an entity, by application.
using System.Diagnostics.CodeAnalysis;
using ACadSharp.Tables;

namespace ACadSharp.XData;

public abstract class ExtendedDataRecord;

/// <summary>Group code 1000.</summary>
public sealed class ExtendedDataString(string value) : ExtendedDataRecord
{
	public string Value { get; } = value;
}

/// <summary>Any other XDATA record, kept as read (code 1001–1071).</summary>
internal sealed class ExtendedDataRaw(int code, string value) : ExtendedDataRecord
{
	public int Code { get; } = code;
	public string Value { get; } = value;
}

public sealed class ExtendedData(AppId app, IEnumerable<ExtendedDataRecord> records)
{
	internal AppId App { get; } = app;
	public List<ExtendedDataRecord> Records { get; } = records.ToList();
}

public sealed class ExtendedDataDictionary
{
	internal readonly List<ExtendedData> Items = [];

	public void Add(AppId app, IEnumerable<ExtendedDataRecord> records)
	{
		Items.RemoveAll(x => x.App.Name.Equals(app.Name, StringComparison.OrdinalIgnoreCase));
		Items.Add(new ExtendedData(app, records));
	}

	public bool TryGet(string appName, [MaybeNullWhen(false)] out ExtendedData data)
	{
		data = Items.FirstOrDefault(x => x.App.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
		return data is not null;
	}
}
