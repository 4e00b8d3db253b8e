/*
 * Turns a free-text vulnerability description into one impact sentence. It lowercases the text and
 * tests it against nine ordered groups of trigger phrases, adding a fixed wording for each group
 * that matches. At most the first two matches make it into the sentence, so group order sets
 * priority. Null, blank and unmatched input each get a fallback sentence.
 */
using System.Text.RegularExpressions;

namespace Galveno;

/// <summary>
/// Turns the NVD's technical description of a vulnerability into one
/// plain-English sentence about what an attacker can do.
/// </summary>
internal static class AdvisorySummary
{
    public static string DescribeImpact(string? publishedDescription)
    {
        // Checking first means null never reaches ToLowerInvariant, and whitespace-only text gets
        // its own message instead of the unmatched one.
        if (string.IsNullOrWhiteSpace(publishedDescription))
        {
            return "The source lists a security issue but gives no impact summary.";
        }

        // Lowercasing once lets every phrase list be written in lowercase. The invariant culture
        // keeps matching independent of the machine's locale.
        var description = publishedDescription.ToLowerInvariant();
        // Wordings are appended in group order, and later code reads only the first two entries.
        var resulting = new List<string>();

        if (Includes(
                description,
                "execute arbitrary",
                "code execution",
                "run arbitrary code",
                "execution of arbitrary",
                "execute malicious code"))
        {
            resulting.Add("run unwanted code");
        }

        if (Includes(
                description,
                "elevation of privilege",
                "escalation of privilege",
                "privilege escalation",
                "elevate privileges",
                "gain higher privileges"))
        {
            resulting.Add("gain more permissions than intended");
        }

        if (Includes(
                description,
                "information disclosure",
                "read arbitrary",
                "sensitive information",
                "leak",
                "data exposure",
                "expose private"))
        {
            resulting.Add("access information that should stay private");
        }

        // The bare "bypass" matches any word starting with it, so any bypass wording lands here.
        if (Includes(
                description,
                "security feature bypass",
                "bypass",
                "improper authentication",
                "missing authorization",
                "access control"))
        {
            resulting.Add("get past a security check");
        }

        if (Includes(description, "spoof", "impersonat"))
        {
            resulting.Add("make an untrusted item look genuine");
        }

        if (Includes(description, "cross-site scripting", "cross site scripting", "xss"))
        {
            resulting.Add("run unwanted scripts in a web page");
        }

        if (Includes(description, "modify arbitrary", "overwrite", "write arbitrary", "integrity loss"))
        {
            resulting.Add("change files or data without permission");
        }

        // "crash" and "hang" are stems, so "crashes" and "hangs" match too.
        if (Includes(
                description,
                "denial of service",
                "crash",
                "hang",
                "unresponsive"))
        {
            resulting.Add("cause the app or service to stop responding");
        }

        if (Includes(
                description,
                "memory corruption",
                "heap buffer overflow",
                "out-of-bounds",
                "use after free",
                "use-after-free",
                "type confusion"))
        {
            resulting.Add("cause the app to handle memory incorrectly");
        }

        if (resulting.Count == 0)
        {
            return "The source reports a security issue for this version. The impact needs checking.";
        }
        // For example, "a use-after-free leads to code execution and a crash" matches groups one,
        // eight and nine. It yields "This could let someone run unwanted code or cause the app or
        // service to stop responding." The memory wording is dropped.
        if (resulting.Count == 1)
        {
            return $"This could let someone {resulting[0]}.";
        }

        return $"This could let someone {resulting[0]} or {resulting[1]}.";
    }

    /// <summary>
    /// Each phrase must start a word, so a stem like "impersonat" also matches "impersonate" and
    /// "impersonation", but "hang" does not match "change".
    /// </summary>
    private static bool Includes(string description, params string[] phrases) =>
        phrases.Any(phrase => Regex.IsMatch(description, @"\b" + Regex.Escape(phrase)));
}
