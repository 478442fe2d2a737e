using System.Text.Json.Nodes;
using DaldaVo.Core;

namespace DaldaVo.Jobs;

/// <summary>Kết quả kiểm tra pipeline tham số.</summary>
public sealed record ParamsCheck(bool Ok, JsonObject Params,
    IReadOnlyList<DerivedValue> Derived, IReadOnlyList<ParamsError> Errors);

/// <summary>Một lỗi tham số; null GeneratorId/Param = tổng thể/bản ghi.</summary>
public sealed record ParamsError(string? GeneratorId, string? Param, string Message);
