using System.Collections.Generic;
using System.Text.Json;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Survey;

/// <summary>Nguồn resource mặc định của module trắc địa (nhúng sẵn trong assembly).</summary>
public static class SurveyResources
{
    /// <summary>
    /// Passed as a name to LoadStandard, which adds the ".json" extension.
    /// </summary>
    public const string DefaultStandard = "survey-default";

    /// <summary>Chuỗi gộp: user provider (nếu có) ưu tiên, sau đó resource nhúng.</summary>
    public static IResourceProvider Resolve(IResourceProvider? user)
        => user is null ? BuiltIn : new LayeredResourceProvider(user, BuiltIn);

    /// <summary>Nạp chuẩn theo tên (vd "survey-default"); user ghi đè built-in cùng tên.</summary>
    public static SurveyStandard LoadStandard(IResourceProvider? user, string name)
    {
        // The extension is added only when missing, checked without regard to case.
        string file = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? name : $"{name}.json";
        // The user provider is searched first, so a user file with the same name replaces the
        // built-in standard.
        string json = Resolve(user).ReadText("standards", file)
            ?? throw new GeneratorException($"Không tìm thấy chuẩn '{name}' (standards/{file}).");
        try
        {
            // A JSON "null" document deserialises to null and is reported as empty. Parse errors,
            // including a missing required Name, are rethrown as GeneratorException with the
            // parser message.
            return JsonSerializer.Deserialize<SurveyStandard>(json, IrJson.Options)
                ?? throw new GeneratorException($"Chuẩn '{name}' rỗng.");
        }
        catch (JsonException e)
        {
            throw new GeneratorException($"Chuẩn '{name}' sai định dạng: {e.Message}");
        }
    }

    /// <summary>Nạp thư viện ký hiệu theo tên file trong thư mục "symbols".</summary>
    public static List<IrBlock> LoadSymbols(IResourceProvider? user, string library)
    {
        // Unlike standards, the library name is used as given, with no extension added.
        string json = Resolve(user).ReadText("symbols", library)
            ?? throw new GeneratorException($"Không tìm thấy thư viện ký hiệu 'symbols/{library}'.");
        try
        {
            // Dạng {"blocks": [...]}.
            var file = JsonSerializer.Deserialize<SymbolLibraryFile>(json, IrJson.Options);
            // A "null" document gives an empty list rather than an error.
            return file?.Blocks ?? [];
        }
        catch (JsonException e)
        {
            throw new GeneratorException($"Thư viện ký hiệu '{library}' sai định dạng: {e.Message}");
        }
    }

    private sealed class SymbolLibraryFile { public List<IrBlock> Blocks { get; set; } = []; }

    /// <summary>Resource nhúng cùng assembly.</summary>
    public static IResourceProvider BuiltIn { get; } = new EmbeddedResourceProvider(typeof(SurveyResources).Assembly);
}
