/*
 * Drives the survey generators through a catalog with the survey module added, feeding them
 * Site(): 25 coded points on a plane slope. Each test builds a GenerateContext (points, and
 * sometimes a resource folder) and checks the entities, layers, blocks and warnings. The checks
 * cover point plotting, features by code, a coordinate grid, a map frame and contours. Later tests
 * cover each generator's error messages, how a standard matches codes, and the parameter schema.
 */
using System.Text.Json;
using DaldaVo.Core;
using DaldaVo.IR;
using DaldaVo.Modules.Survey;
using Xunit;

namespace DaldaVo.Modules.Survey.Tests;

public class SurveyGeneratorTests
{
    /// <summary>
    /// Shared by every test; the generators are looked up by their Id constants.
    /// </summary>
    static readonly GeneratorCatalog Catalog = new GeneratorCatalog().AddSurvey();

    /// <summary>A small site on a slope (H = 10 + 0.1·dE + 0.05·dN), in file order with codes.</summary>
    public static SurveyPointSet Site()
    {
        // Point names run P1 to P25 in row order, which the feature runs and tests rely on.
        var set = new SurveyPointSet { Source = "site.csv" };
        (double n, double e, string? code)[] rows =
        [
            (1000, 2000, "MOC"), (1040, 2040, "MOC"), (1030, 2005, "CAY"), (1005, 2045, "CD"),
            (1010, 2010, "NHA1"), (1010, 2020, "NHA1"), (1018, 2020, "NHA1"), (1018, 2010, "NHA1"),
            (1022, 2010, "NHA2"), (1022, 2016, "NHA2"), (1028, 2016, "NHA2"),
            (1002, 2025, "AO"), (1002, 2035, "AO"), (1012, 2035, "AO"), (1012, 2025, "AO"),
            (1045, 2000, "RG"), (1045, 2025, "RG"), (1045, 2050, "RG"),
            (998, 2000, "DD-1"), (998, 2025, "DD-1"), (998, 2050, "DD-1"),
            (1035, 2030, "XYZ"), (1035, 2032, "XYZ"), (1036, 2040, "abc"), (1038, 2044, "XYZ"),
        ];
        for (int i = 0; i < rows.Length; i++)
        {
            var (n, e, code) = rows[i];
            // Elevation follows the slope: P1 at N 1000, E 2000 gives 10, and P2 at N 1040, E 2040
            // gives 10 + 4 + 2 = 16.
            set.Points.Add(new SurveyPoint($"P{i + 1}", n, e, 10 + 0.1 * (e - 2000) + 0.05 * (n - 1000), code));
        }
        return set;
    }

    /// <summary>
    /// A caller-given context wins; otherwise a new context carries only the points.
    /// </summary>
    public static IrDocument Run(string id, string json = "{}", SurveyPointSet? points = null, GenerateContext? ctx = null) =>
        Catalog.Get(id).Generate(JsonDocument.Parse(json).RootElement, ctx ?? new GenerateContext { Points = points });

    [Fact]
    public void TrienDiem_DrawsSymbolAndLabelsPerPoint()
    {
        var doc = Run(TrienDiemGenerator.Id, points: Site());
        // One circle symbol per point.
        Assert.Equal(25, doc.Entities.OfType<IrCircle>().Count());
        var names = doc.Entities.OfType<IrText>().Where(t => t.Layer == "SO_HIEU").ToList();
        // The first name label sits 0.55 east and 0.3 north of P1 (E 2000, N 1000), with X as
        // East.
        Assert.Equal(new IrPoint3(2000.25 + 0.3, 1000 + 0.3, 0), names[0].Position);
        // P1's elevation of 10 is written with two decimals.
        Assert.Contains(doc.Entities.OfType<IrText>(), t => t.Layer == "CAO_DO" && t.Value == "10.00");
        Assert.Equal(TrienDiemGenerator.Id, Assert.Single(doc.Groups).GeneratorId);
    }

    [Fact]
    public void DiaVat_DrawsFeaturesByCode()
    {
        var ctx = new GenerateContext { Points = Site() };
        // The context is kept so its warnings can be read after the run.
        var doc = Run(DiaVatGenerator.Id, "{\"scale\": 1000}", ctx: ctx);
        Assert.Contains(doc.Layers, l => l.Name == "THUY_HE");
        // Only blocks for codes present in the site are defined, in this order.
        Assert.Equal(["MOC_KHONG_CHE", "CAY_DOC_LAP", "COT_DIEN"], doc.Blocks.Select(b => b.Name));
        var ins = doc.Entities.OfType<IrInsert>().ToList();
        // At scale 1000 every insert has X scale 1.0.
        Assert.All(ins, i => Assert.Equal(1.0, i.ScaleX));
        Assert.Equal(2, ins.Count(i => i.Block == "MOC_KHONG_CHE"));
        Assert.Equal(4, ins.Count(i => i.Block == "COT_DIEN")); // CD point + 3 vertices of DD-1
        var pl = doc.Entities.OfType<IrPolyline>().ToList();
        Assert.Equal(2, pl.Count(x => x.Layer == "NHA" && x.Closed)); // NHA1, NHA2: two runs
        // NHA1 keeps four vertices and NHA2 three; both are closed.
        Assert.Equal([4, 3], pl.Where(x => x.Layer == "NHA").Select(x => x.Vertices.Count));
        // The RG boundary stays open, with three vertices.
        Assert.Contains(pl, x => x.Layer == "RANH_GIOI" && !x.Closed && x.Vertices.Count == 3);
        var hatch = Assert.Single(doc.Entities.OfType<IrHatch>());
        // The AO pond becomes the only hatch, pattern LINE on THUY_HE, with a four-vertex loop.
        Assert.Equal(("LINE", "THUY_HE", 4), (hatch.Pattern, hatch.Layer, hatch.Loops[0].Vertices.Count));
        // The four points with codes the standard does not know (three XYZ and one abc) are drawn
        // as point entities on DIA_VAT_KHAC.
        Assert.Equal(4, doc.Entities.OfType<IrPointEntity>().Count(x => x.Layer == "DIA_VAT_KHAC"));
        // Those codes are reported together in one warning.
        Assert.Contains("XYZ, abc", Assert.Single(ctx.Warnings));
    }

    [Fact]
    public void DiaVat_UserFolderReplacesBuiltInStandard()
    {
        // A folder with standards/survey-default.json takes the place of the built-in standard of
        // that name.
        var dir = Directory.CreateTempSubdirectory();
        Directory.CreateDirectory(Path.Combine(dir.FullName, "standards"));
        File.WriteAllText(Path.Combine(dir.FullName, "standards", "survey-default.json"),
            """{"name":"rieng","codes":[{"code":"AO","kind":"line","layer":"AO_RIENG"}]}""");
        var doc = Run(DiaVatGenerator.Id, ctx: new GenerateContext { Points = Site(), Resources = new DirectoryResourceProvider(dir.FullName) });
        // The replacement defines only AO, as a line kind, so no blocks are made and AO is drawn
        // open on its own layer.
        Assert.Empty(doc.Blocks);
        Assert.Contains(doc.Entities.OfType<IrPolyline>(), x => x.Layer == "AO_RIENG" && !x.Closed);
        // The temp folder is deleted only when the test gets this far.
        dir.Delete(true);
    }

    [Fact]
    public void LuoiToaDo_CrossesAtRoundMultiples()
    {
        var doc = Run(LuoiToaDoGenerator.Id, """{"minNorth":1000,"minEast":2000,"maxNorth":1120,"maxEast":2110}""");
        var lines = doc.Entities.OfType<IrLine>().ToList();
        Assert.Equal(3 * 3 * 2, lines.Count); // E 2000,2050,2100 × N 1000,1050,1100
        // Each crossing is drawn with arms 5 long: at N 1050, from E 2047.5 to 2052.5.
        Assert.Contains(lines, l => l.Start == new IrPoint3(2047.5, 1050, 0) && l.End == new IrPoint3(2052.5, 1050, 0));
        // Grid labels group thousands with a space, East labels centred and North labels
        // right-aligned.
        Assert.Contains(doc.Entities.OfType<IrText>(), t => t.Value == "2 050" && t.Align == IrTextAlign.Center);
        Assert.Contains(doc.Entities.OfType<IrText>(), t => t.Value == "1 100" && t.Align == IrTextAlign.Right);
    }

    [Fact]
    public void KhungBanDo_FramesThePoints()
    {
        var doc = Run(KhungBanDoGenerator.Id, """{"title":"KHU A","date":"01/02/2025"}""", Site());
        var rects = doc.Entities.OfType<IrPolyline>().ToList();
        Assert.Equal(2, rects.Count);
        // The inner frame starts 5 outside the points' minimum E 2000 and minimum N 998.
        Assert.Equal(new IrVertex(2000 - 5, 998 - 5), rects[0].Vertices[0]);
        // The outer frame's third corner is 10 beyond the maximum E 2050 and maximum N 1045.
        Assert.Equal(new IrVertex(2050 + 10, 1045 + 10), rects[1].Vertices[2]);
        // With no scale given, the title block reads 1:500.
        Assert.Contains(doc.Entities.OfType<IrText>(), t => t.Value == "TỶ LỆ 1:500");
        Assert.Contains(doc.Entities.OfType<IrMText>(), t => t.Value == "KHU A");
    }

    [Fact]
    public void DuongDongMuc_TracesMajorAndMinorContours()
    {
        var doc = Run(DuongDongMucGenerator.Id, """{"drawTin":true}""", Site());
        var pl = doc.Entities.OfType<IrPolyline>().ToList();
        // drawTin also outputs the triangulation as closed three-vertex polylines on TIN.
        Assert.Contains(pl, x => x.Layer == "TIN" && x.Closed && x.Vertices.Count == 3);
        var contours = pl.Where(x => x.Layer != "TIN").ToList();
        // Site elevations run from 9.9 to 17.25; 15 is drawn as a major contour and 13 as a minor
        // one.
        Assert.Contains(contours, x => x.Layer == "DONG_MUC_CAI" && x.Elevation == 15);
        Assert.Contains(contours, x => x.Layer == "DONG_MUC_CON" && x.Elevation == 13);
        Assert.All(contours, x => Assert.Equal(x.Elevation, Math.Round(x.Elevation)));
        Assert.Contains(doc.Entities.OfType<IrText>(), t => t.Value == "15" && t.Layer == "DONG_MUC_CAI");
    }

    [Theory]
    [InlineData(DuongDongMucGenerator.Id, "{}", 2, "Cần ít nhất 3 điểm có cao độ")]
    [InlineData(TrienDiemGenerator.Id, "{}", 0, "Cần dữ liệu điểm đo")]
    [InlineData(KhungBanDoGenerator.Id, """{"minNorth":10,"minEast":0,"maxNorth":5,"maxEast":9}""", 0, "Phạm vi không hợp lệ")]
    [InlineData(LuoiToaDoGenerator.Id, "{}", 0, "Cần phạm vi (minNorth")]
    [InlineData(LuoiToaDoGenerator.Id, """{"minNorth":0,"minEast":0,"maxNorth":100000,"maxEast":100000,"spacingMm":10}""", 0, "Lưới quá dày")]
    [InlineData(DiaVatGenerator.Id, """{"standard":"khong-co"}""", 3, "Không tìm thấy chuẩn 'khong-co' (standards/khong-co.json).")]
    [InlineData(TrienDiemGenerator.Id, """{"scale":0}""", 3, "Tham số 'scale' = 0 ngoài khoảng [1, 1000000].")]
    [InlineData(DuongDongMucGenerator.Id, """{"majorEvery":"5"}""", 3, "Tham số 'majorEvery' sai kiểu dữ liệu")]
    public void ErrorPaths_GiveTheirMessages(string id, string json, int points, string message)
    {
        // Each row supplies its own number of leading Site() points, so a count of 2 reaches the
        // at-least-3 check.
        var set = new SurveyPointSet();
        set.Points.AddRange(Site().Points.Take(points));
        var e = Assert.Throws<GeneratorException>(() => Run(id, json, set));
        Assert.Contains(message, e.Message);
    }

    [Theory]
    [InlineData("NHA", "NHA")]
    [InlineData("nha", "NHA")]
    [InlineData("NHA12", "NHA")]
    [InlineData("RG-2", "RG")]
    [InlineData("md_3", "MD")]
    [InlineData("AO 1", "AO")]
    [InlineData("NHAX", null)]
    [InlineData("", null)]
    public void Standard_MatchesExactThenStem(string code, string? expected)
    {
        // With no resource provider the built-in default standard is loaded.
        var std = SurveyResources.LoadStandard(null, SurveyResources.DefaultStandard);
        // Matching tries the whole code ignoring case, then the letter stem before digits or a
        // "-", "_" or space separator; "NHAX" and the empty string match nothing.
        Assert.Equal(expected, std.Match(code)?.Code);
    }

    [Fact]
    public void Schema_CarriesAnnotationsUnderCamelCaseKeys()
    {
        // Schema keys are camelCase, and each carries title, bounds and description.
        var props = Catalog.Get(LuoiToaDoGenerator.Id).GetParamsSchema()["properties"]!;
        Assert.Equal("Tỷ lệ bản đồ (1:n)", (string?)props["scale"]!["title"]);
        Assert.Equal(1_000_000.0, (double)props["scale"]!["maximum"]!);
        Assert.Equal(10.0, (double)props["spacingMm"]!["minimum"]!);
        Assert.Equal("Bỏ trống để lấy theo phạm vi điểm đo.", (string?)props["minNorth"]!["description"]);
        // The default parameters name the "survey-default" standard.
        Assert.Equal("survey-default", (string?)Catalog.Get(DiaVatGenerator.Id).GetDefaultParams()["standard"]);
    }
}
