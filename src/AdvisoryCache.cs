/*
 * Keeps advisory results per CPE and a known-exploited id list in one JSON file, with separate
 * lifetimes of four hours and one hour. LoadAsync must finish before either Remember overload,
 * which throws otherwise. Find and KnownExploited hand back only entries still inside their
 * lifetime. A lock guards the in-memory state, and a one-slot semaphore keeps loads and saves from
 * overlapping. SaveAsync writes a pruned snapshot and marks the cache dirty again if the write
 * fails.
 */
using System.Text.Json;
using System.Linq;

namespace Galveno;

internal sealed class AdvisoryCache(string path)
{
    public static readonly string DefaultPath = Path.Combine(Path.GetDirectoryName(ProductCatalog.DefaultCache)!, "advisories-v1.json");
    private static readonly TimeSpan NvdLifetime = TimeSpan.FromHours(4);
    private static readonly TimeSpan KevLifetime = TimeSpan.FromHours(1);
    private string filePath = path;
    private const int MaxProducts = 2048, MaxStoredAdvisories = 20000;
    /// <summary>
    /// 128 MiB; a larger file is not parsed and the cache starts empty.
    /// </summary>
    private const long MaxCacheBytes = 128L << 20;
    private readonly object state = new();
    private readonly SemaphoreSlim fileAccess = new(1, 1);
    private CacheFile? data;
    private bool dirty;
    public async Task LoadAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Fast path that skips the semaphore once loaded; the repeat check after acquiring it
        // catches a load finished by another caller while this one waited.
        lock (state) if (data is not null) return;
        await fileAccess.WaitAsync(cancellation);
        try
        {
            lock (state) if (data is not null) return;
            CacheFile? loaded = null;
            try
            {
                using FileStream file = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // An oversized, missing, unreadable or malformed file leaves loaded null, so the
                // cache starts empty instead of failing.
                if (file.Length <= MaxCacheBytes) loaded = await JsonSerializer.DeserializeAsync<CacheFile>(file, cancellationToken: cancellation);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
            cancellation.ThrowIfCancellationRequested();
            lock (state) data ??= new(ValidKev(loaded?.Kev), PruneProducts(loaded?.Products?.Where(IsValidProduct) ?? []));
        }
        finally { fileAccess.Release(); }
    }

    /// <summary>
    /// Null means either no entry or a stale one; both tell the caller to fetch again.
    /// </summary>
    public CachedAdvisories? Find(string cpe) { lock (state) { CachedAdvisories? cached = data?.Products.GetValueOrDefault(cpe); return cached is not null && Fresh(cached.CheckedAt, NvdLifetime) ? cached : null; } }
    public CachedKev? KnownExploited { get { lock (state) { CachedKev? cached = data?.Kev; return cached is not null && Fresh(cached.CheckedAt, KevLifetime) ? cached : null; } } }
    public void Remember(string cpe, CachedAdvisories entry) { lock (state) { (data ?? throw new InvalidOperationException("Load the advisory cache before adding results.")).Products[cpe] = entry; dirty = true; } }
    /// <summary>
    /// Builds a new record with the replaced entry instead of changing the existing CacheFile.
    /// </summary>
    public void Remember(CachedKev entry) { lock (state) { CacheFile current = data ?? throw new InvalidOperationException("Load the advisory cache before adding results."); data = current with { Kev = entry }; dirty = true; } }

    public async Task SaveAsync(CancellationToken cancellation = default)
    {
        await fileAccess.WaitAsync(cancellation);
        try
        {
            CacheFile snapshot;
            lock (state)
            {
                // Nothing to write when no Remember call happened since the last save, or when the
                // cache was never loaded.
                if (!dirty || data is null) return;
                Dictionary<string, CachedAdvisories> retained = PruneProducts(data.Products);
                snapshot = new(ValidKev(data.Kev), retained);
                // The dictionary is copied, so a Remember call during the write changes only the
                // live data, not the snapshot being serialized, and stale entries leave memory as
                // well.
                data = new(snapshot.Kev, new(retained, StringComparer.Ordinal));
                dirty = false;
            }
            // Any failure, including cancellation, makes the finally block restore dirty so a
            // later save retries.
            bool saved = false;
            try { await AtomicFile.WriteJsonAsync(filePath, snapshot, cancellation); saved = true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { if (!saved) lock (state) dirty = true; }
        }
        finally { fileAccess.Release(); }
    }

    /// <summary>
    /// Keys must be 1 to 1024 characters, descriptions at most 901, and every id must pass
    /// AdvisoryClient.IsCve, or the whole product is dropped.
    /// </summary>
    private static bool IsValidProduct(KeyValuePair<string, CachedAdvisories> item) => item.Key is { Length: > 0 and <= 1024 } && item.Value?.Items is { Length: <= MaxStoredAdvisories } && item.Value.Items.All(advisory => advisory is { Id: not null, Description.Length: <= 901 } && AdvisoryClient.IsCve(advisory.Id));

    private static Dictionary<string, CachedAdvisories> PruneProducts(IEnumerable<KeyValuePair<string, CachedAdvisories>> products)
    {
        Dictionary<string, CachedAdvisories> retained = new(StringComparer.Ordinal);
        int budget = MaxStoredAdvisories;
        // Newest first, so recent results win the caps; with a budget of 20000, a 15000-item
        // product followed by an 8000-item one skips the second, but later smaller products can
        // still fit.
        foreach (KeyValuePair<string, CachedAdvisories> item in products.OrderByDescending(item => item.Value.CheckedAt))
        {
            if (retained.Count == MaxProducts) break;
            if (!Fresh(item.Value.CheckedAt, NvdLifetime) || item.Value.Items.Length > budget) continue;
            retained.Add(item.Key, item.Value); budget -= item.Value.Items.Length;
        }
        return retained;
    }

    /// <summary>
    /// An empty id list counts as invalid, like a stale one.
    /// </summary>
    private static CachedKev? ValidKev(CachedKev? entry) => entry is { Ids.Length: > 0 } && Fresh(entry.CheckedAt, KevLifetime) && entry.Ids.All(id => id is not null && AdvisoryClient.IsCve(id)) ? entry : null;
    /// <summary>
    /// A timestamp in the future gives a negative age and counts as stale.
    /// </summary>
    private static bool Fresh(DateTimeOffset checkedAt, TimeSpan lifetime) { TimeSpan age = DateTimeOffset.UtcNow - checkedAt; return age >= TimeSpan.Zero && age < lifetime; }

    private sealed record CacheFile(CachedKev? Kev, Dictionary<string, CachedAdvisories> Products);
}
