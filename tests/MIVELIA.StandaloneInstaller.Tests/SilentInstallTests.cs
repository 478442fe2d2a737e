/*
 * Runs the installer executable under mono with /s, pointing APPDATA and HOME into a temp folder
 * per test, and checks its exit code, the installed files and the prefs file. The language in
 * app.ron is written on the first install and changed later only when /lang names a usable code.
 * An existing prefs file keeps all of its other text. A target path that cannot be created ends in
 * exit code 1 with a message on stderr.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace MIVELIA.StandaloneInstaller.Tests;

public class SilentInstallTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("mivelia-setup-").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    /// <summary>
    /// The prefs path sits under the APPDATA that Run sets.
    /// </summary>
    string Prefs => Path.Combine(dir, "appdata", "vn.autolisp.daldavo", "data", "app.ron");

    // Runs the installer under mono in silent mode; APPDATA and HOME point into the temp folder.
    (int Code, string Err) Run(params string[] args)
    {
        // The installer path comes from assembly metadata with the key "InstallerExe"; First
        // throws if it is absent.
        string exe = typeof(SilentInstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "InstallerExe").Value!;
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardError = true };
        psi.ArgumentList.Add(exe);
        psi.ArgumentList.Add("/s");
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["APPDATA"] = Path.Combine(dir, "appdata");
        psi.Environment["HOME"] = dir;
        using var p = Process.Start(psi)!;
        // Reading stderr to its end before waiting keeps a full pipe from blocking the child
        // process.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, err);
    }

    /// <summary>
    /// Builds the prefs line as it appears in the file: a JSON string holding escaped JSON with
    /// interfaceLanguage.
    /// </summary>
    static string Lang(string code) => "\"cadcraft.prefs\": \"{\\\"interfaceLanguage\\\":\\\"" + code + "\\\"}\"";

    [Fact]
    public void InstallsPayloadBundleAndLanguage_ThenUpdatesOnlyWhenLangNamed()
    {
        string target = Path.Combine(dir, "new", "daldaVo");
        // A fresh install with no /lang writes "vi".
        Assert.Equal(0, Run("/target:" + target).Code);
        Assert.True(File.Exists(Path.Combine(target, "PLACEHOLDER.txt")));
        Assert.Contains("\"AppCode\": \"DALDAVO\"", File.ReadAllText(Path.Combine(target, "mivelia.bundle.json")));
        Assert.Contains(Lang("vi"), File.ReadAllText(Prefs));

        Assert.Equal(0, Run("/target:" + target, "/lang:en").Code);
        Assert.Contains(Lang("en"), File.ReadAllText(Prefs));
        // Without /lang a later run leaves "en" in place, and the unknown "xx" is ignored.
        Assert.Equal(0, Run("/target:" + target).Code);
        Assert.Equal(0, Run("/target:" + target, "/lang:xx").Code);
        Assert.Contains(Lang("en"), File.ReadAllText(Prefs));
    }

    [Fact]
    public void ExistingPrefsFile_IsReadAndOnlyTheLanguageReplaced()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Prefs)!);
        string before = "{\n    \"window\": \"(1,2)\",\n    \"cadcraft.prefs\": \"{\\\"theme\\\":\\\"dark\\\",\\\"interfaceLanguage\\\":\\\"ko\\\",\\\"grid\\\":[1,2]}\",\n}";
        File.WriteAllText(Prefs, before);
        string target = Path.Combine(dir, "app");

        Assert.Equal(0, Run("/target:" + target).Code);
        // Without /lang an existing file is left byte for byte.
        Assert.Equal(before, File.ReadAllText(Prefs));
        Assert.Equal(0, Run("/target:" + target, "/lang:DE").Code);
        // Only the language value changes, and "DE" is kept in the case given.
        Assert.Equal(before.Replace("\\\"ko\\\"", "\\\"DE\\\""), File.ReadAllText(Prefs));
    }

    [Fact]
    public void UnwritableTarget_Exits1WithMessage()
    {
        // A plain file named "file" makes the target path under it impossible to create.
        File.WriteAllText(Path.Combine(dir, "file"), "");
        var (code, err) = Run("/target:" + Path.Combine(dir, "file", "app"));
        Assert.Equal(1, code);
        Assert.NotEqual("", err.Trim());
    }
}
