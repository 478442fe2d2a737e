/*
 * Contract for a generator that describes itself, gives a parameter schema and defaults, resolves
 * JSON parameters, and builds an IrDocument from them.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaVo.IR;

namespace DaldaVo.Core;

public interface IGenerator
{
    GeneratorInfo Info { get; }
    Type ParamsType { get; }

    JsonNode GetParamsSchema();          // JSON Schema
    JsonNode GetDefaultParams();

    IrDocument Generate(JsonElement? parameters, GenerateContext context);

    // 파라미터를 해석한 결과를 돌려준다.
    ParamsResolution Resolve(JsonElement? parameters);
}
