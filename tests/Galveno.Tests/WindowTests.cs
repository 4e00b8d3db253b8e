/*
 * Tests the setup, main, preferences and scan-progress windows inside Ui.Run. Each test arranges,
 * before the action that opens a form, what to do when that form appears through Ui.When, then
 * presses buttons by their text. Each instance creates two random temp directories, one standing
 * for the executable's folder and one for the user's. Store builds a new PreferenceStore over them
 * on every access, so every Load reads the files afresh. Preference tests check Store.Load and the
 * JSON written beside the executable, while window tests inspect grid columns, row titles and
 * button states after each step.
 */
using System.Reflection;

namespace Galveno.Tests;

/// <summary>Jobs 1, 2, 11 and 12: setup, preferences, scan cancel and the findings view.</summary>
public sealed class WindowTests : IDisposable
{
    /// <summary>
    /// Created at construction so it exists before any store touches it; the saved preferences file
    /// is read back from here.
    /// </summary>
    private readonly string executableDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    /// <summary>
    /// Legacy files are written here by the carry-over test, while the result is saved in the
    /// executable directory.
    /// </summary>
    private readonly string userDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    /// <summary>
    /// A new store per access, so no cached value survives between a save and the next load.
    /// </summary>
    private PreferenceStore Store => new(executableDirectory, userDirectory);

    public void Dispose()
    {
        Directory.Delete(executableDirectory, true);
        Directory.Delete(userDirectory, true);
    }

    [Fact]
    public void FirstStartSavesSetupAndLaterStartsSkipIt()
    {
        Ui.Run(() =>
        {
            // Registered before Program.Start so the handler runs when setup opens and picks
            // developer mode with the dark theme.
            Ui.When<SetupWindow>(setup =>
            {
                Ui.Find<RadioButton>(setup, "Developer").Checked = true;
                Ui.Find<RadioButton>(setup, "Dark").Checked = true;
                Ui.Press(setup, "Continue");
            });
            // A non-null main window means the program went past setup; it is disposed at once.
            using (var first = Program.Start(Store)) Assert.NotNull(first);
            Assert.Equal(new AppPreferences(true, SystemColorMode.Dark), Store.Load());

            var setupShown = false;
            // On the second start setup must not appear; if it does, the handler records it and
            // closes it so the test does not hang.
            Ui.When<SetupWindow>(setup => { setupShown = true; setup.Close(); });
            using (var later = Program.Start(Store)) Assert.NotNull(later);
            Assert.False(setupShown);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ExitingSetupEndsTheProgramAndSavesNothing()
    {
        Ui.Run(() =>
        {
            // Exit makes Start return null and leaves no saved preferences.
            Ui.When<SetupWindow>(setup => Ui.Press(setup, "Exit"));
            Assert.Null(Program.Start(Store));
            Assert.Null(Store.Load());
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Both rows load as developer mode with the System theme: the padded word in mode.txt is
    /// trimmed, and a theme name that is not a SystemColorMode, like Purple, also becomes System.
    /// </summary>
    [Theory]
    [InlineData("mode.txt", " Developer\r\n", true, "System")]
    [InlineData("galveno.preferences.json", """{ "mode": "Developer", "theme": "Purple" }""", true, "System")]
    public void LegacyFilesAreCarriedOverAndIncompleteFilesRepaired(string file, string contents, bool developer, string themeName)
    {
        var theme = (SystemColorMode)Enum.Parse(typeof(SystemColorMode), themeName);
        // Only the user directory gets the old file; Load must find it there and write the result
        // to the executable directory.
        File.WriteAllText(Path.Combine(userDirectory, file), contents);
        Assert.Equal(new AppPreferences(developer, theme), Store.Load());
        // The repaired or carried-over choice is saved whole, so the next start reads it as is.
        var saved = File.ReadAllText(Path.Combine(executableDirectory, "galveno.preferences.json"));
        Assert.Contains(developer ? "\"Developer\"" : "\"Normal\"", saved);
        // Classic is saved under the name Light and other themes under their enum name, so for
        // these rows the text "System" must appear.
        Assert.Contains(theme == SystemColorMode.Classic ? "\"Light\"" : $"\"{theme}\"", saved);
    }

    [Fact]
    public void PreferencesChangeModeAndThemeAtOnce()
    {
        Ui.Run(() =>
        {
            // Normal mode with Classic hides the first grid column and the lockfile button.
            using var window = new MainWindow(Store, new AppPreferences(false, SystemColorMode.Classic));
            window.Show();
            var grid = Ui.All(window).OfType<DataGridView>().First();
            // Kept to prove that applying the dark theme repaints the window.
            var lightBackground = window.BackColor;
            Assert.False(grid.Columns[0].Visible);
            Assert.False(Ui.Find<Button>(window, "Project lockfile…").Visible);

            // The preferences dialog is a SetupWindow with an Apply button instead of Continue.
            Ui.When<SetupWindow>(setup =>
            {
                Ui.Find<RadioButton>(setup, "Developer").Checked = true;
                Ui.Find<RadioButton>(setup, "Dark").Checked = true;
                Ui.Press(setup, "Apply");
            });
            Ui.Press(window, "Preferences");

            // One Apply saves both choices together and updates the open window without a restart.
            Assert.Equal(new AppPreferences(true, SystemColorMode.Dark), Store.Load());
            Assert.NotEqual(lightBackground, window.BackColor);
            Assert.True(grid.Columns[0].Visible);
            // In developer mode column 1 is headed Finding and column 4 Mitigation type.
            Assert.Equal("Finding", grid.Columns[1].HeaderText);
            Assert.Equal("Mitigation type", grid.Columns[4].HeaderText);
            Assert.True(Ui.Find<Button>(window, "Project lockfile…").Visible);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void CancellingAScanShowsNoPartialReport()
    {
        Ui.Run(async () =>
        {
            using var window = new MainWindow(Store, new AppPreferences(false, SystemColorMode.Classic));
            window.Show();
            // The labels are read right after Cancel is pressed and joined with |, so two Contains
            // checks cover the stopping texts.
            var stopping = "";
            Ui.When<ScanProgressWindow>(progress =>
            {
                Ui.Press(progress, "Cancel scan");
                stopping = string.Join("|", Ui.All(progress).OfType<Label>().Select(label => label.Text));
            });
            // ScanAsync must return after the cancel and close the progress window, leaving the
            // grid empty and the Findings button present.
            await window.ScanAsync();
            Assert.Contains("Stopping…", stopping);
            Assert.Contains("Cancelling scan", stopping);
            Assert.Empty(Application.OpenForms.OfType<ScanProgressWindow>());
            Assert.Equal(0, Ui.All(window).OfType<DataGridView>().First().RowCount);
            Assert.Contains(Ui.All(window).OfType<Button>(), button => button.Text == "Findings");
        });
    }

    [Fact]
    public void ScanProgressCountsDownTheLongestEstimate()
    {
        Ui.Run(() =>
        {
            // Two stages and a cancel callback that does nothing, since only the display is
            // tested.
            using var progress = new ScanProgressWindow([ScanStage.Computer, ScanStage.AppVulnerabilities], () => { });
            progress.Show();
            progress.Report(new ScanProgress(ScanStage.Computer, "Finished", 100, Finished: true));
            // Only the app lookups remain, with a 61-second estimate, so that is the longest one
            // the summary counts down.
            progress.Report(new ScanProgress(ScanStage.AppVulnerabilities, "1 of 9", 10, Estimate: TimeSpan.FromSeconds(61)));
            var summary = Ui.All(progress).OfType<Label>().Select(label => label.Text).First(text => text.Contains("checks finished"));
            // 61 s rounds up to the next 15-second step.
            Assert.StartsWith("1 of 2 checks finished", summary);
            // 61 seconds becomes 75, the next multiple of 15, shown as 1 min 15 sec.
            Assert.EndsWith("App lookups about 1 min 15 sec remaining", summary);
            progress.Dismiss();
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void FindingsGroupByAppSortExpandAndOpenOnlyAllowedLinks()
    {
        var app = new InstalledApp("Foo Editor", "Acme", "2.1", "CurrentUser/Registry64/foo");
        // Both advisories point to the same app so they group; an exploited one gets
        // KnownExploited and the flag, the other Review.
        Finding Advisory(string id, bool exploited) => new(exploited ? Priority.KnownExploited : Priority.Review, "Installed app", id,
            "Foo Editor, installed version 2.1.", "Update it.", "https://nvd.nist.gov/vuln/detail/" + id, App: app,
            ExploitDetail: "This could let someone run unwanted code.", ExploitationReported: exploited);
        // Two advisories for one app, a firewall finding with a plain-HTTP link and a settings
        // address, a dependency finding, and one update for the app.
        var report = new ScanReport(
            [Advisory("CVE-2024-0001", false), Advisory("CVE-2024-0002", true),
             new(Priority.ActionNeeded, "Firewall", "Public profile allows inbound traffic by default", "Effective policy.", "Block inbound.",
                 "http://learn.microsoft.com/firewall", "windowsdefender://network/"),
             new(Priority.ActionNeeded, "Dependency", "left-pad 1.0.0 · GHSA-aaaa-bbbb-cccc", "OSV matched.", "Update.", "https://osv.dev/vulnerability/GHSA-aaaa-bbbb-cccc")],
            [], [], [new AppUpdate(app, new WinGetPackage("Foo Editor", "Acme.FooEditor", "2.1", "2.2"))]);
        Ui.Run(() =>
        {
            using var window = new MainWindow(Store, new AppPreferences(false, SystemColorMode.Classic));
            window.Show();
            window.ShowReport(report);
            var grid = Ui.All(window).OfType<DataGridView>().First();
            // Column 1 holds the title; for a group it is the app name with its advisory count.
            string[] Titles() => grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[1].Value).ToArray();

            // Normal mode: the app's advisories are one group, dependency rows are hidden, and
            // the most urgent row comes first.
            Assert.Equal(["Foo Editor (2)", "Public profile allows inbound traffic by default"], Titles());
            // Column 2 shows the priority label; the group shows its most urgent member, the
            // exploited one.
            Assert.Equal(["Used in attacks", "Action needed"], grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[2].Value));
            // The count is 4, every finding, including the hidden dependency row and both grouped
            // advisories.
            Assert.Contains("Findings (4)", Ui.All(window).OfType<Button>().Select(button => button.Text));
            // A click on the priority header flips the order, putting the firewall row first; a
            // second click restores it.
            Click(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(2, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Equal("Public profile allows inbound traffic by default", Titles()[0]);
            Click(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(2, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Equal("Foo Editor (2)", Titles()[0]);

            // The group's details list its advisories, exploited first, and its update is offered here.
            grid.CurrentCell = grid.Rows[0].Cells[1];
            var details = Ui.All(window).OfType<TextBox>().First();
            // In the group's details the exploited advisory comes before the other.
            Assert.True(details.Text.IndexOf("CVE-2024-0002", StringComparison.Ordinal) < details.Text.IndexOf("CVE-2024-0001", StringComparison.Ordinal));
            Assert.True(Ui.Find<Button>(window, "Update here").Visible);

            // A plain-HTTP link stays closed; the Windows settings address is allowed.
            grid.CurrentCell = grid.Rows[1].Cells[1];
            Assert.StartsWith("Public profile allows inbound traffic by default", details.Text);
            Assert.False(Ui.Find<Button>(window, "Open advisory").Enabled);
            Assert.True(Ui.Find<Button>(window, "Open Windows settings").Enabled);
            Assert.False(Ui.Find<Button>(window, "Update here").Visible);
            // An address no app opens is named, and GALVENO keeps running.
            var message = "";
            // Registered before the press so the message box is read and closed instead of
            // blocking the UI thread.
            Ui.When<Form>(box => { message = Ui.MessageText(box); box.Close(); }, "Address not opened");
            Ui.Press(window, "Open Windows settings");
            Assert.Equal("windowsdefender://network/ could not be opened on this PC.", message);

            // Developer mode lists dependency rows and expands an app's advisories.
            window.ApplyPreferences(new AppPreferences(true, SystemColorMode.Classic));
            // 3 rows now: the group, the firewall row and the dependency row that normal mode hid.
            Assert.Equal(3, grid.RowCount);
            // A click in column 0 of the group row expands it, adding its two advisories as
            // indented rows: 3 + 2 = 5.
            Click(grid, "OnCellClick", new DataGridViewCellEventArgs(0, Array.IndexOf(Titles(), "Foo Editor (2)")));
            Assert.Equal(5, grid.RowCount);
            Assert.Contains("    CVE-2024-0002", Titles());

            // A later report with no findings leaves no old finding in the details.
            window.ShowReport(new ScanReport([], [], [], []));
            // The empty report resets the details to the starting prompt.
            Assert.Equal("Choose Scan now to check this PC.", details.Text);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Invokes a non-public instance handler of DataGridView by name, the way a real click reaches
    /// the grid's sorting and cell logic; the ! makes a missing handler throw at once.
    /// </summary>
    private static void Click(DataGridView grid, string handler, EventArgs args) =>
        typeof(DataGridView).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid, [args]);
}
