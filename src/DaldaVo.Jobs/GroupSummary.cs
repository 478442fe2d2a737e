using System.Text.Json;
using DaldaVo.Core;

namespace DaldaVo.Jobs;

/// <summary>JSON-friendly group row: generator, params and source captured when drawn.</summary>
public sealed record GroupSummary(string Id, string GeneratorId, int EntityCount, JsonElement? Params, JsonElement? Source = null);
