/*
 * Immutable records carrying scan data: installed apps with their version evidence, findings with
 * a derived remedy kind, and coverage rows. AppVersions cleans version strings read from resources
 * and compares versions numerically, treating a missing build or revision as zero.
 */
namespace Galveno;

internal sealed record AppInventory(InstalledApp[] Apps, int RegistriesRead, int AccessFailures);

internal sealed record AppVersionEvidence(
    AppVersionSource Source,
    string RegisteredVersion,
    string? ExecutablePath = null);

internal static partial class AppVersions
{
    /// <summary>
    /// Returns the trimmed version without a leading v, or null when it is missing, under 3 or over
    /// 80 characters, off the pattern, or made only of zero parts; " v2.1 " gives "2.1" and "0.0.0"
    /// gives null.
    /// </summary>
    public static string? ReadResourceVersion(string? value)
    {
        var version = value?.Trim();
        if (version is null
            || version.Length is < 3 or > 80
            || !ResourceVersion().IsMatch(version)
            || version.TrimStart('v', 'V').Split('.').All(part => part.All(character => character == '0')))
        {
            return null;
        }
        return version.TrimStart('v', 'V');
    }

    /// <summary>
    /// The text match lets unparsable versions such as "2.1-beta" still match; a null numeric
    /// result never counts as equal.
    /// </summary>
    public static bool Equivalent(string first, string second)
    {
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
               || CompareNumeric(first, second) == 0;
    }

    public static int? CompareNumeric(string first, string second)
    {
        if (!Version.TryParse(first.TrimStart('v', 'V'), out var left)
            || !Version.TryParse(second.TrimStart('v', 'V'), out var right))
        {
            return null;
        }
        return Normalize(left).CompareTo(Normalize(right));
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>
    /// Digits, then at least one dotted part, then an optional suffix starting with a hyphen or
    /// underscore.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ResourceVersionRegex = new(
        @"\A[vV]?[0-9]+(?:\.[a-zA-Z0-9]+)+(?:[-_][a-zA-Z0-9]+(?:[._-][a-zA-Z0-9]+)*)?\z");
    private static System.Text.RegularExpressions.Regex ResourceVersion() => ResourceVersionRegex;
}

internal sealed record InstalledApp(
    string Name,
    string Publisher,
    string Version,
    string Registration,
    AppVersionEvidence? VersionEvidence = null)
{
    /// <summary>
    /// Also true when there is no evidence; only a PathCopy source counts as unregistered.
    /// </summary>
    public bool IsRegistered => VersionEvidence?.Source is not AppVersionSource.PathCopy;
}

/// <summary>
/// One scan result. Link and ActionUri are opened only through FindingLinks.
/// </summary>
internal sealed record Finding(
    Priority Priority,
    string Area,
    string Title,
    string Detail,
    string Guidance,
    string? Link = null,
    string? ActionUri = null,
    InstalledApp? App = null,
    bool CanUpdate = false,
    bool PossibleAppMatch = false,
    string? ExploitDetail = null,
    bool ExploitationReported = false,
    string[]? CisaKevIds = null)
{
    /// <summary>
    /// The kind of remedy, which FindingsList.DisplayAction turns into plain text.
    /// </summary>
    public string Mitigation => CanUpdate ? "Update in GALVENO"
        : ActionUri is not null ? "Windows Settings"
        : App is not null ? "Manual update"
        : "Follow guidance";

    /// <summary>Priority text shown in developer mode.</summary>
    public static string Label(Priority priority) => priority switch
    {
        Priority.KnownExploited => "Known exploited",
        Priority.ActionNeeded => "Action needed",
        _ => "Review",
    };
}

/// <summary>One row of the Coverage page: what was checked, how far, and why.</summary>
internal sealed record Coverage(string Check, string Status, string Detail);
