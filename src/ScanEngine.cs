/*
 * Runs one security scan at a time. RunAsync waits on a single-slot gate, then builds a ScanRun
 * from the shared HTTP client, the advisory cache and client, and a callback that reloads the
 * product catalog, and awaits it. The catalog from one scan is kept and offered to the next load.
 * The records carry the request (ScanOptions), the ordered stage plan and labels shown while
 * scanning (ScanProgress), and the result (ScanReport), whose inventory rows explain where each
 * app version came from.
 */
namespace Galveno;

internal sealed class ScanEngine
{
    /// <summary>
    /// One client serves all scans. Redirects are not followed automatically, requests time out
    /// after 25 seconds, and a buffered response body is capped at 32L &lt;&lt; 20 = 33,554,432
    /// bytes (32 MiB).
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(25),
        MaxResponseContentBufferSize = 32L << 20
    };
    readonly AdvisoryCache cache = new(AdvisoryCache.DefaultPath);
    readonly AdvisoryClient advisory;
    /// <summary>
    /// With a count of one, a second RunAsync waits until the first releases it. If that wait is
    /// cancelled, the try is never entered, so nothing is released.
    /// </summary>
    readonly SemaphoreSlim scanGate = new(1, 1);
    /// <summary>
    /// Written only inside the catalog callback, which runs under scanGate, and handed back to
    /// LoadAsync as the previous catalog.
    /// </summary>
    ProductCatalog? loadedCatalog;

    public ScanEngine() => advisory = new(Http, cache);

    /// <summary>Start one user-requested scan without overlapping temporary state or cache writes.</summary>
    public async Task<ScanReport> RunAsync(
        ScanOptions options,
        IProgress<ScanProgress> progress,
        CancellationToken cancellation)
    {
        await scanGate.WaitAsync(cancellation);
        try
        {
            var run = new ScanRun(options, progress, cache, advisory,
                async token =>
                {
                    var previous = loadedCatalog;
                    loadedCatalog = await ProductCatalog.LoadAsync(
                        Http, ProductCatalog.DefaultCache, token, previous);
                    // The flag is true only when LoadAsync returned the very instance it was given
                    // and that catalog has no notice. On a first load, previous is null, so the
                    // flag is false for any catalog returned.
                    return (loadedCatalog, ReferenceEquals(previous, loadedCatalog)
                        && loadedCatalog.Notice is null);
                },
                cancellation);
            // The inner finally saves the cache even when the run throws. It saves only when the
            // options use exploitation data and cancellation was not requested, and the same token
            // is passed to SaveAsync.
            try
            {
                return await run.RunAsync();
            }
            finally
            {
                // A cancelled scan does not save the advisory cache.
                if (options.UsesExploitationData && !cancellation.IsCancellationRequested)
                    await cache.SaveAsync(cancellation);
            }
        }
        finally { scanGate.Release(); }
    }
}

internal sealed record ScanOptions(
    bool WindowsUpdate, bool AppAdvisories, bool AppUpdates,
    string? DependencyFile, bool Deep, bool RefreshAdvisories = false)
{
    /// <summary>
    /// With AppUpdates alone this is false, so that scan neither plans the exploitation-data stage
    /// nor saves the advisory cache.
    /// </summary>
    public bool UsesExploitationData => WindowsUpdate || AppAdvisories || DependencyFile is not null;
}

internal sealed record ScanProgress(
    ScanStage Stage, string Detail, int? Percent = null, bool Finished = false,
    TimeSpan? Estimate = null)
{
    /// <summary>Stages in execution order, omitting choices that won't run, so users know what to expect.</summary>
    public static ScanStage[] Plan(ScanOptions options)
    {
        // Computer and Firewall are in every plan. For example, options with only AppUpdates set
        // give Computer, Firewall, AppUpdates.
        var stages = new List<ScanStage> { ScanStage.Computer, ScanStage.Firewall };
        if (options.WindowsUpdate) stages.Add(ScanStage.WindowsUpdates);
        if (options.AppUpdates) stages.Add(ScanStage.AppUpdates);
        if (options.UsesExploitationData) stages.Add(ScanStage.ExploitationData);
        if (options.AppAdvisories) stages.Add(ScanStage.AppVulnerabilities);
        // Deep adds both stages only when WindowsChecks.DeepAvailable also holds; otherwise
        // neither stage appears.
        if (options.Deep && WindowsChecks.DeepAvailable)
            stages.AddRange(new[] { ScanStage.Antivirus, ScanStage.FileSharing });
        if (options.DependencyFile is not null) stages.Add(ScanStage.Dependencies);
        return stages.ToArray();
    }

    /// <summary>Human-readable stage name for the scan screen.</summary>
    public static string Name(ScanStage stage) => stage switch
    {
        ScanStage.Computer => "Windows and installed apps",
        ScanStage.Firewall => "Firewall",
        ScanStage.WindowsUpdates => "Windows security updates",
        ScanStage.AppUpdates => "Available app updates",
        ScanStage.ExploitationData => "Known exploitation data",
        ScanStage.AppVulnerabilities => "App vulnerabilities",
        ScanStage.Antivirus => "Microsoft Defender",
        ScanStage.FileSharing => "Windows file sharing",
        _ => "Project dependencies"
    };
}

internal sealed record ScanReport(
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<InventoryEntry> Inventory,
    IReadOnlyList<Coverage> Coverage,
    IReadOnlyList<AppUpdate> Updates);

/// <summary>
/// In VersionSource, a null VersionEvidence falls through to "Windows registration". The guarded
/// Executable arm must stay ahead of the plain one, and it names the registered version only when
/// that is non-empty and not equivalent to the shown version. ExecutableLocation is empty when the
/// evidence or its path is null.
/// </summary>
internal sealed record InventoryEntry(InstalledApp App, string AdvisoryCoverage)
{
    /// <summary>Version shown for the app.</summary>
    public string Version => App.Version;

    public string Name => App.Name;
    public string Publisher => App.Publisher;

    /// <summary>Plain-language source of the shown version: the running copy, Windows registration, or both.</summary>
    public string VersionSource => App.VersionEvidence?.Source switch
    {
        AppVersionSource.Executable when !AppVersions.Equivalent(App.Version, App.VersionEvidence.RegisteredVersion)
            && App.VersionEvidence.RegisteredVersion.Length > 0
            => "Executable (Windows lists " + App.VersionEvidence.RegisteredVersion + ")",
        AppVersionSource.Executable => "Executable",
        AppVersionSource.PathCopy => "Separate PATH copy",
        AppVersionSource.ExecutableUnavailable => "Registered executable unavailable",
        AppVersionSource.ConflictingExecutables => "Executables report different versions",
        _ => "Windows registration"
    };

    /// <summary>Executable that reported the version, or empty when only Windows registration is known.</summary>
    public string ExecutableLocation => App.VersionEvidence?.ExecutablePath ?? "";
}
