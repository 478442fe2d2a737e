/*
 * Parses a command-line verb and dispatches it to a handler that writes results to stdout and
 * diagnostics to stderr, mapping failures to exit codes. Point files for inspect, generate and crs
 * all go through LoadPoints, which reads column, sheet, format and optional coordinate-conversion
 * options from the same argument array. Generate, read and mcp build a licence guard through
 * ProcessGuard, and rpc builds its own gate from the same app code. Generate and read check the
 * guard before writing anything. Arguments are read by position with Arg and by name with
 * Option/Options, which scan the whole array, so options may appear anywhere after the verb.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaVo.Core;
using DaldaVo.Core.Crs;
using DaldaVo.Import;
using DaldaVo.IO.ACadSharp;
using DaldaVo.IR;
using DaldaVo.Jobs;
using DaldaVo.Mcp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>Lõi xử lý daldaVo: CLI, MCP server và JSON-RPC qua stdio.</summary>
static class Program
{
    /// <summary>
    /// The verb is matched after lowercasing, so "GENERATE" works. No arguments or an unknown verb
    /// prints help and returns 0. Exit codes are 1 for the listed input and IO exceptions, 2 from
    /// inspect when data has errors, and 3 for a LicenseException. Any other exception type is not
    /// caught here.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        // One catalog instance is created and passed to every command that resolves generators,
        // including the long-running servers.
        var catalog = MiveliaCatalog.CreateDefault();
        try
        {
            // With no arguments, FirstOrDefault gives null, the null-conditional yields null, and
            // the switch falls to Help.
            return args.FirstOrDefault()?.ToLowerInvariant() switch
            {
                "catalog" => ListCatalog(catalog, args.ElementAtOrDefault(1)),
                "schema" => PrintSchema(catalog, Arg(args, 1, "generatorId|ir")),
                "inspect" => Inspect(Arg(args, 1, "file"), args),
                "generate" => Generate(catalog, args),
                "read" => ReadFile(Arg(args, 1, "file.dwg|dxf"), args),
                "crs" => Crs(args),
                "resources" => Resources(args),
                "mcp" => await McpServer(catalog, args),
                "rpc" => await Rpc(catalog, args),
                "license" => License(args),
                "version" or "--version" =>
                    Print($"ajscore {typeof(MiveliaCatalog).Assembly.GetName().Version} (MIVELIA-IR {IrJson.Version})"),
                _ => Help()
            };
        }
        catch (Exception e) when (e is GeneratorException or ArgumentException
            or KeyNotFoundException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await Console.Error.WriteLineAsync($"Lỗi: {e.Message}");
            return 1;
        }
        catch (LicenseException e)
        {
            await Console.Error.WriteLineAsync($"Bản quyền: {e.Message}");
            return 3;
        }
    }

    /// <summary>
    /// AppCode toàn cục của process (xem docs/RPC.md §3): bản Release luôn dùng DALDAVO.
    /// </summary>
    internal static string? GlobalAppCode(string[] a) => "DALDAVO";

    /// <summary>License của MCP/RPC theo process (xem docs/RPC.md §3). Bản Release: trọn bộ, không tắt.</summary>
    internal static LicenseGuard? ProcessGuard(string[] a)
    {
        // GlobalAppCode returns a constant, so a guard is always built here. The second argument
        // is a factory that creates a process gate for whatever app code is requested later.
        var code = GlobalAppCode(a);
        return code == null ? null : new LicenseGuard(ProcessGate(code), app => new DaldaVo.Licensing.ProcessLicenseGate(app));
    }

    /// <summary>Cổng license cho một AppCode: DALDAVO (trọn bộ) hoặc FREEDWG/FREESURVEY (tier miễn phí).</summary>
    internal static ILicenseGate ProcessGate(string code) =>
        LicensePolicy.IsFree(code) ? new FreeLicenseGate(code) : new DaldaVo.Licensing.MiveliaLicenseGate(code);

    /// <summary>
    /// `ajscore license status|activate|deactivate` — trạng thái bản quyền cho desktop (JSON);
    /// cùng chính sách với MCP/RPC.
    /// </summary>
    static int License(string[] a)
    {
        // Arg throws when the action is missing or starts with "--". An unrecognised action
        // reaches the default arm below and throws with usage text.
        var action = Arg(a, 1, "status|activate|deactivate").ToLowerInvariant();
        // An empty --app value counts as absent and falls back to DALDAVO.
        var gate = ProcessGate(Option(a, "--app") is { Length: > 0 } app ? app : "DALDAVO");
        // Activate fails before calling the gate when --key is absent or empty. Status passes
        // online=true only when the literal "--online" appears anywhere in the arguments.
        var state = action switch
        {
            "status" => gate.Check(online: a.Contains("--online")),
            "activate" => gate.Activate(Option(a, "--key") is { Length: > 0 } k
                ? k : throw new ArgumentException("Thiếu --key.")),
            "deactivate" => gate.Deactivate(),
            _ => throw new ArgumentException(
                "Dùng: ajscore license status|activate|deactivate --app <AppCode> [--key …] [--online]")
        };
        Console.WriteLine(JsonSerializer.Serialize(state, LicensePolicy.Json));
        return 0;
    }

    /// <summary>
    /// The query is null when no second argument is given. Id and category are left-aligned in 24-
    /// and 12-character columns.
    /// </summary>
    static int ListCatalog(GeneratorCatalog catalog, string? query)
    {
        foreach (var gen in catalog.Search(query))
            Console.WriteLine($"{gen.Info.Id,-24} {gen.Info.Category,-12} {gen.Info.Name}");
        return 0;
    }

    static int PrintSchema(GeneratorCatalog catalog, string target)
    {
        // "ir" is compared case-insensitively and selects the IR document schema. Any other value
        // is treated as a generator id.
        var schema = target.Equals("ir", StringComparison.OrdinalIgnoreCase)
            ? IrJson.GetSchema(typeof(IrDocument))
            : catalog.Get(target).GetParamsSchema();
        return Print(schema.ToJsonString(ParamsJson.Options));
    }

    /// <summary>Kiểm tra file điểm đo: in tóm tắt JSON, trả 2 nếu có lỗi dữ liệu.</summary>
    static int Inspect(string file, string[] a)
    {
        var points = LoadPoints(file, a);
        Console.WriteLine(JsonSerializer.Serialize(InputSummary.From(points, 5), ParamsJson.Options));
        // Only Error-severity issues change the exit code. A file with warnings alone still
        // returns 0.
        return points.Issues.Any(i => i.Severity == IssueSeverity.Error) ? 2 : 0;
    }

    static int Generate(GeneratorCatalog catalog, string[] a)
    {
        // Empty and blank entries are dropped, so "a, b,,c" yields the ids a, b and c.
        var ids = Arg(a, 1, "generatorId[,generatorId...]")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var outputs = Options(a, "--out").ToList();
        var irOutput = Option(a, "--ir");
        // Option keeps only the last --ir, and it is exported after all --out files.
        if (irOutput != null) outputs.Add(irOutput);
        if (outputs.Count == 0) throw new ArgumentException("Cần ít nhất một --out <file.dxf|.dwg|.svg|.png> hoặc --ir <file.json>.");

        var paramsFile = Option(a, "--params");
        // A params file whose root is not a JSON object, such as an array, becomes an empty
        // object.
        var parameters = paramsFile != null
            ? JsonNode.Parse(File.ReadAllText(paramsFile)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        foreach (var set in Options(a, "--set"))
        {
            // The key is the text before the first '=' and the value is everything after it. eq <=
            // 0 rejects both a missing '=' and an empty key like "=5".
            var eq = set.IndexOf('=');
            if (eq <= 0) throw new ArgumentException($"--set cần dạng khoa=giatri, nhận '{set}'.");
            var val = set[(eq + 1)..];
            JsonNode? node;
            // The value is tried as JSON first, so "width=2.5" stores a number and "on=true" a
            // boolean. "name=abc" fails to parse and is stored as the string "abc". Later --set
            // entries overwrite earlier ones and keys from the params file.
            try { node = JsonNode.Parse(val); }
            catch (JsonException) { node = JsonValue.Create(val); } // chuỗi không phải JSON hợp lệ
            parameters[set[..eq]] = node;
        }

        // license trước khi có tác dụng: bị chặn rõ ràng, không âm thầm ghi đè
        var guard = ProcessGuard(a);
        // Resolving every id through catalog.Get and checking each output happens before input is
        // read or anything is written, so a blocked request leaves no files behind.
        guard?.RequireGenerators(ids.Select(catalog.Get));
        foreach (var output in outputs) guard?.RequireOutput(output);

        var input = Option(a, "--input");
        SurveyPointSet? points = null;
        if (input != null)
        {
            points = LoadPoints(input, a);
            foreach (var issue in points.Issues)
                Console.Error.WriteLine($"[{issue.Severity}] {(issue.Line is { } ln ? $"dòng {ln}: " : "")}{issue.Message}");
            // The point count is known only after loading, so this check comes after LoadPoints
            // rather than with the checks above.
            guard?.RequirePoints(points.Points.Count);
        }

        var context = new GenerateContext
        {
            Points = points,
            Resources = ResourceSetup.FromDirectories(Options(a, "--resources"))
        };

        var result = GenerationRunner.Run(catalog, ids, parameters, context);
        foreach (var w in result.Warnings) Console.Error.WriteLine($"[Warning] {w}");

        // The engine defaults to "acadsharp" and the DWG version to AcadWriter.DefaultVersion. The
        // same options apply to every output.
        var options = new ExportOptions(Option(a, "--engine") ?? "acadsharp", Option(a, "--version") ?? AcadWriter.DefaultVersion);
        foreach (var output in outputs)
        {
            Exporter.Export(result.Document, output, options: options);
            Console.WriteLine($"Đã ghi {output}");
        }

        // Prints a line such as "12 đối tượng: Line=10, Text=2" built from the per-type counts.
        var summary = IrSummary.From(result.Document);
        Console.WriteLine($"{summary.EntityCount} đối tượng: {string.Join(", ",
            summary.ByType.Select(kv => $"{kv.Key}={kv.Value}"))}");
        return 0;
    }

    /// <summary>Đọc bản vẽ DWG/DXF → IR: ghi ra các --out, in tóm tắt, tên block và tham số group (JSON).</summary>
    static int ReadFile(string file, string[] a)
    {
        // Every --out path is checked against the licence before the drawing is opened.
        var guard = ProcessGuard(a);
        foreach (var output in Options(a, "--out")) guard?.RequireOutput(output);

        var (document, warnings) = DrawingLoader.Read(file);
        foreach (var w in warnings) Console.Error.WriteLine($"[Warning] {w}");

        foreach (var output in Options(a, "--out"))
        {
            // The engine is fixed to "acadsharp" here, so --engine has no effect on this verb.
            Exporter.Export(document, output, options: new ExportOptions("acadsharp", Option(a, "--version") ?? AcadWriter.DefaultVersion));
            Console.WriteLine($"Đã ghi {output}");
        }

        // The JSON holds the IR summary, the block names and the group parameters reported by
        // DrawingLoader.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            Summary = IrSummary.From(document),
            Blocks = document.Blocks.Select(b => b.Name),
            Groups = DrawingLoader.Groups(document)
        }, ParamsJson.Options));
        return 0;
    }

    /// <summary>
    /// JSON-RPC 2.0 qua stdio (desktop) — protocol, trạng thái phiên và policy đều sống trong
    /// DaldaVo.Jobs.RpcServer (xem docs/RPC.md).
    /// </summary>
    static async Task<int> Rpc(GeneratorCatalog catalog, string[] a)
    {
        // UTF-8 cho cả hai chiều: stdin/stdout mặc định theo code page Windows (cp1258 ở tiếng Việt)
        var utf8 = new UTF8Encoding(false);
        using var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
        // The encoding is created without a BOM, so the first bytes on stdout belong to the first
        // response. await using flushes and closes the writer after RunAsync returns.
        await using var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8);
        var startup = GlobalAppCode(a);
        var startupGate = startup == null ? null : ProcessGate(startup);
        // The gate factory is supplied only when a startup gate exists, so both are either set or
        // null together.
        var server = new RpcServer(catalog, ResourceSetup.FromDirectories(Options(a, "--resources")),
            startupGate, startupGate == null ? null : code => new DaldaVo.Licensing.ProcessLicenseGate(code));
        // Returns when RunAsync completes, and the exit code is then always 0.
        await server.RunAsync(stdin, stdout);
        return 0;
    }

    /// <summary>MCP server qua stdio: model khám phá và tạo bản vẽ chỉ bằng tool + JSON Schema (xem docs/MCP.md).</summary>
    static async Task<int> McpServer(GeneratorCatalog catalog, string[] a)
    {
        var roots = Options(a, "--root").ToList();
        // With no --root, file access is limited to the working directory the process started in.
        if (roots.Count == 0) roots.Add(Environment.CurrentDirectory);
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // Trace is the lowest level, so every log message goes to stderr and stdout stays free for
        // the stdio transport.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = Microsoft.Extensions.Logging.LogLevel.Trace);
        // A single context holds the catalog, the session store, root-limited file access,
        // resources and the licence guard, and it is shared by all tool calls.
        builder.Services.AddSingleton(new MiveliaMcpContext(
            catalog, new SessionStore(), new LocalFileAccess(new PathPolicy(roots)),
            ResourceSetup.FromDirectories(Options(a, "--resources")), null, ProcessGuard(a)));
        builder.Services.AddMcpServer(o =>
        {
            // This server version string is fixed and separate from the assembly version printed
            // by the version verb.
            o.ServerInfo = new ModelContextProtocol.Protocol.Implementation { Name = "ajscore", Version = "0.2.0" };
            o.ServerInstructions = MiveliaTools.Instructions;
        }).WithStdioServerTransport().WithTools<MiveliaTools>();
        await builder.Build().RunAsync();
        return 0;
    }

    /// <summary>
    /// Liệt kê tài nguyên theo scope (docs/MCP.md §6), cùng cấu hình thư viện như generate/mcp.
    /// </summary>
    static int Resources(string[] a)
    {
        var provider = ResourceSetup.FromDirectories(Options(a, "--resources"));
        // Each scope is printed as a header line followed by its ids, indented by two spaces.
        foreach (var (scope, ids) in ResourceSetup.List(provider))
        {
            Console.WriteLine($"{scope}:");
            foreach (var id in ids) Console.WriteLine($"  {id}");
        }
        return 0;
    }

    /// <summary>
    /// Chuyển đổi điểm giữa hai hệ (xem docs/CRS.md): một cặp số hoặc cả file input → CSV kèm tên,
    /// mã điểm được giữ nguyên.
    /// </summary>
    static int Crs(string[] a)
    {
        // The source system is the second argument and the target the third. Both are parsed
        // before choosing between file mode and single-point mode.
        var transformer = new CoordinateTransformer(
            CoordinateSystem.Parse(Arg(a, 1, "from")), CoordinateSystem.Parse(Arg(a, 2, "to")));

        if (Option(a, "--input") is { } input)
        {
            // LoadPoints skips its own --from/--to step for this verb, so only this transformer is
            // applied.
            var pointSet = SurveyPointSetCrs.Transform(LoadPoints(input, a), transformer);
            var csv = new StringBuilder("name,north,east,elev,code\n");
            foreach (var p in pointSet.Points)
                csv.Append(CultureInfo.InvariantCulture, $"{p.Name},{p.North:F6},{p.East:F6},{p.Elevation:F3},{p.Code}\n");
            if (Option(a, "--out") is { } outFile)
            {
                File.WriteAllText(outFile, csv.ToString());
                Console.WriteLine($"Đã ghi {outFile} ({pointSet.Points.Count} điểm, {transformer.From} → {transformer.To})");
            }
            else Console.Write(csv);
            return 0;
        }

        // Arg only rejects values that start with "--", so a negative coordinate such as "-5.2" is
        // accepted. Invariant parsing reads "10.5" the same way whatever the system locale.
        var (x, y) = transformer.Transform(
            double.Parse(Arg(a, 3, "A"), CultureInfo.InvariantCulture),
            double.Parse(Arg(a, 4, "B"), CultureInfo.InvariantCulture));
        return Print(string.Create(CultureInfo.InvariantCulture, $"{x:F6} {y:F6}"));
    }

    /// <summary>
    /// Đọc file điểm đo (xem docs/TRAC_DIA_IO.md). Có cả `--from` và `--to` thì chuyển hệ ngay khi nạp,
    /// trừ lệnh `crs` (tự chuyển hệ).
    /// </summary>
    static SurveyPointSet LoadPoints(string file, string[] a)
    {
        // X is treated as north unless --x-east is present.
        var options = new CsvPointOptions
        {
            Sheet = Option(a, "--sheet"),
            Format = Option(a, "--format"),
            XIsNorth = !a.Contains("--x-east")
        };
        // Columns are overridden only when --columns is given. Otherwise the CsvPointOptions
        // default applies.
        if (Option(a, "--columns") is { } spec) options.Columns = spec;
        var points = InputLoader.LoadPoints(file, options);

        // chuyển hệ một bước ở đây; lệnh crs tự chuyển nên bỏ qua
        if (Option(a, "--from") is { } from && Option(a, "--to") is { } to
            && a.FirstOrDefault() != "crs")
            points = SurveyPointSetCrs.Transform(points, new CoordinateTransformer(
                CoordinateSystem.Parse(from), CoordinateSystem.Parse(to)));
        return points;
    }

    /// <summary>
    /// For "schema --out x", index 1 is "--out", so this throws "Thiếu tham số
    /// &lt;generatorId|ir&gt;" instead of treating the flag as a value.
    /// </summary>
    static string Arg(string[] a, int i, string name) =>
        a.ElementAtOrDefault(i) is { } v && !v.StartsWith("--", StringComparison.Ordinal) ? v : throw new ArgumentException($"Thiếu tham số <{name}>.");

    /// <summary>
    /// The last occurrence wins, so "--engine a --engine b" gives "b". Null means the option is
    /// absent.
    /// </summary>
    static string? Option(string[] a, string name) => Options(a, name).LastOrDefault();

    static IEnumerable<string> Options(string[] a, string name)
    {
        // The loop stops one element before the end, so a trailing flag with no value yields
        // nothing. Names match case-insensitively, and the following element is taken even if it
        // starts with "--".
        for (var i = 0; i < a.Length - 1; i++)
            if (a[i].Equals(name, StringComparison.OrdinalIgnoreCase)) yield return a[i + 1];
    }

    /// <summary>
    /// Always returns 0, so handlers can end with "return Print(...)".
    /// </summary>
    static int Print(string s) { Console.WriteLine(s); return 0; }

    /// <summary>
    /// Help returns 0 through Print, so an unknown verb does not count as a failure.
    /// </summary>
    static int Help() => Print("""
        ajscore - lõi xử lý daldaVo

        Cách dùng:
          ajscore catalog [từ khóa]                    Liệt kê/tìm generator
          ajscore schema <generatorId|ir>             In JSON Schema
          ajscore inspect <file> [tùy chọn input]     Kiểm tra file điểm đo
          ajscore generate <id>[,<id>...] [--input <file>] [tùy chọn input]
                  [--params p.json] [--set khoa=giatri ...] [--resources <thư mục> ...]
                  --out <file.dxf|.dwg|.svg|.png> ... [--ir <file.json>]
                  [--engine acadsharp|netdxf] [--version R2000..R2018]
          ajscore read <file.dwg|.dxf> [--out <file> ...]   Đọc bản vẽ → IR, tóm tắt, tham số group
          ajscore crs <from> <to> <A> <B>             Chuyển một điểm (North East hoặc Lat Lon)
          ajscore crs <from> <to> --input <file> [--out out.csv]
          ajscore resources [--resources <thư mục>]   Liệt kê chuẩn và thư viện ký hiệu
          ajscore mcp [--root <thư mục> ...] [--resources <thư mục> ...]   MCP server qua stdio
          ajscore rpc [--resources <thư mục> ...] [--license DALDAVO]   JSON-RPC qua stdio cho daldaVo-desktop (docs/RPC.md)
          (bản Release luôn kiểm tra bản quyền DALDAVO ở mọi lệnh; --license chỉ có tác dụng ở bản Debug)
          ajscore license status|activate|deactivate --app <AppCode> [--key …] [--online]   bản quyền một AppCode (JSON)
          ajscore version

        Tùy chọn input: --columns name,north,east,elev,code  --sheet <tên sheet Excel>
                        --format A6|A5|A4a|A4b|A4c|A3a|A3b|A3c|A2|Auto  --x-east (X là Đông, Y là Bắc)
                        --from <hệ> --to <hệ>  (vd --from vn2000:105.5 --to vn2000:105d45)
        Định dạng input: .csv .txt .dat .xyz .asc, .xlsx, .gsi (Leica), .xml (LandXML)
        Hệ tọa độ: wgs84, vn2000geo, utm:48n, vn2000:<KTT>[:3|6]
        """);
}
