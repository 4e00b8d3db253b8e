/*
 * Fetches vulnerability data from three public services and turns it into Finding records.
 * KnownExploitedAsync reads the CISA KEV catalog into a set of CVE identifiers. AppAdvisoriesAsync
 * pages through NVD results for one CPE, and a gate keeps a minimum spacing between NVD requests.
 * DependenciesAsync sends locked packages to OSV in batches, follows page tokens, then fetches
 * each distinct advisory's details in parallel. KEV and NVD results are read from and written to
 * the shared cache, and malformed or inconsistent replies raise InvalidDataException instead of
 * returning partial data; failed OSV detail requests are the exception, since they are only
 * counted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galveno;

/// <summary>
/// Advisory sources are untrusted network responses that are shown directly
/// to the user. The client uses fixed service endpoints, bounds paging and
/// result counts, and rejects inconsistent replies. NVD and CISA KEV results
/// share one cache.
/// </summary>
internal sealed class AdvisoryClient(HttpClient http, AdvisoryCache cache)
{
    /// <summary>
    /// FromCache tells the caller whether the set came from the cache. A cached result is copied
    /// into a new case-insensitive set, so callers that change the returned set do not change the
    /// cached array.
    /// </summary>
    public async Task<(HashSet<string> Ids, bool FromCache)> KnownExploitedAsync(
        bool refresh, CancellationToken cancellation)
    {
        await cache.LoadAsync(cancellation);
        if (!refresh && cache.KnownExploited is { } cached)
            return (cached.Ids.ToHashSet(StringComparer.OrdinalIgnoreCase), true);

        using JsonDocument document = await ReadAsync(new HttpRequestMessage(HttpMethod.Get,
            "https://raw.githubusercontent.com/cisagov/kev-data/develop/known_exploited_vulnerabilities.json"), cancellation);
        // GetProperty and EnumerateArray throw if the catalog lacks a "vulnerabilities" array, so
        // an unexpected format fails instead of producing an empty set.
        JsonElement vulnerabilities = document.RootElement.GetProperty("vulnerabilities");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in vulnerabilities.EnumerateArray())
        {
            cancellation.ThrowIfCancellationRequested();
            string? id = item.GetStringOrNull("cveID");
            // One bad entry rejects the whole catalog rather than being skipped, and nothing is
            // cached.
            if (id is null || !IsCve(id))
                throw new InvalidDataException("The CISA catalog contains an invalid CVE identifier.");
            ids.Add(id);
        }
        // An empty catalog is refused, so it is never cached and cannot make every advisory look
        // unexploited.
        if (ids.Count == 0)
            throw new InvalidDataException("The CISA catalog contains no CVE identifiers.");
        cache.Remember(new CachedKev(DateTimeOffset.UtcNow, [.. ids]));
        return (ids, false);
    }

    /// <summary>
    /// Anchored with \A and \z, so the whole string must match, including no trailing newline.
    /// "CVE-2021-44228" passes, while "CVE-21-1" and lower-case "cve-…" fail because the match is
    /// case-sensitive.
    /// </summary>
    public static bool IsCve(string value) =>
        Regex.IsMatch(value, @"\ACVE-[0-9]{4}-[0-9]{4,12}\z");

    /// <summary>
    /// Null, empty or whitespace-only text becomes "". Longer text is cut to its first 900
    /// characters plus an ellipsis, so a 1000-character description becomes 901 characters.
    /// </summary>
    private static string Limit(string? value) => string.IsNullOrWhiteSpace(value)
        ? ""
        : value.Length <= 900 ? value : value[..900] + "…";

    /// <summary>
    /// Takes ownership of the request and disposes it. A non-success status throws
    /// HttpRequestException. The caller must dispose the returned JsonDocument, and each caller in
    /// this class does so with using.
    /// </summary>
    private async Task<JsonDocument> ReadAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        using HttpRequestMessage ownedRequest = request;
        using HttpResponseMessage response = await http.SendAsync(request, cancellation);
        response.EnsureSuccessStatusCode();
        using Stream body = await response.Content.ReadAsStreamAsync(cancellation);
        return await JsonDocument.ParseAsync(body, cancellationToken: cancellation);
    }

    // NVD's published API limit is one request per six seconds without an
    // API key. Keep GALVENO below that practical ceiling.
    private readonly SemaphoreSlim nvdLookupGate = new(1, 1);
    /// <summary>
    /// Measured between the starts of consecutive NVD requests, across all lookups made by this
    /// instance.
    /// </summary>
    internal static readonly TimeSpan NvdRequestSpacing = TimeSpan.FromSeconds(6.5);
    /// <summary>
    /// Stopwatch timestamp of the last NVD request. It is null until the first request and is only
    /// read or written while nvdLookupGate is held.
    /// </summary>
    private long? lastNvdRequest;

    /// <summary>
    /// Together with MaxNvdPages, this caps one CPE lookup at 500 × 40 = 20,000 results.
    /// </summary>
    private const int NvdPageSize = 500;
    private const int MaxNvdPages = 40;

    private const string OsvApi = "https://api.osv.dev/v1";
    private const int MaxBatchPages = 32;
    private const int MaxAdvisoryDetails = 4096;
    private const int MaxMatches = 50000;

    /// <summary>NVD's application-vulnerability query returns CVEs affecting the CPE, not only CVEs with a published CPE node.</summary>
    public async Task<(CachedAdvisories Result, bool FromCache)> AppAdvisoriesAsync(
        string cpe, bool refresh, CancellationToken cancellation)
    {
        await cache.LoadAsync(cancellation);
        if (!refresh && cache.Find(cpe) is { } cached)
            return (cached, true);

        // Serializes NVD downloads, so the spacing also holds when several callers look up apps at
        // the same time.
        await nvdLookupGate.WaitAsync(cancellation);
        try
        {
            // A caller that waited on the gate may find that another caller has already cached
            // this CPE, which avoids a second rate-limited download. When refresh is true, both
            // cache checks are skipped.
            if (!refresh && cache.Find(cpe) is { } refreshed)
                return (refreshed, true);
            CachedAdvisories result = await DownloadAppAdvisoriesAsync(cpe, cancellation);
            cache.Remember(cpe, result);
            return (result, false);
        }
        finally { nvdLookupGate.Release(); }
    }

    private async Task<CachedAdvisories> DownloadAppAdvisoriesAsync(string cpe, CancellationToken cancellation)
    {
        // Escapes the CPE as a single query value, so its separators cannot be read as extra URL
        // parts.
        string encoded = Uri.EscapeDataString(cpe);
        var advisories = new List<NvdAdvisory>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        int expectedTotal = 0;
        int offset = 0;
        for (int pageNumber = 0; pageNumber < MaxNvdPages; pageNumber++)
        {
            if (lastNvdRequest is { } previousRequest)
            {
                // For example, if the previous request started 2 s ago, this waits 4.5 s. After 7
                // s the delay is negative and no wait happens.
                TimeSpan delay = NvdRequestSpacing - Stopwatch.GetElapsedTime(previousRequest);
                if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            // Recorded before sending, so a request that fails still counts toward the spacing for
            // the next one.
            lastNvdRequest = Stopwatch.GetTimestamp();
            using JsonDocument document = await ReadAsync(new HttpRequestMessage(HttpMethod.Get,
                $"https://services.nvd.nist.gov/rest/json/cves/2.0?cpeName={encoded}&isVulnerable&resultsPerPage={NvdPageSize}&startIndex={offset}"), cancellation);
            JsonElement root = document.RootElement;
            JsonElement vulnerabilities = root.GetProperty("vulnerabilities");
            int totalResults = root.GetProperty("totalResults").GetInt32();
            // The first page fixes the total. Every later page must report the same count, or the
            // result set changed during paging.
            if (pageNumber == 0) expectedTotal = totalResults;
            int received = vulnerabilities.GetArrayLength();
            // The server must echo the requested offset. No page may exceed the page size or the
            // remaining count, and an empty page is only allowed once everything has arrived,
            // which stops the loop from running without progress.
            if (root.GetProperty("startIndex").GetInt32() != offset
                || totalResults != expectedTotal || totalResults < offset || received > NvdPageSize
                || received > totalResults - offset || received == 0 && totalResults != offset)
                throw new InvalidDataException("NVD returned inconsistent advisory pages.");
            // Checked on every page, but it always trips on the first one, since the total cannot
            // change afterwards.
            if (totalResults > NvdPageSize * MaxNvdPages)
                throw new InvalidDataException("NVD returned more advisories for this app than GALVENO can check in one lookup.");

            foreach (JsonElement item in vulnerabilities.EnumerateArray())
            {
                cancellation.ThrowIfCancellationRequested();
                JsonElement cve = item.GetProperty("cve");
                string id = cve.GetProperty("id").GetString() ?? "";
                if (!IsCve(id)) throw new InvalidDataException("NVD returned an invalid advisory identifier.");
                // The identifier set includes rejected CVEs, because Add runs before the Rejected
                // skip, so repeats are caught across all pages.
                if (!identifiers.Add(id))
                    throw new InvalidDataException("NVD repeated an advisory, so the lookup could not be verified.");
                // A rejected CVE is left out of the results but still counts toward the offset
                // through the received count.
                if (cve.GetStringOrNull("vulnStatus") == "Rejected") continue;
                // Takes the first English description. If there is none, description is null and
                // Limit turns it into "".
                string? description = cve.GetProperty("descriptions").EnumerateArray()
                    .Where(item => item.GetStringOrNull("lang") == "en").Select(item => item.GetStringOrNull("value")).FirstOrDefault();
                advisories.Add(new NvdAdvisory(id, Limit(description), !string.IsNullOrEmpty(cve.GetStringOrNull("cisaExploitAdd"))));
            }

            // Example with a total of 1200: pages start at 0, 500 and 1000 and receive 500, 500
            // and 200, and the offset reaches 1200 on the third page. A total of 0 returns an
            // empty list after the first page.
            offset += received;
            if (offset == totalResults)
                return new CachedAdvisories(DateTimeOffset.UtcNow, [.. advisories]);
        }

        // Reached when pages come back smaller than the page size, so 40 pages do not cover the
        // total.
        throw new InvalidDataException("NVD advisory pagination exceeded the lookup limit.");
    }

    /// <summary>
    /// A lazy iterator that yields one finding per NVD advisory. Nothing runs until the caller
    /// enumerates it.
    /// </summary>
    public static IEnumerable<Finding> AppFindings(InstalledApp app, ProductMatch match, bool canUpgrade,
        HashSet<string> kev, CachedAdvisories result)
    {
        string identity = match.Confirmed
            ? "NVD matched this product version. Confirm the edition and configuration in the advisory."
            : $"Possible product match to {match.Product.Vendor} / {match.Product.Product}. Check that the advisory applies to your app.";
        string guidance = canUpgrade
            ? "Check the advisory for the affected configuration and fixed version. If the offered update includes the fix, select it in App updates."
            : "Check the advisory for the affected configuration and fixed version. Use the app's built-in updater or the publisher's official installer.";
        foreach (NvdAdvisory item in result.Items)
        {
            // An advisory counts as known-exploited if it is in the KEV catalog or NVD carries a
            // CISA exploit date. It is raised to Known exploited only when the product match is also
            // confirmed; otherwise it stays for review.
            bool known = kev.Contains(item.Id) || item.KnownExploited;
            // An exploited advisory on an unconfirmed match keeps Review priority, but
            // ExploitationReported is still set so the exploitation is shown.
            yield return new Finding(
                known && match.Confirmed ? Priority.KnownExploited : Priority.Review,
                "Installed app", item.Id,
                $"{app.Name}, installed version {app.Version}. {identity}{(known ? " This vulnerability is listed as exploited in the wild." : "")}\r\n" +
                    $"Product match score {match.Confidence}/100. NVD data checked {result.CheckedAt.ToLocalTime():g}.\r\n\r\n" + item.Description,
                guidance + " Verify the installed version against the advisory after updating.",
                "https://nvd.nist.gov/vuln/detail/" + item.Id,
                App: app, CanUpdate: canUpgrade, PossibleAppMatch: !match.Confirmed,
                ExploitDetail: AdvisorySummary.DescribeImpact(item.Description), ExploitationReported: known);
        }
    }

    /// <summary>OSV's batch endpoint matches every locked package version.</summary>
    public async Task<(IReadOnlyList<Finding>, int FailedDetails)> DependenciesAsync(
        IReadOnlyList<Dependency> packages, Task<HashSet<string>> knownExploited, CancellationToken cancellation)
    {
        // Maps each OSV advisory ID to the set of locked packages it matched. total counts
        // distinct advisory–package pairs.
        var matches = new Dictionary<string, HashSet<Dependency>>(StringComparer.Ordinal);
        int total = 0;
        // Each querybatch carries up to 100 packages, and the last chunk may hold fewer.
        foreach (Dependency[] batch in packages.Chunk(100))
        {
            (Dependency Package, string? PageToken)[] pending = [.. batch.Select(package => (package, PageToken: (string?)null))];
            // Collects every package–token pair seen in this batch, so a token that repeats cannot
            // make paging loop forever.
            var nextPages = new HashSet<(Dependency Package, string PageToken)>();
            for (int page = 0; pending.Length > 0; page++)
            {
                // Counts request rounds within one batch. A batch needing more than 32 rounds
                // fails the whole check.
                if (page >= MaxBatchPages)
                    throw new InvalidDataException("OSV returned too many pages to complete the dependency check.");
                var queries = pending.Select(item =>
                {
                    var query = new Dictionary<string, object?>
                    {
                        ["package"] = new
                        {
                            ecosystem = item.Package.Ecosystem,
                            name = item.Package.Name,
                        },
                        ["version"] = item.Package.Version,
                    };
                    if (item.PageToken is not null)
                        query["page_token"] = item.PageToken;
                    return query;
                });
                using JsonDocument document = await ReadAsync(new HttpRequestMessage(
                    HttpMethod.Post, OsvApi + "/querybatch")
                { Content = JsonContent.Create(new { queries }) }, cancellation);
                JsonElement results = document.RootElement.GetProperty("results");
                // Results are matched to pending queries by position, so any difference in count
                // would pair packages with the wrong results.
                if (results.GetArrayLength() != pending.Length)
                    throw new InvalidDataException("OSV returned an incomplete batch.");
                var continuations = new List<(Dependency Package, string PageToken)>();
                for (int index = 0; index < pending.Length; index++)
                {
                    Dependency package = pending[index].Package;
                    JsonElement result = results[index];
                    if (result.TryGetProperty("vulns", out JsonElement vulns))
                        foreach (JsonElement vulnerability in vulns.EnumerateArray())
                        {
                            cancellation.ThrowIfCancellationRequested();
                            string id = vulnerability.GetProperty("id").GetString() ?? "";
                            // The ID must start with a letter followed by 2 to 100 letters,
                            // digits, dots, underscores or dashes, 3 to 101 characters in all. It
                            // is later used in a request path and a link.
                            if (!Regex.IsMatch(id, @"\A[A-Za-z][A-Za-z0-9._-]{2,100}\z"))
                                throw new InvalidDataException("OSV returned an invalid advisory identifier.");
                            if (!matches.TryGetValue(id, out HashSet<Dependency>? affected))
                            {
                                // Each distinct advisory costs one detail request later, so their
                                // number is capped at 4096.
                                if (matches.Count >= MaxAdvisoryDetails)
                                    throw new InvalidDataException("OSV returned too many distinct advisories to complete the dependency check.");
                                matches.Add(id, affected = []);
                            }
                            // total only grows when the pair is new, so an advisory returned again
                            // for the same package on a later page is not counted twice.
                            if (affected.Add(package) && ++total > MaxMatches)
                                throw new InvalidDataException("OSV returned too many matches to complete the dependency check.");
                        }
                    string? nextPage = result.GetStringOrNull("next_page_token");
                    if (!string.IsNullOrEmpty(nextPage))
                    {
                        // The advisory cap of 4096 is reused here as the maximum token length.
                        if (nextPage.Length > MaxAdvisoryDetails || !nextPages.Add((package, nextPage)))
                            throw new InvalidDataException("OSV returned an invalid or repeated pagination token.");
                        continuations.Add((package, nextPage));
                    }
                }
                // The next round queries only the packages that returned a page token. The loop
                // ends when none do.
                pending = [.. continuations];
            }
        }
        // bounded and concurrent so large lockfiles finish quickly without
        // sending an unbounded number of simultaneous OSV detail requests.
        var findings = new ConcurrentBag<Finding>();
        int failedDetails = 0;
        // At most four detail requests run at once. Because the callbacks run concurrently,
        // findings go into a ConcurrentBag and failures are counted with Interlocked, so the order
        // of findings is not fixed.
        await Parallel.ForEachAsync(matches, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellation },
            async (match, token) =>
            {
                string id = match.Key;
                var aliases = new List<string>();
                string? summary = null;
                try
                {
                    using JsonDocument document = await ReadAsync(new HttpRequestMessage(
                        HttpMethod.Get, OsvApi + "/vulns/" + Uri.EscapeDataString(id)), token);
                    JsonElement advisory = document.RootElement;
                    // A mismatched ID is caught below and counted as a failed detail. The package
                    // matches are still reported, without a summary or aliases.
                    if (advisory.GetStringOrNull("id") != id)
                        throw new InvalidDataException("OSV returned an unexpected advisory ID.");
                    // A withdrawn advisory produces no finding for any of its packages.
                    if (!string.IsNullOrEmpty(advisory.GetStringOrNull("withdrawn")))
                        return;
                    summary = advisory.GetStringOrNull("summary") ?? advisory.GetStringOrNull("details");
                    if (advisory.TryGetProperty("aliases", out JsonElement advisoryAliases))
                        aliases.AddRange(advisoryAliases.EnumerateArray().Select(value => value.GetString())
                            .OfType<string>().Where(IsCve));
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // One unavailable detail record should not erase the
                    // direct dependency matches already found.
                    Interlocked.Increment(ref failedDetails);
                }
                // Awaiting the KEV task here lets the OSV work run while the catalog downloads. If
                // that task failed, its exception ends the whole dependency check.
                HashSet<string> kev = await knownExploited;
                // An advisory counts as exploited if its own ID or any of its CVE aliases is in
                // the KEV set. Unlike app findings, the fallback priority is ActionNeeded, not
                // Review.
                bool known = kev.Contains(id) || aliases.Any(kev.Contains);
                foreach (Dependency package in match.Value)
                    findings.Add(new Finding(known ? Priority.KnownExploited : Priority.ActionNeeded,
                        "Dependency", $"{package.Name} {package.Version} · {id}",
                        $"OSV matched the locked {package.Ecosystem} package version." +
                        (aliases.Count == 0 ? "" : $" CVE aliases: {string.Join(", ", aliases)}.") +
                        "\r\n\r\n" + Limit(summary),
                        "Open the advisory for the fixed versions. Update the direct dependency, or the parent dependency that brings it in, then regenerate the lockfile, test the project, and scan the new lockfile.",
                        "https://osv.dev/vulnerability/" + Uri.EscapeDataString(id)));
            });
        // Returns findings in arbitrary order, along with the number of detail records that could
        // not be read.
        return ([.. findings], failedDetails);
    }
}
