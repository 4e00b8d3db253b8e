/*
 * Tests the scan's Windows checks and the app update flow against StandIns. StandIns puts a
 * winget.exe link where WinGetClient looks, makes the stubs folder the current directory and keeps
 * a temp copy of windows.json and winget.json that tests change. Every test starts and ends with
 * StandIns.Reset, which recopies both files and reseeds the registry through windows.py, so one
 * test's edits do not reach the next. Scan fills the advisory cache with a fresh KEV list, sends
 * every other request to a handler that throws, and runs one ScanRun; Row, Titles and Offers read
 * the results back. Update drives MainWindow.UpdateAppsAsync through its approval, progress and
 * results windows.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Galveno.Tests;

/// <summary>
/// Jobs 3, 4, 5, 6, 9 and 13: the scan's Windows, firewall, Windows Update, app update and deep
/// checks, and updating apps, through the stand-ins of stubs/ and a copy of their data.
/// </summary>
public sealed class WindowsTests : IDisposable
{
    /// <summary>
    /// Display name of the first registered app in the data, reused in expected strings.
    /// </summary>
    private const string SevenZip = "7-Zip 23.01 (x64)";

    /// <summary>
    /// Reset in both constructor and Dispose, so every test sees the unedited data even if an
    /// earlier test failed midway.
    /// </summary>
    public WindowsTests() => StandIns.Reset();

    public void Dispose() => StandIns.Reset();

    [Fact]
    public async Task ScanReadsTheWindowsBuildAndInstalledApps()
    {
        // Uses ScanEngine directly with every ScanOptions flag off; the build and inventory rows
        // are expected even then.
        var report = await new ScanEngine().RunAsync(new ScanOptions(false, false, false, null, false),
            new Progress<ScanProgress>(), CancellationToken.None);

        Assert.Equal(new Coverage("Windows build", "Checked", "24H2 (build 26100.2605)"), Row(report, "Windows build"));
        // The expected list is in name order, so Inventory must come out in that order.
        Assert.Equal([SevenZip + " 23.01", "Audacity 3.4.2 3.4.2", "Mozilla Firefox (x64 en-US) 120.0",
            "Notepad++ (64-bit x64) 8.5.8", "PuTTY release 0.79 (64-bit) 0.79.0.0", "VLC media player 3.0.18"],
            report.Inventory.Select(entry => $"{entry.Name} {entry.Version}"));
        var inventory = Row(report, "Installed app inventory");
        Assert.Equal("Checked", inventory.Status);
        // Six registry entries are seeded from windows.json.
        Assert.StartsWith("6 desktop registry entries.", inventory.Detail);
    }

    [Theory]
    // Off and allowing inbound is one finding, that the profile is off.
    [InlineData("""[{"Name":"Domain","Enabled":"True","DefaultInboundAction":"Allow"},{"Name":"Private","Enabled":"False","DefaultInboundAction":"Allow"},{"Name":"Public","Enabled":"True","DefaultInboundAction":"NotConfigured"}]""",
        "Checked", "Domain: enabled True, inbound Allow",
        "ActionNeeded: Domain profile allows inbound traffic by default|ActionNeeded: Private firewall profile is disabled")]
    // A value Windows did not name raises nothing but leaves the check partial.
    [InlineData("""[{"Name":"Domain","Enabled":null,"DefaultInboundAction":"Block"},{"Name":"Private","Enabled":"True","DefaultInboundAction":"Block"},{"Name":"Public","Enabled":"True","DefaultInboundAction":"Block"}]""",
        "Partial", "Domain: enabled , inbound Block", "")]
    // PowerShell without the firewall cmdlet: its own first error line explains the gap.
    [InlineData(null, "Unavailable", "Get-NetFirewallProfile : The term 'Get-NetFirewallProfile' is not recognized", "")]
    public async Task FirewallProfilesThatAreOffOrAllowInboundBecomeFindings(string? profiles, string status, string detail, string expected)
    {
        // null removes the firewall answer. In the first row Domain is on but allows inbound,
        // Private is off and gives only the disabled finding, and Public's NotConfigured raises
        // nothing.
        StandIns.Set("firewall", profiles);
        var report = await Scan(new ScanOptions(false, false, false, null, false));

        // Titles sorts ordinally and joins with |, so the expected string lists findings in that
        // order, or is empty.
        Assert.Equal(expected, Titles(report, "Firewall"));
        Assert.Equal(status, Row(report, "Windows Firewall").Status);
        Assert.StartsWith(detail, Row(report, "Windows Firewall").Detail);
    }

    [Fact]
    public async Task PendingWindowsUpdatesBecomeFindingsAndKevListedOnesAreRaised()
    {
        // Windows Update is checked and one CVE is passed as KEV-listed.
        var report = await Scan(new ScanOptions(true, false, false, null, false), "CVE-2024-21351");

        var findings = report.Findings.Where(finding => finding.Area == "Windows update").ToArray();
        Assert.Equal(3, findings.Length);
        var cumulative = Assert.Single(findings, finding => finding.Title.Contains("KB5034765"));
        // The KEV match raises the cumulative update to ActionNeeded.
        Assert.Equal(Priority.ActionNeeded, cumulative.Priority);
        // The link goes to the KEV-listed CVE, though another CVE comes first.
        Assert.Equal("https://msrc.microsoft.com/update-guide/vulnerability/CVE-2024-21351", cumulative.Link);
        Assert.StartsWith("24H2 (build 26100.2605). Windows Update reports", cumulative.Detail);
        Assert.Contains("CISA KEV matches: CVE-2024-21351.", cumulative.Detail);
        // Only the CVE found in the KEV list is recorded here.
        Assert.Equal(["CVE-2024-21351"], cumulative.CisaKevIds);
        var recovery = Assert.Single(findings, finding => finding.Title.Contains("KB5034441"));
        Assert.Equal(Priority.Review, recovery.Priority);
        // The recovery update stays at Review and links to its KB help page.
        Assert.Equal("https://support.microsoft.com/help/5034441", recovery.Link);
        // The Defender update has no CVE IDs, so the check is partial.
        var row = Row(report, "Windows security updates");
        Assert.Equal("Partial", row.Status);
        Assert.StartsWith("3 pending security updates from the configured Windows Update service. 1 provided no CVE IDs.", row.Detail);
    }

    [Theory]
    [InlineData(2, "Checked", "1 pending security updates")]
    [InlineData(3, "Partial", "1 pending security updates")]   // succeeded with errors
    [InlineData(4, "Unavailable", "Windows Update returned result code 4.")]
    public async Task OnlyWindowsUpdateResultCodesTwoAndThreeAreRead(int result, string status, string detail)
    {
        // With $$ the JSON's single braces stay literal and only {{result}} is filled in.
        StandIns.Set("windowsUpdate", $$"""{"Result":{{result}},"Updates":[{"Title":"Update (KB5000001)","Kbs":["5000001"],"Cves":["CVE-2024-0001"]}]}""");
        var report = await Scan(new ScanOptions(true, false, false, null, false));

        // Codes 2 and 3 give the one Review finding; code 4 gives none and marks the check
        // Unavailable.
        Assert.Equal(result is 2 or 3 ? "Review: Update (KB5000001)" : "", Titles(report, "Windows update"));
        Assert.Equal(status, Row(report, "Windows security updates").Status);
        Assert.StartsWith(detail, Row(report, "Windows security updates").Detail);
    }

    /// <summary>
    /// Deep on with real-time protection off and SMB1 on gives two findings; all healthy gives
    /// none; deep off gives none and one Skipped row though the data would raise both.
    /// </summary>
    [Theory]
    [InlineData(true, """{"AntivirusEnabled":true,"RealTimeProtectionEnabled":false,"AMRunningMode":"Normal"}""", true,
        "ActionNeeded: Legacy SMBv1 server protocol is enabled|Review: Review local antivirus protection")]
    [InlineData(true, """{"AntivirusEnabled":true,"RealTimeProtectionEnabled":true,"AMRunningMode":"Normal"}""", false, "")]
    [InlineData(false, """{"AntivirusEnabled":true,"RealTimeProtectionEnabled":false,"AMRunningMode":"Normal"}""", true, "")]
    public async Task DeepAssessmentReportsDefenderOffAndSmbV1On(bool deep, string defender, bool smb1, string expected)
    {
        StandIns.Set("defender", defender);
        // The bool becomes a JSON true or false literal.
        StandIns.Set("smb", $$"""{"EnableSMB1Protocol":{{(smb1 ? "true" : "false")}}}""");
        var report = await Scan(new ScanOptions(false, false, false, null, deep));

        Assert.Equal(expected, Titles(report, "Deep assessment"));
        Assert.Equal(deep ? ["Microsoft Defender: Checked", "SMB server configuration: Checked"] : ["Deep assessment: Skipped"],
            report.Coverage.Where(row => row.Check is "Deep assessment" or "Microsoft Defender" or "SMB server configuration")
                .Select(row => $"{row.Check}: {row.Status}"));
    }

    [Fact]
    public void AppUpdatesMatchWinGetOffersToInstalledAppsOnTheirPage()
    {
        // Waited on synchronously in this non-async test; the window part then runs inside Ui.Run.
        var report = Scan(new ScanOptions(false, false, true, null, false)).GetAwaiter().GetResult();

        // Audacity is current and Git is not installed, so neither is offered.
        string[] offered = [SevenZip + " 23.01 → 24.09", "Mozilla Firefox (x64 en-US) 120.0 → 133.0",
            "Notepad++ (64-bit x64) 8.5.8 → 8.7.4", "PuTTY release 0.79 (64-bit) 0.79.0.0 → 0.83.0.0", "VLC media player 3.0.18 → 3.0.21"];
        Assert.Equal(offered, report.Updates.Select(update => $"{update.App.Name} {update.App.Version} → {update.Package.AvailableVersion}"));
        Assert.Equal("Checked", Row(report, "App updates (WinGet)").Status);
        Ui.Run(() =>
        {
            using var window = Window();
            window.ShowReport(report);
            Assert.Contains("App updates (5)", Ui.All(window).OfType<Button>().Select(button => button.Text));
            // The updates grid is the one whose first column is headed Update.
            var grid = Ui.All(window).OfType<DataGridView>().Single(view => view.Columns[0].HeaderText == "Update");
            // Cells 1 to 3 hold name, installed version and available version, matching the scan's
            // list.
            Assert.Equal(offered, grid.Rows.Cast<DataGridViewRow>().Select(row => $"{row.Cells[1].Value} {row.Cells[2].Value} → {row.Cells[3].Value}"));
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Row one adds a second package with an id already listed, so both entries for it go unmatched
    /// (2). Row two adds a second registered app with the same display name, so its offer goes
    /// unmatched (1). Either way SevenZip drops out and four updates remain.
    /// </summary>
    [Theory]
    // The same package id twice, or one name for two registered apps: neither can be tied to one app.
    [InlineData("winget.json", "packages", """{"name":"7-Zip 23.01 (x64)","id":"7zip.7zip","available":"24.08"}""", 2)]
    [InlineData("windows.json", "apps", """{"key":"7-Zip copy","DisplayName":"7-Zip 23.01 (x64)","DisplayVersion":"23.01"}""", 1)]
    public async Task AmbiguousWinGetOffersAreNotMatched(string file, string list, string entry, int unconfirmed)
    {
        // Appends the entry to the named array of the copied file.
        StandIns.Edit(file, data => data[list]!.AsArray().Add(JsonNode.Parse(entry)));
        var report = await Scan(new ScanOptions(false, false, true, null, false));

        Assert.Equal(["Mozilla.Firefox", "Notepad++.Notepad++", "PuTTY.PuTTY", "VideoLAN.VLC"],
            report.Updates.Select(update => update.Package.PackageId));
        var row = Row(report, "App updates (WinGet)");
        Assert.Equal("Partial", row.Status);
        Assert.Contains($"4 available updates matched registered apps and their detected versions. {unconfirmed} results could not be confirmed", row.Detail);
    }

    [Fact]
    public void ApprovedUpdatesInstallAfterARestorePointAndReportEachResult()
    {
        var before = Offers();
        // Selects the first two offers and ticks the restore point.
        var run = Update(before.Where(update => update.Package.PackageId is "7zip.7zip" or "Mozilla.Firefox").ToArray(), restorePoint: true);

        // The approve button's text counts the selected updates.
        Assert.Equal("Approve 2 updates", run.Approve);
        // The restore point box was already ticked when the approval window opened.
        Assert.True(run.RestorePointOffered);
        Assert.Contains("Creating a restore point…", run.Seen);
        Assert.Contains("Downloading update…", run.Seen);
        // 2.5 of 4 MB is 62.5%, shown as 62.
        Assert.Contains("2.50 MB of 4.00 MB · 62%", run.Seen);
        Assert.Contains(run.Seen, text => text.StartsWith("1 of 2 updates processed", StringComparison.Ordinal));
        Assert.Contains(SevenZip + ": Completed. The update finished successfully.", run.Results);
        Assert.Contains("Mozilla Firefox (x64 en-US): Completed. The update finished successfully.", run.Results);
        Assert.DoesNotContain("Restart Windows", run.Results);
        // Update all stays disabled while the batch runs.
        Assert.Contains("Update all enabled: False", run.Seen);
        var versions = WindowsInventory.ReadApps().Apps.ToDictionary(app => app.Name, app => app.Version);
        // Versions are read back from the reseeded registry, proving the installs changed them.
        Assert.Equal(("24.09", "133.0"), (versions[SevenZip], versions["Mozilla Firefox (x64 en-US)"]));
        // Offers reruns inventory and WinGet, so the two updated apps are no longer offered.
        Assert.Equal(["Notepad++.Notepad++", "PuTTY.PuTTY", "VideoLAN.VLC"], Offers().Select(update => update.Package.PackageId));
    }

    /// <summary>
    /// restorePoint sets the answer the data gives for a restore point; createPoint ticks the box;
    /// stop presses Stop after the first app; updated lists the ids expected to leave the offers.
    /// </summary>
    [Theory]
    // A refused restore point stops the batch before any update.
    [InlineData("refused", true, false, "7zip.7zip Mozilla.Firefox", "No app was updated. Windows could not create a restore point", "")]
    // Unticked, no restore point is made, so its failure cannot stop the batch; the stop can.
    [InlineData("failed", false, true, "7zip.7zip Mozilla.Firefox", "1 selected updates were not started.", "7zip.7zip")]
    // A failing installer keeps its version, and the next app is still updated.
    [InlineData("failed", false, false, "VideoLAN.VLC 7zip.7zip", "VLC media player: Update didn’t finish.", "7zip.7zip")]
    public void UpdatesStopOrKeepVersionsAsTheirRulesSay(string restorePoint, bool createPoint, bool stop, string ids, string result, string updated)
    {
        // Quoted so the answer is stored as a JSON string.
        StandIns.Set("restorePoint", $"\"{restorePoint}\"");
        var before = Offers();
        // Updates are approved in the order of ids.
        var run = Update(ids.Split(' ').Select(id => before.Single(update => update.Package.PackageId == id)).ToArray(), createPoint, stop);

        Assert.Contains(result, run.Results);
        // With stop the second app never appears in the results; without it, no update is reported
        // as not started.
        Assert.DoesNotContain(stop ? "Mozilla" : "not started", run.Results);
        // Only the updated apps left WinGet's offers; the others keep their versions.
        Assert.Equal(before.Where(update => !updated.Split(' ').Contains(update.Package.PackageId)), Offers());
    }

    private static async Task<ScanReport> Scan(ScanOptions options, params string[] kev)
    {
        // A fresh KEV list in the cache, so no request is made.
        var cache = new AdvisoryCache(Path.Combine(StandIns.Root, "advisories-v1.json"));
        // Loaded first, then a KEV entry stamped now is remembered, so the list counts as fresh.
        await cache.LoadAsync(CancellationToken.None);
        cache.Remember(new CachedKev(DateTimeOffset.UtcNow, kev));
        // Advisory requests go to Offline, which throws, and the catalog factory throws if called,
        // so these runs depend only on the cache and local data.
        return await new ScanRun(options, new Progress<ScanProgress>(), cache, new AdvisoryClient(new HttpClient(new Offline()), cache),
            _ => throw new InvalidOperationException("No catalog in these tests."), CancellationToken.None).RunAsync();
    }

    /// <summary>
    /// Assert.Single fails if the check has no coverage row or more than one.
    /// </summary>
    private static Coverage Row(ScanReport report, string check) => Assert.Single(report.Coverage, row => row.Check == check);

    private static string Titles(ScanReport report, string area) => string.Join("|", report.Findings
        .Where(finding => finding.Area == area).Select(finding => $"{finding.Priority}: {finding.Title}").OrderBy(title => title, StringComparer.Ordinal));

    /// <summary>
    /// Reads the inventory and WinGet's list anew on every call, so it reflects installs already
    /// done.
    /// </summary>
    private static AppUpdate[] Offers() => WinGetClient.MatchInstalled(WindowsInventory.ReadApps().Apps,
        WinGetClient.ListUpdatesAsync(CancellationToken.None).GetAwaiter().GetResult().Packages);

    private static MainWindow Window()
    {
        // Both preference directories point at Root, so the window's preferences never touch the
        // user's real files.
        var window = new MainWindow(new PreferenceStore(StandIns.Root, StandIns.Root), new AppPreferences(false, SystemColorMode.Classic));
        window.Show();
        return window;
    }

    /// <summary>
    /// MainWindow.UpdateAppsAsync as the user drives it: approve (restore point ticked or not),
    /// optionally stop after the first app, and read the results. Seen holds every text the
    /// progress window showed, and whether Update all was on.
    /// </summary>
    private static (string Approve, bool RestorePointOffered, HashSet<string> Seen, string Results) Update(
        IReadOnlyList<AppUpdate> selected, bool restorePoint, bool stop = false)
    {
        string approve = "", results = "";
        var offered = false;
        var seen = new HashSet<string>();
        Ui.Run(async () =>
        {
            using var window = Window();
            // Records whether the box started ticked, sets it as asked, and presses the single
            // Approve button, whose text is returned.
            Ui.When<UpdateApprovalWindow>(approval =>
            {
                var box = Ui.Find<CheckBox>(approval, "Create a Windows restore point before installing");
                offered = box.Checked;
                box.Checked = restorePoint;
                var button = Ui.All(approval).OfType<Button>().Single(control => control.Text.StartsWith("Approve", StringComparison.Ordinal));
                approve = button.Text;
                button.PerformClick();
            });
            // Stops the batch as soon as the progress window opens, while the first app is still
            // running.
            if (stop) Ui.When<UpdateProgressWindow>(progress => Ui.Press(progress, "Stop after current app"));
            // This WinForms timer ticks on the UI thread every 20 ms while UpdateAppsAsync is
            // awaited, and collects every text of any open progress window into a set. Short-lived
            // texts such as download progress are therefore kept after they change.
            using var watch = new System.Windows.Forms.Timer { Interval = 20 };
            watch.Tick += (_, _) =>
            {
                foreach (var progress in Application.OpenForms.OfType<UpdateProgressWindow>())
                    seen.UnionWith(Ui.All(progress).Select(control => control.Text).Append($"Update all enabled: {Ui.Find<Button>(window, "Update all").Enabled}"));
            };
            watch.Start();
            // Captures the results message and closes it so UpdateAppsAsync can finish.
            Ui.When<Form>(box => { results = Ui.MessageText(box); box.Close(); }, "App update results");
            await window.UpdateAppsAsync(selected);
        });
        return (approve, offered, seen, results);
    }

    private sealed class Offline : HttpMessageHandler
    {
        /// <summary>
        /// Any HTTP request throws at once.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            throw new HttpRequestException("These tests have no network.");
    }
}

/// <summary>
/// The stand-ins for this test process: WinGet linked where WinGetClient looks (its path, like the
/// caches', is fixed on first use, so Ui runs this before any window test), stubs/ as the working
/// directory for PowerShell, and their data in a temp copy that tests change.
/// </summary>
internal static class StandIns
{
    /// <summary>
    /// One temp root per test process, holding the data copy and the XDG tree, and deleted on
    /// unload or exit.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "galveno-windows-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Five levels up from the test binaries to the stubs folder.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
    private static readonly string Data = Path.Combine(Root, "data");
    private static bool ready;

    /// <summary>
    /// Runs setup once per process: ready is set inside the lock, so only the first caller
    /// continues past it.
    /// </summary>
    public static void Ensure()
    {
        lock (Root)
        {
            if (ready) return;
            ready = true;
        }
        // WinGetClient looks for winget.exe under Microsoft/WindowsApps in XDG_DATA_HOME; ln -s
        // links the stub there instead of copying it.
        var winget = Directory.CreateDirectory(Path.Combine(Root, "xdg", "Microsoft", "WindowsApps")).FullName;
        Run("ln", "-s", Path.Combine(Stubs, "winget.exe"), Path.Combine(winget, "winget.exe"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
        // Points the stubs at the temp data copy rather than their own originals.
        Environment.SetEnvironmentVariable("GALVENO_STUBS", Data);
        Environment.CurrentDirectory = Stubs;
        EventHandler remove = (_, _) => { if (Directory.Exists(Root)) Directory.Delete(Root, true); };
        AppDomain.CurrentDomain.DomainUnload += remove;
        AppDomain.CurrentDomain.ProcessExit += remove;
        // Reset calls Ensure again, but ready is already true, so that call returns at once and
        // does not recurse.
        Reset();
    }

    /// <summary>The stand-ins' own data, and the registry seeded from it.</summary>
    public static void Reset()
    {
        Ensure();
        Directory.CreateDirectory(Data);
        // Both files are copied over the previous copy, undoing any test's edits.
        foreach (var file in new[] { "windows.json", "winget.json" })
            File.Copy(Path.Combine(Stubs, file), Path.Combine(Data, file), overwrite: true);
        Seed();
    }

    /// <summary>Sets one answer of windows.json to this JSON, or removes it when null.</summary>
    public static void Set(string key, string? json) => Edit("windows.json", data =>
    {
        // null removes the key entirely rather than storing a JSON null.
        if (json is null) data.Remove(key);
        else data[key] = JsonNode.Parse(json);
    });

    public static void Edit(string file, Action<JsonObject> change)
    {
        var path = Path.Combine(Data, file);
        var data = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        change(data);
        // Written back compactly; windows.json edits then reseed the registry, while winget.json
        // edits need no seed.
        File.WriteAllText(path, data.ToJsonString());
        if (file == "windows.json") Seed();
    }

    /// <summary>
    /// windows.py seed rebuilds the registry from the current windows.json copy.
    /// </summary>
    private static void Seed() => Run("python3", Path.Combine(Stubs, "windows.py"), "seed");

    private static void Run(string file, params string[] arguments)
    {
        // Each argument is wrapped in double quotes and joined with spaces; UseShellExecute false
        // starts the program directly.
        using var process = Process.Start(new ProcessStartInfo(file, string.Join(" ", arguments.Select(argument => $"\"{argument}\"")))
            { UseShellExecute = false })!;
        process.WaitForExit();
        // A nonzero exit throws with its code, so a failed link or seed stops the test at once.
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} exited with code {process.ExitCode}.");
    }
}
