/*
 * Finds and installs WinGet app updates for the App updates page. ListUpdatesAsync runs winget
 * list, and ParseTable turns its text table into packages. MatchInstalled pairs those packages
 * with registered installed apps, keeping a pair only when it is unambiguous and the versions line
 * up. After the approval dialog and an optional restore point, UpdateAppsAsync calls UpgradeAsync
 * for each app in turn. UpgradeAsync rechecks both the offer and the installed app before running
 * winget upgrade, through a pseudoconsole or, when none starts, through redirected streams.
 * Unexplained exit codes are looked up with winget error.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Galveno;

internal sealed record UpdateProgress(string Status, int? Percent = null, string? Detail = null);
internal sealed record PendingUpdate(string Title, string[] Kbs, string[] Cves);
internal sealed record UpdateSearch(int Result, PendingUpdate[] Updates);

internal static partial class WinGetClient
{
    /// <summary>
    /// Every WinGet call starts this full path to the alias in the user's WindowsApps folder,
    /// rather than resolving winget through PATH.
    /// </summary>
    private static readonly string Exe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft",
        "WindowsApps",
        "winget.exe");

    /// <summary>
    /// With an id, the list is narrowed to that exact package. The caller's token and a 75-second
    /// limit are linked, so either one ends the read. Two "nothing to update" exit codes give an
    /// empty result rather than an error. Any other non-zero code throws, using the first message
    /// found among the known description, the winget error lookup and a generic text.
    /// </summary>
    public static async Task<WinGetQueryResult> ListUpdatesAsync(
        CancellationToken cancellation,
        string? id = null)
    {
        var start = StartInfo(["list", "--upgrade-available", "--source", "winget", "--disable-interactivity"]);
        if (id is not null)
        {
            start.ArgumentList.Add("--id");
            start.ArgumentList.Add(id);
            start.ArgumentList.Add("--exact");
        }

        RedirectOutput(start);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(75));
        // Checked before the process starts, so a cancelled scan never launches winget.
        cancellation.ThrowIfCancellationRequested();
        using var process = Start(start);
        var (output, diagnostics) = await ProcessOutput.ReadAsync(
            process,
            timeout.Token,
            cancellation,
            "WinGet took too long to check for updates.");
        var hasDiagnostics = !string.IsNullOrWhiteSpace(diagnostics);
        var exitCode = process.ExitCode;
        if (exitCode is WinGetExitCodes.UpdateNotApplicable or WinGetExitCodes.NoApplicationsFound)
            return new([], 0, hasDiagnostics);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                WinGetExitCodes.Describe(process.ExitCode)?.Detail
                ?? await ResolveExitCodeAsync(process.ExitCode)
                ?? "WinGet could not check for updates. Check App Installer and any source agreements.");
        // ParseTable always reports no diagnostics, so the stderr result is applied here.
        return ParseTable(output) with { HasDiagnostics = hasDiagnostics };
    }

    /// <summary>
    /// A rule of at least 12 hyphens starts a table section, and a blank line ends it. Lines
    /// outside a table are kept as source rows. A row that matches PackageRow with an untruncated
    /// name becomes a package. A row that matches but is truncated, or that looks columnar (a
    /// double space or a tab), is counted as ignored; other lines are skipped silently. Without any
    /// rule, the only accepted output is exactly one source row reading "No packages need an
    /// update.", which yields zero packages and zero ignored; anything else throws.
    /// </summary>
    internal static WinGetQueryResult ParseTable(string output)
    {
        var packages = new List<WinGetPackage>();
        var inTable = false;
        var completed = false;
        var ignored = 0;
        var sourceRows = new List<string>();
        // CRLF is folded first; splitting on both '\n' and '\r' then turns any lone carriage
        // returns into separate lines too.
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n', '\r'))
        {
            var line = raw.Trim();
            if (line.Length == 0) { inTable = false; continue; }
            if (line.Length >= 12 && line.All(character => character == '-'))
            {
                inTable = completed = true;
                continue;
            }
            else if (!inTable)
            {
                // Single spinner characters are dropped, so progress animation cannot break the
                // one-row "no packages" check below.
                if (line is not ("-" or @"\" or "|" or "/")) sourceRows.Add(line);
                continue;
            }
            else if (line.Length > 4096) { ignored++; continue; }
            var match = PackageRow().Match(line);
            // A name containing '…' was cut short by winget and could never equal an installed
            // name in MatchInstalled, so it is counted as ignored instead.
            if (match.Success && !match.Groups["name"].Value.Contains('…'))
                packages.Add(new(match.Groups["name"].Value.Trim(), match.Groups["id"].Value, match.Groups["installed"].Value, match.Groups["available"].Value));
            else if (match.Success || line.Contains("  ", StringComparison.Ordinal) || line.Contains('\t')) ignored++;
        }
        if (!completed && sourceRows is not ["No packages need an update."]) throw new InvalidDataException("WinGet did not return a readable update list.");
        return new(packages.ToArray(), ignored, false);
    }

    /// <summary>
    /// Only registered apps are considered, looked up by name ignoring case. A package is kept only
    /// if its id appears once, its name matches exactly one registered app, and that app's version
    /// is non-empty, equivalent to winget's installed version, and numerically below the available
    /// version. For example, packages Foo.A and Foo.B both named "Foo" would each match the single
    /// registered "Foo". Both then share one registration and are dropped by the final grouping.
    /// </summary>
    public static AppUpdate[] MatchInstalled(
        IReadOnlyList<InstalledApp> inventory,
        IReadOnlyList<WinGetPackage> packages)
    {
        var registered = inventory
            .Where(app => app.IsRegistered)
            .ToLookup(app => app.Name, StringComparer.OrdinalIgnoreCase);
        var matches = new List<AppUpdate>();
        foreach (var group in packages.GroupBy(
            package => package.PackageId,
            StringComparer.OrdinalIgnoreCase))
        {
            // An id listed more than once is ambiguous, so it is skipped.
            if (group.Count() != 1)
                continue;
            var package = group.First();
            var candidates = registered[package.Name].ToArray();
            if (candidates.Length != 1)
                continue;
            var app = candidates[0];
            if (app.Version.Length == 0
                || !AppVersions.Equivalent(app.Version, package.InstalledVersion)
                || AppVersions.Equivalent(app.Version, package.AvailableVersion)
                || AppVersions.CompareNumeric(app.Version, package.AvailableVersion) is >= 0)
                continue;
            matches.Add(new(app, package));
        }

        return matches
            .GroupBy(update => update.App.Registration)
            .Where(group => group.Count() == 1)
            .Select(group => group.First())
            .OrderBy(update => update.App.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The offer is rechecked with an exact-id list, and an empty result is reported as "not
    /// applicable". The inventory is then reread for this one registration, and the re-match must
    /// compare equal to the approved update, or the run throws before anything is installed. The
    /// upgrade is pinned to the approved available version with --version, so a newer offer that
    /// appears in between is not installed.
    /// </summary>
    public static async Task<AppUpdateResult> UpgradeAsync(
        AppUpdate approved,
        IProgress<UpdateProgress> progress,
        bool developerMode)
    {
        var package = approved.Package;
        // No caller token is passed, so this recheck is bounded only by the 75-second limit inside
        // ListUpdatesAsync.
        var current = await ListUpdatesAsync(CancellationToken.None, package.PackageId);
        if (!current.IsComplete)
            throw new InvalidOperationException("WinGet could not verify the approved update. Run a new scan.");
        if (current.Packages.Length == 0)
            return WinGetExitCodes.Describe(WinGetExitCodes.UpdateNotApplicable)!;

        var registration = approved.App.Registration;
        var inventory = WindowsInventory.ReadApps(CancellationToken.None, registration);
        if (inventory.AccessFailures != 0)
            throw new InvalidOperationException("GALVENO could not recheck the installed app. Run a new scan.");
        var matches = MatchInstalled(inventory.Apps, current.Packages);
        if (matches.Length != 1 || matches[0] != approved)
            throw new InvalidOperationException(
                "The installed app or offered version changed. Run a new scan.");

        progress.Report(new(
            "Preparing update…",
            Detail: "Respond to any installer or Windows prompts."));

        // --interactive lets the installer show its own UI, while --disable-interactivity keeps
        // winget itself from prompting.
        var start = StartInfo(
        [
            "upgrade",
            "--id", package.PackageId,
            "--exact",
            "--source", "winget",
            "--version", package.AvailableVersion,
            "--interactive",
            "--disable-interactivity"
        ]);
        var observer = new WinGetUpgradeOutput(progress);
        // A null pseudoconsole means TryStart could not start one, and the upgrade then runs with
        // redirected streams instead.
        using var console = Pseudoconsole.TryStart(start);
        var exitCode = console is null
            ? await UpgradeWithoutConsoleAsync(start, observer)
            : await console.ObserveUntilExitAsync(observer.Observe);
        // A message found by the error lookup becomes both the title and the detail, with both
        // flags false. When the lookup finds nothing, a fixed "didn't finish" result is used.
        var outcome = WinGetExitCodes.Describe(exitCode)
            ?? (await ResolveExitCodeAsync(exitCode) is { } message
                ? new AppUpdateResult(message, message, false, false)
                : new AppUpdateResult(
                    "Update didn’t finish",
                    "WinGet or the installer exited without an explanation. Check the installed version before trying again.",
                    false,
                    false));
        // In developer mode a non-zero code is appended as eight hex digits. A negative code
        // prints as its two's-complement form.
        return developerMode && exitCode != 0
            ? outcome with { Detail = $"{outcome.Detail} WinGet exit code 0x{exitCode:X8}." }
            : outcome;
    }

    /// <summary>
    /// Both streams are read at the same time, so neither pipe can fill and block winget. Stdout
    /// feeds the observer, and stderr is only drained.
    /// </summary>
    private static async Task<int> UpgradeWithoutConsoleAsync(
        ProcessStartInfo start,
        WinGetUpgradeOutput observer)
    {
        RedirectOutput(start);
        using var process = Start(start);
        using var outputCancellation = new CancellationTokenSource();
        var output = ProcessOutput.ObserveAsync(
            process.StandardOutput,
            observer.Observe,
            outputCancellation.Token);
        var diagnostics = ProcessOutput.ObserveAsync(
            process.StandardError,
            null,
            outputCancellation.Token);
        // No token is used here, so this waits as long as the installer runs.
        await process.WaitForExitAsync();
        // After exit, the readers get two more seconds to finish. If they do not, the cancellation
        // is swallowed and the exit code is still returned.
        outputCancellation.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await Task.WhenAll(output, diagnostics).WaitAsync(outputCancellation.Token);
        }
        catch (OperationCanceledException) when (outputCancellation.IsCancellationRequested)
        {
        }
        return process.ExitCode;
    }

    /// <summary>
    /// Runs winget error with a four-second deadline and returns the line that follows the one
    /// starting with the code, if that line is at most 400 characters. Each listed exception type
    /// returns null, so callers fall back to their own text.
    /// </summary>
    private static async Task<string?> ResolveExitCodeAsync(int exitCode)
    {
        // The same "0x" plus eight-hex-digit string is passed as the argument and then searched
        // for at the start of an output line.
        var code = $"0x{unchecked((uint)exitCode):X8}";
        var start = StartInfo(["error", code, "--disable-interactivity"]);
        RedirectOutput(start);
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var process = Start(start);
            var (output, _) = await ProcessOutput.ReadAsync(
                process,
                deadline.Token,
                CancellationToken.None,
                "WinGet error lookup timed out.");
            if (process.ExitCode != 0)
                return null;
            var lines = WinGetUpgradeOutput.StripControlSequences(output)
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            var index = Array.FindIndex(lines, line => line.StartsWith(code, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < lines.Length && lines[index + 1].Length <= 400
                ? lines[index + 1]
                : null;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or TimeoutException or IOException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// UTF-8 is set for both streams, so the decoding does not follow the console code page.
    /// </summary>
    internal static void RedirectOutput(ProcessStartInfo start)
    {
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.StandardOutputEncoding = System.Text.Encoding.UTF8;
        start.StandardErrorEncoding = System.Text.Encoding.UTF8;
    }

    /// <summary>
    /// ArgumentList quotes each argument on its own, so an id or version containing spaces stays a
    /// single argument.
    /// </summary>
    private static ProcessStartInfo StartInfo(IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(Exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.SystemDirectory
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Both a null process and a Win32Exception become InvalidOperationException, which the callers
    /// catch.
    /// </summary>
    private static Process Start(ProcessStartInfo start)
    {
        try
        {
            return Process.Start(start)
                ?? throw new InvalidOperationException("WinGet could not start.");
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException(
                "WinGet could not start. Check that Microsoft App Installer is installed and its WinGet alias is enabled.",
                exception);
        }
    }

    // A list row is the name, the package id, the installed version and the available version,
    // optionally followed by the winget source column.
    private static readonly Regex PackageRowRegex = new(@"\A(?<name>.+?)\s+(?<id>[a-zA-Z0-9+][a-zA-Z0-9+_-]*(?:\.[a-zA-Z0-9+_-]+)+)\s+(?<installed>[vV]?[0-9][a-zA-Z0-9._+~-]*)\s+(?<available>[vV]?[0-9][a-zA-Z0-9._+~-]*)(?:\s+winget)?\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Example: "Foo App  Foo.App  1.2.0  1.3.0  winget" gives name "Foo App", id "Foo.App",
    /// installed "1.2.0" and available "1.3.0". The lazy name takes the shortest prefix that lets
    /// the rest match, and the id needs at least one dot.
    /// </summary>
    private static Regex PackageRow() => PackageRowRegex;
}

/// <summary>The App updates page and the approved WinGet updates, one app at a time.</summary>
internal sealed partial class MainWindow
{
    private readonly Button updateSelected = ControlFactory.CreateButton("Update selected", primary: true);
    private readonly Button updateAll = ControlFactory.CreateButton("Update all");

    private void CreateUpdatesPage()
    {
        updateGrid.ReadOnly = false;
        updateGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Update", FillWeight = 12 });
        AddColumns(updateGrid, "App", "Installed", "Available", "WinGet package");
        // Only the check-box column stays editable.
        foreach (DataGridViewColumn column in updateGrid.Columns) column.ReadOnly = column.Index != 0;
        // The cast relies on ShowUpdates having tagged every row with its AppUpdate.
        updateSelected.Click += async (_, _) => await UpdateAppsAsync(updateGrid.Rows.Cast<DataGridViewRow>()
            .Where(row => row.Cells[0].Value is true).Select(row => (AppUpdate)row.Tag).ToArray());
        // Update all takes every update from the last scan report, not just the visible grid rows.
        updateAll.Click += async (_, _) => await UpdateAppsAsync(report?.Updates ?? []);
        var actions = ControlFactory.CreateFlow();
        actions.Dock = DockStyle.Bottom;
        actions.Controls.AddRange([updateSelected, updateAll]);
        updatesPage.Controls.Add(updateGrid);
        updatesPage.Controls.Add(actions);
    }

    private void ShowUpdates(IReadOnlyList<AppUpdate> updates)
    {
        // Every check box starts unchecked.
        Fill(updateGrid, updatesPage, "App updates", updates.Select(update => new object[]
            { false, update.App.Name, update.App.Version, update.Package.AvailableVersion, update.Package.PackageId }));
        // This assumes Fill adds one row per update, in the same order.
        for (var index = 0; index < updates.Count; index++) updateGrid.Rows[index].Tag = updates[index];
    }

    /// <summary>
    /// After approval: the restore point when asked for (a refusal or failure stops before any
    /// update), then each app in turn until the list ends, the user stops, or a result says no
    /// further update should start now. Ends with each app's result.
    /// </summary>
    internal async Task UpdateAppsAsync(IReadOnlyList<AppUpdate> selected)
    {
        // An empty selection returns before any dialog is shown.
        if (selected.Count == 0) return;
        bool restorePoint;
        // The approval window is disposed before work starts. Only the restore-point choice is
        // kept.
        using (var approval = new UpdateApprovalWindow(selected, preferences.DeveloperMode, Font))
        {
            if (approval.ShowDialog(this) != DialogResult.OK) return;
            restorePoint = approval.CreateRestorePoint;
        }
        var stop = false;
        var results = new List<string>();
        var restart = false;
        var processed = 0;
        UpdateProgressWindow? progressWindow = null;
        // Stopping only sets the flag that the loop checks before the next app, so the current
        // upgrade runs on. The window variable is declared first so that the callback can refer to
        // it.
        using (progressWindow = new UpdateProgressWindow(selected.Count, () => { stop = true; progressWindow?.StopAfterCurrent(); }))
        {
            progressWindow.Show(this);
            EnableUpdates(false);
            try
            {
                // If the restore point throws, the outer catch reports that no app was updated, so
                // no upgrade starts.
                if (restorePoint)
                {
                    progressWindow.ShowRestorePoint();
                    await WindowsPowerShell.CreateRestorePointAsync();
                }
                for (var index = 0; index < selected.Count && !stop; index++)
                {
                    var target = selected[index];
                    // A copy of the index, so each Progress callback reports against its own row.
                    var current = index;
                    progressWindow.BeginApp(index, target);
                    AppUpdateResult result;
                    try
                    {
                        // Progress is created on the UI thread, so its reports are posted back to
                        // that thread.
                        result = await WinGetClient.UpgradeAsync(target,
                            new Progress<UpdateProgress>(update => progressWindow.Report(current, update)), preferences.DeveloperMode);
                    }
                    catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException or TimeoutException)
                    {
                        // A per-app failure is recorded, and the loop moves on to the next app.
                        result = new AppUpdateResult("Update didn’t start", error.Message);
                    }
                    progressWindow.CompleteApp();
                    processed++;
                    results.Add($"{target.App.Name}: {result.Title}. {result.Detail}");
                    restart |= result.RestartRequired;
                    // A result that says no further update should start now ends the batch after
                    // this app.
                    stop |= result.NoFurtherUpdateNow;
                }
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception)
            {
                results.Add("No app was updated. " + error.Message);
            }
            finally
            {
                // The window is dismissed and the buttons are re-enabled even when the batch
                // fails.
                progressWindow.Dismiss();
                EnableUpdates(true);
            }
        }
        // Example: with five selected and a stop after two were processed, this adds "3 selected
        // updates were not started."
        if (stop && processed < selected.Count)
            results.Add($"{selected.Count - processed} selected updates were not started.");
        if (restart) results.Add("Restart Windows to finish the updates.");
        MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, results), "App update results",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>One batch at a time: the update buttons are off while a batch runs.</summary>
    private void EnableUpdates(bool enabled)
    {
        // All three update buttons, updateHere included, are toggled together.
        foreach (var button in new[] { updateSelected, updateAll, updateHere }) button.Enabled = enabled;
    }
}
