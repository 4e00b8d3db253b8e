namespace Galveno;

/// <summary>
/// One product the catalog knows: its vendor and product names, the names
/// it goes by, and the range of major versions it covers.
/// </summary>
internal sealed record CatalogProduct(
    string Vendor,
    string Product,
    string[] Names,
    int? FirstMajor,
    int? LastMajor);
