/*
 * Parses semantic version strings and orders them by precedence. Parse checks the string against
 * the pattern with a 128-character cap and drops build metadata. It splits the core into three
 * numeric parts and the prerelease into dot-separated identifiers, rejecting numeric identifiers
 * with leading zeroes. CompareTo compares the core numbers, ranks a prerelease below its release,
 * then compares identifiers pairwise, and finally the longer identifier list wins.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Galveno;

/// <summary>Strict semantic-version comparison used by the update check.</summary>
internal sealed partial class ReleaseVersion : IComparable<ReleaseVersion>
{
    private readonly string[] numbers;
    private readonly string[] prerelease;

    private ReleaseVersion(string text, string[] numbers, string[] prerelease)
    {
        Text = text;
        this.numbers = numbers;
        this.prerelease = prerelease;
    }

    public string Text { get; }
    public bool IsPrerelease => prerelease.Length > 0;

    public static ReleaseVersion Parse(string text)
    {
        if (text.Length > 128 || !VersionPattern().IsMatch(text))
            throw new InvalidDataException("The update version is not valid semantic versioning.");

        // Build metadata takes no part in ordering, so 1.2.3+abc equals 1.2.3, while Text keeps
        // the full input.
        var version = text.Split('+', 2)[0];
        // Splitting at the first hyphen only keeps hyphens inside identifiers: 1.0.0-rc-1 gives
        // prerelease rc-1.
        var pieces = version.Split('-', 2);
        var prerelease = pieces.Length == 2 ? pieces[1].Split('.') : Array.Empty<string>();
        if (prerelease.Any(identifier => identifier.Length > 1 && identifier[0] == '0' && IsNumeric(identifier)))
            throw new InvalidDataException("Numeric prerelease identifiers cannot have leading zeroes.");

        return new(text, pieces[0].Split('.'), prerelease);
    }

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        // The pattern guarantees exactly three core parts on both sides, so indexing other.numbers
        // stays in range.
        for (var index = 0; index < numbers.Length; index++)
        {
            var result = CompareNumbers(numbers[index], other.numbers[index]);
            if (result is not 0) return result;
        }
        if (IsPrerelease != other.IsPrerelease) return IsPrerelease ? -1 : 1;

        for (var index = 0; index < Math.Min(prerelease.Length, other.prerelease.Length); index++)
        {
            var left = prerelease[index];
            var right = other.prerelease[index];
            var leftNumeric = IsNumeric(left);
            var rightNumeric = IsNumeric(right);
            // Numeric identifiers rank below alphanumeric ones, so 1.0.0-1 precedes 1.0.0-alpha.
            if (leftNumeric != rightNumeric) return leftNumeric ? -1 : 1;
            var result = leftNumeric ? CompareNumbers(left, right) :
                string.CompareOrdinal(left, right);
            if (result is not 0) return result;
        }
        // With all shared identifiers equal, 1.0.0-alpha precedes 1.0.0-alpha.1.
        return prerelease.Length.CompareTo(other.prerelease.Length);
    }

    private static bool IsNumeric(string text) => text.All(char.IsAsciiDigit);

    private static int CompareNumbers(string left, string right)
    {
        // Without leading zeroes, a shorter digit string is the smaller number, with no parsing or
        // overflow: 9 precedes 10 by length, and 12 versus 19 falls to ordinal comparison.
        var length = left.Length.CompareTo(right.Length);
        return length is 0 ? string.CompareOrdinal(left, right) : length;
    }

    private static readonly Regex VersionPatternRegex = new(@"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)" +
                    @"(?:-[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*)?(?:\+[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*)?\z");
    private static Regex VersionPattern() => VersionPatternRegex;
}

/// <summary>Inputs and bounded timeouts for the signed update check.</summary>
internal sealed record SelfUpdateOptions(
    Uri Feed,
    IReadOnlyDictionary<string, string> TrustedKeys,
    string InstalledVersion,
    string Target,
    string StagingRoot,
    TimeSpan FeedTimeout,
    TimeSpan DownloadTimeout);
