/*
 * Builds one shared JsonSerializerOptions for reading and writing every generator's parameters.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaVo.Core;

/// <summary>
/// JSON options for parameters: camelCase names, enums as camelCase strings, indented.
/// </summary>
public static class ParamsJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Web defaults give camelCase names and case-insensitive reading. Strict number handling
        // rejects numbers written as strings. Relaxed escaping leaves non-ASCII text such as
        // Vietnamese unescaped.
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.Strict,
        };
        o.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        // Freezing, with the default resolver filled in, lets the single instance be shared
        // without later changes.
        o.MakeReadOnly(true);
        return o;
    }
}
