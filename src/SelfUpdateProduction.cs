/*
 * Holds the production settings for the signed update check and builds what it needs. TryCreate
 * returns null unless updating is enabled, an approved key exists and the process runs on x64 or
 * Arm64. Otherwise it packages the feed, keys, installed version, runtime target and a per-user
 * staging folder with a 15-second feed timeout and a 10-minute download timeout. CreateHttpClient
 * gives a client without redirects, cookies or a client-wide timeout, and StartInstaller launches
 * the downloaded installer.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Galveno;

/// <summary>Production configuration for the signed update check.</summary>
internal static class SelfUpdateProduction
{
    public static readonly Uri Feed = new("https://updates.example/downloads/galveno/signed-latest.json");
    private static readonly bool enabled = true;
    /// <summary>
    /// Keys are looked up by exact ordinal name and cannot change after startup.
    /// </summary>
    private static readonly FrozenDictionary<string, string> approvedKeys = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["galveno-release-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjTp0cobDlPbRElo254/X51rbqAqdBQQZjEmu5izyIRHJ6hTg1wAYlZXIEVsaxGiOxz2363GrHQdxn8d7M3R+Ag=="
    }.ToFrozenDictionary(StringComparer.Ordinal);

    public static bool IsAvailable => enabled && approvedKeys.Count > 0 && WindowsTarget is not null;

    /// <summary>
    /// Any other architecture yields null, which disables updates.
    /// </summary>
    private static string? WindowsTarget => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => "win-x64",
        Architecture.Arm64 => "win-arm64",
        _ => null,
    };

    public static SelfUpdateSession? TryCreate(HttpClient http)
    {
        if (!IsAvailable || WindowsTarget is not { } target) return null;
        var stagingRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALVENO", "updates");
        return new(http, new(Feed, approvedKeys, AppBrand.Version, target, stagingRoot,
                              TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(10)));
    }

    public static HttpClient CreateHttpClient()
    {
        // With redirects off, each request goes only to the URL asked for.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // Keep one HttpClient/pool, but let a slow signed installer finish or get cancelled explicitly.
        return new(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    public static void StartInstaller(string path)
    {
        ProcessStartInfo start;
        // An .msi runs through msiexec from the system directory with /i, an .exe starts itself,
        // and anything else is refused.
        if (path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            start = new(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) { UseShellExecute = true };
            start.ArgumentList.Add("/i");
            start.ArgumentList.Add(path);
        }
        else if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            start = new(path) { UseShellExecute = true };
        else throw new InvalidDataException("This release is not a Windows installer.");
        start.WorkingDirectory = Path.GetDirectoryName(path);
        // Only the Process handle is disposed; the installer is not waited on.
        using var ignored = Process.Start(start) ??
            throw new InvalidOperationException("Windows could not start the GALVENO installer.");
    }
}
