/*
 * Exercises the advisory side of a scan against Net, a fake HTTP handler that answers exact
 * addresses with canned JSON and records every request it sees. Each test gets its own random
 * folder under the temp directory for the advisory cache file, the product catalog file and any
 * lockfile, and Dispose removes it. The helpers at the bottom build KEV lists, NVD result pages,
 * CVE records, OSV detail records and a gzip tar of catalog chunks. The scan tests give ScanRun
 * and the AdvisoryClient the same AdvisoryCache, so KEV entries seeded into it decide whether a
 * KEV download happens at all.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ICSharpCode.SharpZipLib.Tar;

namespace Galveno.Tests;

/// <summary>CISA KEV, NVD and OSV lookups as ScanRun joins them, against a handler for their real addresses.</summary>
public sealed class AdvisoryTests : IDisposable
{
    /// <summary>
    /// Net matches whole addresses exactly, so these have to equal what the clients request. NvdApi
    /// stops at the query mark so it works as a prefix for Count and as the base that Nvd()
    /// extends.
    /// </summary>
    private const string KevUrl = "https://raw.githubusercontent.com/cisagov/kev-data/develop/known_exploited_vulnerabilities.json";
    private const string CatalogUrl = "https://nvd.nist.gov/feeds/json/cpe/2.0/nvdcpe-2.0.tar.gz";
    private const string NvdApi = "https://services.nvd.nist.gov/rest/json/cves/2.0?";
    private const string Osv = "https://api.osv.dev/v1/";
    /// <summary>
    /// The target software field holds windows. In the scan test the catalog entries carry a
    /// wildcard there, yet only routes in this windows form are served and advisories still arrive,
    /// so lookups use this form.
    /// </summary>
    private const string EditorCpe = "cpe:2.3:a:acme:foo_editor:2.1:*:*:*:*:windows:*:*";
    private static readonly InstalledApp Editor = new("Foo Editor 2.1 (x64)", "Acme Corporation", "2.1", @"HKLM\Uninstall\FooEditor");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a separate folder and never
    /// sees another test's cache.
    /// </summary>
    private readonly string root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "galveno-advisory-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// One handler sits behind every HttpClient a test creates, so Count sees catalog, KEV, NVD and
    /// OSV requests together.
    /// </summary>
    private readonly Net net = new();

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string CachePath => Path.Combine(root, "advisories-v1.json");
    private string CatalogPath => Path.Combine(root, "nvd-products-v1.json");
    /// <summary>
    /// Every call wraps net in a new HttpClient but keeps the cache it is given, so the client
    /// reads and writes the entries the test seeded.
    /// </summary>
    private AdvisoryClient Client(AdvisoryCache cache) => new(new HttpClient(net), cache);

    /// <summary>
    /// Worked row: at 241 minutes both entries are past their lifetimes, so there is one KEV
    /// request and one NVD request, and the reply's empty page replaces the cached single item.
    /// </summary>
    [Theory]
    // refresh, age of both cached entries (minutes), empty KEV list, save and reload the cache file,
    // then whether KEV and NVD are fetched.
    [InlineData(false, 0, false, true, false, false)]   // fresh entries survive a save and reload
    [InlineData(true, 0, false, false, true, true)]     // refresh bypasses fresh entries (job 15)
    [InlineData(false, 61, false, false, true, false)]  // KEV lives 1 hour, NVD 4 hours
    [InlineData(false, 241, false, false, true, true)]
    [InlineData(false, -5, false, false, true, true)]   // a future check time counts as stale
    [InlineData(false, 0, true, true, true, false)]     // an empty KEV list is never reused
    public async Task CachedKevAndNvdResultsAreReusedUntilTheyExpireOrARefreshIsAsked(
        bool refresh, int ageMinutes, bool emptyKev, bool reload, bool kevFetched, bool nvdFetched)
    {
        var cache = new AdvisoryCache(CachePath);
        await cache.LoadAsync(default);
        // A negative age puts the check time in the future, which is what the -5 row needs.
        DateTimeOffset checkedAt = DateTimeOffset.UtcNow.AddMinutes(-ageMinutes);
        cache.Remember(new CachedKev(checkedAt, emptyKev ? [] : ["CVE-2024-0001"]));
        cache.Remember(EditorCpe, new CachedAdvisories(checkedAt, [new("CVE-2024-1111", "Cached", false)]));
        // The new cache object gets no LoadAsync call here, so in the first row the reuse it
        // expects has to come from the saved file.
        if (reload)
        {
            await cache.SaveAsync();
            cache = new AdvisoryCache(CachePath);
        }
        // The replies differ from the cached values, CVE-2024-0002 against 0001 and an empty page
        // against one item, so each assertion can tell a fetch from a reuse.
        net.Routes[KevUrl] = Reply(Kev("CVE-2024-0002"));
        net.Routes[Nvd(EditorCpe)] = Reply(NvdPage(0, 0));

        AdvisoryClient client = Client(cache);
        var (ids, kevCached) = await client.KnownExploitedAsync(refresh, default);
        var (advisories, nvdCached) = await client.AppAdvisoriesAsync(EditorCpe, refresh, default);

        Assert.Equal([kevFetched ? "CVE-2024-0002" : "CVE-2024-0001"], ids);
        Assert.Equal(!kevFetched, kevCached);
        Assert.Equal(kevFetched ? 1 : 0, net.Count(KevUrl));
        Assert.Equal(nvdFetched ? 0 : 1, advisories.Items.Length);
        Assert.Equal(!nvdFetched, nvdCached);
        Assert.Equal(nvdFetched ? 1 : 0, net.Count(NvdApi));
    }

    /// <summary>
    /// CVE-2024-123 has only three digits in its sequence part, below the four the CVE format
    /// requires. An empty list is refused as well, and neither case leaves a KEV entry in the
    /// cache.
    /// </summary>
    [Theory]
    [InlineData("""{"vulnerabilities":[{"cveID":"CVE-2024-12345"},{"cveID":"CVE-2024-123"}]}""")]
    [InlineData("""{"vulnerabilities":[]}""")]
    public async Task AKevCatalogWithAnInvalidIdOrNoIdsIsRejectedAndNotCached(string catalog)
    {
        net.Routes[KevUrl] = Reply(catalog);
        var cache = new AdvisoryCache(CachePath);
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(cache).KnownExploitedAsync(false, default));
        Assert.Null(cache.KnownExploited);
    }

    [Fact]
    public async Task TheNvdCatalogIsSavedUsedOfflineForSevenDaysThenKeptOnlyAsAFallback()
    {
        string path = CatalogPath;
        ProductCatalog first = await LoadCatalog();
        Assert.Equal(2, first.Count); // the Linux-only and deprecated products are left out
        Assert.Null(first.Notice);

        // Net records a request before it throws, so the count of 1 below proves the cached load
        // made no request at all.
        net.Offline = true;
        ProductCatalog cached = await ProductCatalog.LoadAsync(new HttpClient(net), path, default);
        Assert.Equal(1, net.Count(CatalogUrl));
        Assert.Equal((first.Downloaded, 2, null), (cached.Downloaded, cached.Count, cached.Notice));
        Assert.NotNull(cached.Match(Editor));

        // Moving Downloaded eight days back makes the saved catalog older than the seven days it
        // is trusted offline.
        JsonNode file = JsonNode.Parse(File.ReadAllText(path))!;
        DateTimeOffset aged = DateTimeOffset.UtcNow.AddDays(-8);
        file["Downloaded"] = aged;
        File.WriteAllText(path, file.ToJsonString());
        // The one refresh attempt fails because the handler is offline. The saved products are
        // still used, and the Notice says why.
        ProductCatalog stale = await ProductCatalog.LoadAsync(new HttpClient(net), path, default);
        Assert.Equal(2, net.Count(CatalogUrl));
        Assert.Equal((aged, 2), (stale.Downloaded, stale.Count));
        Assert.StartsWith("Using the saved catalog because the refresh failed", stale.Notice);
    }

    /// <summary>
    /// All four rows match against the catalog from LoadCatalog. The second row names the right
    /// product but gets no confirmation without its publisher, and the last row finds no match at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("Foo Editor 2.1 (x64)", "Acme Corporation", "2.1", "acme:foo_editor", true)]
    [InlineData("Foo Editor", "Someone Else", "2.1", "acme:foo_editor", false)] // capped at 90 without the publisher
    [InlineData("Vix", "Zeta Inc", "2.0", "zeta:vix", true)]
    [InlineData("Vix", "Someone Else", "2.0", null, false)] // short names need the publisher
    public async Task InstalledAppsMatchCatalogProducts(string name, string publisher, string version,
        string? product, bool confirmed)
    {
        ProductCatalog catalog = await LoadCatalog();
        // The registry key only has to be distinct, so it is built from the name.
        ProductMatch? match = catalog.Match(new InstalledApp(name, publisher, version, "HKLM\\" + name));
        Assert.Equal(product, match is null ? null : match.Product.Vendor + ":" + match.Product.Product);
        Assert.Equal(confirmed, match?.Confirmed ?? false);
    }

    [Fact]
    public async Task AScanGroupsEachMatchedAppsNvdAdvisoriesRaisedWhenKnownExploitedAndShowsItsCoverage()
    {
        StandIns.Reset();
        // VLC's product names another vendor, so it is only a possible match.
        net.Routes[CatalogUrl] = _ => new ByteArrayContent(Archive(Products(
            ("cpe:2.3:a:mozilla:firefox:120.0:*:*:*:*:*:*:*", "Mozilla Firefox 120.0"),
            ("cpe:2.3:a:vlc_project:vlc_media_player:3.0.18:*:*:*:*:*:*:*", "VLC media player 3.0.18"))));
        // The four CVEs cover each path: 1111 is on the seeded KEV list, 2222 carries its own
        // exploitation date, 3333 is Rejected and so yields no finding, and 4444 becomes a Review
        // item.
        net.Routes[Nvd("cpe:2.3:a:mozilla:firefox:120.0:*:*:*:*:windows:*:*")] = Reply(NvdPage(0, 4, Cve("CVE-2024-1111"),
            Cve("CVE-2024-2222", exploited: "2024-05-01"), Cve("CVE-2024-3333", status: "Rejected"), Cve("CVE-2024-4444")));
        net.Routes[Nvd("cpe:2.3:a:vlc_project:vlc_media_player:3.0.18:*:*:*:*:windows:*:*")] = Reply(NvdPage(0, 1, Cve("CVE-2024-5555")));
        var cache = new AdvisoryCache(CachePath);
        await cache.LoadAsync(default);
        // A fresh KEV entry is seeded and no KEV route exists, so a KEV download here would get a
        // 404.
        cache.Remember(new CachedKev(DateTimeOffset.UtcNow, ["CVE-2024-1111", "CVE-2024-5555"]));

        // By the named form used later, these arguments turn on only app advisories, with no
        // dependency file and no deep scan. The catalog loader reads through the same handler.
        ScanReport report = await new ScanRun(new ScanOptions(false, true, false, null, false), new Progress<ScanProgress>(), cache, Client(cache),
            async cancellation => (await ProductCatalog.LoadAsync(new HttpClient(net), CatalogPath, cancellation), false), default).RunAsync();

        // A possible match reports the exploitation but is not raised.
        Assert.Equal(["Mozilla Firefox (x64 en-US): KnownExploited CVE-2024-1111 True, KnownExploited CVE-2024-2222 True, Review CVE-2024-4444 False",
            "VLC media player: Review CVE-2024-5555 True"], report.Findings.Where(finding => finding.Area == "Installed app").GroupBy(finding => finding.App!.Name)
            .Select(app => $"{app.Key}: {string.Join(", ", app.Select(finding => $"{finding.Priority} {finding.Title} {finding.ExploitationReported}"))}"));
        // "change" holds "hang" but names no denial of service.
        Assert.Equal("This could let someone run unwanted code.", report.Findings.First(finding => finding.Area == "Installed app").ExploitDetail);
        // The strong match and the possible match get different coverage labels in the inventory.
        Assert.Equal(["Advisories checked", "Possible product match"], report.Inventory
            .Where(entry => entry.App.Name.Contains("Firefox") || entry.App.Name.Contains("VLC")).Select(entry => entry.AdvisoryCoverage));
        Assert.StartsWith("1 installed app entries checked with a strong product match. 1 linked to a possible product.",
            report.Coverage.Single(row => row.Check == "App advisory coverage").Detail);
    }

    /// <summary>
    /// Worked row: a total of 20001 at 500 results per page needs 41 pages.
    /// </summary>
    [Theory]
    [InlineData(500, 1, 1)]    // the page does not echo the requested start index
    [InlineData(0, 1, 2)]      // more items than the total
    [InlineData(0, 2, 0)]      // an empty page before everything is consumed
    [InlineData(0, 20001, 1)]  // more than 40 pages of 500 could hold
    public async Task AnInconsistentNvdPageIsRejectedAndNotCached(int start, int total, int items)
    {
        // Each page lists the number of items the row asks for, with CVE ids counting up from
        // 1000.
        net.Routes[Nvd(EditorCpe)] = Reply(NvdPage(start, total,
            [.. Enumerable.Range(0, items).Select(index => Cve($"CVE-2024-{1000 + index}"))]));
        var cache = new AdvisoryCache(CachePath);
        // The deadline keeps a lookup that pages on (6.5 s apart) from passing by the page limit.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(cache).AppAdvisoriesAsync(EditorCpe, false, deadline.Token));
        // A rejected page leaves nothing cached for the product.
        Assert.Null(cache.Find(EditorCpe));
    }

    [Theory]
    [InlineData("package-lock.json", 3, "npm @scope/util 1.2.3|npm lodash 4.17.20", 3)]
    [InlineData("packages.lock.json", 2, "NuGet newtonsoft.json 12.0.1", 1)]
    [InlineData("package-lock.json", 1, null, 0)]
    [InlineData("packages.lock.json", 3, null, 0)]
    public async Task LockfilesOfSupportedVersionsAreReadAndOthersRefused(string file, int version, string? packages, int skipped)
    {
        string path = Write(file, file == "package-lock.json" ? NpmLock(version) : NuGetLock(version));
        if (packages is null)
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => DependencyLock.ReadAsync(path, default));
            return;
        }
        var (read, skippedEntries) = await DependencyLock.ReadAsync(path, default);
        // Ordinal order puts "npm @scope" before "npm lodash" because '@' sorts below 'l', so the
        // expected string is stable.
        Assert.Equal(packages, string.Join("|", read.Select(item => $"{item.Ecosystem} {item.Name} {item.Version}").OrderBy(text => text, StringComparer.Ordinal)));
        Assert.Equal(skipped, skippedEntries);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AScanChecksTheLockfileWithOsvAndRaisesKevListedAdvisories(bool refresh)
    {
        StandIns.Reset();
        var cache = new AdvisoryCache(CachePath);
        await cache.LoadAsync(default);
        // With a fresh KEV entry, only the refresh row downloads the list again, which is why the
        // route returns the same id.
        cache.Remember(new CachedKev(DateTimeOffset.UtcNow, ["CVE-2021-23337"]));
        net.Routes[KevUrl] = Reply(Kev("CVE-2021-23337"));
        // The keys use the same ecosystem, name and version form that Key builds from each query.
        var matches = new Dictionary<string, string[]>
        {
            ["npm lodash 4.17.20"] = ["GHSA-35jh-r3h4-6jhm", "GHSA-29mw-wpgm-hmr9", "GHSA-old0-0000-0000"],
            ["npm @scope/util 1.2.3"] = ["GHSA-gone-0000-0000"],
        };
        string Key(JsonElement query, JsonElement package) => $"{package.GetProperty("ecosystem")} {package.GetProperty("name")} {query.GetProperty("version")}";
        // The querybatch reply keeps the order of the queries and gives each one its matching ids,
        // or none.
        net.Routes[Osv + "querybatch"] = body => new StringContent(Json(new
        {
            results = JsonDocument.Parse(body).RootElement.GetProperty("queries").EnumerateArray()
                .Select(query => new { vulns = (matches.TryGetValue(Key(query, query.GetProperty("package")), out string[]? ids) ? ids : []).Select(id => new { id }) }),
        }));
        OsvAdvisory("GHSA-35jh-r3h4-6jhm", ["CVE-2021-23337"]); // KEV-listed through its CVE alias
        OsvAdvisory("GHSA-29mw-wpgm-hmr9", ["CVE-2020-28500"]);
        // The withdrawn advisory is matched by the batch, yet the expected findings below leave it
        // out.
        OsvAdvisory("GHSA-old0-0000-0000", [], withdrawn: "2022-01-01T00:00:00Z");
        // GHSA-gone has no detail record: the match is still reported, and counted as unavailable.

        var options = new ScanOptions(WindowsUpdate: false, AppAdvisories: false, AppUpdates: false,
            DependencyFile: Write("package-lock.json", NpmLock(3)), Deep: false, RefreshAdvisories: refresh);
        ScanReport report = await new ScanRun(options, new Progress<ScanProgress>(), cache, Client(cache),
            _ => throw new InvalidOperationException("No catalog is needed."), default).RunAsync();

        Assert.Equal(refresh ? 1 : 0, net.Count(KevUrl));
        Assert.EndsWith(refresh ? "Downloaded for this scan." : "Reused the recent download.",
            report.Coverage.Single(row => row.Check == "CISA Known Exploited Vulnerabilities").Detail);
        // Only the advisory whose CVE alias is on the KEV list is raised to KnownExploited. The
        // two others, including the one without a detail record, are ActionNeeded.
        Assert.Equal([
            (Priority.ActionNeeded, "@scope/util 1.2.3 · GHSA-gone-0000-0000"),
            (Priority.ActionNeeded, "lodash 4.17.20 · GHSA-29mw-wpgm-hmr9"),
            (Priority.KnownExploited, "lodash 4.17.20 · GHSA-35jh-r3h4-6jhm")],
            report.Findings.Where(finding => finding.Area == "Dependency").Select(finding => (finding.Priority, finding.Title))
                .OrderBy(item => item.Title, StringComparer.Ordinal));
        Coverage osv = report.Coverage.Single(row => row.Check == "Dependency advisories (OSV)");
        // The npm lockfile gives two distinct versions and three skipped entries, and the missing
        // detail record makes the OSV coverage Partial.
        Assert.Equal(("Partial", "package-lock.json: 2 distinct locked versions checked, 3 unsupported entries skipped, 1 advisory detail lookups unavailable."),
            (osv.Status, osv.Detail));
    }

    private string Write(string name, string text)
    {
        string path = Path.Combine(root, name);
        File.WriteAllText(path, text);
        return path;
    }

    // Kept: lodash and the nested @scope/util (no resolved URL). Skipped: a private registry, a
    // link, and a workspace path outside node_modules. The root project entry is not counted.
    private static string NpmLock(int version) => $$"""
        {"lockfileVersion":{{version}},"packages":{
          "":{"name":"app","version":"1.0.0"},
          "node_modules/lodash":{"version":"4.17.20","resolved":"https://registry.npmjs.org/lodash/-/lodash-4.17.20.tgz"},
          "node_modules/lodash/node_modules/qs/node_modules/@scope/util":{"version":"1.2.3"},
          "node_modules/private":{"version":"1.0.0","resolved":"https://npm.example.com/private/-/private-1.0.0.tgz"},
          "node_modules/linked":{"version":"1.0.0","link":true},
          "packages/local":{"version":"1.0.0"} } }
        """;

    // One package listed under two frameworks in different casing, plus a skipped project reference.
    private static string NuGetLock(int version) => $$"""
        {"version":{{version}},"dependencies":{
          "net8.0":{"Newtonsoft.Json":{"type":"Direct","resolved":"12.0.1"},"MyLib":{"type":"Project"} },
          "net48":{"newtonsoft.json":{"type":"Transitive","resolved":"12.0.1"} } } }
        """;

    /// <summary>
    /// The linux entry and the chunk whose deprecated flag is flipped to true are left out. That
    /// leaves three entries naming two products, the count the first catalog test expects.
    /// </summary>
    private async Task<ProductCatalog> LoadCatalog()
    {
        net.Routes[CatalogUrl] = _ => new ByteArrayContent(Archive(
            Products(("cpe:2.3:a:acme:foo_editor:1.0:*:*:*:*:*:*:*", "Acme Foo Editor 1.0"),
                     ("cpe:2.3:a:acme:foo_editor:3.0:*:*:*:*:windows:*:*", "Acme Foo Editor 3.0 for Windows")),
            Products(("cpe:2.3:a:zeta:vix:2.0:*:*:*:*:*:*:*", "Zeta Vix 2.0"),
                     ("cpe:2.3:a:other:bar_player:1.0:*:*:*:*:linux:*:*", "Bar Player 1.0")),
            Products(("cpe:2.3:a:bar:bar_player:1.0:*:*:*:*:*:*:*", "Bar Player 1.0")).Replace("false", "true")));
        return await ProductCatalog.LoadAsync(new HttpClient(net), CatalogPath, default);
    }

    /// <summary>
    /// leaveOpen keeps the memory stream readable after the gzip stream closes, and the using
    /// blocks end before ToArray so the gzip trailer is already written.
    /// </summary>
    private static byte[] Archive(params string[] files)
    {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress, leaveOpen: true))
        using (var tar = new TarOutputStream(gzip, Encoding.UTF8))
            for (int index = 0; index < files.Length; index++)
            {
                byte[] data = Encoding.UTF8.GetBytes(files[index]);
                // Each file becomes one chunk entry with a numbered name in the chunk folder of
                // the catalog archive.
                TarEntry entry = TarEntry.CreateTarEntry($"nvdcpe-2.0-chunks/nvdcpe-2.0-{index}.json");
                entry.Size = data.Length;
                tar.PutNextEntry(entry);
                tar.Write(data, 0, data.Length);
                tar.CloseEntry();
            }
        return output.ToArray();
    }

    private static string Products(params (string Cpe, string Title)[] items) => Json(new
    {
        products = items.Select(item => new
        {
            cpe = new { deprecated = false, cpeName = item.Cpe, titles = new[] { new { title = item.Title, lang = "en" } } },
        }),
    });

    private static string Kev(params string[] ids) => Json(new { vulnerabilities = ids.Select(id => new { cveID = id }) });

    /// <summary>
    /// Only the first page at startIndex 0 has a route, so any request for a later page gets a 404.
    /// The escaping has to match the client's request string exactly.
    /// </summary>
    private static string Nvd(string cpe) =>
        $"{NvdApi}cpeName={Uri.EscapeDataString(cpe)}&isVulnerable&resultsPerPage=500&startIndex=0";

    private static string NvdPage(int start, int total, params string[] items) =>
        $$"""{"startIndex":{{start}},"totalResults":{{total}},"vulnerabilities":[{{string.Join(",", items)}}]}""";

    /// <summary>
    /// Every description says remote code execution and contains "change", which the scan test
    /// reads back as ExploitDetail.
    /// </summary>
    private static string Cve(string id, string status = "Analyzed", string? exploited = null) => Json(new
    {
        cve = new { id, vulnStatus = status, descriptions = new[] { new { lang = "en", value = "Remote code execution after a settings change in " + id } }, cisaExploitAdd = exploited },
    });

    /// <summary>
    /// Each advisory gets its own vulns address. A null withdrawn value is serialized as null.
    /// </summary>
    private void OsvAdvisory(string id, string[] aliases, string? withdrawn = null) =>
        net.Routes[Osv + "vulns/" + id] = Reply(Json(new { id, summary = "Flaw " + id, aliases, withdrawn }));

    private static string Json(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// The reply ignores the request body. Only the OSV batch route reads it.
    /// </summary>
    private static Func<string, HttpContent> Reply(string json) => _ => new StringContent(json);

    /// <summary>Answers routes by exact address and records every request; 404 otherwise.</summary>
    private sealed class Net : HttpMessageHandler
    {
        /// <summary>
        /// Each route gets the request body, so an answer can depend on what was posted.
        /// </summary>
        public readonly Dictionary<string, Func<string, HttpContent>> Routes = new();
        private readonly List<string> requests = new();
        public bool Offline;

        /// <summary>
        /// The lock guards the list, which concurrent requests may add to, and prefix matching lets
        /// one call count every page or query of a service.
        /// </summary>
        public int Count(string prefix) { lock (requests) return requests.Count(url => url.StartsWith(prefix, StringComparison.Ordinal)); }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // OriginalString keeps the escaped form, so routes built with Uri.EscapeDataString
            // compare equal.
            string url = request.RequestUri!.OriginalString;
            // The request is recorded before the offline check, so failed attempts still count.
            lock (requests) requests.Add(url);
            if (Offline) throw new HttpRequestException("No network in this test.");
            string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            return Routes.TryGetValue(url, out var answer)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = answer(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }
}
