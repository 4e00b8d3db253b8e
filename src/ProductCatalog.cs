/*
 * Builds a searchable catalog of software products from the NVD CPE dictionary feed and matches
 * installed applications against it. LoadAsync returns a recent in-memory catalog if one is given,
 * then tries a validated local JSON cache, then downloads the gzip tar feed, streams each JSON
 * entry through FeedReader and saves the result atomically. When a refresh fails it falls back to
 * older data with a notice. The constructor indexes products by compacted alias and by normalized
 * vendor key. Match scores candidates from both indexes, adjusts for publisher and major version,
 * and answers only when the best candidate is clearly ahead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Tar;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Galveno;

internal sealed partial class ProductCatalog
{
    /// <summary>
    /// Gzip-compressed tar archive whose .json entries each hold a top-level "products" array.
    /// </summary>
    private const string Feed = "https://nvd.nist.gov/feeds/json/cpe/2.0/nvdcpe-2.0.tar.gz";
    /// <summary>
    /// 128 MiB; a larger cache file is skipped without being deserialized, so the catalog is
    /// downloaded instead.
    /// </summary>
    private const long MaxCacheBytes = 128L << 20;
    /// <summary>
    /// 2 GiB, compared against the summed sizes of all tar entries.
    /// </summary>
    private const long MaxCatalogBytes = 2L << 30;
    private const int MaxCatalogProducts = 150000;
    /// <summary>
    /// Once a product has this many aliases, further titles are ignored.
    /// </summary>
    private const int MaxAliases = 40;
    /// <summary>
    /// Aliases outside 3 to 512 characters are dropped in Finish and make a cached product invalid.
    /// </summary>
    private const int MaxAliasLength = 512;
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(7);
    internal static readonly string DefaultCache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GALVENO", "nvd-products-v1.json");
    /// <summary>
    /// Compacted alias (spaces removed) to products; a product appears once under each of its
    /// aliases.
    /// </summary>
    private readonly ILookup<string, CatalogProduct> names;
    /// <summary>
    /// Normalized vendor key from PublisherKey to products, used by the fallback in Match.
    /// </summary>
    private readonly ILookup<string, CatalogProduct> publishers;

    /// <summary>
    /// The caller's cancellation always propagates, because the fallback filter below excludes it;
    /// other failures propagate only when there is nothing to fall back to.
    /// </summary>
    public static async Task<ProductCatalog> LoadAsync(
        HttpClient http,
        string path,
        CancellationToken cancellation,
        ProductCatalog? previous = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // A recent previous catalog is returned as is, keeping whatever Notice it already has.
        if (previous is not null && IsRecent(previous.Downloaded))
        {
            return previous;
        }

        CatalogCache? cached = null;
        try
        {
            // The file is only read on first load; on later loads the previous catalog serves as
            // the fallback.
            if (previous is null)
            {
                using FileStream file = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                if (file.Length <= MaxCacheBytes)
                {
                    CatalogCache? decoded = await JsonSerializer.DeserializeAsync<CatalogCache>(
                        file, cancellationToken: cancellation);
                    // Any failed check leaves cached null. A valid but stale cache is kept here
                    // and serves only as a fallback if the download fails.
                    if (decoded?.Products is { Length: > 0 and <= MaxCatalogProducts } products &&
                        decoded.Downloaded > DateTimeOffset.MinValue &&
                        decoded.Downloaded <= DateTimeOffset.UtcNow &&
                        products.All(IsValidProduct))
                    {
                        cached = decoded;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt local cache must not prevent the user from downloading a fresh one.
        }

        cancellation.ThrowIfCancellationRequested();
        if (cached is not null && IsRecent(cached.Downloaded))
        {
            return new ProductCatalog(cached.Products, cached.Downloaded, null);
        }

        try
        {
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The five-minute limit cancels only the linked token, so a timeout still passes the
            // filter below and is reported as "download timed out".
            deadline.CancelAfter(TimeSpan.FromMinutes(5));
            using HttpResponseMessage response = await http.GetAsync(
                Feed, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            using Stream body = await response.Content.ReadAsStreamAsync(deadline.Token);
            using GZipStream gzip = new(body, CompressionMode.Decompress, leaveOpen: false);
            var products = await ReadArchiveAsync(gzip, deadline.Token);
            CatalogCache download = new(DateTimeOffset.UtcNow, products);
            string? notice = null;
            try
            {
                // Saving uses the caller's token, not the deadline, so the download timeout cannot
                // interrupt the write.
                await AtomicFile.WriteJsonAsync(path, download, cancellation);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed save keeps the downloaded catalog for this run and reports it through
                // Notice.
                notice = "The catalog was downloaded for this scan. GALVENO could not save the local copy.";
            }

            return new ProductCatalog(download.Products, download.Downloaded, notice);
        }
        catch (Exception ex) when (!cancellation.IsCancellationRequested &&
                                   (previous is not null || cached is not null))
        {
            string reason = ex is OperationCanceledException ? "download timed out" : ex.Message;
            string notice = "Using the saved catalog because the refresh failed (" +
                            reason + ").";
            if (previous is not null)
            {
                // Mutates the shared previous instance so its Notice reflects this failed refresh.
                previous.Notice = notice;
                return previous;
            }

            // previous is null here, so the filter guarantees cached is set.
            return new ProductCatalog(cached!.Products, cached.Downloaded, notice);
        }
    }

    /// <summary>
    /// A future timestamp gives a negative age and counts as not recent; eight days old also
    /// returns false.
    /// </summary>
    private static bool IsRecent(DateTimeOffset downloaded)
    {
        TimeSpan age = DateTimeOffset.UtcNow - downloaded;
        return age >= TimeSpan.Zero && age <= RefreshAfter;
    }

    /// <summary>
    /// Applies to cached data the same vendor, product and alias-length rules that Add and Finish
    /// apply to downloads.
    /// </summary>
    private static bool IsValidProduct(CatalogProduct product) => product is not null &&
                                            product.Names is { Length: > 0 } &&
                                            IsCpeComponent(product.Vendor) &&
                                            IsCpeComponent(product.Product) &&
                                            product.Names.All(name => name is not null &&
                                                                      name.Length is >= 3 and <= MaxAliasLength);

    private ProductCatalog(CatalogProduct[] products, DateTimeOffset downloaded, string? notice)
    {
        Count = products.Length;
        Downloaded = downloaded;
        Notice = notice;
        // For example, "mozilla firefox" is keyed as "mozillafirefox"; aliases of different
        // products that compact alike share one group.
        names = products
            .SelectMany(product => product.Names.Select(name => new { name = Compact(name), product }))
            .ToLookup(item => item.name, item => item.product, StringComparer.Ordinal);
        // Vendor "acme_inc" is unescaped, split into "acme inc" by Words, then stripped of its
        // suffix to the key "acme".
        publishers = products.ToLookup(product => PublisherKey(Unescape(product.Vendor)), StringComparer.Ordinal);
    }

    public int Count { get; }
    public DateTimeOffset Downloaded { get; }
    public string? Notice { get; private set; }

    /// <summary>
    /// Exact compacted-name hits score 100 with a matching publisher and 85 otherwise.
    /// Publisher-only hits score by word similarity. A known major-version span then adds or
    /// subtracts 8, and the top two are compared.
    /// </summary>
    public ProductMatch? Match(InstalledApp app)
    {
        string clean = CleanName(app.Name, app.Version);
        string compact = Compact(clean);
        string publisher = PublisherKey(app.Publisher);
        int? major = MajorVersion(app.Version);
        // Every alias has at least three characters, so shorter cleaned names cannot match.
        if (clean.Length < 3) return null;

        Dictionary<CatalogProduct, int> scores = [];
        foreach (CatalogProduct product in names[compact])
        {
            bool samePublisher = MatchesPublisher(product, publisher);
            // Short exact names are risky, so require the registry publisher
            // unless the NVD product is uniquely specific or its release
            // span proves the installed major version is part of that product.
            if (samePublisher || compact.Length >= 5 ||
                (compact.Length == 4 && IsKnownMajor(product, major)))
            {
                scores[product] = samePublisher ? 100 : 85;
            }
        }

        // An empty publisher key, such as a publisher made only of suffix words, disables this
        // fallback.
        if (publisher.Length > 0)
        {
            HashSet<string> input = clean.Split(' ', StringSplitOptions.None)
                .ToHashSet(StringComparer.Ordinal);
            // Similarity needs two shared words, so single-word names cannot score here.
            if (input.Count >= 2)
            {
                foreach (CatalogProduct product in publishers[publisher])
                {
                    // A product already found by exact name keeps its exact-match score.
                    if (scores.ContainsKey(product)) continue;
                    // Without CPE target software, bidirectional word coverage
                    // keeps the fallback from matching an unrelated subset.
                    int score = product.Names.Max(alias => Similarity(input, alias));
                    // The -3 keeps the best fallback score at 97, below an exact publisher match.
                    if (score >= 70) scores.Add(product, score - 3);
                }
            }
        }

        var ranked = scores.Select(item =>
        {
            // Major 12 against span 10..14 earns +8, and major 15 earns -8. Without an installed
            // major or a known span, the score is unchanged.
            int bonus = major is not null &&
                        item.Key.FirstMajor is not null &&
                        item.Key.LastMajor is not null
                ? IsKnownMajor(item.Key, major) ? 8 : -8
                : 0;
            // A verified publisher from CPE remains overwhelming: no title
            // similarity bonus may turn an unverified alias into a match.
            int cap = MatchesPublisher(item.Key, publisher) ? 100 : 90;
            return new { item.Key, Score = Math.Min(cap, item.Value + bonus) };
        })
            .OrderByDescending(item => item.Score).Take(2).ToArray();
        // Scores 93 and 88 differ by 5, so the match is ambiguous and null is returned; equal
        // scores are also rejected.
        if (ranked.Length == 0 || (ranked.Length == 2 && ranked[0].Score - ranked[1].Score < 8)) return null;
        return new ProductMatch(ranked[0].Key, ranked[0].Score);
    }

    /// <summary>
    /// An empty publisher key never matches, even when a vendor key is also empty.
    /// </summary>
    private static bool MatchesPublisher(CatalogProduct product, string publisher) => publisher.Length > 0 &&
                                                                                    PublisherKey(Unescape(product.Vendor)) == publisher;

    /// <summary>
    /// Accepts "1.2.3-beta" and "10_0"; rejects "v1.2" and empty strings.
    /// </summary>
    public static bool SupportsVersion(string version) => VersionPattern().IsMatch(version);

    private static bool IsKnownMajor(CatalogProduct product, int? major) =>
        major is { } installedMajor &&
        product.FirstMajor is { } first &&
        product.LastMajor is { } last &&
        installedMajor >= first && installedMajor <= last;

    /// <summary>
    /// Dice coefficient scaled to 100. Input {mozilla, firefox, esr} against alias "mozilla
    /// firefox" gives 200 * 2 / (3 + 2) = 80, using integer division.
    /// </summary>
    private static int Similarity(HashSet<string> input, string alias)
    {
        HashSet<string> words = alias.Split(' ', StringSplitOptions.None)
            .ToHashSet(StringComparer.Ordinal);
        int common = words.Count(input.Contains);
        if (common < 2) return 0;
        return 200 * common / (input.Count + words.Count);
    }

    private static readonly Regex VersionPatternRegex = new(@"\A[0-9][a-zA-Z0-9]*(?:[._-][a-zA-Z0-9]+)*\z");
    private static Regex VersionPattern() => VersionPatternRegex;

    /// <summary>
    /// Strips a trailing "(x64)", "(64-bit en-us)", "(32-bit)", "(arm64 edition)" or "for windows",
    /// ignoring case.
    /// </summary>
    private static readonly Regex ArchitectureSuffixRegex = new(
        @"\s*(?:\((?:(?:32|64)-bit\s+)?(?:x86(?:_64)?|x64|amd64|arm64|aarch64|(?:32|64)-bit)(?:\s+(?:edition|[a-z]{2,3}(?:-[a-z0-9]{2,8})*))?\)|\((?:32|64)-bit\)|for windows)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static Regex ArchitectureSuffix() => ArchitectureSuffixRegex;

    /// <summary>
    /// Needs at least one dot, so " 1.2.3" and " v2.0b" are removed but "Office 2019" keeps its
    /// year.
    /// </summary>
    private static readonly Regex DottedVersionSuffixRegex = new(
        @"\s+v?[0-9]+(?:\.[0-9]+)+(?:[a-z]+)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static Regex DottedVersionSuffix() => DottedVersionSuffixRegex;

    /// <summary>
    /// Letters, digits and '+' form words, so "notepad++" survives while '-', '.' and '_' split
    /// words.
    /// </summary>
    private static readonly Regex WordRegex = new(@"[\p{L}\p{Nd}+]+");
    private static Regex Word() => WordRegex;

    /// <summary>
    /// "7-Zip 23.01 (x64)" with version "23.01" loses the architecture suffix, then the version,
    /// and Words then gives "7 zip".
    /// </summary>
    private static string CleanName(string value, string version)
    {
        string clean = ArchitectureSuffix().Replace(value.Trim(), "").Trim();
        // The length check makes the preceding-character index valid. The separator check stops
        // "Foo12" with version "12" from being cut to "Foo".
        if (version.Length > 0 && clean.Length > version.Length &&
            clean.EndsWith(version, StringComparison.OrdinalIgnoreCase) &&
            (char.IsWhiteSpace(clean[^(version.Length + 1)]) ||
             clean[^(version.Length + 1)] is '(' or '-'))
        {
            // The separator left behind is discarded later by Words.
            clean = clean[..^version.Length];
        }
        // Catches dotted versions that differ from the reported version.
        clean = DottedVersionSuffix().Replace(clean, "");
        return Words(clean);
    }

    private static string Words(string value) =>
        string.Join(" ", Word().Matches(value.ToLowerInvariant()).Cast<Match>().Select(match => match.Value));

    private static string Compact(string value) => value.Replace(" ", "");
    /// <summary>
    /// Drops CPE escape backslashes, so "c\+\+" becomes "c++".
    /// </summary>
    private static string Unescape(string value) => value.Replace(@"\", "");

    /// <summary>
    /// "Mozilla Foundation" becomes "mozilla", and "Acme Project Team" loses both trailing suffixes
    /// to become "acme"; words are then joined without spaces.
    /// </summary>
    private static string PublisherKey(string value)
    {
        string[] suffixes = "corporation corp gmbh team inc llc ltd limited project foundation"
            .Split(' ');
        var words = Words(value).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 0 && suffixes.Contains(words[^1], StringComparer.Ordinal))
        {
            words.RemoveAt(words.Count - 1);
        }
        return string.Concat(words);
    }

    /// <summary>
    /// "23.01" gives 23. "v1", an empty string or a digit run too long for int all give null.
    /// </summary>
    private static int? MajorVersion(string version) =>
        int.TryParse(new string(version.TakeWhile(char.IsAsciiDigit).ToArray()), out int major)
            ? major
            : null;

    // The NVD archive is large; stream it instead of allocating
    // the decompressed tar.  JsonReaderState lets the .NET JSON reader handle
    // every valid encoding, number, nested value, and chunk-boundary case.
    internal static async Task<CatalogProduct[]> ReadArchiveAsync(Stream stream, CancellationToken cancellation)
    {
        // Not the stream owner, because the caller owns and disposes the decompression stream.
        // Each entry's data is read straight from the archive until the next entry is requested.
        using TarInputStream tar = new(stream, Encoding.UTF8) { IsStreamOwner = false };
        // One parser serves every entry, so products from all JSON files merge into one set.
        FeedReader parser = new();
        long total = 0;

        while (tar.GetNextEntry() is { } entry)
        {
            // Written as a subtraction so total + entry.Size cannot overflow. Every entry counts
            // against the 2 GiB limit, including entries skipped below.
            if (entry.Size > MaxCatalogBytes - total)
            {
                throw new InvalidDataException("The NVD software catalog exceeds the download limit.");
            }
            total += entry.Size;

            // Only regular files ending in .json are parsed; other entries still count toward the
            // size limit.
            if (entry.TarHeader.TypeFlag is not (TarHeader.LF_NORMAL or TarHeader.LF_OLDNORM) ||
                !entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            await ReadFileAsync(tar, parser, cancellation);
        }

        return parser.Finish();
    }

    /// <summary>
    /// Unconsumed bytes, normally a partly received product object, are moved to the front and the
    /// next read is appended after them.
    /// </summary>
    private static async Task ReadFileAsync(Stream stream, FeedReader parser, CancellationToken cancellation)
    {
        byte[] buffer = new byte[64 * 1024];
        int buffered = 0;
        parser.StartFile();
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            int read = await stream.ReadAsync(buffer.AsMemory(buffered), cancellation);
            buffered += read;
            // A zero-byte read marks the final block, letting the reader report truncated JSON.
            int consumed = parser.Parse(buffer.AsSpan(0, buffered), read == 0, cancellation);
            buffer.AsSpan(consumed, buffered - consumed).CopyTo(buffer);
            buffered -= consumed;

            if (read == 0)
            {
                parser.EndFile();
                return;
            }
            // Growth is required because reading into a full buffer returns zero bytes, which
            // would be taken as end of file. Sizes go 64 KiB to 1 MiB, and a full 1 MiB buffer
            // throws.
            if (buffered == buffer.Length)
            {
                // One catalog value is below 1 MiB; a full buffer means the
                // current value is larger than the untrusted-input limit.
                if (buffer.Length >= 1024 * 1024)
                {
                    throw new InvalidDataException("An NVD catalog entry exceeds the supported size.");
                }
                Array.Resize(ref buffer, buffer.Length * 2);
            }
        }
    }

    /// <summary>
    /// Resumable scan of one JSON file at a time that passes each object of the top-level
    /// "products" array to Add.
    /// </summary>
    private sealed class FeedReader
    {
        /// <summary>
        /// Reader position carried between chunks so parsing resumes mid-document.
        /// </summary>
        private JsonReaderState state;
        /// <summary>
        /// Set when the most recent depth-1 property name was "products".
        /// </summary>
        private bool expectsProducts;
        private bool inProducts;
        /// <summary>
        /// Records whether the current file contained a products array.
        /// </summary>
        private bool sawProducts;

        /// <summary>
        /// Resets per-file state only; the product dictionary keeps accumulating across files.
        /// </summary>
        public void StartFile()
        {
            state = default;
            expectsProducts = inProducts = false;
            sawProducts = false;
        }

        public void EndFile()
        {
            // A file without a products array, or one that ends inside it, is rejected.
            if (!sawProducts || inProducts)
            {
                throw new InvalidDataException("NVD returned an incomplete software catalog file.");
            }
        }

        public int Parse(ReadOnlySpan<byte> bytes, bool final, CancellationToken cancellation)
        {
            Utf8JsonReader reader = new(bytes, final, state);
            while (true)
            {
                // Copy taken before reading so an incomplete product object can be rewound.
                Utf8JsonReader attempt = reader;
                if (!reader.Read()) break;
                if (inProducts && reader.TokenType == JsonTokenType.StartObject)
                {
                    // On false the object is not yet complete in this chunk. The reader rewinds to
                    // before its '{' so the whole object is parsed again with more data.
                    if (!JsonDocument.TryParseValue(ref reader, out JsonDocument? document))
                    {
                        reader = attempt;
                        break;
                    }
                    using (document) Add(document.RootElement);
                    continue;
                }
                // Nested arrays are consumed inside each product object, so this end marks the
                // close of the products array.
                if (inProducts && reader.TokenType == JsonTokenType.EndArray)
                {
                    inProducts = false;
                    continue;
                }

                // Any other root property clears the flag, so only the array directly after
                // "products" is entered.
                if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1)
                {
                    expectsProducts = reader.ValueTextEquals("products");
                    continue;
                }
                if (expectsProducts && reader.TokenType == JsonTokenType.StartArray && reader.CurrentDepth == 1)
                {
                    expectsProducts = false;
                    inProducts = sawProducts = true;
                }
            }

            cancellation.ThrowIfCancellationRequested();
            state = reader.CurrentState;
            // Everything past this point is kept by ReadFileAsync for the next call.
            return (int)reader.BytesConsumed;
        }

        /// <summary>
        /// Keeps non-deprecated application CPEs whose target software is any, not applicable or
        /// windows, grouped by escaped vendor and product.
        /// </summary>
        private void Add(JsonElement entry)
        {
            JsonElement cpe = entry.GetProperty("cpe");
            if (cpe.GetProperty("deprecated").GetBoolean() ||
                cpe.GetProperty("cpeName").GetString() is not { } uri ||
                !uri.StartsWith("cpe:2.3:a:", StringComparison.Ordinal)) return;

            // Splitting on colons not preceded by a backslash gives 13 CPE 2.3 fields: vendor at
            // index 3, product at 4, version at 5, target software at 10.
            string[] fields = CpeSeparator().Split(uri);
            if (fields.Length != 13) return;
            string target = fields[10];
            if (target is not ("*" or "-" or "windows") ||
                !IsCpeComponent(fields[3]) ||
                !IsCpeComponent(fields[4])) return;

            (string Vendor, string Product) key = (fields[3], fields[4]);
            if (!products.TryGetValue(key, out ProductNames? names))
            {
                // The limit counts distinct vendor/product pairs, not CPE entries.
                if (products.Count >= MaxCatalogProducts)
                {
                    throw new InvalidDataException("The NVD software catalog contains too many products.");
                }
                string vendor = Words(Unescape(key.Vendor));
                string product = Words(Unescape(key.Product));
                products.Add(key, names = new());
                names.Names.Add(product);
                // Vendor "mozilla" and product "firefox" give aliases "firefox" and "mozilla
                // firefox"; a product "mozilla vpn" already carries the vendor and gets no prefix.
                if (!product.StartsWith(vendor + " ", StringComparison.Ordinal))
                {
                    names.Names.Add(vendor + " " + product);
                }
            }
            // Versions "*" or "-" give null and leave the span unchanged.
            int? major = MajorVersion(fields[5]);
            if (major is int versionMajor)
            {
                names.First = Math.Min(names.First ?? versionMajor, versionMajor);
                names.Last = Math.Max(names.Last ?? versionMajor, versionMajor);
            }
            if (names.Names.Count >= MaxAliases) return;
            JsonElement titles = cpe.GetProperty("titles");
            foreach (JsonElement title in titles.EnumerateArray())
            {
                if (names.Names.Count >= MaxAliases) return;
                if (title.GetProperty("lang").GetString() != "en") continue;
                if (title.GetProperty("title").GetString() is { } titleText &&
                    titleText.Length <= MaxAliasLength)
                {
                    // Each title is cleaned with its own CPE version, so "Mozilla Firefox 115.0"
                    // becomes "mozilla firefox"; the set removes duplicates.
                    names.Names.Add(CleanName(titleText, Unescape(fields[5])));
                }
            }
        }

        /// <summary>
        /// Drops aliases outside the length range and products left without aliases; an empty
        /// result throws so it never becomes the catalog.
        /// </summary>
        public CatalogProduct[] Finish()
        {
            var result = products.Select(item => new CatalogProduct(
                    item.Key.Vendor,
                    item.Key.Product,
                    item.Value.Names
                        .Where(name => name.Length is >= 3 and <= MaxAliasLength)
                        .ToArray(),
                    item.Value.First,
                    item.Value.Last))
                .Where(product => product.Names.Length > 0)
                .ToArray();
            if (result.Length == 0)
            {
                throw new InvalidDataException("NVD returned an empty software catalog.");
            }
            return result;
        }

        /// <summary>
        /// Keyed by the still-escaped CPE fields, which CatalogProduct stores as Vendor and
        /// Product.
        /// </summary>
        private readonly Dictionary<(string Vendor, string Product), ProductNames> products = [];
    }

    /// <summary>
    /// Lowercase letters, digits, '.', '_', '-' and backslash-escaped punctuation only; "*" fails.
    /// </summary>
    private static bool IsCpeComponent(string? value) =>
        value is { Length: > 0 and <= 256 } && CpeComponent().IsMatch(value);

    /// <summary>
    /// An escaped "\:" stays inside its field.
    /// </summary>
    private static readonly Regex CpeSeparatorRegex = new(@"(?<!\\):");
    private static Regex CpeSeparator() => CpeSeparatorRegex;

    private static readonly Regex CpeComponentRegex = new(@"\A(?:[a-z0-9._-]|\\[+!@$%&'(),;=~#])+\z");
    private static Regex CpeComponent() => CpeComponentRegex;

    /// <summary>
    /// Per-product accumulator; First and Last stay null until a numeric major version is seen.
    /// </summary>
    private sealed class ProductNames
    {
        public HashSet<string> Names { get; } = new(StringComparer.Ordinal);
        public int? First { get; set; }
        public int? Last { get; set; }
    }

    /// <summary>
    /// Shape of the cache file written by AtomicFile; Downloaded drives IsRecent.
    /// </summary>
    private sealed record CatalogCache(DateTimeOffset Downloaded, CatalogProduct[] Products);
}
