using DaldaVo.Core;

namespace DaldaVo.Jobs;

/// <summary>Licensing glue of the job layer: one gate per app (the host's, and one per module app) cached for the process,
/// the host's trial fallback, generator-app checks, and the per-app <c>mivelia_license</c> list. The two hooks -- a file output
/// -> <see cref="RequireOutput"/>, a script run -> <see cref="RequireGenerators"/> -- map onto the module architecture: a
/// studio module reports what it draws, the guard answers.</summary>
public sealed class LicenseGuard
{
    private ILicenseGate host;
    private readonly Dictionary<string, LicenseState> _apps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock guards both the host cache and the app dictionary. Gate calls run inside it, so
    /// concurrent checks serialise.
    /// </summary>
    private readonly Lock _lock = new();
    private Func<string, ILicenseGate>? apps;
    private LicenseState? _host;

    public LicenseGuard(ILicenseGate host, Func<string, ILicenseGate>? apps = null) { this.host = host; this.apps = apps; }

    public string HostAppCode => host.AppCode;
    /// <summary>
    /// A null or empty app code counts as the host.
    /// </summary>
    public bool IsHost(string? appCode) => appCode is not { Length: > 0 } || LicensePolicy.Covers(host.AppCode, appCode);

    /// <summary>The host's state. A trial or no key caps an unlicensed run; an online app refresh may change licensing.</summary>
    public LicenseState Host(bool refresh = false, bool online = false)
    {
        using var lk = _lock.EnterScope();
        // The cached state is reused only when neither refresh nor online is set; either flag asks
        // the gate again and replaces the cache.
        return _host is not null && !refresh && !online ? _host : _host = host.Check(online);
    }

    public LicenseState HostActivate(string key) { using var lk = _lock.EnterScope(); return _host = host.Activate(key); }
    public LicenseState HostDeactivate() { using var lk = _lock.EnterScope(); return _host = host.Deactivate(); }

    /// <summary>A module app's state, checked by its own code (the same product line as the host). Offline checks are
    /// cached for the process; an online check always asks again.</summary>
    public LicenseState App(string appCode, bool online = false)
        => AppRun(appCode, g => g.Check(online), useCache: !online);

    public LicenseState AppActivate(string appCode, string key) => AppRun(appCode, g => g.Activate(key), useCache: false);

    public LicenseState AppDeactivate(string appCode) => AppRun(appCode, g => g.Deactivate(), useCache: false);

    private LicenseState AppRun(string appCode, Func<ILicenseGate, LicenseState> action, bool useCache)
    {
        using var lk = _lock.EnterScope();
        // Only offline checks read the cache. Online checks, activation and deactivation always
        // call the gate and overwrite the entry.
        if (useCache && _apps.TryGetValue(appCode, out var cached)) return cached;
        // Without an app gate factory, an unlicensed state is made up and cached like a real
        // answer.
        var state = apps is null
            ? new LicenseState(appCode, false, -100, $"Bản này không kiểm tra được bản quyền {appCode}.", null, null, null, null, null, false, null, null, "https://licenses.example")
            : action(apps(appCode));
        // The stored code is the requested one, whatever the gate returned. Caps therefore come
        // only from the host.
        return _apps[appCode] = state with { AppCode = appCode, Trial = null }; // an app has no caps of its own
    }

    /// <summary>Vertex cap for an unlicensed run (trial or no key). Null when licensed.</summary>
    public TrialLimits? Trial => Host() is var state && !state.Licensed ? state.Trial ?? LicensePolicy.Trial : null;

    /// <summary>Call before drawing <paramref name="count"/> points.</summary>
    public void RequirePoints(int count)
    {
        // A licensed host gives no cap. A count equal to MaxPoints passes.
        if (Trial is { } trial && count > trial.MaxPoints)
        {
            throw new LicenseException($"Bản dùng thử chỉ vẽ tối đa {trial.MaxPoints} điểm (tệp có {count} điểm). Kích hoạt bản quyền bằng lệnh ajslicense.");
        }
    }

    /// <summary>Call before writing a file to disk: DWG/DWT is paid, DXF and renders always work.</summary>
    public void RequireOutput(string path)
    {
        // Only the extension decides, case-insensitively.
        if (IsDwgLike(path)) RequireDwg();
    }

    /// <summary>Call before saving DWG/DWT to memory (the hosted path) or writing one.</summary>
    public void RequireDwg()
    {
        // Unlicensed runs pass only when their trial limits allow DWG export.
        if (Trial is { } trial && !trial.DwgExport)
        {
            throw new LicenseException("Bản dùng thử daldaVo không lưu được DWG/DWT (vẫn lưu DXF). Kích hoạt bản quyền trong menu daldaVo > Bản quyền daldaVo (lệnh ajslicense).");
        }
    }

    /// <summary>Call before running a script: every generator comes from an app that needs its own license (host generators
    /// never carry an app code).</summary>
    public void RequireGenerators(IEnumerable<IGenerator> generators)
    {
        foreach (var generator in generators)
        {
            // Generators with no app code, or with a code the host covers, need no separate check.
            if (generator.Info.AppCode is not { Length: > 0 } appCode || IsHost(appCode)) continue;
            var state = App(appCode);
            // The first unlicensed app stops the whole run.
            if (!state.Licensed) throw new LicenseException(LicensePolicy.AppRequiredMessage(generator.Info.Name, appCode, state.Message));
        }
    }

    /// <summary>The <c>mivelia_license</c> apps list: the host, then every app that contributed generators, each with its
    /// generator titles and state.</summary>
    public IReadOnlyList<object> List(GeneratorCatalog catalog, bool online)
    {
        // An online listing both refreshes and checks online; an offline listing reuses the cached
        // host state.
        var entries = new List<object> { new { code = HostAppCode, host = true, standalone = false, state = Host(online, online), generators = Array.Empty<string>() } };
        // Grouping ignores case like the cache dictionary, so codes differing only by case share
        // one entry and one check.
        var foreign = catalog.All.Where(g => g.Info.AppCode is { Length: > 0 } code && !IsHost(code))
            .GroupBy(g => g.Info.AppCode!, StringComparer.OrdinalIgnoreCase);
        foreach (var group in foreign)
        {
            entries.Add(new { code = group.Key, host = false, standalone = false, state = App(group.Key, online), generators = group.Select(g => g.Info.Name).ToArray() });
        }

        return entries;
    }

    /// <summary>DWG/DWT outputs are the only paid-path writes; DXF and renders (<c>mivelia_render_svg</c>/<c>_png</c>) are free.</summary>
    public static bool IsDwgLike(string path) => path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase);
}
