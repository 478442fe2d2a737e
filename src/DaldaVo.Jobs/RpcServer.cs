/*
 * Runs a JSON-RPC server over newline-delimited text: each line is parsed, routed by its "method"
 * name to a handler that takes the params object, and answered on one line with either a "result"
 * or an "error". Handlers share a SessionStore, so calls chain by id: input.load and crs.transform
 * hand out an inputId, while generate, ir.put and drawing.read hand out an irId that ir.get,
 * export and later generate calls consume. When a license gate is supplied, a LicenseGuard checks
 * generate, export and DWG conversion and answers the license.* methods; without one those checks
 * are skipped and license.* returns development state.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaVo.Core;
using DaldaVo.Core.Crs;
using DaldaVo.Import;
using DaldaVo.IO.ACadSharp;
using DaldaVo.IO.Svg;
using DaldaVo.IR;

namespace DaldaVo.Jobs;

/// <summary>
/// Giao thức MIVELIA-RPC/1 — JSON-RPC 2.0, NDJSON qua stdio của tiến trình ajscore.
///
/// Request bị lỗi chỉ trả JSON-RPC error object, không giết tiến trình.
///
/// Mọi phần tử trả về ở giao thức này là CẤU TRÚC, không phải chuỗi log/HTML.
/// </summary>
public sealed class RpcServer
{
    /// <summary>Phiên bản giao thức.</summary>
    public const int ProtocolVersion = 1;

    private readonly GeneratorCatalog _catalog;
    private readonly IResourceProvider? _resources;
    private readonly LicenseGuard? _guard;
    /// <summary>
    /// Keys use ordinal comparison, so method names are case-sensitive: "Generate" is not found and
    /// yields -32601.
    /// </summary>
    private readonly Dictionary<string, Func<JsonObject?, object?>> _methods;
    /// <summary>
    /// Set by "shutdown" and tested only before the next read, so the shutdown reply itself is
    /// still written.
    /// </summary>
    private bool _stop;

    /// <summary>
    /// Point sets and IR documents stay here for the server's lifetime, so ids returned by one
    /// request remain valid for later ones.
    /// </summary>
    private readonly SessionStore _store = new();

    /// <summary>
    /// Dựng máy chủ RPC. <paramref name="license"/> bật bản quyền thật: DALDAVO (mã host) quản vòng đời,
    /// từng mã ứng dụng có bản quyền riêng qua <paramref name="appLicenses"/>. Bỏ trống = bản phát triển:
    /// lệnh license.* chỉ trả trạng thái dev, không bắt buộc.
    /// </summary>
    public RpcServer(GeneratorCatalog catalog, IResourceProvider? resources = null,
        ILicenseGate? license = null, Func<string, ILicenseGate>? appLicenses = null)
    {
        _catalog = catalog;
        _resources = resources;
        // Every later `_guard?.` call becomes a no-op when no license gate was given.
        _guard = license == null ? null : new LicenseGuard(license, appLicenses);
        _methods = new(StringComparer.Ordinal)
        {
            ["handshake"] = Handshake,
            ["catalog.list"] = p => _catalog.Search(Str(p, "query")).Select(g => g.Info),
            ["catalog.get"] = CatalogGet,
            ["resources.list"] = _ => ResourceSetup.List(_resources),
            ["formats.list"] = _ => PointFormats.All,
            ["input.load"] = InputLoad,
            ["crs.transform"] = CrsTransform,
            ["ir.get"] = p => _store.GetIr(Req(p, "irId")),
            ["ir.put"] = IrPut,
            ["generate"] = Generate,
            ["params.resolve"] = p => GenerationRunner.Resolve(_catalog, GeneratorIds(p), (p?["params"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject()),
            ["export"] = Export,
            ["drawing.read"] = DrawingRead,
            ["dwg.fromDxf"] = DwgFromDxf,
            ["license.status"] = p => _guard == null ? DevState(Str(p, "appCode")) :
                _guard.IsHost(Str(p, "appCode")) ? _guard.Host(true, Bool(p, "online", false)) : _guard.App(Req(p, "appCode"), Bool(p, "online", false)),
            ["license.activate"] = p => _guard == null ? DevState(Str(p, "appCode")) :
                _guard.IsHost(Str(p, "appCode")) ? _guard.HostActivate(Req(p, "key")) : _guard.AppActivate(Req(p, "appCode"), Req(p, "key")),
            ["license.deactivate"] = p => _guard == null ? DevState(Str(p, "appCode")) :
                _guard.IsHost(Str(p, "appCode")) ? _guard.HostDeactivate() : _guard.AppDeactivate(Req(p, "appCode")),
            ["license.list"] = p => _guard == null ? (object)DevList() : _guard.List(_catalog, Bool(p, "online", false)),
            ["shutdown"] = _ => { _stop = true; return null; },
        };
    }

    /// <summary>
    /// Vòng lặp đọc dòng khỏi <paramref name="input"/>, trả lời lên <paramref name="output"/> (NDJSON,
    /// mỗi thông điệp một dòng). Request không có "id" là notification → không trả lời.
    /// </summary>
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken ct = default)
    {
        string? line;
        // The loop ends on end of input (null line), on cancellation, or once shutdown has set
        // _stop.
        while (!_stop && !ct.IsCancellationRequested && (line = await input.ReadLineAsync(ct)) is not null)
        {
            // Blank lines get no reply at all, not even an error.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var response = Handle(line);
            if (response == null) continue; // notification
            // Json has WriteIndented off, which keeps each response on exactly one line as NDJSON
            // needs.
            await output.WriteLineAsync(response.ToJsonString(Json));
            await output.FlushAsync(ct);
        }
    }

    /// <summary>Xử lý một thông điệp; trả null cho notification (không có id).</summary>
    public JsonObject? Handle(string line)
    {
        // Declared outside the try so the catch block can echo the id once it has been read; if
        // parsing fails first, the error reply carries a null id.
        JsonNode? id = null;
        try
        {
            if (JsonNode.Parse(line) is not JsonObject msg) throw new RpcException(-32600, "Thông điệp phải là object JSON-RPC.");
            // Cloned because a JsonNode can have only one parent, and the id is attached to the
            // new response object.
            id = msg["id"]?.DeepClone();
            var method = (string?)msg["method"] ?? throw new RpcException(-32600, "Thiếu 'method'.");
            // Missing or non-object params become an empty object, so parameter lookups simply
            // find nothing.
            var p = msg["params"] as JsonObject ?? new JsonObject();
            if (!_methods.TryGetValue(method, out var fn)) throw new RpcException(-32601, $"Không có phương thức '{method}'.");
            // The handler's return value may be any object, including anonymous types; null
            // becomes a JSON null result.
            var result = fn(p);
            // Serializing with the runtime type rather than object keeps every property of
            // anonymous results.
            return id == null ? null : new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["result"] = result == null ? null : JsonSerializer.SerializeToNode(result, result.GetType(), Json),
            };
        }
        catch (Exception ex)
        {
            // RpcException keeps its own code; license failures map to -32010 and parse failures
            // to -32700. Expected input and IO errors use -32000 with their bare message, and
            // anything else uses -32000 prefixed with the exception type name. The catch always
            // returns an object, so a failing request without an id still gets a reply.
            var (code, message) = ex switch
            {
                RpcException r => (r.Code, r.Message),
                LicenseException l => (-32010, l.Message),
                JsonException j => (-32700, "JSON không hợp lệ: " + j.Message),
                GeneratorException or ArgumentException or KeyNotFoundException or IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException => (-32000, ex.Message),
                _ => (-32000, "Lỗi nội bộ: " + ex.GetType().Name + ": " + ex.Message),
            };
            return new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
            };
        }
    }

    // ----------------------------------------------------- phương thức

    private object Handshake(JsonObject? p)
    {
        // Lệch major IR là lỗi cứng: major client KHÁC major ajscore thì từ chối.
        if (p?["irMajor"] is JsonValue v && v.TryGetValue(out int irMajor) &&
            irMajor.ToString(CultureInfo.InvariantCulture) != IrJson.Version.Split('.')[0])
            throw new RpcException(-32600, $"Client dùng MIVELIA-IR major {irMajor}, ajscore dùng {IrJson.Version}. Cập nhật cho khớp.");
        // Reached when irMajor is absent or not an integer, or when it matches the text before the
        // first dot of IrJson.Version. For example, version "1.4.0" accepts irMajor 1 and rejects
        // 2.
        return new
        {
            protocolVersion = ProtocolVersion,
            ajscore = typeof(RpcServer).Assembly.GetName().Version?.ToString(3),
            irVersion = IrJson.Version,
            generators = _catalog.All.Count(),
        };
    }

    private object CatalogGet(JsonObject? p)
    {
        // Req throws -32602 when generatorId is missing or empty.
        var g = _catalog.Get(Req(p, "generatorId"));
        return new { info = g.Info, paramsSchema = g.GetParamsSchema(), defaultParams = g.GetDefaultParams() };
    }

    private object InputLoad(JsonObject? p)
    {
        // xIsNorth defaults to true when absent or not a boolean.
        var opts = new CsvPointOptions
        {
            Sheet = Str(p, "sheet"),
            Format = Str(p, "format"),
            XIsNorth = Bool(p, "xIsNorth", true),
        };
        // Columns is assigned only for a non-empty string, leaving the options' own value
        // otherwise.
        if (Str(p, "columns") is { Length: > 0 } cols) opts.Columns = cols;

        SurveyPointSet set;
        // When both are given, path wins and content is ignored.
        if (Str(p, "path") is { Length: > 0 } path)
            set = InputLoader.LoadPoints(path, opts);
        else if (Str(p, "content") is { Length: > 0 } content)
            set = CsvPointReader.ReadText(content, opts, "content");
        else throw new RpcException(-32602, "Cần 'path' hoặc 'content'.");

        return new { inputId = _store.AddInput(set), input = InputSummary.From(set, 5) };
    }

    /// <summary>Đổi hệ tọa độ bản ghi điểm.</summary>
    private object CrsTransform(JsonObject? p)
    {
        // The result is stored as a new input, so the source inputId stays valid and unchanged.
        var transformer = new CoordinateTransformer(CoordinateSystem.Parse(Req(p, "from")), CoordinateSystem.Parse(Req(p, "to")));
        var output = SurveyPointSetCrs.Transform(_store.GetInput(Req(p, "inputId")), transformer);
        return new { inputId = _store.AddInput(output), input = InputSummary.From(output, 5) };
    }

    private object Generate(JsonObject? p)
    {
        var ids = GeneratorIds(p);
        // License checks on the generators run before any points are fetched or generation starts.
        _guard?.RequireGenerators(ids.Select(_catalog.Get));
        var @params = (p?["params"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        var context = new GenerateContext
        {
            Points = Str(p, "inputId") is { } inputId ? _store.GetInput(inputId) : null,
            Resources = _resources,
        };
        // Runs only when an inputId was given; it is passed the number of points.
        if (context.Points is { } points) _guard?.RequirePoints(points.Points.Count);

        // The stored document is deep-copied, so the appendTo entry is left untouched and the
        // combined result is stored under a new irId.
        var existing = Str(p, "appendTo") is { } appendTo ? Clone(_store.GetIr(appendTo)) : null;
        // Group ids are captured before the run so that only groups added by this call can be told
        // apart below.
        var existingIds = existing == null ? new HashSet<string>() : existing.Groups.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        var result = GenerationRunner.Run(_catalog, ids, @params, context, existing);

        // source đính vào MỖI khối MỚI (không tính khối append giữ nguyên), không ghi đè khối đã có.
        if (p?["source"] is JsonObject source)
        {
            // Serialized once; the same element is assigned to every new group.
            var src = JsonSerializer.SerializeToElement(source);
            foreach (var g in result.Document.Groups.Where(g => !existingIds.Contains(g.Id))) g.Source = src;
        }

        // includeIr defaults to true here, unlike drawing.read.
        return new
        {
            irId = _store.AddIr(result.Document),
            summary = IrSummary.From(result.Document),
            warnings = result.Warnings,
            // Mặc định true — tắt khi chỉ cần irId/ir.get/export.
            ir = Bool(p, "includeIr", true) ? result.Document : null,
        };
    }

    private object IrPut(JsonObject? p)
    {
        // The node is turned back into text because IrJson.Deserialize takes a string; a missing
        // "ir" gives -32602.
        var ir = IrJson.Deserialize((p?["ir"] ?? throw new RpcException(-32602, "Thiếu 'ir'.")).ToJsonString());
        return new { irId = _store.AddIr(ir), summary = IrSummary.From(ir) };
    }

    private object Export(JsonObject? p)
    {
        // Resolved against the process working directory before the guard sees it, so the check
        // uses the same full path that is written.
        var path = Path.GetFullPath(Req(p, "path"));
        _guard?.RequireOutput(path);
        // Engine defaults to "acadsharp" and version to AcadWriter.DefaultVersion.
        var options = new ExportOptions(Str(p, "engine") ?? "acadsharp", Str(p, "version") ?? AcadWriter.DefaultVersion);
        Exporter.Export(_store.GetIr(Req(p, "irId")), path, null, options);
        // The size is read back from disk after writing.
        return new { path, bytes = new FileInfo(path).Length };
    }

    /// <summary>Đổi tệp DXF sang DWG.</summary>
    private object DwgFromDxf(JsonObject? p)
    {
        // The license check comes first, before either path is read or resolved.
        _guard?.RequireDwg();
        var dwg = Path.GetFullPath(Req(p, "dwg"));
        var dxf = Path.GetFullPath(Req(p, "dxf"));
        // Version may be null; the version actually used is reported from the result.
        var result = AcadConvert.DxfToDwg(dxf, dwg, Str(p, "version"));
        return new { path = result.Path, bytes = new FileInfo(result.Path).Length, version = result.Version, warnings = result.Warnings };
    }

    /// <summary>
    /// A missing or empty appCode is reported as the host code DALDAVO.
    /// </summary>
    private static LicenseState DevState(string? appCode)
        => new(appCode is { Length: > 0 } ? appCode : "DALDAVO", true,
            0, "Bản phát triển: không kiểm tra bản quyền (ajscore chạy không có --license).");

    /// <summary>
    /// includeIr defaults to false here, so only the summary and groups are sent unless the client
    /// asks for more.
    /// </summary>
    private object DrawingRead(JsonObject? p)
    {
        var (ir, warnings) = DrawingLoader.Read(Req(p, "path"));
        return new
        {
            irId = _store.AddIr(ir),
            summary = IrSummary.From(ir),
            groups = DrawingLoader.Groups(ir),
            warnings,
            ir = Bool(p, "includeIr", false) ? ir : null,
        };
    }

    // ---------------------------------------------------- nội bộ

    private List<object> DevList()
    {
        // The host entry comes first and carries no generators.
        var list = new List<object>
        {
            new { appCode = "DALDAVO", host = true, active = true, state = DevState(null), generators = Array.Empty<string>() },
        };
        // Apps covered by DALDAVO are left out. Grouping ignores case, so each entry keeps the
        // casing of its first generator.
        foreach (var group in _catalog.All
                     .Where(g => g.Info.AppCode is { Length: > 0 } code && !LicensePolicy.Covers("DALDAVO", code))
                     .GroupBy(g => g.Info.AppCode, StringComparer.OrdinalIgnoreCase))
        {
            // Every listed app is shown active with a development state.
            list.Add(new { appCode = group.Key, host = false, active = true, state = DevState(group.Key), generators = group.Select(g => g.Info.Name).ToArray() });
        }
        return list;
    }

    /// <summary>
    /// A serialize and deserialize round trip gives a full deep copy.
    /// </summary>
    private static IrDocument Clone(IrDocument ir) => IrJson.Deserialize(IrJson.Serialize(ir));

    /// <summary>
    /// A "generatorIds" array takes precedence over a comma string. For example, "a, b,,c" gives
    /// ["a","b","c"]. Empty array elements are dropped, and an empty array yields an empty list
    /// without an error.
    /// </summary>
    private static List<string> GeneratorIds(JsonObject? p)
    {
        if (p?["generatorIds"] is not JsonArray array)
            return Req(p, "generatorId").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return array.Select(x => x?.ToString() ?? string.Empty).Where(x => x.Length > 0).ToList();
    }

    /// <summary>
    /// Only JSON string values count; a number or a boolean under this name reads as null.
    /// </summary>
    private static string? Str(JsonObject? p, string name)
        => p?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// An empty string is treated the same as a missing value.
    /// </summary>
    private static string Req(JsonObject? p, string name)
        => Str(p, name) is { Length: > 0 } s ? s : throw new RpcException(-32602, $"Thiếu tham số '{name}'.");

    /// <summary>
    /// A value that is not a JSON boolean falls back to the default.
    /// </summary>
    private static bool Bool(JsonObject? p, string name, bool fallback)
        => p?[name] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    /// <summary>
    /// Copies the params serializer settings with indentation off.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(ParamsJson.Options) { WriteIndented = false };
}
