/*
 * Runs one scan of the local Windows machine by starting every check stage as its own thread-pool
 * task and collecting their findings and coverage rows in concurrent queues, then builds a
 * ScanReport once all stages end. The computer stage fills the app inventory and build text, which
 * the app update, app advisory and Windows update stages read only after awaiting its task. The
 * KEV stage fills the known-exploited CVE set, handed to dependents through a task that yields the
 * set once that stage ends. Each check runs through CheckAsync, which turns ordinary failures into
 * an Unavailable coverage row while letting cancellation propagate.
 */
namespace Galveno;

using System.Collections.Concurrent;

internal sealed class ScanRun
{
    /// <summary>
    /// Status markers stored per app in appCoverage and later compared by equality to count strong,
    /// possible and failed advisory lookups.
    /// </summary>
    private const string AdvisoryUnavailable = "Advisory lookup unavailable";
    private const string AdvisoryChecked = "Advisories checked";
    private const string PossibleProductMatch = "Possible product match";

    /// <summary>
    /// Concurrent queues because stages enqueue from parallel Task.Run bodies; both are drained
    /// only after all stages finish.
    /// </summary>
    private readonly ConcurrentQueue<Finding> findings = new();
    private readonly ConcurrentQueue<Coverage> coverage = new();
    /// <summary>
    /// Keyed by app registration and written only by the app advisory stage; RunAsync reads it
    /// after Task.WhenAll, so no concurrent reader exists.
    /// </summary>
    private readonly Dictionary<string, string> appCoverage = new();
    private readonly ScanOptions options;
    private readonly IProgress<ScanProgress> progress;
    private readonly AdvisoryCache cache;
    private readonly AdvisoryClient advisory;
    /// <summary>
    /// Returns the catalog plus whether an earlier load was reused, which only changes the coverage
    /// text.
    /// </summary>
    private readonly Func<CancellationToken, Task<(ProductCatalog Catalog, bool Reused)>> loadCatalog;
    private readonly CancellationToken cancellation;
    /// <summary>
    /// Stage set derived from the options; it decides whether exploitation data and deep checks run
    /// and whether a stage reports progress.
    /// </summary>
    private readonly HashSet<ScanStage> plan;
    /// <summary>
    /// Shared results start empty and are written by one stage; readers await the writing stage's
    /// task before using them.
    /// </summary>
    private InstalledApp[] inventory = [];
    private AppUpdate[] updates = [];
    private HashSet<string> kev = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept as the fallback text in Windows update findings when reading the build fails.
    /// </summary>
    private string build = "Windows build unavailable";
    /// <summary>
    /// True only when the inventory read had zero registry access failures; WinGet matching is
    /// skipped otherwise.
    /// </summary>
    private bool inventoryComplete;

    public ScanRun(ScanOptions options, IProgress<ScanProgress> progress, AdvisoryCache cache,
        AdvisoryClient advisory,
        Func<CancellationToken, Task<(ProductCatalog Catalog, bool Reused)>> loadCatalog,
        CancellationToken cancellation)
    {
        this.options = options;
        this.progress = progress;
        this.cache = cache;
        this.advisory = advisory;
        this.loadCatalog = loadCatalog;
        this.cancellation = cancellation;
        plan = [.. ScanProgress.Plan(options)];
    }

    public async Task<ScanReport> RunAsync()
    {
        // The advisory cache loads before any stage starts, and only when online exploitation data
        // is planned, so later cache.Find calls see loaded entries.
        if (plan.Contains(ScanStage.ExploitationData))
        {
            await cache.LoadAsync(cancellation);
        }

        var computerTask = Start(ScanStage.Computer, CheckComputerAsync);
        // Keep exploitation context active but off the serial path; app,
        // dependency, and Windows update checks proceed while it runs.
        var knownTask = Start(ScanStage.ExploitationData, CheckKevAsync);
        // Resolves to the KEV set after the KEV stage ends; if that stage was skipped or failed,
        // the set is the initial empty one.
        var knownResult = GetKnownExploitedAsync(knownTask);
        var updatesTask = Start(ScanStage.AppUpdates, () => CheckAppUpdatesAsync(computerTask));

        // Stages are started even when left off; each one records its own Skipped row, and Start
        // only suppresses its progress reports.
        var primary = new List<Task> { computerTask, knownTask, updatesTask };
        primary.Add(Start(ScanStage.Firewall, CheckFirewallAsync));
        primary.Add(Start(ScanStage.WindowsUpdates, () => CheckWindowsUpdatesAsync(computerTask, knownResult)));
        primary.Add(Start(ScanStage.Dependencies, () => CheckDependenciesAsync(knownResult)));
        primary.Add(Start(ScanStage.AppVulnerabilities,
            () => CheckAppAdvisoriesAsync(computerTask, updatesTask, knownResult)));
        // Both deep checks share the Antivirus plan entry, so either both run or a single Deep
        // assessment row explains why neither did.
        if (plan.Contains(ScanStage.Antivirus))
        {
            primary.Add(Start(ScanStage.Antivirus, CheckDefenderAsync));
            primary.Add(Start(ScanStage.FileSharing, CheckSmbAsync));
        }
        else
        {
            coverage.Enqueue(new Coverage("Deep assessment", "Skipped",
                options.Deep ? "This mode requires " + WindowsChecks.DeepRequirement + "." : "Deep local assessment was left off."));
        }
        // Any exception that escapes a stage (cancellation, since CheckAsync catches the rest) is
        // rethrown here.
        await Task.WhenAll(primary);
        // Stops report building if cancellation arrived after the last stage completed, instead of
        // returning partial results.
        cancellation.ThrowIfCancellationRequested();
        // Every inventory app gets a status; apps never reached by the advisory stage fall back to
        // text chosen by whether advisories were requested.
        var inventoryResults = inventory.Select(app => new InventoryEntry(app,
            appCoverage.GetValueOrDefault(app.Registration,
                options.AppAdvisories ? "Advisories unavailable" : "Advisories not requested"))).ToArray();
        // Coverage is sorted by check name so the report order does not depend on which task
        // finished first.
        return new ScanReport([.. findings],
            inventoryResults,
            [.. coverage.OrderBy(item => item.Check, StringComparer.CurrentCultureIgnoreCase)],
            updates);
    }

    /// <summary>
    /// On skip or failure kev keeps its initial empty set, so dependents still receive a usable
    /// set.
    /// </summary>
    private async Task CheckKevAsync()
    {
        if (!plan.Contains(ScanStage.ExploitationData))
        {
            coverage.Enqueue(new Coverage("CISA Known Exploited Vulnerabilities", "Skipped",
                "Online checks were left off."));
            return;
        }
        // The tuple assignment replaces kev only after the download returns; a failure leaves the
        // previous set in place.
        await CheckAsync("CISA Known Exploited Vulnerabilities", async () =>
        {
            (kev, var reused) = await advisory.KnownExploitedAsync(options.RefreshAdvisories, cancellation);
            coverage.Enqueue(new Coverage("CISA Known Exploited Vulnerabilities", "Checked",
                $"{kev.Count} CVE IDs available for prioritization. {(reused ? "Reused the recent download." : "Downloaded for this scan.")}"));
        });
    }

    /// <summary>
    /// Never faults for KEV errors because CheckAsync absorbs them; only cancellation propagates to
    /// awaiting stages.
    /// </summary>
    private async Task<HashSet<string>> GetKnownExploitedAsync(Task knownTask)
    {
        await knownTask;
        return kev;
    }

    /// <summary>
    /// The exception filter lets errors raised during cancellation propagate, so a cancelled scan
    /// is not reported as an Unavailable check; a blank message gets generic text.
    /// </summary>
    private async Task CheckAsync(string name, Func<Task> check)
    {
        cancellation.ThrowIfCancellationRequested();
        try { await check(); }
        catch (Exception exception) when (!cancellation.IsCancellationRequested)
        { coverage.Enqueue(new Coverage(name, "Unavailable", string.IsNullOrWhiteSpace(exception.Message)
            ? "The check did not finish." : exception.Message)); }
    }

    /// <summary>
    /// Task.Run starts each stage in parallel; Finished is reported only when the work returned
    /// without cancellation, so a thrown stage never shows as finished.
    /// </summary>
    private Task Start(ScanStage stage, Func<Task> work) => Task.Run(async () =>
    {
        cancellation.ThrowIfCancellationRequested();
        var visible = plan.Contains(stage);
        if (visible) progress.Report(new ScanProgress(stage, "Checking…"));
        await work();
        if (visible && !cancellation.IsCancellationRequested)
            progress.Report(new ScanProgress(stage, "Finished", 100, Finished: true));
    }, cancellation);

    /// <summary>
    /// Build and inventory run in sequence within one stage, and a failed build read does not stop
    /// the inventory read.
    /// </summary>
    private async Task CheckComputerAsync()
    {
        // build is assigned before its coverage row, so if ReadBuild throws, the default text
        // stays for later findings.
        await CheckAsync("Windows build", () => { build = WindowsInventory.ReadBuild(); coverage.Enqueue(new Coverage("Windows build", "Checked", build)); return Task.CompletedTask; });
        await CheckAsync("Installed app inventory", () =>
        {
            var result = WindowsInventory.ReadApps(cancellation);
            inventory = result.Apps;
            inventoryComplete = result.AccessFailures == 0;
            // Counts apps whose version came from an executable, unregistered PATH copies, and
            // executable versions that differ from a non-empty registered version.
            var strongEvidence = inventory.Count(app => app.VersionEvidence?.Source == AppVersionSource.Executable);
            var copies = inventory.Count(app => !app.IsRegistered);
            var mismatches = inventory.Count(app => app.VersionEvidence is
            { Source: AppVersionSource.Executable, RegisteredVersion.Length: > 0 } evidence &&
                !AppVersions.Equivalent(app.Version, evidence.RegisteredVersion));
            // Complete reads give Checked, zero registries read gives Unavailable, anything else
            // Partial; for example 3 failures with 2 registries read gives Partial plus "3
            // registry locations could not be read."
            coverage.Enqueue(new Coverage("Installed app inventory",
                inventoryComplete ? "Checked" : result.RegistriesRead == 0 ? "Unavailable" : "Partial",
                $"{inventory.Length - copies} desktop registry entries. Read versions from {strongEvidence} associated executables. {mismatches} differed from Windows registration. Found {copies} separate copies on PATH for known apps. " +
                "Other unregistered software may be absent." +
                (inventoryComplete ? "" : $" {result.AccessFailures} registry locations could not be read.")));
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Waits for inventory because WinGet results are matched against it; an incomplete or empty
    /// inventory skips the lookup with a reason.
    /// </summary>
    private async Task CheckAppUpdatesAsync(Task computerTask)
    {
        await computerTask;
        if (!options.AppUpdates || !inventoryComplete || inventory.Length == 0)
        {
            coverage.Enqueue(new Coverage("App updates (WinGet)", "Skipped", options.AppUpdates
                ? "A complete installed app inventory is required to verify update targets."
                : "App update lookup was left off."));
            return;
        }
        await CheckAsync("App updates (WinGet)", async () =>
        {
            var result = await WinGetClient.ListUpdatesAsync(cancellation);
            updates = WinGetClient.MatchInstalled(inventory, result.Packages);
            // Packages not matched to inventory are counted as unconfirmed; for example 7 packages
            // with 5 matches gives 2 and a Partial row.
            var unmatched = result.Packages.Length - updates.Length;
            coverage.Enqueue(new Coverage("App updates (WinGet)",
                unmatched == 0 && result.IsComplete ? "Checked" : "Partial",
                $"{updates.Length} available updates matched registered apps and their detected versions. {unmatched} results could not be confirmed against the app inventory." +
                (result.UnreadableRows == 0 ? ""
                    : $" {result.UnreadableRows} WinGet rows could not be read reliably.") +
                (result.HasDiagnostics ? " WinGet also reported diagnostics, so the result may be incomplete." : "")));
        });
    }

    /// <summary>
    /// Loads the catalog, matches apps, groups them into shared product/version lookups, queries
    /// each group, then awaits KEV and WinGet results only when building findings.
    /// </summary>
    private async Task CheckAppAdvisoriesAsync(Task computerTask, Task updatesTask,
        Task<HashSet<string>> knownResult)
    {
        // Remains null when advisories are off, the inventory is empty, or the catalog load
        // failed, which leads to the Skipped branch.
        ProductCatalog? catalog = null;
        await computerTask;
        if (options.AppAdvisories && inventory.Length > 0)
        {
            progress.Report(new ScanProgress(ScanStage.AppVulnerabilities, "Loading the software catalog…"));
            await CheckAsync("NVD software catalog", async () =>
            {
                (catalog, var reused) = await loadCatalog(cancellation);
                // A catalog notice marks the row Partial and is appended to the text, trimmed if
                // empty.
                coverage.Enqueue(new Coverage("NVD software catalog",
                    catalog.Notice is null ? "Checked" : "Partial",
                    $"{catalog.Count:N0} desktop software products in the public catalog, downloaded {catalog.Downloaded.ToLocalTime():d}.{(reused ? " Reused in memory." : "")} {catalog.Notice}".Trim()));
            });
        }
        if (catalog is not null)
        {
            progress.Report(new ScanProgress(ScanStage.AppVulnerabilities, "Matching installed apps…"));
            var matches = new List<MatchedApp>();
            var responses = new List<AppAdvisoryResult>();
            foreach (var app in inventory)
            {
                cancellation.ThrowIfCancellationRequested();
                // Unsupported versions are recorded per app and never reach catalog matching.
                if (!ProductCatalog.SupportsVersion(app.Version))
                {
                    appCoverage[app.Registration] = "Version unavailable or unsupported";
                    continue;
                }
                var match = catalog.Match(app);
                if (match is null) { appCoverage[app.Registration] = "No clear catalog match"; continue; }
                matches.Add(new MatchedApp(app, match));
            }

            // Reuse confirmed product/version lookups across installed builds.
            var queries = matches
                .OrderByDescending(item => item.Match.Confirmed)
                .GroupBy(item => item.Match.Cpe(item.App.Version))
                .ToArray();
            // Counts groups that will hit the network (refresh forced or no cached entry); only
            // these feed the time estimate.
            var pendingFetches = queries.Count(query => options.RefreshAdvisories || cache.Find(query.Key) is null);
            int reused = 0, fetched = 0, failed = 0;
            for (var index = 0; index < queries.Length; index++)
            {
                var query = queries[index];
                var firstApp = query.First().App;
                var stage = "App advisories · " + firstApp.Name;
                var needsFetch = options.RefreshAdvisories || cache.Find(query.Key) is null;
                // Estimate is request spacing times pending fetches minus one; with 4 pending it
                // is three spacings, and with one or none there is no estimate.
                TimeSpan? remaining = pendingFetches <= 1
                    ? null : TimeSpan.FromTicks(AdvisoryClient.NvdRequestSpacing.Ticks * (pendingFetches - 1));
                // Integer percentage of groups started; index 2 of 8 reports 25.
                progress.Report(new ScanProgress(ScanStage.AppVulnerabilities,
                    $"{index + 1} of {queries.Length} · {firstApp.Name}", 100 * index / queries.Length, Estimate: remaining));
                // Marks every app in the group unavailable first, so a failed lookup leaves that
                // marker for counting and for the inventory.
                foreach (var item in query) appCoverage[item.App.Registration] = AdvisoryUnavailable;
                await CheckAsync(stage, async () =>
                {
                    (var result, var cached) = await advisory.AppAdvisoriesAsync(query.Key, options.RefreshAdvisories, cancellation);
                    // Successful lookups mark each app as checked or possible by its own match
                    // confidence, even within one shared group.
                    foreach (var item in query)
                        appCoverage[item.App.Registration] = item.Match.Confirmed ? AdvisoryChecked : PossibleProductMatch;
                    responses.Add(new AppAdvisoryResult(query, result));
                    if (cached) reused++; else fetched++;
                });
                // Decremented after each networked attempt whether or not it succeeded, so the
                // estimate keeps shrinking.
                if (needsFetch) pendingFetches--;
                // Failures are counted per group by its first app's status, not per app.
                if (appCoverage[firstApp.Registration] == AdvisoryUnavailable) failed++;
            }

            progress.Report(new ScanProgress(ScanStage.AppVulnerabilities, "Preparing results…", 99));
            // KEV and WinGet results are awaited only now, letting the slow advisory lookups
            // overlap them.
            var known = await knownResult;
            await updatesTask;
            // Ordinal set of registrations that have a WinGet update; each app's membership is
            // passed to AppFindings.
            var updateRegistrations = updates.Select(update => update.App.Registration).ToHashSet(StringComparer.Ordinal);
            foreach (var response in responses)
            {
                foreach (var item in response.Apps)
                {
                    foreach (var finding in AdvisoryClient.AppFindings(item.App, item.Match,
                                 updateRegistrations.Contains(item.App.Registration),
                                 known, response.Advisories))
                    {
                        findings.Enqueue(finding);
                    }
                }
            }
            // Coverage counts run over all appCoverage values; with 10 apps, 6 strong and 2
            // possible, 2 lacked a match and the row is Partial, since Checked needs every app
            // strong.
            var strong = appCoverage.Values.Count(value => value == AdvisoryChecked);
            var possible = appCoverage.Values.Count(value => value == PossibleProductMatch);
            coverage.Enqueue(new Coverage("App advisory coverage",
                strong == inventory.Length ? "Checked" : "Partial",
                $"{strong} installed app entries checked with a strong product match. {possible} linked to a possible product. {inventory.Length - strong - possible} lacked a completed match. See Inventory for each app.\r\n{fetched} product and version lookups fetched from NVD. {reused} reused results less than 4 hours old. {failed} unavailable."));
        }
        else
        {
            // Also reached when the catalog load failed, alongside the Unavailable row CheckAsync
            // already added.
            coverage.Enqueue(new Coverage("Installed app advisories (NVD)", "Skipped", options.AppAdvisories
                ? "The catalog or installed app inventory was unavailable." : "App advisory lookup was left off."));
        }
    }

    /// <summary>
    /// Opt-in via a selected lockfile; the KEV task is handed through so DependenciesAsync can use
    /// it.
    /// </summary>
    private Task CheckDependenciesAsync(Task<HashSet<string>> knownResult)
    {
        if (options.DependencyFile is null)
        {
            coverage.Enqueue(new Coverage("Dependency advisories (OSV)", "Skipped",
                "Select a supported lockfile to opt in."));
            return Task.CompletedTask;
        }
        return CheckAsync("Dependency advisories (OSV)", async () =>
        {
            var (packages, skippedRecords) = await DependencyLock.ReadAsync(options.DependencyFile, cancellation);
            var (results, detailFailures) = await advisory.DependenciesAsync(packages, knownResult, cancellation);
            foreach (var finding in results) findings.Enqueue(finding);
            // Any skipped lockfile entries or failed detail lookups turn the row Partial.
            var notices = skippedRecords + detailFailures;
            coverage.Enqueue(new Coverage("Dependency advisories (OSV)", notices == 0 ? "Checked" : "Partial",
                $"{Path.GetFileName(options.DependencyFile)}: {packages.Count} distinct locked versions checked, {skippedRecords} unsupported entries skipped, {detailFailures} advisory detail lookups unavailable."));
        });
    }

    private Task CheckFirewallAsync() => CheckAsync("Windows Firewall", async () =>
    {
        var profiles = await WindowsChecks.FirewallAsync(cancellation);
        // A null profile aborts the check, and CheckAsync records the message as Unavailable.
        if (profiles.Any(profile => profile is null))
            throw new InvalidDataException("Windows returned an invalid firewall profile.");
        foreach (var profile in profiles)
        {
            // Profile fields are compared as exact strings, so a profile counts as disabled only
            // when Enabled reads "False".
            var disabled = profile.Enabled == "False";
            if (disabled || profile.DefaultInboundAction == "Allow")
                findings.Enqueue(new Finding(Priority.ActionNeeded, "Firewall", disabled
                    ? $"{profile.Name} firewall profile is disabled"
                    : $"{profile.Name} profile allows inbound traffic by default",
                    $"Effective Windows Firewall policy. Enabled: {profile.Enabled}. Default inbound action: {profile.DefaultInboundAction}.",
                    "Open Windows Security and review the affected profile. Enable firewall protection and use a default inbound block with specific exceptions. Contact your administrator for managed settings.",
                    "https://learn.microsoft.com/en-us/windows/security/operating-system-security/network-security/windows-firewall/configure-with-command-line", "windowsdefender://network/"));
        }
        // Checked requires the Domain, Private and Public profiles all present with recognized
        // values; an empty or unfamiliar result gives Partial.
        var understood = new[] { "Domain", "Private", "Public" }.All(name =>
            profiles.Any(profile => profile.Name == name && profile.Enabled is "True" or "False" &&
                profile.DefaultInboundAction is "Allow" or "Block" or "NotConfigured"));
        coverage.Enqueue(new Coverage("Windows Firewall", understood ? "Checked" : "Partial",
            profiles.Length == 0 ? "Windows returned no profiles."
                : string.Join(Environment.NewLine, profiles.Select(profile =>
                    $"{profile.Name}: enabled {profile.Enabled}, inbound {profile.DefaultInboundAction}"))));
    });

    private Task CheckWindowsUpdatesAsync(Task computerTask, Task<HashSet<string>> knownResult)
    {
        if (!options.WindowsUpdate)
        {
            coverage.Enqueue(new Coverage("Windows security updates", "Skipped", "Windows Update lookup was left off."));
            return Task.CompletedTask;
        }
        return CheckAsync("Windows security updates", async () =>
        {
            var search = await WindowsChecks.UpdatesAsync(cancellation);
            // Codes other than 2 or 3 throw so CheckAsync records the code; code 3 still yields
            // findings but a Partial row.
            if (search.Result is not (2 or 3))
                throw new InvalidOperationException($"Windows Update returned result code {search.Result}.");
            if (search.Updates.Any(update => update is null))
                throw new InvalidDataException("Windows Update returned an invalid update record.");
            // KEV and the computer stage are awaited here so cisa matches and the build text are
            // final before findings are built.
            var known = await knownResult;
            await computerTask;
            var withoutCve = 0;
            foreach (var update in search.Updates)
            {
                // Drops null and non-CVE IDs and removes duplicates before counting and KEV
                // matching.
                var cves = update.Cves.Where(id => id is not null && AdvisoryClient.IsCve(id)).Distinct().ToArray();
                if (cves.Length == 0) withoutCve++;
                var cisa = cves.Where(known.Contains).ToArray();
                // The Microsoft KB field is not a closed enumeration (for example Edge uses
                // IDs without the KB prefix). Preserve numeric IDs instead of discarding findings.
                var numericKbs = update.Kbs.Where(kb => kb is not null && kb.Length is >= 4 and <= 10 && kb.All(char.IsAsciiDigit)).ToArray();
                var kbs = numericKbs.Select(kb => "KB" + kb).ToArray();
                // Link prefers the first KEV CVE, then the first numeric KB, then any CVE; with
                // none of these it is null.
                var link = cisa.Length > 0 ? "https://msrc.microsoft.com/update-guide/vulnerability/" + cisa[0]
                    : numericKbs.Length > 0 ? "https://support.microsoft.com/help/" + numericKbs[0]
                    : cves.Length > 0 ? "https://msrc.microsoft.com/update-guide/vulnerability/" + cves[0] : null;
                // Any KEV match raises the update to ActionNeeded; other pending updates are
                // Review.
                findings.Enqueue(new Finding(cisa.Length > 0 ? Priority.ActionNeeded : Priority.Review,
                    "Windows update", update.Title,
                    build + ". Windows Update reports this security update as applicable and pending." +
                    (kbs.Length == 0 ? "" : "\r\nKB articles: " + string.Join(", ", kbs) + ".") +
                    (cisa.Length == 0 ? "" : "\r\nCISA KEV matches: " + string.Join(", ", cisa) + ".") +
                    (cves.Length == 0 ? "\r\nWindows Update supplied no CVE IDs for this update." : "\r\nAssociated CVEs: " + string.Join(", ", cves) + "."),
                    "Open Windows Update, review the security update, and install it when ready. Save your work before restarting if Windows requests it. On managed PCs, use your organization's update process.",
                    link, "ms-settings:windowsupdate", CisaKevIds: cisa));
            }
            // Checked only when the search reported code 2 and every update carried at least one
            // CVE.
            coverage.Enqueue(new Coverage("Windows security updates",
                search.Result == 2 && withoutCve == 0 ? "Checked" : "Partial",
                $"{search.Updates.Length} pending security updates from the configured Windows Update service. {withoutCve} provided no CVE IDs. Hidden or unavailable updates are outside this check."));
        });
    }

    /// <summary>
    /// Either antivirus or real-time protection being off adds a Review finding; the coverage row
    /// is Checked either way.
    /// </summary>
    private Task CheckDefenderAsync() => CheckAsync("Microsoft Defender", async () =>
    {
        var status = await WindowsChecks.DefenderAsync(cancellation);
        if (!status.AntivirusEnabled || !status.RealTimeProtectionEnabled)
            findings.Enqueue(new Finding(Priority.Review, "Deep assessment", "Review local antivirus protection",
                $"Microsoft Defender reports antivirus enabled: {status.AntivirusEnabled}. Real-time protection: {status.RealTimeProtectionEnabled}. Mode: {(status.AMRunningMode ?? "unknown")}.",
                "Open Windows Security and verify that your expected antivirus provider has real-time protection enabled. Follow your organization's policy if another provider is installed.",
                ActionUri: "windowsdefender://threat/"));
        coverage.Enqueue(new Coverage("Microsoft Defender", "Checked", $"Defender mode: {status.AMRunningMode ?? "unknown"}."));
    });

    /// <summary>
    /// An enabled SMBv1 server adds an ActionNeeded finding; the coverage row records the flag in
    /// both cases.
    /// </summary>
    private Task CheckSmbAsync() => CheckAsync("SMB server configuration", async () =>
    {
        var status = await WindowsChecks.SmbAsync(cancellation);
        if (status.EnableSMB1Protocol)
            findings.Enqueue(new Finding(Priority.ActionNeeded, "Deep assessment", "Legacy SMBv1 server protocol is enabled",
                "Windows SMB server configuration reports EnableSMB1Protocol = True.",
                "Confirm that no required equipment depends on SMBv1, then follow Microsoft's instructions to disable server support.",
                "https://learn.microsoft.com/en-us/windows-server/storage/file-server/troubleshoot/detect-enable-and-disable-smbv1-v2-v3"));
        coverage.Enqueue(new Coverage("SMB server configuration", "Checked", $"SMBv1 server enabled: {status.EnableSMB1Protocol}."));
    });

    /// <summary>
    /// Pairs an installed app with its catalog match so confirmation and the CPE key travel
    /// together.
    /// </summary>
    private readonly record struct MatchedApp(InstalledApp App, ProductMatch Match);

    /// <summary>
    /// One completed group lookup: the apps sharing a product/version key and the advisories
    /// returned for it.
    /// </summary>
    private readonly record struct AppAdvisoryResult(IEnumerable<MatchedApp> Apps,
                                                     CachedAdvisories Advisories);
}
