/*
 * Builds the scan option checkboxes and the developer-only lockfile picker on the main window,
 * then runs a scan from them. ScanAsync reads the checkboxes into one ScanOptions and shows a
 * progress window that can cancel the shared token. It then awaits the engine and hands a finished
 * report to ShowReport, which fills the findings, updates, inventory and coverage views. The scan
 * button stays disabled while a scan runs.
 */
namespace Galveno;

internal enum Priority
{
    KnownExploited,
    ActionNeeded,
    Review,
}

internal enum ScanStage
{
    Computer,
    Firewall,
    WindowsUpdates,
    AppUpdates,
    ExploitationData,
    AppVulnerabilities,
    Antivirus,
    FileSharing,
    Dependencies,
}

/// <summary>The scan options and the scan flow of the main window.</summary>
internal sealed partial class MainWindow
{
    private readonly Button scanButton = ControlFactory.CreateButton("Scan now", primary: true);
    private readonly CheckBox windowsUpdates = CreateOption("Windows security updates");
    private readonly CheckBox appAdvisories = CreateOption("App vulnerabilities");
    private readonly CheckBox appUpdates = CreateOption("App updates");
    private readonly CheckBox deep = CreateOption("Deep assessment");
    private readonly CheckBox refreshAdvisories = CreateOption("Refresh advisories", false);
    private readonly Button chooseLockfile = ControlFactory.CreateButton("Project lockfile…");
    private readonly Label lockfile = new() { AutoSize = true, Margin = new Padding(3, 11, 3, 0), Tag = "muted" };
    /// <summary>
    /// Full path of the chosen lockfile, or null when none is chosen or the last dialog was
    /// cancelled or rejected; it reaches the scan only in developer mode.
    /// </summary>
    private string? dependencyFile;
    /// <summary>
    /// The report currently shown, replaced by each ShowReport call.
    /// </summary>
    private ScanReport? report;
    private readonly ScanEngine engine = new();

    private Control CreateScanOptions()
    {
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        if (!WindowsChecks.DeepAvailable)
        {
            // Left checked, so the scan's Coverage explains why the deep checks were skipped.
            deep.Enabled = false;
            deep.Text = "Deep assessment (needs " + WindowsChecks.DeepRequirement + ")";
        }
        options.Controls.AddRange([windowsUpdates, appAdvisories, appUpdates, deep, refreshAdvisories, chooseLockfile, lockfile]);
        chooseLockfile.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Choose a project lockfile",
                Filter = "npm or NuGet lockfile|package-lock.json;packages.lock.json",
            };
            // Cancelling the dialog clears the choice, so the dependency check is off again.
            dependencyFile = dialog.ShowDialog(this) == DialogResult.OK && DependencyLock.IsSupported(dialog.FileName)
                ? dialog.FileName : null;
            // Refreshes the label with the new file name; passing the current mode leaves
            // visibility as it was.
            ShowDeveloperOptions(preferences.DeveloperMode);
        };
        return options;
    }

    /// <summary>
    /// Options start checked unless told otherwise, so of the options built here only Refresh
    /// advisories starts unchecked.
    /// </summary>
    private static CheckBox CreateOption(string text, bool isChecked = true) =>
        new() { Text = text, Checked = isChecked, AutoSize = true, Margin = new Padding(3, 10, 14, 0) };

    private void ShowDeveloperOptions(bool developerMode)
    {
        // Outside developer mode both the picker and its label are hidden, but the chosen path is
        // kept and the label text is still updated.
        chooseLockfile.Visible = lockfile.Visible = developerMode;
        lockfile.Text = dependencyFile is null ? "No lockfile chosen" : Path.GetFileName(dependencyFile);
    }

    /// <summary>
    /// Runs one scan with its progress window. A cancelled scan shows no partial report, and a
    /// failed one says why.
    /// </summary>
    internal async Task ScanAsync()
    {
        // The checkboxes are read once here, so changing them during a scan has no effect; the
        // lockfile is dropped unless developer mode is on.
        var options = new ScanOptions(windowsUpdates.Checked, appAdvisories.Checked, appUpdates.Checked,
            preferences.DeveloperMode ? dependencyFile : null, deep.Checked, refreshAdvisories.Checked);
        using var cancellation = new CancellationTokenSource();
        // The progress window's cancel action cancels this token, which the engine receives below.
        using var progressWindow = new ScanProgressWindow(ScanProgress.Plan(options), cancellation.Cancel);
        scanButton.Enabled = false;
        progressWindow.Show(this);
        ScanReport? scanned = null;
        string? failure = null;
        try
        {
            // Once cancellation has been requested, any exception is swallowed and scanned stays
            // null, so neither a report nor an error message appears; other exceptions keep only
            // their message for the warning box.
            scanned = await engine.RunAsync(options, new Progress<ScanProgress>(progressWindow.Report), cancellation.Token);
        }
        catch (Exception) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            failure = error.Message;
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the progress window closes and
            // the button is re-enabled before any report or message is shown.
            progressWindow.Dismiss();
            scanButton.Enabled = true;
        }
        if (scanned is not null) ShowReport(scanned);
        else if (failure is not null)
            MessageBox.Show(this, failure, "The scan could not finish", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    internal void ShowReport(ScanReport scanned)
    {
        report = scanned;
        findings.Load(scanned.Findings);
        // The tab title carries the count, so a report with 3 findings gives "Findings (3)".
        findingsPage.Text = $"Findings ({scanned.Findings.Count})";
        ShowUpdates(scanned.Updates);
        Fill(inventoryGrid, inventoryPage, "Inventory", scanned.Inventory.Select(entry => new object[]
            { entry.Name, entry.Publisher, entry.Version, entry.VersionSource, entry.ExecutableLocation, entry.AdvisoryCoverage }));
        Fill(coverageGrid, coveragePage, "Coverage", scanned.Coverage.Select(item => new object[] { item.Check, item.Status, item.Detail }));
        // The theme is applied last, after every view has been refilled.
        AppTheme.Apply(this);
    }
}
