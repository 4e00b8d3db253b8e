/*
 * Pairs a catalog product with a confidence score and builds its Windows CPE string.
 */
namespace Galveno;

internal sealed record ProductMatch(CatalogProduct Product, int Confidence)
{
    public bool Confirmed => Confidence > 90;

    public string Cpe(string version) => $"cpe:2.3:a:{Product.Vendor}:{Product.Product}:{version}:*:*:*:*:windows:*:*";
}
