/*
 * Drives the command-line program through Cli.Run and checks each subcommand's exit code, standard
 * output and standard error. Subcommands cover catalog, schema, version, inspect, generate, read,
 * crs, resources and license. Tests that need files get their own directory from Cli.Dir and write
 * Cli.Points into it, so no test depends on another's files. Exit codes distinguish outcomes: 0
 * for success, 1 for usage errors starting with "Lỗi: ", 2 for bad input data in inspect, and 3
 * when a licence gate refuses a generator.
 */
using System.Text.Json;
using Xunit;

namespace ajscore.Tests;

public class ProgramTests
{
    [Fact]
    public void CatalogSchemaVersionAndHelp()
    {
        // With no query the catalog prints one line per generator, and eight lines matches the
        // eight entries the RPC catalog.list test counts.
        var (code, all, _) = Cli.Run("catalog");
        Assert.Equal(0, code);
        Assert.Equal(8, all.Trim().Split('\n').Length);
        // Queries with and without diacritics must print identical output, so matching ignores
        // accents. The query selects survey.duong-dong-muc but not survey.trien-diem.
        var folded = Cli.Run("catalog", "dong muc").Out;
        Assert.Equal(folded, Cli.Run("catalog", "đồng mức").Out);
        Assert.Contains("survey.duong-dong-muc", folded);
        Assert.DoesNotContain("survey.trien-diem", folded);

        // The grid generator's scale has minimum 1, which is why scale=0 is reported as an error
        // by params.resolve in the RPC tests.
        var schema = JsonDocument.Parse(Cli.Run("schema", "survey.luoi-toa-do").Out).RootElement.GetProperty("properties");
        Assert.Equal(1, schema.GetProperty("scale").GetProperty("minimum").GetDouble());
        Assert.True(schema.TryGetProperty("minNorth", out _));
        Assert.Contains("\"entities\"", Cli.Run("schema", "ir").Out);

        Assert.StartsWith("ajscore ", Cli.Run("version").Out);
        // Calling with no arguments and calling with an unknown command both print the usage text.
        Assert.Contains("Cách dùng", Cli.Run().Out);
        Assert.Contains("Cách dùng", Cli.Run("nothing").Out);
    }

    [Fact]
    public void InspectExitsTwoOnDataErrors()
    {
        var dir = Cli.Dir();
        File.WriteAllText(Path.Combine(dir, "ok.csv"), Cli.Points);
        // The second row has a non-numeric north value. It gives exit 2 and an "error" object in
        // the JSON output, not the exit 1 of a usage error.
        File.WriteAllText(Path.Combine(dir, "bad.txt"), "P1 580000 1200000 5\nP2 580010 oops 6\n");
        var (code, json, _) = Cli.Run("inspect", Path.Combine(dir, "ok.csv"));
        Assert.Equal(0, code);
        Assert.Equal(10, JsonDocument.Parse(json).RootElement.GetProperty("pointCount").GetInt32());
        var bad = Cli.Run("inspect", Path.Combine(dir, "bad.txt"), "--columns", "name,east,north,elev");
        Assert.Equal(2, bad.Code);
        Assert.Contains("\"error\"", bad.Out);
    }

    [Fact]
    public void GenerateThenReadShowsGroupsAndParams()
    {
        var dir = Cli.Dir();
        var input = Path.Combine(dir, "p.csv");
        File.WriteAllText(input, Cli.Points);
        string F(string n) => Path.Combine(dir, n);
        // A single run feeds five generators into one drawing and writes it to four formats, plus
        // the intermediate JSON via --ir. R2000 is the version whose "AC1015" header code is
        // checked in the DXF below.
        var (code, output, err) = Cli.Run("generate", "survey.trien-diem,survey.dia-vat,survey.duong-dong-muc,survey.luoi-toa-do,survey.khung-ban-do",
            "--input", input, "--set", "scale=1000", "--set", "interval=1", "--out", F("a.dxf"), "--out", F("a.svg"),
            "--out", F("a.png"), "--out", F("a.dwg"), "--ir", F("a.json"), "--version", "R2000");
        Assert.True(code == 0, err);
        // The run still exits 0 when a "[Warning]" line appears on standard error.
        Assert.Contains("[Warning]", err);
        Assert.All(new[] { "a.dxf", "a.svg", "a.png", "a.dwg", "a.json" }, n => Assert.True(new FileInfo(F(n)).Length > 0, n));
        Assert.Contains("AC1015", File.ReadAllText(F("a.dxf")));

        Assert.Equal(0, Cli.Run("generate", "survey.trien-diem", "--input", input, "--out", F("n.dxf"), "--engine", "netdxf").Code);

        var read = Cli.Run("read", F("a.dwg"), "--out", F("b.svg"));
        Assert.Equal(0, read.Code);
        // Output from read has text before the JSON, so it is sliced from the first '{'. There is
        // one group per generator, and each group keeps its params, so scale=1000 comes back from
        // the DWG.
        var groups = JsonDocument.Parse(read.Out[read.Out.IndexOf('{')..]).RootElement.GetProperty("groups");
        Assert.Equal(5, groups.GetArrayLength());
        Assert.Contains(groups.EnumerateArray(), g => g.GetProperty("generatorId").GetString() == "survey.luoi-toa-do"
            && g.GetProperty("params").GetProperty("scale").GetDouble() == 1000);
        Assert.True(File.Exists(F("b.svg")));
    }

    [Fact]
    public void CrsPointAndFile()
    {
        var (code, xy, _) = Cli.Run("crs", "wgs84", "utm:48n", "21.0285", "105.8542");
        Assert.Equal(0, code);
        // The first printed coordinate starts with 2325539.2.
        Assert.StartsWith("2325539.2", xy);
        var dir = Cli.Dir();
        File.WriteAllText(Path.Combine(dir, "p.csv"), Cli.Points);
        var file = Cli.Run("crs", "vn2000:105.5", "vn2000:105d45", "--input", Path.Combine(dir, "p.csv"), "--out", Path.Combine(dir, "o.csv"));
        Assert.Equal(0, file.Code);
        var lines = File.ReadAllLines(Path.Combine(dir, "o.csv"));
        // Ten points plus one header row give 11 lines. The last two columns, "10.000" and "MOC",
        // come through unchanged on the first data row.
        Assert.Equal(11, lines.Length);
        Assert.EndsWith(",10.000,MOC", lines[1]);
    }

    [Fact]
    public void ResourcesFromUserFolderAddOrReplace()
    {
        var dir = Cli.Dir();
        Directory.CreateDirectory(Path.Combine(dir, "standards"));
        File.WriteAllText(Path.Combine(dir, "standards", "rieng.json"), "{}");
        // Files in the folder's standards directory are listed next to the built-in
        // survey-default.json, each indented by two spaces.
        var (code, text, _) = Cli.Run("resources", "--resources", dir);
        Assert.Equal(0, code);
        Assert.Contains("  survey-default.json", text);
        Assert.Contains("  rieng.json", text);
    }

    [Fact]
    public void LicenseHostIsFreeAndAppsAreRefused()
    {
        var host = JsonDocument.Parse(Cli.Run("license", "status").Out).RootElement;
        Assert.True(host.GetProperty("licensed").GetBoolean());
        // With an invalid key for app THA, the command still exits 0 but reports licensed false.
        var app = Cli.Run("license", "activate", "--app", "THA", "--key", "ABC");
        Assert.Equal(0, app.Code);
        Assert.False(JsonDocument.Parse(app.Out).RootElement.GetProperty("licensed").GetBoolean());

        var dir = Cli.Dir();
        // arch.cau-thang is gated by app THA, so generate exits 3, names the app on standard error
        // and writes no output file.
        var stair = Cli.Run("generate", "arch.cau-thang", "--out", Path.Combine(dir, "s.dxf"));
        Assert.Equal(3, stair.Code);
        Assert.Contains("THA", stair.Err);
        Assert.False(File.Exists(Path.Combine(dir, "s.dxf")));
    }

    [Theory]
    [InlineData("Thiếu tham số <file>", "inspect")]
    [InlineData("Không có generator 'x.y'", "generate", "x.y", "--out", "o.svg")]
    [InlineData("không thuộc generator nào: foo", "generate", "survey.luoi-toa-do", "--set", "foo=1", "--out", "o.svg")]
    [InlineData("Không hiểu hệ tọa độ 'abc'", "crs", "abc", "wgs84", "1", "2")]
    [InlineData("Cần ít nhất một --out", "generate", "survey.luoi-toa-do")]
    public void ErrorsExitOne(string message, params string[] args)
    {
        // Every row must exit 1 with the "Lỗi: " prefix and contain its own message fragment.
        var (code, _, err) = Cli.Run(args);
        Assert.Equal(1, code);
        Assert.StartsWith("Lỗi: ", err);
        Assert.Contains(message, err);
    }
}
