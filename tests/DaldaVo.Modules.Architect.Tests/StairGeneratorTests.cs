/*
 * Checks the three stair generators (plan, front elevation, side elevation) against four parameter
 * sets: defaults, winders, a one-step second flight and a left-hand landing. Each view must draw
 * into a single group on declared layers, with finite coordinates, and number the steps 1 to the
 * total. The elevation views must sit at fixed offsets above and to the side of the plan.
 * Resolve's derived values are checked, along with the mirror from turning left and the refusal of
 * a zero rise.
 */
using System.Text.Json;
using DaldaVo.Core;
using DaldaVo.IR;
using DaldaVo.Modules.Architect;
using Xunit;

namespace DaldaVo.Modules.Architect.Tests;

public class StairGeneratorTests
{
    /// <summary>
    /// These three instances are used by every test in the class.
    /// </summary>
    static readonly IGenerator Plan = new CauThangMatBangGenerator(), Front = new CauThangMatDungGenerator(), Side = new CauThangMatCanhGenerator();
    /// <summary>
    /// JSON bodies for the theory rows; "{}" leaves every parameter at its default.
    /// </summary>
    const string Default = "{}", Winders = """{"soBuocDoanCheo":3}""", OneStep = """{"soBuocDoan2":1}""", Left = """{"huongChieuNghi":"trai"}""";

    static IrDocument Run(IGenerator g, string json) => g.Generate(JsonDocument.Parse(json).RootElement, new GenerateContext());
    /// <summary>
    /// Every text in the document is parsed as an int, so a text that is not a step number would
    /// throw here.
    /// </summary>
    static List<int> Numbers(IrDocument d) => d.Entities.OfType<IrText>().Select(t => int.Parse(t.Value)).Order().ToList();
    /// <summary>
    /// Gathers polyline vertices and, unless text is false, text anchor points; other entity kinds
    /// add nothing.
    /// </summary>
    static List<(double X, double Y)> Points(IrDocument d, bool text = true) => d.Entities.SelectMany(e => e switch
    {
        IrPolyline p => p.Vertices.Select(v => (v.X, v.Y)),
        IrText t when text => [(t.Position.X, t.Position.Y)],
        _ => [],
    }).ToList();

    /// <summary>
    /// Every entity must belong to the document's single group and use a layer the document
    /// declares.
    /// </summary>
    static void Drawn(IrDocument d)
    {
        Assert.NotEmpty(d.Entities);
        Assert.All(d.Entities, e => Assert.Equal(d.Groups.Single().Id, e.GroupId));
        Assert.DoesNotContain(Points(d), q => !double.IsFinite(q.X) || !double.IsFinite(q.Y));
        Assert.All(d.Entities, e => Assert.Contains(d.Layers, l => l.Name == e.Layer));
    }

    [Theory]
    [InlineData(Default, 22)]
    [InlineData(Winders, 26)]
    [InlineData(OneStep, 19)]
    [InlineData(Left, 22)]
    public void PlanDrawsTreadsTurnsOutlineArrowAndNumbers(string json, int total)
    {
        var d = Run(Plan, json);
        Drawn(d);
        var lines = d.Entities.OfType<IrPolyline>().ToList();
        Assert.Equal(Enumerable.Range(1, total), Numbers(d));
        Assert.Single(lines, p => p.Layer == "MIVELIA.THA.BaoThang" && p.Closed);
        Assert.Equal(2, lines.Count(p => p.Color == 6));
        // Without winders there are 2 polylines in color 4; with 3 winder steps there are 2 + 2·2
        // = 6.
        Assert.Equal(json == Winders ? 2 + 2 * 2 : 2, lines.Count(p => p.Color == 4));
    }

    [Theory]
    [InlineData(Default)]
    [InlineData(Winders)]
    [InlineData(OneStep)]
    [InlineData(Left)]
    public void ElevationAndSideSitAbovePlan(string json)
    {
        var (plan, front, side) = (Points(Run(Plan, json)), Run(Front, json), Run(Side, json));
        Drawn(front);
        Drawn(side);
        var views = Points(front, false).Concat(Points(side, false)).ToList();
        // The views start 270 left of the plan's leftmost point and 7.5 × 150 = 1125 above its top
        // edge.
        Assert.Equal(plan.Min(q => q.X) - 270, views.Min(q => q.X), 6);
        Assert.Equal(plan.Max(q => q.Y) + 7.5 * 150, views.Min(q => q.Y), 6);
        // The side view lies wholly to the right of the front view, text included.
        Assert.True(Points(side).Min(q => q.X) > Points(front).Max(q => q.X));
        // The beam rises to the stair's top.
        var beam = front.Entities.OfType<IrPolyline>().Single(p => p.Layer == "MIVELIA.THA.Dam");
        // The stair height is taken from the plan generator's derived value "chieuCaoThang".
        var top = Plan.Resolve(JsonDocument.Parse(json).RootElement).Derived.Single(v => v.Key == "chieuCaoThang").Value;
        Assert.Equal(top, beam.Vertices.Max(v => v.Y) - views.Min(q => q.Y), 6);
    }

    [Fact]
    public void ElevationGoesWhereMatDungSays()
    {
        // matDungX and matDungY set the front view's lower-left corner directly.
        var d = Run(Front, """{"matDungX":1000,"matDungY":-500}""");
        Assert.Equal((1000.0, -500.0), (Points(d, false).Min(q => q.X), Points(d, false).Min(q => q.Y)));
    }

    [Theory]
    [InlineData(Default, 22, 5, 0, 3300)]
    [InlineData(Winders, 26, 9, 5, 3900)]
    [InlineData(OneStep, 19, 2, 0, 2850)]
    public void DerivedValues(string json, int total, int up1, int cheo, double height)
    {
        var r = Front.Resolve(JsonDocument.Parse(json).RootElement);
        // Derived values come in the order total steps, flight 1, winders, height. Each height is
        // 150 per step: 22·150 = 3300, 26·150 = 3900 and 19·150 = 2850.
        Assert.Equal([total, up1, cheo, height], r.Derived.Select(v => v.Value));
        // The total is only derived; the parameter stays null when the JSON omits it.
        Assert.Null(r.Params["tongSoBac"]);
    }

    [Theory]
    [InlineData(Default, 22)]
    [InlineData(Winders, 26)]
    [InlineData("""{"soBuocDoanCheo":2,"soBuocDoan2":1}""", 21)]
    public void NumbersRunOnAcrossViews(string json, int total)
    {
        var all = Enumerable.Range(1, total);
        Assert.Equal(all, Numbers(Run(Plan, json)));
        Assert.Equal(all, Numbers(Run(Front, json)));
        // The side view also writes, below flight 3, the number of the step it rises from.
        var side = Numbers(Run(Side, json));
        Assert.Equal(all, side.Distinct());
        // The side view repeats one number, giving total + 1 texts but only total distinct values.
        Assert.Equal(total + 1, side.Count);
    }

    [Fact]
    public void LeftPlanMirrorsRightPlan()
    {
        static IEnumerable<string> Keys(IEnumerable<(double X, double Y)> q) => q.Select(p => $"{p.X:F3} {p.Y:F3}").Order();
        var right = Points(Run(Plan, Default));
        // Turning left mirrors about x = 500. Points are rounded to three decimals and sorted, so
        // drawing order and float noise do not matter.
        Assert.Equal(Keys(right.Select(p => (1000 - p.X, p.Y))), Keys(Points(Run(Plan, Left))));
    }

    [Fact]
    public void ZeroRiseIsRefused()
    {
        // All three views share one check and reject a zero rise with the same message.
        foreach (var g in new[] { Plan, Front, Side })
            Assert.Equal("Chiều cao bậc phải dương.", Assert.Throws<GeneratorException>(() => Run(g, """{"chieuCaoBac":0}""")).Message);
    }
}
