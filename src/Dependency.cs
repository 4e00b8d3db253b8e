/*
 * Reads an npm package-lock.json or NuGet packages.lock.json and turns it into a deduplicated list
 * of ecosystem, name and version entries, plus a count of the entries it could not use. ReadAsync
 * picks the format by file name, rejects files over the size cap before parsing, then hands the
 * parsed root to the matching reader. Each reader checks the lockfile format version, walks its
 * entries, counts the ones that fail shape or pattern checks as skipped, and passes accepted ones
 * through AddPackage, which enforces the distinct-entry cap. Cancellation is checked once per
 * entry.
 */
using System.Text.Json;

namespace Galveno;

internal sealed record Dependency(string Ecosystem, string Name, string Version);

internal static class DependencyLock
{
    /// <summary>
    /// Compared with the stream length before parsing, so an oversized file is rejected without
    /// being read.
    /// </summary>
    private const int MaxBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Counts distinct Dependency values, not raw entries, because duplicates never reach the
    /// count.
    /// </summary>
    internal const int MaxPackages = 10000;
    private const int MaxNameLength = 214;
    private const int MaxVersionLength = 128;

    /// <summary>
    /// Decided only by the file name, ignoring case; the directory and the contents are not
    /// examined.
    /// </summary>
    public static bool IsSupported(string path)
    {
        string filename = Path.GetFileName(path);
        return IsNpm(filename) || filename.Equals("packages.lock.json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNpm(string filename) =>
        filename.Equals("package-lock.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws InvalidDataException for an unsupported name, an oversized file, an unknown format
    /// version or too many packages; a missing required property throws from
    /// JsonElement.GetProperty instead of being counted as skipped.
    /// </summary>
    public static async Task<(IReadOnlyList<Dependency> Packages, int Skipped)> ReadAsync(string path, CancellationToken cancellation)
    {
        if (!IsSupported(path)) throw new InvalidDataException("Choose an npm package-lock.json or NuGet packages.lock.json file.");
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        if (file.Length > MaxBytes) throw new InvalidDataException("The lockfile is larger than 16 MiB.");
        using JsonDocument document = await JsonDocument.ParseAsync(file, cancellationToken: cancellation);
        return IsNpm(Path.GetFileName(path)) ? ReadNpm(document.RootElement, cancellation) : ReadNuGet(document.RootElement, cancellation);
    }

    private static (IReadOnlyList<Dependency> Packages, int Skipped) ReadNpm(JsonElement root, CancellationToken cancellation)
    {
        int version = root.GetProperty("lockfileVersion").GetInt32();
        if (version is not 2 and not 3) throw new InvalidDataException("npm lockfile versions 2 and 3 are supported.");
        HashSet<Dependency> packages = [];
        int skipped = 0;
        foreach (JsonProperty entry in root.GetProperty("packages").EnumerateObject())
        {
            cancellation.ThrowIfCancellationRequested();
            string path = entry.Name;
            // The empty key is the root project entry, so it is neither read nor counted as
            // skipped.
            if (path.Length == 0) continue;
            if (entry.Value.ValueKind != JsonValueKind.Object)
            {
                skipped++;
                continue;
            }
            // The name comes from after the last "/node_modules/", so
            // "node_modules/a/node_modules/@s/b" gives "@s/b" and "node_modules/a" gives "a"; keys
            // with no node_modules segment get null and are skipped below.
            int marker = path.LastIndexOf("/node_modules/", StringComparison.Ordinal);
            string? installedName = marker >= 0 ? path[(marker + "/node_modules/".Length)..] :
                path.StartsWith("node_modules/", StringComparison.Ordinal) ? path["node_modules/".Length..] : null;
            string? resolvedVersion = entry.Value.GetStringOrNull("version");
            string? resolved = entry.Value.GetStringOrNull("resolved");
            // An entry is skipped if it has no installed name, is a link, resolves outside the npm
            // registry host, or lacks a three-part version with optional prerelease and build
            // parts; an entry with no "resolved" still passes. For example, "1.2.3-beta.1" passes
            // and "1.2" is skipped.
            if (installedName is null || entry.Value.TryGetProperty("link", out JsonElement link) && link.ValueKind == JsonValueKind.True ||
                resolved is not null && !resolved.StartsWith("https://registry.npmjs.org/", StringComparison.OrdinalIgnoreCase) ||
                resolvedVersion is null || resolvedVersion.Length > MaxVersionLength ||
                !System.Text.RegularExpressions.Regex.IsMatch(resolvedVersion, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?\z"))
            {
                skipped++;
                continue;
            }
            // An explicit "name" property overrides the name taken from the path.
            string name = entry.Value.GetStringOrNull("name") ?? installedName;
            // Only lowercase names with at most one "@scope/" prefix pass, so "React" is skipped.
            if (name.Length > MaxNameLength || !System.Text.RegularExpressions.Regex.IsMatch(name, @"\A(?:@[a-z0-9._-]+/)?[a-z0-9._-]+\z"))
            {
                skipped++;
                continue;
            }
            AddPackage(packages, new Dependency("npm", name, resolvedVersion));
        }
        return (packages.ToArray(), skipped);
    }

    private static (IReadOnlyList<Dependency> Packages, int Skipped) ReadNuGet(JsonElement root, CancellationToken cancellation)
    {
        int version = root.GetProperty("version").GetInt32();
        if (version is not 1 and not 2) throw new InvalidDataException("NuGet lockfile versions 1 and 2 are supported.");
        HashSet<Dependency> packages = [];
        int skipped = 0;
        // Each property under "dependencies" is treated as a target framework. A value that is not
        // an object counts as one skip.
        foreach (JsonProperty framework in root.GetProperty("dependencies").EnumerateObject())
        {
            cancellation.ThrowIfCancellationRequested();
            if (framework.Value.ValueKind != JsonValueKind.Object)
            {
                skipped++;
                continue;
            }
            foreach (JsonProperty entry in framework.Value.EnumerateObject())
            {
                cancellation.ThrowIfCancellationRequested();
                string? type = entry.Value.GetStringOrNull("type");
                string? resolved = entry.Value.GetStringOrNull("resolved");
                if (type == "Project" || entry.Name.Length > MaxNameLength || !System.Text.RegularExpressions.Regex.IsMatch(entry.Name, @"\A[A-Za-z0-9_.-]+\z") ||
                    resolved is null || resolved.Length > MaxVersionLength || !System.Text.RegularExpressions.Regex.IsMatch(resolved, @"\A[0-9]+(?:\.[0-9]+){0,3}(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?\z"))
                {
                    skipped++;
                    continue;
                }
                // Lowercasing makes "Newtonsoft.Json" 13.0.1 listed under two frameworks in
                // different case collapse into one set entry.
                AddPackage(packages, new Dependency("NuGet", entry.Name.ToLowerInvariant(), resolved.ToLowerInvariant()));
            }
        }
        return (packages.ToArray(), skipped);
    }

    /// <summary>
    /// Add returns false for a duplicate, so the cap is only tested when a new distinct entry
    /// arrives, and it throws once the count reaches 10001.
    /// </summary>
    private static void AddPackage(HashSet<Dependency> packages, Dependency package)
    {
        if (packages.Add(package) && packages.Count > MaxPackages)
            throw new InvalidDataException($"This lockfile contains more than {MaxPackages:N0} distinct package versions.");
    }
}
