/*
 * Persists two interface preferences, developer mode and color theme, as a small JSON file kept in
 * two places: beside the executable and in a per-user local application data folder. Load reads
 * both copies, uses the one written more recently and rewrites it if a value was missing or
 * unrecognized. If neither copy is found, it migrates the plain-text mode.txt and theme.txt files
 * from the user folder. Save tries the executable location first and the user location only if
 * that fails. Expected I/O and JSON failures turn into null or false instead of exceptions.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace Galveno;

internal sealed record AppPreferences(bool DeveloperMode, SystemColorMode Theme)
{
    public static AppPreferences Defaults { get; } = new(false, SystemColorMode.System);
}

internal sealed class PreferenceStore
{
    private const string FileName = "galveno.preferences.json";
    /// <summary>
    /// A file larger than this is treated as absent.
    /// </summary>
    private const int MaxPreferenceBytes = 64 * 1024;
    private readonly string executableFile;
    private string userDirectory;
    private readonly string userFile;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static PreferenceStore Default { get; } = new(
        AppContext.BaseDirectory,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALVENO"));

    public PreferenceStore(string executableDirectory, string userDirectory)
    {
        this.userDirectory = userDirectory;
        executableFile = Path.Combine(executableDirectory, FileName);
        userFile = Path.Combine(this.userDirectory, FileName);
    }

    public AppPreferences? Load()
    {
        SavedPreferences? executable = ReadPreferences(executableFile);
        SavedPreferences? user = ReadPreferences(userFile);
        // The executable copy wins ties. An unreadable copy is null, so the other copy is used.
        SavedPreferences? saved = executable is not null && (user is null || executable.LastWritten >= user.LastWritten) ? executable : user;
        if (saved is not null)
        {
            // The rewrite fills in defaults. Its result is ignored, so the loaded values are
            // returned even if it fails.
            if (saved.NeedsRepair) Save(saved.Preferences);
            return saved.Preferences;
        }

        string? legacyMode = ReadLegacyFile("mode.txt");
        string? legacyTheme = ReadLegacyFile("theme.txt");
        // Null, rather than defaults, lets the caller tell that nothing was ever stored.
        if (legacyMode is null && legacyTheme is null) return null;
        AppPreferences preferences = new(
            ParseMode(legacyMode) ?? AppPreferences.Defaults.DeveloperMode,
            ParseTheme(legacyTheme) ?? AppPreferences.Defaults.Theme);
        // Once JSON exists, later loads return before reaching the legacy files.
        Save(preferences);
        return preferences;
    }

    /// <summary>
    /// Classic is written as "Light", which ParseTheme maps back to Classic. Returns true if either
    /// write succeeded.
    /// </summary>
    public bool Save(AppPreferences preferences)
    {
        string contents = JsonSerializer.Serialize(
            new
            {
                mode = preferences.DeveloperMode ? "Developer" : "Normal",
                theme = preferences.Theme == SystemColorMode.Classic ? "Light" : preferences.Theme.ToString()
            },
            JsonOptions);
        // Short-circuit evaluation means the user file is written only when writing beside the
        // executable fails.
        return TryWrite(executableFile, contents) || TryWrite(userFile, contents);
    }

    private static SavedPreferences? ReadPreferences(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length > MaxPreferenceBytes) return null;
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            bool? developer = ParseMode(root.GetStringOrNull("mode"));
            SystemColorMode? theme = ParseTheme(root.GetStringOrNull("theme"));
            return new SavedPreferences(
                new AppPreferences(
                    developer ?? AppPreferences.Defaults.DeveloperMode,
                    theme ?? AppPreferences.Defaults.Theme),
                File.GetLastWriteTimeUtc(path),
                developer is null || theme is null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private sealed record SavedPreferences(AppPreferences Preferences, DateTime LastWritten, bool NeedsRepair);

    private string? ReadLegacyFile(string name)
    {
        try
        {
            using FileStream stream = new(
                Path.Combine(userDirectory, name),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            if (stream.Length > MaxPreferenceBytes) return null;
            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored, so " developer\n" gives true. Null or unknown
    /// text gives null.
    /// </summary>
    private static bool? ParseMode(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "NORMAL" => false,
        "DEVELOPER" => true,
        _ => null
    };

    private static SystemColorMode? ParseTheme(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "SYSTEM" => SystemColorMode.System,
        "LIGHT" or "CLASSIC" => SystemColorMode.Classic,
        "DARK" => SystemColorMode.Dark,
        _ => null
    };

    private static bool TryWrite(string path, string contents)
    {
        try
        {
            AtomicFile.WriteText(path, contents);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
