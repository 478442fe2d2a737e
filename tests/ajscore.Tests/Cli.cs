using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ajscore.Tests;

/// <summary>Runs ajscore through its own entry point, with its console output captured.</summary>
static class Cli
{
    static readonly MethodInfo Entry = Assembly.Load("ajscore").EntryPoint!;

    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            var r = Entry.Invoke(null, [args]);
            return (r is Task<int> t ? t.GetAwaiter().GetResult() : (int)r!, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "ajs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Ten points on a slope (VN-2000 magnitudes, N E H Code), a house and a pond among them.</summary>
    public const string Points = """
        name,north,east,elev,code
        M1,1200000,580000,10,MOC
        N1,1200010,580010,11,NHA
        N2,1200010,580020,12,NHA
        N3,1200020,580020,13,NHA
        A1,1200030,580000,9,AO
        A2,1200030,580010,10,AO
        A3,1200040,580005,11,AO
        C1,1200040,580030,15,CAY
        X1,1200000,580030,14,ZZZ
        M2,1200045,580045,16,MOC
        """;
}
