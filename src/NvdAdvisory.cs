/*
 * Holds an advisory's identifier, description and known-exploited flag.
 */
namespace Galveno;

internal sealed record NvdAdvisory(string Id, string Description, bool KnownExploited);
