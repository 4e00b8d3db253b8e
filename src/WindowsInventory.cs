/*
 * Reads the Windows build string and the installed-app inventory from the registry's uninstall
 * keys. ReadApps walks the machine hive in each available view and the user hive, builds one
 * InstalledApp per visible entry, and passes each, or only the requested one, through a shared
 * InstalledVersionProbe. A full read then adds copies found on PATH before sorting.
 */
using Microsoft.Win32;
using System.Security;

namespace Galveno;

internal static class WindowsInventory
{
  const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

  /// <summary>
  /// Gives e.g. "Windows (build 19045)" when the release name is missing; ".revision" is added only
  /// when UBR reads as a DWORD.
  /// </summary>
  public static string ReadBuild()
  {
    using var version = Registry.LocalMachine.OpenSubKey(
      @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
    var release = version?.GetValue("DisplayVersion") as string ?? "Windows";
    var build = version?.GetValue("CurrentBuildNumber") as string
      ?? Environment.OSVersion.Version.Build.ToString();
    return version?.GetValue("UBR") is int revision
      ? $"{release} (build {build}.{revision})"
      : $"{release} (build {build})";
  }

  /// <param name="verifyRegistration">When set, read only the registration with this identity instead of the
  /// whole inventory. Runtime confirmation uses this so a command inspects the app it dispatched on and no other:
  /// a second installed version can neither fail the confirmation nor supply its "from" half.</param>
  public static AppInventory ReadApps(
    CancellationToken cancellation = default, string? verifyRegistration = null)
  {
    var result = new List<InstalledApp>();
    var resolver = new InstalledVersionProbe();
    int registryViews = 0, registryFailures = 0;
    // A 64-bit system reads the machine hive in both views and then the user hive in the 64-bit
    // view, three passes; a 32-bit system makes two.
    var views = Environment.Is64BitOperatingSystem
      ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
      : new[] { RegistryView.Registry32 };
    foreach (var (hive, view) in views
      .Select(view => (RegistryHive.LocalMachine, view))
      .Append((RegistryHive.CurrentUser, views[0])))
    {
      cancellation.ThrowIfCancellationRequested();
      try
      {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var inventory = root.OpenSubKey(UninstallPath);
        string[] items = inventory?.GetSubKeyNames() ?? [];
        // A view counts once its base key opens, even without an uninstall key; the empty name
        // list then keeps inventory! from being reached with null.
        ++registryViews;
        foreach (var item in items)
        {
          cancellation.ThrowIfCancellationRequested();
          try
          {
            using var entry = inventory!.OpenSubKey(item);
            if (entry is null)
            {
              ++registryFailures;
              continue;
            }
            var name = entry.GetValue("DisplayName") as string;
            // Entries without a display name, or with SystemComponent 1, are skipped without
            // counting as failures.
            if (name is null || string.IsNullOrWhiteSpace(name)
              || entry.GetValue("SystemComponent") is int systemComponent
                && systemComponent == 1)
              continue;

            var publisher = ((entry.GetValue("Publisher") as string) ?? "").Trim();
            var version = ((entry.GetValue("DisplayVersion") as string) ?? "").Trim();
            name = name.Trim();
            // Joins hive, view and subkey, e.g. LocalMachine/Registry32/Foo, so one subkey in two
            // views stays two apps.
            var registration = $"{hive}/{view}/{item}";
            var app = new InstalledApp(name, publisher, version, registration, null);
            // Entries other than the requested one are still listed, with their registered version
            // unchecked.
            if (verifyRegistration == null || verifyRegistration == app.Registration)
              app = resolver.Verify(app,
                entry.GetValue("PortableTargetFullPath") as string,
                entry.GetValue("PortableSymlinkFullPath") as string,
                entry.GetValue("DisplayIcon") as string,
                entry.GetValue("InstallLocation") as string,
                cancellation);
            result.Add(app);
          }
          catch (Exception error) when (error is UnauthorizedAccessException
            or SecurityException or IOException)
          {
            ++registryFailures;
          }
        }
      }
      catch (Exception error) when (error is UnauthorizedAccessException
        or SecurityException or IOException)
      {
        ++registryFailures;
      }
    }
    // ToArray gives the lazy PATH search a fixed list, as AddRange grows this list while
    // enumerating it.
    if (verifyRegistration == null)
      result.AddRange(resolver.FindPathCopies(
        result.ToArray(), Environment.GetEnvironmentVariable("PATH"), cancellation));

    // Versions of equal names are compared as text, not numerically, so 10.0 sorts before 9.0.
    return new AppInventory(
      result.OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
        .ThenBy(app => app.Version).ToArray(),
      registryViews, registryFailures);
  }
}
