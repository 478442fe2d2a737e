/*
 * Calls RpcServer.Handle directly with JSON-RPC 2.0 request text and inspects the reply nodes,
 * with no process or pipe in between. The helpers give each request a rising id, check that the
 * reply echoes it, and then unwrap either the result or the error code. Server state lasts across
 * calls within a test. Ids returned by input.load, crs.transform, generate and ir.put are passed
 * to later calls such as appendTo, ir.get and export. The last test feeds RunAsync a line reader
 * to check that shutdown stops processing.
 */
using System.Text.Json.Nodes;
using DaldaVo.Jobs;
using DaldaVo.Licensing;
using Xunit;

namespace ajscore.Tests;

public class RpcTests
{
    // The same arguments Program.Rpc gives the server: the host gate (free) and the app gate factory.
    private readonly RpcServer _rpc = new(MiveliaCatalog.CreateDefault(), null,
        new FreeLicenseGate(LicensePolicy.HostAppCode), code => new ProcessLicenseGate(code));
    /// <summary>
    /// xUnit builds a new instance for each test, so both the id sequence and the server's stored
    /// inputs and IRs start fresh every time.
    /// </summary>
    private int _id;

    private JsonNode Call(string method, object? p = null)
    {
        // Anonymous parameter objects are serialized and reparsed into JsonNode; a null p sends
        // JSON null as params.
        var msg = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = p == null ? null : JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(p)) };
        var reply = _rpc.Handle(msg.ToJsonString())!;
        // Handle returns null only for a notification without an id, so the null-forgiving
        // operator holds for these calls.
        Assert.Equal(_id, (int)reply["id"]!);
        return reply;
    }

    /// <summary>
    /// On failure the method is called a second time to build the message, which reruns it and
    /// advances _id.
    /// </summary>
    private JsonNode Ok(string method, object? p = null) => Call(method, p)["result"] ?? throw new Xunit.Sdk.XunitException(Call(method, p).ToJsonString());

    private int Error(string method, object? p = null) => (int)Call(method, p)["error"]!["code"]!;

    [Fact]
    public void HandshakeCatalogResourcesFormats()
    {
        Assert.Equal("0.2.0", (string)Ok("handshake", new { irMajor = 0 })["irVersion"]!);
        // A major version other than 0 is rejected as an invalid request.
        Assert.Equal(-32600, Error("handshake", new { irMajor = 1 }));
        Assert.Equal(8, Ok("catalog.list").AsArray().Count);
        Assert.Single(Ok("catalog.list", new { query = "lưới tọa độ" }).AsArray());
        Assert.NotNull(Ok("catalog.get", new { generatorId = "survey.trien-diem" })["paramsSchema"]!["properties"]!["scale"]);
        Assert.Contains("survey-default.json", Ok("resources.list")["standards"]!.ToJsonString());
        Assert.True(Ok("formats.list").AsArray().Count > 5);
    }

    [Fact]
    public void InputCrsGenerateIrExportRead()
    {
        var dir = Cli.Dir();
        File.WriteAllText(Path.Combine(dir, "p.csv"), Cli.Points);
        var input = Ok("input.load", new { path = Path.Combine(dir, "p.csv") });
        Assert.Equal(10, (int)input["input"]!["pointCount"]!);
        Assert.Equal(2, (int)Ok("input.load", new { content = "P1,1,2,3\nP2,4,5,6" })["input"]!["pointCount"]!);
        // The transform produces a new inputId and leaves the original input in place for later
        // calls.
        var moved = Ok("crs.transform", new { inputId = (string)input["inputId"]!, from = "vn2000:105.5", to = "vn2000:105d45" });
        Assert.NotEqual((string)input["inputId"]!, (string)moved["inputId"]!);

        // With includeIr false the IR is left out of the reply, but it is still stored under irId.
        var first = Ok("generate", new { generatorId = "survey.trien-diem", inputId = (string)input["inputId"]!, includeIr = false });
        Assert.Null(first["ir"]);
        // appendTo builds on the stored IR, and source is attached only to the newly added group.
        // ir.get below still finds one group under the first id, so appending creates a new IR
        // instead of changing the old one.
        var second = Ok("generate", new { generatorIds = new[] { "survey.luoi-toa-do" }, inputId = (string)input["inputId"]!,
            appendTo = (string)first["irId"]!, source = new { file = "p.csv" } });
        var groups = second["ir"]!["groups"]!.AsArray();
        Assert.Equal(2, groups.Count);
        Assert.Null(groups[0]!["source"]);
        Assert.Equal("p.csv", (string)groups[1]!["source"]!["file"]!);
        Assert.Single(Ok("ir.get", new { irId = (string)first["irId"]! })["groups"]!.AsArray());

        // ir.put stores an IR supplied by the client and returns a fresh id that export can use.
        var put = Ok("ir.put", new { ir = second["ir"] });
        var dxf = Path.Combine(dir, "o.dxf");
        Assert.True((long)Ok("export", new { irId = (string)put["irId"]!, path = dxf, version = "R2010" })["bytes"]! > 0);
        var read = Ok("drawing.read", new { path = dxf });
        Assert.Equal(2, read["groups"]!.AsArray().Count);
        var dwg = Ok("dwg.fromDxf", new { dxf, dwg = Path.Combine(dir, "o.dwg") });
        Assert.True(File.Exists((string)dwg["path"]!));
    }

    [Fact]
    public void ParamsResolveReportsDerivedAndErrors()
    {
        var stair = Ok("params.resolve", new { generatorId = "arch.cau-thang", @params = new { } });
        Assert.True((bool)stair["ok"]!);
        Assert.NotEmpty(stair["derived"]!.AsArray());
        // Invalid params still come back as a result, not an RPC error. There are two errors:
        // scale 0 is below the minimum, and nope is not a known key.
        var bad = Ok("params.resolve", new { generatorId = "survey.luoi-toa-do", @params = new { scale = 0, nope = 1 } });
        Assert.False((bool)bad["ok"]!);
        Assert.Equal(2, bad["errors"]!.AsArray().Count);
    }

    [Fact]
    public void LicenseMethodsAndStairRefusal()
    {
        Assert.True((bool)Ok("license.status")["licensed"]!);
        Assert.False((bool)Ok("license.activate", new { appCode = "THA", key = "K" })["licensed"]!);
        Assert.False((bool)Ok("license.deactivate", new { appCode = "THA" })["licensed"]!);
        var list = Ok("license.list").AsArray();
        // The list shows the host gate first, then each app gate that has been touched.
        Assert.Equal(["DALDAVO", "THA"], list.Select(e => (string)e!["code"]!));
        // The licence refusal seen in the CLI surfaces here as error code -32010.
        Assert.Equal(-32010, Error("generate", new { generatorId = "arch.cau-thang" }));
    }

    [Fact]
    public void ProtocolErrorsNotificationsAndShutdown()
    {
        // Unparseable text gives -32700, and a request without a method gives -32600.
        Assert.Equal(-32700, (int)_rpc.Handle("{oops")!["error"]!["code"]!);
        Assert.Equal(-32600, (int)_rpc.Handle("{\"id\":1}")!["error"]!["code"]!);
        // A message with no id is a notification, so no reply is produced.
        Assert.Null(_rpc.Handle("{\"method\":\"catalog.list\"}"));
        Assert.Equal(-32601, Error("nope"));
        Assert.Equal(-32602, Error("catalog.get"));
        Assert.Equal(-32000, Error("catalog.get", new { generatorId = "x.y" }));

        var output = new StringWriter();
        // After shutdown the loop stops, so the handshake on the second line gets no reply and
        // only one output line appears.
        _rpc.RunAsync(new StringReader("{\"id\":1,\"method\":\"shutdown\"}\n{\"id\":2,\"method\":\"handshake\"}\n"), output).Wait();
        Assert.Single(output.ToString().Trim().Split('\n'));
    }
}
