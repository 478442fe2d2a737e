/*
 * Runs a chosen set of generators from a catalog over one shared parameter object, or checks those
 * parameters without generating anything. Both entry points look up the generators and build each
 * one's accepted key set from its parameter schema. They then flag shared keys that no generator
 * accepts: Run throws on them, while Resolve records them as errors. Each generator then receives
 * only its own keys. Run merges each generator's output into one document, and Resolve merges each
 * generator's normalized parameters and derived values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Jobs;

/// <summary>Kết quả chạy pipeline sinh.</summary>
public sealed record GenerationResult(IrDocument Document,
    IReadOnlyList<string> Warnings);

/// <summary>Toàn bộ logic chạy pipeline — dùng chung cho CLI và MCP.</summary>
public static class GenerationRunner
{
    /// <exception cref="GeneratorException">Khi tham số không hợp lệ.</exception>
    public static GenerationResult Run(GeneratorCatalog catalog,
        IEnumerable<string> generatorIds, JsonObject shared,
        GenerateContext context, IrDocument? appendTo = null)
    {
        List<IGenerator> generators = [.. generatorIds.Select(catalog.Get)];
        if (generators.Count == 0)
            throw new GeneratorException("Cần ít nhất một generator.");

        // The dictionary is keyed by generator id, so repeating an id in generatorIds makes
        // ToDictionary throw ArgumentException.
        Dictionary<string, HashSet<string>> accepted = generators
            .ToDictionary(g => g.Info.Id, g => ParamNames(g));
        // A key passes if any generator's schema lists it: with shared {a, b} and schemas {a} and
        // {c}, b is reported and no generator runs.
        List<string> unknown = [.. shared.Select(kv => kv.Key)
            .Where(k => !accepted.Values.Any(names => names.Contains(k)))];
        if (unknown.Count > 0)
            throw new GeneratorException("Tham số không thuộc generator nào: " +
                string.Join(", ", unknown) +
                ". Xem schema bằng catalog_get / ajscore schema.");

        IrDocument document = appendTo ?? new IrDocument();
        foreach (IGenerator generator in generators)
        {
            // Mỗi generator chỉ nhận đúng các tham số của mình (vd sketch
            // không nhận mode/style của cột).
            JsonObject paramsJson = [];
            // Values are deep-cloned because a JsonNode can belong to only one parent, and shared
            // still holds the originals.
            foreach ((string key, JsonNode? value) in shared
                         .Where(kv => accepted[generator.Info.Id].Contains(kv.Key)))
                paramsJson[key] = value?.DeepClone();

            // This is checked per generator inside the loop, so when it throws, earlier generators
            // have already merged into document.
            if (generator.Info.Input == GeneratorInput.Points &&
                context.Points is null)
                throw new GeneratorException(
                    $"Generator '{generator.Info.Id}' cần dữ liệu điểm đo.");

            JsonElement element = JsonSerializer.SerializeToElement(paramsJson);
            document.Merge(generator.Generate(element, context));
        }
        // The warnings are whatever context collected during generation, copied into a new list.
        return new GenerationResult(document, [.. context.Warnings]);
    }

    /// <summary>Ánh xạ <paramref name="shared"/> vào từng generator và trả
    /// tham số đã chuẩn hóa + derived + lỗi (không ném lỗi).</summary>
    public static ParamsCheck Resolve(GeneratorCatalog catalog,
        IEnumerable<string> generatorIds, JsonObject shared)
    {
        JsonObject merged = [];
        List<DerivedValue> derived = [];
        List<ParamsError> errors = [];

        List<IGenerator> generators = [.. generatorIds.Select(catalog.Get)];

        Dictionary<string, HashSet<string>> accepted = generators
            .ToDictionary(g => g.Info.Id, g => ParamNames(g));
        // Unknown keys become errors with a null generator id instead of throwing.
        foreach (string unknownKey in shared.Select(kv => kv.Key)
                     .Where(k => !accepted.Values.Any(n => n.Contains(k))))
            errors.Add(new ParamsError(null, unknownKey,
                $"Tham số '{unknownKey}' không thuộc generator nào."));

        foreach (IGenerator generator in generators)
        {
            JsonObject paramsJson = [];
            foreach ((string key, JsonNode? value) in shared.Where(kv =>
                         accepted[generator.Info.Id].Contains(kv.Key)))
                paramsJson[key] = value?.DeepClone();

            try
            {
                ParamsResolution res = generator.Resolve(
                    JsonSerializer.SerializeToElement(paramsJson));
                foreach (var kv in res.Params.AsObject())
                {
                    // The first generator to return a key wins; an existing JSON null also counts
                    // as absent, so a later value replaces it.
                    if (merged[kv.Key] is null) merged[kv.Key] = kv.Value?.DeepClone();
                }
                // Derived giống key có thể lặp nhiều generator (cùng giá trị);
                // giữ lần đầu để tránh trùng khi gộp.
                derived.AddRange(res.Derived.Where(d => !derived.Any(x => x.Key == d.Key)));
            }
            catch (GeneratorException ex)
            {
                // Only GeneratorException is caught here; that generator contributes no
                // parameters, and the loop moves on to the next one.
                errors.Add(new ParamsError(generator.Info.Id, null, ex.Message));
            }
        }

        return new ParamsCheck(errors.Count == 0, merged, derived, errors);
    }

    /// <summary>
    /// An absent or non-object "properties" gives an empty set, so that generator receives none of
    /// the shared keys.
    /// </summary>
    public static HashSet<string> ParamNames(IGenerator g) =>
        g.GetParamsSchema()["properties"] is JsonObject properties
            ? properties.Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal)
            : [];
}
