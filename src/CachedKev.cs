namespace Galveno;

/// <summary>
/// The cached CISA KEV catalog: the CVE IDs it lists, and when they were
/// fetched.
/// </summary>
internal sealed record CachedKev(DateTimeOffset CheckedAt, string[] Ids);
