/*
 * Builds the Windows Forms dialogs used for settings and app updates, plus two small helpers. The
 * setup form collects a detail mode and a theme. It exposes them as AppPreferences through a
 * property that is computed each time it is read. The approval form lists the chosen updates and
 * reports whether a restore point was requested. The progress window is driven from outside in a
 * set order: ShowRestorePoint may come first, then BeginApp, any number of Report calls and
 * CompleteApp for each app, and finally Dismiss to close; between these calls its timer refreshes
 * the elapsed time. FindingLinks filters addresses against a fixed allow list, and FindingRow
 * turns a Finding into a row for display.
 */
using System.Diagnostics;

namespace Galveno;
/// <summary>Shown at startup until one-time setup is complete.</summary>
internal sealed class SetupWindow : Form {
    /// <summary>
    /// The mode buttons and the theme buttons end up in different parent containers, so WinForms
    /// treats them as two separate exclusive groups rather than one group of five.
    /// </summary>
    private readonly RadioButton normalMode, developerMode, systemTheme, lightTheme, darkTheme;
    /// <summary>Value currently held by the form before it is saved.</summary>
    public AppPreferences SelectedPreferences => new(developerMode.Checked,
        lightTheme.Checked ? SystemColorMode.Classic : darkTheme.Checked ? SystemColorMode.Dark : SystemColorMode.System);
    /// <summary>
    /// Creates the first-run setup or normal preferences view.
    /// </summary>
    /// <param name="isStartup">True at startup, false from the Preferences button.</param>
    public SetupWindow(bool useDeveloperMode, bool isStartup) {
        normalMode = new RadioButton { Text = "Normal", AutoSize = true };
        developerMode = new RadioButton { Text = "Developer", AutoSize = true };
        systemTheme = new RadioButton { Text = "Use Windows setting", AutoSize = true };
        lightTheme = new RadioButton { Text = "Light", AutoSize = true };
        darkTheme = new RadioButton { Text = "Dark", AutoSize = true };
        Text = isStartup ? "GALVENO setup" : "GALVENO preferences";
        Icon = AppBrand.Icon;
        Font = new("Segoe UI", 11.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = isStartup ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        ShowInTaskbar = isStartup;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new(620, 465);
        // The two mode flags are complements, so exactly one mode button starts checked.
        normalMode.Checked = !useDeveloperMode;
        developerMode.Checked = useDeveloperMode;
        // Each theme button is compared against AppTheme.Current; if Current holds any other
        // value, no theme starts checked and SelectedPreferences falls back to System.
        systemTheme.Checked = AppTheme.Current == SystemColorMode.System;
        lightTheme.Checked = AppTheme.Current == SystemColorMode.Classic;
        darkTheme.Checked = AppTheme.Current == SystemColorMode.Dark;
        // A single-column table, so each added control stacks below the previous one in the order
        // it was added.
        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(22, 16, 22, 14) };
        FlowLayoutPanel heading = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        PictureBox logo = AppBrand.CreateLogo(42);
        logo.Margin = new(3, 0, 10, 0);
        heading.Controls.Add(logo);
        heading.Controls.Add(new Label {
            Text = isStartup ? "Welcome to GALVENO" : "Display preferences",
            Font = new("Consolas", 19, FontStyle.Bold), AutoSize = true, Margin = new(0, 5, 0, 0), Tag = "brand"
        });
        body.Controls.Add(heading);
        body.Controls.Add(new Label {
            Text = "Choose how you want the app to look and what it should show.",
            AutoSize = true, Margin = new(3, 5, 3, 12)
        });
        body.Controls.Add(MakeModeOptions());
        body.Controls.Add(MakeThemeOptions());
        FlowLayoutPanel actions = new() { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new(0, 10, 0, 0) };
        // Both captions map to a fixed DialogResult, so the caller can tell Continue/Apply from
        // Exit/Cancel only by that result.
        ThemedButton cancel = ThemedButton.CreateDialogAction(isStartup ? "Exit" : "Cancel", DialogResult.Cancel, 105);
        ThemedButton apply = ThemedButton.CreateDialogAction(isStartup ? "Continue" : "Apply", DialogResult.OK, 105);
        actions.Controls.Add(cancel);
        actions.Controls.Add(apply);
        body.Controls.Add(actions);
        Controls.Add(body);
        AcceptButton = apply;
        CancelButton = cancel;
        // Theme is applied to the finished control tree now and again once the window handle
        // exists.
        AppTheme.Apply(this);
        HandleCreated += (_, _) => AppTheme.Apply(this);
    }
    /// <summary>Creates the two-choice detail selector.</summary>
    private Control MakeModeOptions() {
        TableLayoutPanel group = MakeSection();
        group.Controls.Add(MakeSectionHeading("How much detail do you want?"));
        group.Controls.Add(normalMode);
        group.Controls.Add(MakeExplanation("See what needs attention and what to do next."));
        group.Controls.Add(developerMode);
        group.Controls.Add(MakeExplanation("See technical advisories, app matches, and project options."));
        return group;
    }
    /// <summary>Creates the system/light/dark appearance selector.</summary>
    private Control MakeThemeOptions() {
        TableLayoutPanel group = MakeSection();
        group.Controls.Add(MakeSectionHeading("Appearance"));
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = true, Dock = DockStyle.Top };
        // The theme buttons get their margin here because the constructor created them without
        // one; the right margin of 22 spaces the three choices, and WrapContents lets them wrap
        // when the row is too narrow.
        foreach (RadioButton choice in new[] { systemTheme, lightTheme, darkTheme }) {
            choice.Margin = new(3, 4, 22, 4);
            row.Controls.Add(choice);
        }
        group.Controls.Add(row);
        return group;
    }
    private static TableLayoutPanel MakeSection() => new() {
        AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Padding = new(9, 5, 9, 5),
        Margin = new(0, 0, 0, 8), Tag = "surface"
    };
    /// <summary>
    /// Not static because the bold font is derived from the form's own Font, which the constructor
    /// sets before it calls the section builders.
    /// </summary>
    private Label MakeSectionHeading(string text) =>
        new() { Text = text, AutoSize = true, Font = new(Font, FontStyle.Bold), Margin = new(3, 3, 3, 5) };
    /// <summary>
    /// The left margin of 25 indents each explanation under the radio button added just before it.
    /// </summary>
    private static Label MakeExplanation(string text) =>
        new() { Text = text, AutoSize = true, Margin = new(25, 0, 3, 5), Tag = "muted" };
}
/// <summary>Modal approval prompt shared by one update or the batch button.</summary>
internal sealed class UpdateApprovalWindow : Form {
    private readonly CheckBox createPoint;
    /// <summary>True when the user asked for a restore point before installing.</summary>
    public bool CreateRestorePoint => createPoint.Checked;
    /// <summary>
    /// Creates the modal approval prompt.
    /// </summary>
    public UpdateApprovalWindow(IReadOnlyList<AppUpdate> selected, bool developerMode, Font font) {
        Text = "Approve selected app updates";
        Font = font;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(635, 475);
        MinimumSize = new(550, 420);
        // Of the five rows, only row 1 (the details box) takes a 100 percent share, so it alone
        // absorbs resizing while the other rows auto-size.
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new(12) };
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(new Label {
            AutoSize = true, MaximumSize = new(560, 0),
            Text = "WinGet will run these updates one at a time from its winget source. Installers may close apps, change dependencies, or request administrator approval or a restart. Save your work and review any prompts."
        }, 0, 0);
        var details = ControlFactory.CreateDetails();
        details.AccessibleName = "Apps, installed versions, and versions to install";
        // Entries are separated by a blank line, and each shows the name, then the installed →
        // available version, e.g. "Editor\r\n1.2 → 1.3", with "  (PackageId)" appended in
        // developer mode.
        details.Text = string.Join("\r\n\r\n", selected.Select(item =>
            $"{item.App.Name}\r\n{item.App.Version} → {item.Package.AvailableVersion}" +
            (developerMode ? "  (" + item.Package.PackageId + ")" : "")));
        root.Controls.Add(ControlFactory.FrameDetails(details), 0, 1);
        // Starts checked, so a restore point is requested unless the user clears it.
        createPoint = new() {
            Text = "Create a Windows restore point before installing", Checked = true,
            AutoSize = true, Margin = new(3, 10, 3, 4)
        };
        root.Controls.Add(createPoint, 0, 2);
        root.Controls.Add(new Label {
            Text = "A restore point can revert system files, settings, and installed apps. Keep a separate backup of personal files.",
            AutoSize = true, MaximumSize = new(565, 0), Tag = "muted"
        }, 0, 3);
        FlowLayoutPanel actions = ControlFactory.CreateFlow();
        actions.Anchor = AnchorStyles.Right;
        Button cancel = ControlFactory.CreateButton("Cancel", false);
        cancel.DialogResult = DialogResult.Cancel;
        // The caption pluralizes: one item gives "Approve 1 update", three give "Approve 3
        // updates".
        Button approve = ControlFactory.CreateButton($"Approve {selected.Count} {(selected.Count == 1 ? "update" : "updates")}", true);
        approve.DialogResult = DialogResult.OK;
        actions.Controls.Add(cancel);
        actions.Controls.Add(approve);
        root.Controls.Add(actions, 0, 4);
        Controls.Add(root);
        // Enter and Esc both resolve to Cancel, so approving takes an explicit activation of the
        // approve button.
        AcceptButton = cancel;
        CancelButton = cancel;
        AppTheme.Apply(this);
    }
}
/// <summary>Non-modal progress window used while WinGet changes apps.</summary>
internal sealed class UpdateProgressWindow : Form {
    /// <summary>
    /// overall shows the percentage of apps processed; current shows progress for the active app
    /// and is animated by the timer.
    /// </summary>
    private readonly ScanMeter overall, current;
    private readonly Label summary, app, phase, detail;
    private readonly Button stop;
    private readonly System.Windows.Forms.Timer clock;
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly int total;
    private readonly Action requestStop;
    /// <summary>
    /// activeApp of -1 means no app is accepting Report calls; processed counts apps that have
    /// reached a terminal state.
    /// </summary>
    private int processed, activeApp = -1;
    /// <summary>
    /// stopping blocks repeated stop requests, and dismissed separates a programmatic close from a
    /// user close and also gates Report.
    /// </summary>
    private bool stopping, dismissed;
    /// <summary>
    /// Creates the non-modal update progress window.
    /// </summary>
    public UpdateProgressWindow(int total, Action requestStop) {
        overall = new() { Dock = DockStyle.Fill, AccessibleName = "Overall update progress" };
        current = new() { Dock = DockStyle.Fill, AccessibleName = "Current app download progress" };
        summary = new() { Dock = DockStyle.Fill };
        app = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        phase = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        detail = new() { Dock = DockStyle.Fill, AutoEllipsis = true, Tag = "muted" };
        stop = ControlFactory.CreateButton("Stop after current app", false);
        // The 130 ms tick drives both the meter animation and the elapsed-time refresh.
        clock = new() { Interval = 130 };
        this.total = total;
        this.requestStop = requestStop;
        Text = "GALVENO updates in progress";
        Font = new("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = MinimizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(620, 285);
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, Padding = new(18, 11, 18, 12), ColumnCount = 1 };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(panel);
        // Each call appends a fixed-height row and places the control at that new row index, so
        // the order of calls is the top-to-bottom order.
        void Row(Control control, int height) {
            int row = panel.RowStyles.Count;
            panel.RowStyles.Add(new(SizeType.Absolute, height));
            panel.Controls.Add(control, 0, row);
        }
        Row(new Label { Text = "Updating your apps", Font = new("Segoe UI Semibold", 16), Dock = DockStyle.Fill }, 34);
        Row(summary, 26);
        overall.Margin = new(3, 0, 3, 6);
        Row(overall, 23);
        app.Font = new("Segoe UI Semibold", 12);
        Row(app, 35);
        Row(phase, 28);
        current.Margin = new(3, 0, 3, 5);
        Row(current, 24);
        Row(detail, 40);
        stop.Anchor = AnchorStyles.Right;
        Row(stop, 46);
        // The button only forwards to the callback; the stopping state is shown only when
        // StopAfterCurrent is later called.
        stop.Click += (_, _) => this.requestStop();
        clock.Tick += (_, _) => { current.Animate(); ShowSummary(); };
        clock.Start();
        // Called once so the summary reads "0 of N updates processed · 0:00 elapsed" before the
        // first tick.
        ShowSummary();
        AppTheme.Apply(this);
        HandleCreated += (_, _) => AppTheme.Apply(this);
    }
    /// <summary>Shows progress while the mandatory recovery point is created.</summary>
    public void ShowRestorePoint() {
        app.Text = "Preparing Windows recovery";
        // A null percent makes the current meter indeterminate.
        ShowProgress(new("Creating a restore point…", null,
            "Approve the Windows administrator prompt to continue."));
    }
    /// <summary>Resets per-app detail before an update begins.</summary>
    public void BeginApp(int index, AppUpdate target) {
        // Once activeApp is set, Reports for this index are accepted, and late Reports tagged with
        // an earlier index are dropped.
        activeApp = index;
        app.Text = target.App.Name;
        ShowProgress(new("Checking the approved update…", null,
            target.App.Version + " → " + target.Package.AvailableVersion));
    }
    /// <summary>Receives progress only while this window is open.</summary>
    public void Report(int index, UpdateProgress update) {
        // Ignored after Dismiss, or when index differs from the one passed to BeginApp, including
        // after CompleteApp resets it to -1.
        if (!dismissed && index == activeApp) ShowProgress(update);
    }
    /// <summary>Advances the overall count after one app reaches a terminal state.</summary>
    public void CompleteApp() {
        activeApp = -1;
        processed++;
        // Integer arithmetic truncates: 3 of 4 gives 75, and 1 of 3 gives 33; false keeps the
        // overall meter determinate.
        overall.ShowProgress(100 * processed / total, false);
        ShowSummary();
    }
    /// <summary>Shows that no further app will be started.</summary>
    public void StopAfterCurrent() {
        stopping = true;
        stop.Enabled = false;
        ShowSummary();
    }
    /// <summary>Closes without cancelling an update already in progress.</summary>
    public void Dismiss() {
        // Repeat calls do nothing; dismissed is set before Close so OnFormClosing lets this close
        // through.
        if (dismissed) return;
        dismissed = true;
        clock.Stop();
        Close();
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // A user close such as the title-bar X is cancelled and, unless stopping is already set,
        // turned into a stop request; closes for other reasons, or after Dismiss, proceed.
        if (!dismissed && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            if (!stopping) requestStop();
        }
        base.OnFormClosing(e);
    }
    protected override void Dispose(bool disposing) {
        // The timer is not in the Controls collection, so it is disposed here explicitly.
        if (disposing) clock.Dispose();
        base.Dispose(disposing);
    }
    private void ShowProgress(UpdateProgress progress) {
        phase.Text = progress.Status;
        detail.Text = progress.Detail ?? "";
        // A missing percent is shown as 0 with the indeterminate flag set.
        current.ShowProgress(progress.Percent ?? 0, progress.Percent is null);
    }
    private void ShowSummary() {
        // The escaped colon in m\:ss makes 75 seconds show as "1:15".
        string status = stopping ? "Stopping after the current app" : elapsed.Elapsed.ToString(@"m\:ss") + " elapsed";
        summary.Text = $"{processed} of {total} updates processed · {status}";
    }
}
/// <summary>Small pure URL validation used by finding rows.</summary>
internal static class FindingLinks {
    /// <summary>
    /// Accepts only the listed HTTPS advisory sources.
    /// </summary>
    public static string? GetAllowedAddress(string address) {
        // These three exact strings are returned unchanged before any URI parsing, so they skip
        // the HTTPS checks below; every other value must pass them.
        if (address == "ms-settings:windowsupdate" || address == "windowsdefender://network/" ||
            address == "windowsdefender://threat/")
            return address;
        // Rejects unparseable or relative input, any scheme other than https, a non-default port
        // such as :8443, and any user info such as "user@host".
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0) return null;
        string host = uri.IdnHost;
        return host is "nvd.nist.gov" or "osv.dev" or "learn.microsoft.com" or "msrc.microsoft.com" or "support.microsoft.com"
            ? uri.AbsoluteUri : null;
    }
}
/// <summary>
/// A row is a group when Count &gt; 0; For builds a single-finding row with Count 0, copying the
/// finding's title, priority, area, mitigation, app and possible-match flag.
/// </summary>
internal sealed record FindingRow(string Title, Priority Priority, string Area, string Mitigation,
    Finding? Item, InstalledApp? App, int Count = 0, bool PossibleMatch = false) {
    public bool IsGroup => Count > 0;
    public static FindingRow For(Finding item) => new(item.Title, item.Priority, item.Area,
        item.Mitigation, item, item.App, 0, item.PossibleAppMatch);
}
