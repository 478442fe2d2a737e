using System.Text.Json;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace DaldaVo.IR;

/// <summary>
/// Serialize/deserialize và JSON Schema cho <see cref="IrDocument"/>.
/// </summary>
public static class IrJson
{
	public const string Version = "0.2.0";

	/// <summary>
	/// Built once and made read-only. All calls share it, and mutating it throws.
	/// </summary>
	public static JsonSerializerOptions Options { get; } = CreateOptions();

	private static JsonSerializerOptions CreateOptions()
	{
		// The Web defaults give camelCase names and case-insensitive property matching on read.
		var o = new JsonSerializerOptions(JsonSerializerDefaults.Web)
		{
			WriteIndented = true,
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // giữ tiếng Việt trong file IR
			NumberHandling = JsonNumberHandling.Strict,            // NaN/Infinity ⇒ lỗi, không rò vào IR
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			AllowTrailingCommas = true,                            // chấp nhận dấu phẩy cuối
			ReadCommentHandling = JsonCommentHandling.Skip,        // bỏ qua //comment trong file IR
		};
		// enum ghi bằng tên camelCase
		o.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
		o.MakeReadOnly(true);
		return o;
	}

	public static string Serialize(IrDocument doc) => JsonSerializer.Serialize(doc, Options);

	public static IrDocument Deserialize(string json)
	{
		// A JSON literal null deserializes to null and is rejected here.
		var doc = JsonSerializer.Deserialize<IrDocument>(json, Options)
			?? throw new InvalidDataException("IR rỗng.");
		// Only the first dot-separated part is compared. "0.9.1" passes, while "1.0.0" throws.
		if (doc.IrVersion.Split('.')[0] != Version.Split('.')[0])
			throw new InvalidDataException($"irVersion {doc.IrVersion} không tương thích với {Version}.");
		return doc;
	}

	/// <summary>JSON Schema cho một kiểu IR — sinh tự động, không viết tay.</summary>
	public static JsonNode GetSchema(Type type) => JsonSchemaExporter.GetJsonSchemaAsNode(Options,
		type, new JsonSchemaExporterOptions { TreatNullObliviousAsNonNullable = true });
}
