/*
 * Checks the version an uninstall registration claims against the version resource of a local
 * executable, and finds more copies of registered apps in PATH directories. Verify tries the
 * portable target or link, then the display icon, then a bounded scan of the install directory,
 * and rewrites the app's Version and VersionEvidence from what it finds. FindPathCopies depends on
 * the executable paths Verify records in that evidence to avoid reporting one file twice. Every
 * file read goes through Read, which caches results under both the given and the resolved path.
 * LocalExecutablePaths admits only paths on fixed drives under non-reparse directories, following
 * a short, bounded chain of links.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Galveno;

internal sealed partial class InstalledVersionProbe
{
  /// <summary>
  /// An install directory with more than this many executables is not judged at all: the scan stops
  /// at the 49th file and discards any match already found.
  /// </summary>
  const int MaxDirectoryExecutables = 48;
  readonly LocalExecutablePaths paths = new();
  /// <summary>
  /// Holds every path spelling Read has seen, including null for files that did not resolve or had
  /// no readable version, so a failure is not retried; ReadApps builds one probe per inventory, so
  /// the cache lasts that long.
  /// </summary>
  readonly Dictionary<string, ExecutableVersion?> inspected = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Sources are tried in order and the first that applies decides: a portable path is used without
  /// a name match, while icon and directory executables must pass MatchesApp. The result carries a
  /// checked version, a version withdrawn to empty when evidence contradicts it, or the app
  /// unchanged.
  /// </summary>
  public InstalledApp Verify(
    InstalledApp app,
    string? portableTarget,
    string? portableLink,
    string? displayIcon,
    string? installDirectory,
    CancellationToken cancellation)
  {
    cancellation.ThrowIfCancellationRequested();
    // A non-blank target wins over the link; with both blank, the icon and install directory are
    // tried instead.
    var portable = string.IsNullOrWhiteSpace(portableTarget) ? portableLink : portableTarget;
    if (!string.IsNullOrWhiteSpace(portable))
    {
      // Read also gives null for an installer-named file, so a path that resolves but yields no
      // readable version returns the app unchanged, without falling back to the icon or directory.
      var executable = Read(portable);
      // A portable registration whose path does not resolve to a local
      // executable gives no trustworthy version, so the registered one is
      // withdrawn instead of reported.
      if (executable == null)
        return paths.ResolveExecutable(portable) == null
          ? app with { Version = "", VersionEvidence = new(AppVersionSource.ExecutableUnavailable, app.Version, null) }
          : app;
      return WithExecutable(app, executable, AppVersionSource.Executable);
    }

    // For a DisplayIcon such as "C:\App\foo.exe",0, IconPath reduces it to the path, and the file
    // counts only if MatchesApp accepts it.
    var display = Read(IconPath(displayIcon));
    if (display is not null && MatchesApp(app, display))
      return WithExecutable(app, display, AppVersionSource.Executable);

    var directory = paths.GetLocalDirectory(installDirectory);
    // An install location that normalizes to a drive root, such as C:\, is not scanned.
    if (directory == null
      || string.Equals(directory, Path.GetPathRoot(directory), StringComparison.OrdinalIgnoreCase))
      return app;

    try
    {
      ExecutableVersion? best = null;
      int candidates = 0;
      // Only the directory itself is listed, not subfolders; Take stops one file past the cap so
      // overflow is detected without listing the rest.
      foreach (var path in Directory.EnumerateFiles(directory, "*.exe").Take(MaxDirectoryExecutables + 1))
      {
        cancellation.ThrowIfCancellationRequested();
        if (++candidates > MaxDirectoryExecutables)
          return app;
        if (IsInstallerOrHelper(path))
          continue;
        var candidate = Read(path);
        if (candidate is null || !MatchesApp(app, candidate))
          continue;
        // Two matches whose versions AppVersions.Equivalent does not accept as equal leave no
        // single answer; matches that agree keep the first one found.
        if (best != null && !AppVersions.Equivalent(best.Version, candidate.Version))
          return app with
          {
            Version = "",
            VersionEvidence = new(AppVersionSource.ConflictingExecutables, app.Version, null),
          };
        best ??= candidate;
      }
      return best == null ? app : WithExecutable(app, best, AppVersionSource.Executable);
    }
    catch (Exception error) when (LocalExecutablePaths.IsPathError(error))
    {
      // A path error during the listing or a read leaves the app as registered.
      return app;
    }
  }

  public IEnumerable<InstalledApp> FindPathCopies(
    IReadOnlyList<InstalledApp> registered, string? searchPath, CancellationToken cancellation)
  {
    if (registered.Count == 0)
      yield break;
    // PATH is cut to its first 128 entries, then, after dropping non-local, non-plain and
    // duplicate directories, to 64.
    var directories = (searchPath ?? "")
      .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
      .Take(128)
      .Select(paths.GetLocalDirectory)
      .OfType<string>()
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .Take(64)
      .ToArray();

    // Executables Verify already attributed are excluded, and each copy found is added below, so
    // one file yields at most one entry across all apps.
    var knownPaths = registered.Select(app => app.VersionEvidence?.ExecutablePath)
      .OfType<string>()
      .ToHashSet(StringComparer.OrdinalIgnoreCase);
    foreach (var app in registered)
    {
      cancellation.ThrowIfCancellationRequested();
      var knownExecutable = app.VersionEvidence?.ExecutablePath;
      // The name searched is the verified executable's file name, or the display name plus .exe
      // when it fits CommandName, e.g. git gives git.exe, while "My App" fails on the space and is
      // skipped.
      var command = knownExecutable != null
        ? Path.GetFileName(knownExecutable)
        : CommandName().IsMatch(app.Name) ? app.Name + ".exe" : null;
      if (command is null)
        continue;
      var primary = knownExecutable != null ? Read(knownExecutable) : null;
      foreach (var directory in directories)
      {
        cancellation.ThrowIfCancellationRequested();
        var candidate = Read(Path.Combine(directory, command));
        // A candidate passes when its product identity, at least three characters, equals the
        // verified executable's, or when MatchesApp accepts it; candidate.Path is the resolved
        // target, so a PATH link to an already known file is rejected.
        if (candidate is null
          || knownPaths.Contains(candidate.Path)
          || !((primary?.Product is { Length: >= 3 } product && primary.Product == candidate.Product)
            || MatchesApp(app, candidate)))
          continue;
        // HashSet.Add makes the check and reservation atomic, so two equal PATH
        // entries cannot expose the same executable file twice.
        if (!knownPaths.Add(candidate.Path))
          continue;
        yield return WithExecutable(app with
        {
          Registration = "PATH/" + candidate.Path,
        }, candidate, AppVersionSource.PathCopy);
      }
    }
  }

  /// <summary>
  /// Installer-named files give null before any lookup, as do paths that do not resolve, lack a
  /// version resource or raise a path error; those nulls are cached like real results.
  /// </summary>
  ExecutableVersion? Read(string? candidate)
  {
    if (candidate == null || IsInstallerOrHelper(candidate))
      return null;
    // The caller's spelling of a path is another route onto one shared
    // cache entry. Remember both so no later spelling reads it again.
    if (inspected.TryGetValue(candidate, out var cached))
      return cached;

    var resolved = paths.ResolveExecutable(candidate);
    ExecutableVersion? version = null;
    // On a hit for the resolved path, TryGetValue fills version with the cached entry and the file
    // is not reopened; only a miss reaches FileVersionInfo.
    if (resolved != null && !inspected.TryGetValue(resolved, out version))
    {
      try
      {
        var info = FileVersionInfo.GetVersionInfo(resolved);
        // ProductVersion is preferred and FileVersion used only when it gives nothing; product and
        // original file name are stored in Identity form, ready for comparison.
        var value = AppVersions.ReadResourceVersion(info.ProductVersion)
          ?? AppVersions.ReadResourceVersion(info.FileVersion);
        if (value != null)
          version = new(resolved, value, Identity(info.ProductName),
            Identity(info.OriginalFilename));
      }
      catch (Exception error) when (LocalExecutablePaths.IsPathError(error))
      {
      }
      inspected[resolved] = version;
    }
    inspected[candidate] = version;
    return version;
  }

  /// <summary>
  /// The evidence keeps the registered version as the previous one, except for PathCopy, where it
  /// is empty.
  /// </summary>
  static InstalledApp WithExecutable(
    InstalledApp app, ExecutableVersion executable, AppVersionSource source) =>
    app with
    {
      Version = executable.Version,
      VersionEvidence = new(
        source,
        source == AppVersionSource.PathCopy ? "" : app.Version,
        executable.Path),
    };

  /// <summary>
  /// The display name's identity, at least three characters, must equal the product identity, or
  /// equal both the original file name and the actual file name, so a renamed copy fails the second
  /// test.
  /// </summary>
  static bool MatchesApp(InstalledApp app, ExecutableVersion executable)
  {
    var name = Identity(app.Name);
    return name.Length >= 3
      && (name == executable.Product
        || (name == executable.OriginalName && name == Identity(Path.GetFileName(executable.Path))));
  }

  /// <summary>
  /// Drops a .exe ending and trailing version or architecture tags, then keeps uppercase letters
  /// and digits; e.g. "Foo Bar 2.1 (x64)" becomes FOOBAR, while "Foo 7" keeps the 7 because the
  /// version rule needs a dotted number. Null gives an empty string.
  /// </summary>
  static string Identity(string? value)
  {
    var whole = value?.Trim() ?? "";
    if (whole.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
      whole = whole[..^4];
    whole = DisplayVersionSuffix().Replace(whole, "");
    return new string(whole.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
  }

  /// <summary>
  /// Matches names beginning unins, such as unins000, ending in updater, or exactly update or
  /// setup, ignoring case.
  /// </summary>
  static bool IsInstallerOrHelper(string path)
  {
    var name = Path.GetFileNameWithoutExtension(path);
    return name.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
      || name.EndsWith("updater", StringComparison.OrdinalIgnoreCase)
      || name.Equals("update", StringComparison.OrdinalIgnoreCase)
      || name.Equals("setup", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// A quoted value yields the text up to its closing quote, and an unterminated quote yields null;
  /// otherwise a trailing index such as ,0 or ,-101 is cut only when it parses as an integer, so
  /// C:\a,1.exe stays whole.
  /// </summary>
  static string? IconPath(string? icon)
  {
    var value = icon?.Trim();
    if (value is not { Length: > 0 })
      return null;
    if (value[0] == '"')
    {
      var end = value.IndexOf('"', 1);
      return end > 0 ? value[1..end] : null;
    }
    var comma = value.LastIndexOf(',');
    return comma > 0 && int.TryParse(value.AsSpan(comma + 1), out _) ? value[..comma].TrimEnd() : value;
  }

  sealed record ExecutableVersion(
    string Path, string Version, string? Product, string? OriginalName);

  /// <summary>
  /// Two to 64 characters of letters, digits, dot, underscore, plus or hyphen, starting with a
  /// letter or digit.
  /// </summary>
  private static readonly Regex CommandNameRegex = new(@"\A[a-zA-Z0-9][a-zA-Z0-9._+-]{1,63}\z");
  private static Regex CommandName() => CommandNameRegex;

  // Trailing dotted version numbers and architecture tags in a display name.
  private static readonly Regex DisplayVersionSuffixRegex = new(
    @"(?:\s+v?[0-9]+(?:\.[0-9]+)+|\s*\((?:x86|x64|arm64|32-bit|64-bit)\))+\z",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private static Regex DisplayVersionSuffix() => DisplayVersionSuffixRegex;
}

/// Resolves one locally-owned executable through reparse points before asking
/// Windows version resources about it. Only paths on fixed local drives whose
/// directories are plain (not reparse points) are accepted.
internal sealed class LocalExecutablePaths
{
  /// <summary>
  /// Fixed drive roots such as C:\, read once when the instance is built, so a drive attached later
  /// is not recognized by it.
  /// </summary>
  readonly HashSet<string> fixedDrives = DriveInfo.GetDrives()
    .Where(drive => drive.DriveType == DriveType.Fixed)
    .Select(drive => drive.Name)
    .ToHashSet(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Both true and false results per normalized directory, kept for the life of the instance.
  /// </summary>
  readonly Dictionary<string, bool> checkedDirectories = new(StringComparer.OrdinalIgnoreCase);

  /// The normalized directory, when it is a plain directory on a fixed local drive.
  public string? GetLocalDirectory(string? value)
  {
    var path = Normalize(value);
    return path != null && IsPlainDirectory(path) ? path : null;
  }

  /// <summary>
  /// Each pass requires an .exe name under a plain parent and then checks attributes: a regular
  /// file is returned, a directory gives null, and a reparse point is followed one hop. A file
  /// reached within four hops resolves; a fifth link, a null target or any path error gives null.
  /// </summary>
  public string? ResolveExecutable(string? value)
  {
    var current = Normalize(value);
    // Five links are ordinary redirection layers, not an unbounded pointer chase.
    for (int redirects = 0; redirects < 5 && current != null; redirects++)
    {
      if (!current.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        || Path.GetDirectoryName(current) is not { } parent || !IsPlainDirectory(parent))
        return null;
      try
      {
        var attributes = File.GetAttributes(current);
        if ((attributes & FileAttributes.Directory) != 0)
          return null;
        if ((attributes & FileAttributes.ReparsePoint) == 0)
          return current;
        // Following one hop at a time puts each intermediate target through the same checks on the
        // next pass.
        current = Normalize(Microsoft.IO.File.ResolveLinkTarget(current, returnFinalTarget: false)?.FullName);
      }
      catch (Exception error) when (IsPathError(error))
      {
        return null;
      }
    }
    return null;
  }

  internal static bool IsPathError(Exception error) => error is ArgumentException
    or IOException or UnauthorizedAccessException or System.Security.SecurityException
    or NotSupportedException;

  /// <summary>
  /// Recurses to the drive root, so a directory is plain only when it and every ancestor are
  /// directories without the reparse-point attribute; e.g. C:\A\B checks C:\, then C:\A, then
  /// C:\A\B, and a false ancestor decides descendants without touching the disk.
  /// </summary>
  bool IsPlainDirectory(string path)
  {
    if (checkedDirectories.TryGetValue(path, out var known))
      return known;
    var parent = Path.GetDirectoryName(path);
    // Cache the conclusion, not only the walk that reached it: scanning a
    // directory of executables re-derives this per file.
    bool plain = false;
    if (parent == null || IsPlainDirectory(parent))
    {
      try
      {
        plain = (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint))
          == FileAttributes.Directory;
      }
      catch (Exception error) when (IsPathError(error))
      {
      }
    }
    checkedDirectories[path] = plain;
    return plain;
  }

  /// <summary>
  /// Accepts only drive-letter paths such as C:\x or C:/x, 3 to 512 characters after trimming
  /// spaces and quotes, so UNC and relative paths fail. GetFullPath collapses . and .. segments,
  /// e.g. C:\Tools\..\App\ becomes C:\App, and the root must be in fixedDrives.
  /// </summary>
  string? Normalize(string? value)
  {
    var trimmed = value?.Trim().Trim('"');
    // A drive colon is only legal as the second character of a local path, and
    // ':' is not a legal file-name character, so any later colon is refused.
    if (trimmed is not { Length: >= 3 and <= 512 }
      || !char.IsAsciiLetter(trimmed[0]) || trimmed[1] != ':'
      || (trimmed[2] != '/' && trimmed[2] != '\\') || trimmed.AsSpan(2).Contains(':'))
      return null;
    try
    {
      trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
      return fixedDrives.Contains(Path.GetPathRoot(trimmed)) ? trimmed : null;
    }
    catch (Exception error) when (IsPathError(error))
    {
      return null;
    }
  }
}
