namespace Galveno;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (Start(PreferenceStore.Default) is { } window) Application.Run(window);
    }

    /// <summary>
    /// Shows one-time setup when nothing is stored yet and saves the choice. Null means setup was
    /// left with Exit, which ends the program.
    /// </summary>
    internal static MainWindow? Start(PreferenceStore store)
    {
        var preferences = store.Load();
        if (preferences is null)
        {
            using var setup = new SetupWindow(AppPreferences.Defaults.DeveloperMode, isStartup: true);
            if (setup.ShowDialog() != DialogResult.OK) return null;
            preferences = setup.SelectedPreferences;
            store.Save(preferences);
        }
        AppTheme.Current = preferences.Theme;
        return new MainWindow(store, preferences);
    }
}
