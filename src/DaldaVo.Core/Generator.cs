/*
 * Turns loose JSON parameters into a checked TParams and runs the subclass's Build on it. Read is
 * the one gate for both Generate and Resolve: it deserializes with ParamsJson.Options, falls back
 * to a fresh TParams, enforces each [Range] and then calls Check. Generate creates an IrDocument
 * holding one IrGroup and passes its id to Build. GetParamsSchema and GetDefaultParams describe
 * the same TParams for clients, with Annotate copying display, description and range attributes
 * into the schema.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using DaldaVo.IR;

namespace DaldaVo.Core;

/// <summary>
/// Base of every generator: parameters are read into TParams, checked against their [Range]
/// and <see cref="Check"/>, and each run becomes one IrGroup.
/// </summary>
public abstract class Generator<TParams> : IGenerator where TParams : class, new()
{
    public abstract GeneratorInfo Info { get; }
    public Type ParamsType => typeof(TParams);

    protected abstract void Build(TParams p, GenerateContext context, IrDocument doc, string groupId);

    /// <summary>
    /// Checks that span several parameters; throw GeneratorException.
    /// </summary>
    protected virtual void Check(TParams p) { }

    /// <summary>
    /// Annotate runs for each schema node, so property titles, descriptions and bounds appear
    /// alongside the JSON types.
    /// </summary>
    public JsonNode GetParamsSchema() => JsonSchemaExporter.GetJsonSchemaAsNode(ParamsJson.Options, typeof(TParams),
        new JsonSchemaExporterOptions { TreatNullObliviousAsNonNullable = true, TransformSchemaNode = Annotate });

    /// <summary>
    /// A new TParams holds the defaults from its property initializers, so the serialized object
    /// lists every parameter with its default value.
    /// </summary>
    public JsonNode GetDefaultParams() => JsonSerializer.SerializeToNode(new TParams(), ParamsJson.Options)!;

    public IrDocument Generate(JsonElement? parameters, GenerateContext context)
    {
        var p = Read(parameters);
        var doc = new IrDocument();
        // The "N" format gives 32 hex digits without hyphens.
        string groupId = Guid.NewGuid().ToString("N");
        // The group is added before Build runs, so Build can tag entities with groupId. Params
        // records the resolved values with defaults filled in, not the raw input.
        doc.Groups.Add(new IrGroup
        {
            Id = groupId,
            GeneratorId = Info.Id,
            Params = JsonSerializer.SerializeToElement(p, ParamsJson.Options),
        });
        Build(p, context, doc, groupId);
        return doc;
    }

    public ParamsResolution Resolve(JsonElement? parameters)
    {
        var p = Read(parameters);
        return new ParamsResolution(JsonSerializer.SerializeToNode(p, ParamsJson.Options)!,
            p is IDerivedParams d ? [.. d.Derived()] : []);
    }

    private TParams Read(JsonElement? parameters)
    {
        TParams p;
        try
        {
            // A missing or JSON null argument, or a body that deserializes to null, yields all
            // defaults rather than an error.
            p = parameters is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } json
                ? json.Deserialize<TParams>(ParamsJson.Options) ?? new TParams()
                : new TParams();
        }
        catch (JsonException e)
        {
            // e.Path looks like "$.spacing", so dropping the first two characters gives "spacing".
            // A shorter or missing path shows "?".
            string name = e.Path is { Length: > 2 } path ? path[2..] : "?";
            throw new GeneratorException($"Tham số '{name}' sai kiểu dữ liệu ({Info.Id}).");
        }

        foreach (var prop in typeof(TParams).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Only properties that carry [Range] are checked. A null value such as an unset
            // nullable is skipped.
            if (prop.GetCustomAttribute<RangeAttribute>() is not { } range) continue;
            // Compared as doubles: an int [Range] would round a double value before comparing.
            if (prop.GetValue(p) is { } value && Convert.ToDouble(value, CultureInfo.InvariantCulture) is var v
                && (v < Convert.ToDouble(range.Minimum, CultureInfo.InvariantCulture) || v > Convert.ToDouble(range.Maximum, CultureInfo.InvariantCulture)))
                throw new GeneratorException(string.Create(CultureInfo.InvariantCulture,
                    $"Tham số '{JsonNamingPolicy.CamelCase.ConvertName(prop.Name)}' = {value} ngoài khoảng [{range.Minimum}, {range.Maximum}]."));
        }
        // Check runs after the range loop, so it only ever sees values that are already within
        // their bounds.
        Check(p);
        return p;
    }

    private static JsonNode Annotate(JsonSchemaExporterContext ctx, JsonNode schema)
    {
        // Nodes that do not belong to a property, such as the root or array items, and non-object
        // schemas are returned unchanged.
        if (ctx.PropertyInfo?.AttributeProvider is not { } attrs || schema is not JsonObject o)
            return schema;
        foreach (var a in attrs.GetCustomAttributes(true))
        {
            switch (a)
            {
                case DisplayAttribute { Name: { } title }: o["title"] = title; break;
                case DescriptionAttribute { Description: { Length: > 0 } text }: o["description"] = text; break;
                case RangeAttribute r:
                    o["minimum"] = Convert.ToDouble(r.Minimum, CultureInfo.InvariantCulture);
                    o["maximum"] = Convert.ToDouble(r.Maximum, CultureInfo.InvariantCulture);
                    break;
            }
        }
        return schema;
    }
}
