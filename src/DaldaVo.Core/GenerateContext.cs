using System.Text.Json.Nodes;

namespace DaldaVo.Core;

/// <summary>
/// What a run hands every generator: the loaded points, the resources and a list that collects
/// warnings.
/// </summary>
public sealed class GenerateContext
{
    public SurveyPointSet? Points { get; init; }
    public IResourceProvider? Resources { get; init; }
    public List<string> Warnings { get; } = [];
}

/// <summary>
/// Bad parameters or input; the message is shown to the user as is.
/// </summary>
public sealed class GeneratorException(string message) : Exception(message);

/// <summary>
/// A value computed from the parameters, shown beside them.
/// </summary>
public sealed record DerivedValue(string Key, string Name, double Value, string? Unit = null);

/// <summary>
/// Parameters after defaults and checks, plus what follows from them.
/// </summary>
public sealed record ParamsResolution(JsonNode Params, IReadOnlyList<DerivedValue> Derived);
