/*
 * Starts the ajscore MCP server as a child process with a temp root and drives it through the tool
 * calls a client would make. The calls run from search and catalog lookups through loading input,
 * CRS transform, generate and append, to preview, export and reading the drawing back. Ok and
 * Fails pull the text content from each result, asserting success or error. The second test checks
 * that failing calls carry their message and that the server still answers afterwards.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace ajscore.Tests;

public class McpTests
{
    /// <summary>Starts `ajscore mcp --root dir` as a process, as a client of the server would.</summary>
    private static Task<McpClient> Start(string root) => McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
    {
        Name = "ajscore",
        Command = "dotnet",
        Arguments = [Path.Combine(AppContext.BaseDirectory, "ajscore.dll"), "mcp", "--root", root],
    }));

    /// <summary>
    /// Joins every text block, fails with that text if the call reports an error, and parses it as
    /// JSON.
    /// </summary>
    private static async Task<JsonElement> Ok(McpClient c, string tool, Dictionary<string, object?> args)
    {
        var r = await c.CallToolAsync(tool, args);
        var text = string.Concat(r.Content.OfType<TextContentBlock>().Select(t => t.Text));
        Assert.True(r.IsError != true, text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// The text is returned so the caller can check the error message.
    /// </summary>
    private static async Task<string> Fails(McpClient c, string tool, Dictionary<string, object?> args)
    {
        var r = await c.CallToolAsync(tool, args);
        Assert.True(r.IsError);
        return string.Concat(r.Content.OfType<TextContentBlock>().Select(t => t.Text));
    }

    [Fact]
    public async Task WholeFlow()
    {
        var root = Cli.Dir();
        File.WriteAllText(Path.Combine(root, "p.csv"), Cli.Points);
        await using var c = await Start(root);
        Assert.Contains("catalog_search", c.ServerInstructions);
        var tools = await c.ListToolsAsync();
        // The server lists 9 tools.
        Assert.Equal(9, tools.Count);
        Assert.True(tools.Single(t => t.Name == "generate").JsonSchema.GetProperty("properties").TryGetProperty("generatorId", out _));

        // Search ignores Vietnamese diacritics: both spellings give identical JSON.
        Assert.Equal(
            (await Ok(c, "catalog_search", new() { ["query"] = "đồng mức" })).GetRawText(),
            (await Ok(c, "catalog_search", new() { ["query"] = "dong muc" })).GetRawText());
        Assert.True((await Ok(c, "catalog_get", new() { ["generatorId"] = "survey.dia-vat" })).TryGetProperty("schema", out _));
        Assert.Contains("survey-default.json", (await Ok(c, "resources_list", new())).GetRawText());

        // The path is relative to the root folder passed with --root.
        var input = await Ok(c, "input_load", new() { ["path"] = "p.csv" });
        Assert.Equal(10, input.GetProperty("summary").GetProperty("pointCount").GetInt32());
        // Inline content is parsed with the given format instead of a file.
        var inline = await Ok(c, "input_load", new() { ["content"] = "1 P1 1200000 580000\n2 P2 1200010 580010", ["format"] = "A4c" });
        Assert.Equal(2, inline.GetProperty("summary").GetProperty("pointCount").GetInt32());
        var inputId = input.GetProperty("inputId").GetString();
        // The transform yields a new inputId and leaves the source input in place.
        Assert.NotEqual(inputId, (await Ok(c, "crs_transform", new() { ["inputId"] = inputId, ["from"] = "vn2000:105.5", ["to"] = "wgs84" })).GetProperty("inputId").GetString());

        // A comma-separated generatorId runs both generators into one result.
        var first = await Ok(c, "generate", new() { ["generatorId"] = "survey.trien-diem,survey.dia-vat", ["inputId"] = inputId,
            ["parameters"] = new Dictionary<string, object> { ["scale"] = 1000 } });
        // appendTo adds the frame to the earlier result, so the entity count grows.
        var more = await Ok(c, "generate", new() { ["generatorId"] = "survey.khung-ban-do", ["inputId"] = inputId,
            ["appendTo"] = first.GetProperty("irId").GetString() });
        Assert.True(more.GetProperty("summary").GetProperty("entityCount").GetInt32() > first.GetProperty("summary").GetProperty("entityCount").GetInt32());
        var irId = more.GetProperty("irId").GetString();

        var preview = await c.CallToolAsync("preview", new Dictionary<string, object?> { ["irId"] = irId, ["width"] = 300, ["height"] = 200 });
        // Preview returns exactly one block, a PNG image.
        var image = Assert.IsType<ImageContentBlock>(Assert.Single(preview.Content));
        Assert.Equal("image/png", image.MimeType);

        foreach (var name in new[] { "o.dxf", "o.svg", "o.json" })
            Assert.True((await Ok(c, "export", new() { ["irId"] = irId, ["path"] = name })).GetProperty("bytes").GetInt64() > 0);
        // Writing an existing path fails unless overwrite is true.
        Assert.Contains("đã tồn tại", await Fails(c, "export", new() { ["irId"] = irId, ["path"] = "o.dxf" }));
        await Ok(c, "export", new() { ["irId"] = irId, ["path"] = "o.dxf", ["overwrite"] = true });
        // Paths outside the allowed folders are refused.
        Assert.Contains("ngoài các thư mục", await Fails(c, "export", new() { ["irId"] = irId, ["path"] = "/tmp/x.dxf" }));

        var read = await Ok(c, "drawing_read", new() { ["path"] = "o.dxf" });
        // Reading the DXF back finds 3 groups, one per generator run.
        Assert.Equal(3, read.GetProperty("groups").GetArrayLength());
    }

    [Fact]
    public async Task ToolErrorsCarryTheMessageAndServerKeepsServing()
    {
        var root = Cli.Dir();
        await using var c = await Start(root);
        // A tool error comes back as a result carrying the message, and the same client keeps
        // calling afterwards.
        Assert.Contains("ngoài các thư mục", await Fails(c, "input_load", new() { ["path"] = "/etc/hosts" }));
        Assert.Contains("x.y", await Fails(c, "catalog_get", new() { ["generatorId"] = "x.y" }));
        // The stair generator's failure message contains "THA".
        Assert.Contains("THA", await Fails(c, "generate", new() { ["generatorId"] = "arch.cau-thang" }));
        // An empty search returns all 8 catalog entries.
        Assert.Equal(8, (await Ok(c, "catalog_search", new())).GetArrayLength());
    }
}
