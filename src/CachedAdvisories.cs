namespace Galveno;

/// <summary>
/// Recently fetched advisory results and when they were checked.
/// </summary>
internal sealed record CachedAdvisories(DateTimeOffset CheckedAt, NvdAdvisory[] Items);
