/*
 * Interprets WinGet results, using records for listed packages, query completeness and upgrade
 * outcomes. A table turns upgrade exit codes into user-facing titles and details.
 * WinGetUpgradeOutput is fed WinGet's console output one frame at a time through Observe. It
 * strips terminal control sequences and tracks whether installation has begun. It converts
 * download amounts into a percentage and forwards only changed updates to the supplied progress
 * handler.
 */
using System.Text.RegularExpressions;

namespace Galveno;

internal sealed record WinGetPackage(
    string Name,
    string PackageId,
    string InstalledVersion,
    string AvailableVersion
);

internal sealed record WinGetQueryResult(
    WinGetPackage[] Packages,
    int UnreadableRows,
    bool HasDiagnostics = false
)
{
    /// <summary>
    /// A query counts as complete only with no unreadable rows and no diagnostics; either one makes
    /// it partial.
    /// </summary>
    public bool IsComplete => UnreadableRows == 0 && !HasDiagnostics;
}

internal static class WinGetExitCodes
{
    /// <summary>
    /// WinGet error codes in their negative int form, so they can be compared with process exit
    /// codes directly.
    /// </summary>
    public const int NoApplicationsFound = -1_978_335_212;
    public const int UpdateNotApplicable = -1_978_335_189;
    public const int PortableUninstallFailed = -1_978_335_145;

    /// <summary>
    /// The exit code is cast to uint so negative values match the hex patterns, and the named int
    /// constants go through the same cast. NoFurtherUpdateNow is set for cancellations and for
    /// cases where the chosen update no longer applies. Any code not listed returns null.
    /// </summary>
    public static AppUpdateResult? Describe(int exitCode) => unchecked((uint)exitCode) switch
    {
        0x00000000 => new(
            "Completed",
            "The update finished successfully."),

        1223 or 1602 or 0x800704C7 or 0x80070642 or 0x8A150005 => new(
            "Cancelled",
            "WinGet, the installer, or an approval prompt was cancelled.",
            NoFurtherUpdateNow: true),

        0x8A150008 => new(
            "Download failed",
            "WinGet couldn’t download the installer. Check your internet connection and try again."),

        unchecked((uint)UpdateNotApplicable) => new(
            "No applicable update",
            "WinGet could not apply the selected update to the current installation. Run a new scan to see what is available.",
            NoFurtherUpdateNow: true),

        0x8A150010 => new(
            "No compatible installer",
            "WinGet found no installer that matches this PC and app installation.",
            NoFurtherUpdateNow: true),

        0x8A150011 or 0x8A15002D or 0x8A15002E => new(
            "Installer verification failed",
            "WinGet stopped because the download didn’t pass an integrity or security check."),

        0x8A150041 or 0x8A150046 => new(
            "Agreement needs review",
            "WinGet needs you to review a package or source agreement. Open the app’s own updater or Windows Package Manager to continue."),

        0x8A15004F => new(
            "Selected version isn’t newer",
            "The approved version is no longer newer than the installed app. Run a new scan.",
            NoFurtherUpdateNow: true),

        0x8A150068 => new(
            "Update blocked by a pin",
            "A WinGet pin is keeping this app on its installed version.",
            NoFurtherUpdateNow: true),

        unchecked((uint)NoApplicationsFound) or 0x8A150017 => new(
            "Update no longer found",
            "WinGet couldn’t find the selected app or update. Run a new scan.",
            NoFurtherUpdateNow: true),

        0x8A150016 => new(
            "More than one match",
            "WinGet found multiple matching installations and couldn’t choose one safely."),

        unchecked((uint)PortableUninstallFailed) => new(
            "Couldn’t remove the old portable app",
            "WinGet couldn’t uninstall the existing portable package as part of the update. Close the app and check its installed version before trying again."),

        3010 or 1641 => new(
            "Restart required",
            "The installer finished and Windows needs to restart to complete the update.",
            RestartRequired: true),

        1618 or 0x80070652 => new(
            "Another installation is running",
            "Finish the other installation before trying this update again."),

        _ => null,
    };
}

internal sealed partial class WinGetUpgradeOutput
{
    /// <summary>
    /// Receives each distinct update; previous holds the last one sent, for Report's duplicate
    /// check.
    /// </summary>
    private IProgress<UpdateProgress> progress;
    private UpdateProgress? previous;
    /// <summary>
    /// True from the start of installation until the next Downloading line; while set, download
    /// amounts and the hash line are ignored.
    /// </summary>
    private bool installing;

    public WinGetUpgradeOutput(IProgress<UpdateProgress> progress) => this.progress = progress;

    public void Observe(string frame)
    {
        // Control sequences are removed before the prefix tests, since colour or cursor codes
        // would otherwise precede the text.
        var text = ControlSequence().Replace(frame, "").Trim();
        if (text.StartsWith("Starting package install", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("The installer will request", StringComparison.OrdinalIgnoreCase))
        {
            installing = true;
            Report(new("Installing update…", null,
                "Respond to any installer or Windows prompts."));
            return;
        }
        if (text.StartsWith("Downloading ", StringComparison.OrdinalIgnoreCase))
        {
            installing = false;
            Report(new("Downloading update…", null));
            return;
        }
        if (!installing)
        {
            // For example, "12.5 MB / 50 MB" gives 13107200 of 52428800 bytes, so percent is 25.
            var match = DownloadAmount().Match(text);
            if (match.Success)
            {
                var received = Bytes(match.Groups["received"].Value,
                    match.Groups["receivedUnit"].Value);
                var total = Bytes(match.Groups["total"].Value, match.Groups["totalUnit"].Value);
                // A zero or unparsable total reports nothing, but the matched frame is still
                // consumed by the return below.
                if (total > 0 && received >= 0)
                {
                    // Capped at 100 in case received exceeds total; the int cast truncates, so
                    // 99.9 shows as 99.
                    var percent = (int)Math.Min(100, 100 * received / total);
                    Report(new("Downloading update…", percent,
                        $"{match.Groups["received"].Value} {match.Groups["receivedUnit"].Value} of " +
                        $"{match.Groups["total"].Value} {match.Groups["totalUnit"].Value} · {percent}%"));
                }
                return;
            }
        }
        // Reached only for frames that matched none of the cases above.
        if (!installing && text.StartsWith("Successfully verified installer hash",
                StringComparison.OrdinalIgnoreCase))
            Report(new("Preparing the installer…", null));
    }

    private void Report(UpdateProgress update)
    {
        // Skips an update equal by == to the last one, so identical repeated frames cause no new
        // reports.
        if (update == previous) return;
        previous = update;
        progress.Report(update);
    }

    public static string StripControlSequences(string value) => ControlSequence().Replace(value, "");

    private static double Bytes(string amount, string unit)
    {
        // Commas become decimal points so "1,5" parses as 1.5 under the invariant culture; a
        // failed parse returns -1, which Observe treats as unusable.
        if (!double.TryParse(amount.Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return -1;
        // Only the unit's first letter counts, so KB and KiB both scale by 1024, and "bytes" or
        // "B" by 1.
        var scale = char.ToUpperInvariant(unit[0]) switch
        {
            'K' => 1024d,
            'M' => 1024d * 1024,
            'G' => 1024d * 1024 * 1024,
            'T' => 1024d * 1024 * 1024 * 1024,
            _ => 1d,
        };
        return value * scale;
    }

    /// <summary>
    /// Matches ANSI escape sequences: CSI sequences (ESC [ with parameters, intermediates and a
    /// final byte), OSC strings ended by BEL or ESC \, character-set selections after ESC ( or ),
    /// and other two-byte ESC sequences.
    /// </summary>
    private static readonly Regex ControlSequenceRegex = new("\\x1B(?:\\[[0-?]*[ -/]*[@-~]|\\][^\\x07\\x1B]*(?:\\x07|\\x1B\\\\)|[()][A-Za-z0-9]|[@-_])");
    private static Regex ControlSequence() => ControlSequenceRegex;

    /// <summary>
    /// Matches "received / total" pairs, each a number of up to 12 digits with up to 4 decimals
    /// after a dot or comma, plus a unit, ignoring case.
    /// </summary>
    private static readonly Regex DownloadAmountRegex = new(@"(?<received>[0-9]{1,12}(?:[.,][0-9]{1,4})?)\s*(?<receivedUnit>bytes?|[KMGT]i?B|B)\s*/\s*" +
                    @"(?<total>[0-9]{1,12}(?:[.,][0-9]{1,4})?)\s*(?<totalUnit>bytes?|[KMGT]i?B|B)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static Regex DownloadAmount() => DownloadAmountRegex;
}

/// <summary>
/// An installed app and the WinGet package offered for it. Record equality lets UpgradeAsync
/// compare a fresh match with the approved one.
/// </summary>
internal sealed record AppUpdate(InstalledApp App, WinGetPackage Package);

internal sealed record AppUpdateResult(
    string Title,
    string Detail,
    bool RestartRequired = false,
    bool NoFurtherUpdateNow = false);
