using System.Globalization;
using System.IO;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Galveno;

/// <summary>
/// Checks the signed release envelope served by the update feed and reads the release it carries.
/// </summary>
internal static class SignedUpdateFeed
{
    // Both forms must name their offset. A time without one would be read as local time.
    private static readonly string[] TimeFormats =
        ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"];

    public static SignedRelease Verify(
        byte[] envelope, Uri feed, IReadOnlyDictionary<string, string> trustedKeys, DateTimeOffset now)
    {
        try
        {
            using var outer = JsonDocument.Parse(envelope);
            var keyId = RequireString(outer.RootElement, "keyId");
            var release = Convert.FromBase64String(RequireString(outer.RootElement, "release"));
            var signature = Convert.FromBase64String(RequireString(outer.RootElement, "signature"));
            if (!trustedKeys.TryGetValue(keyId, out var trustedKey))
            {
                throw new InvalidDataException("The update is signed with an unknown key.");
            }
            // Nothing inside the release is read before its signature has been checked.
            VerifySignature(trustedKey, release, signature);
            using var inner = JsonDocument.Parse(release);
            return ReadRelease(inner.RootElement, feed, now);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new InvalidDataException("The signed update information is malformed.", exception);
        }
    }

    public static void EnsureUnexpired(DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // An expiry equal to the current time already counts as expired.
        if (expiresAt <= now)
        {
            throw new InvalidDataException("The signed update information has expired.");
        }
    }

    private static void VerifySignature(string trustedKey, byte[] release, byte[] signature)
    {
        ECPublicKeyParameters? key;
        try
        {
            key = PublicKeyFactory.CreateKey(Convert.FromBase64String(trustedKey)) as ECPublicKeyParameters;
        }
        // BouncyCastle reports bad key encodings with several unrelated exception types. The key
        // is configuration, so any failure to load it means the same thing.
        catch (Exception exception)
        {
            throw new InvalidDataException("The trusted update key is not a P-256 public key.", exception);
        }
        // Only the named P-256 curve is accepted. Explicit curve parameters carry no name and are
        // refused along with every other curve.
        if (key?.PublicKeyParamSet is not { } curve || !curve.Equals(SecObjectIdentifiers.SecP256r1))
        {
            throw new InvalidDataException("The trusted update key is not a P-256 public key.");
        }

        // The signer expects a DER signature and returns false for malformed or non-canonical ones.
        var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
        verifier.Init(false, key);
        verifier.BlockUpdate(release, 0, release.Length);
        if (!verifier.VerifySignature(signature))
        {
            throw new InvalidDataException("The update signature is not valid.");
        }
    }

    private static SignedRelease ReadRelease(JsonElement release, Uri feed, DateTimeOffset now)
    {
        // AbsoluteUri is canonical, so case differences in scheme or host do not matter while
        // any other difference does. A release signed for another feed cannot be replayed here.
        if (!Uri.TryCreate(RequireString(release, "feed"), UriKind.Absolute, out var signedFeed) ||
            signedFeed.AbsoluteUri != feed.AbsoluteUri)
        {
            throw new InvalidDataException("The signed release belongs to a different update feed.");
        }
        var text = RequireString(release, "expiresAt");
        if (!DateTimeOffset.TryParseExact(text, TimeFormats, CultureInfo.InvariantCulture,
                                          DateTimeStyles.AssumeUniversal, out var expiresAt))
        {
            throw new InvalidDataException("The signed release has no valid expiry time.");
        }
        EnsureUnexpired(expiresAt, now);
        var version = ReleaseVersion.Parse(RequireString(release, "version"));

        if (!release.TryGetProperty("artifacts", out var list) || list.ValueKind != JsonValueKind.Array ||
            list.GetArrayLength() == 0)
        {
            throw new InvalidDataException("The signed release lists no packages.");
        }
        return new(version, expiresAt, list.EnumerateArray().Select(ReadArtifact).ToArray());
    }

    private static UpdateArtifact ReadArtifact(JsonElement item)
    {
        var target = RequireString(item, "target");
        if (!Uri.TryCreate(RequireString(item, "url"), UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0)
        {
            throw new InvalidDataException("The update package address must be a plain HTTPS URL.");
        }
        if (!item.TryGetProperty("isInstaller", out var flag) ||
            flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The signed update information has no valid \"isInstaller\" field.");
        }
        var isInstaller = flag.GetBoolean();
        var filename = RequireString(item, "filename");
        // Installers are started by extension, so only .msi and .exe qualify.
        if (!IsPlainFileName(filename) || isInstaller &&
            !filename.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) &&
            !filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update package file name is not allowed.");
        }
        if (!item.TryGetProperty("sizeBytes", out var size) || size.ValueKind != JsonValueKind.Number ||
            !size.TryGetInt64(out var sizeBytes) || sizeBytes <= 0)
        {
            throw new InvalidDataException("The update package size is not valid.");
        }
        var sha256 = RequireString(item, "sha256");
        if (sha256.Length != 64 || !sha256.All(IsHexDigit))
        {
            throw new InvalidDataException("The update package digest is not a SHA-256 value.");
        }
        // Stored in lowercase, the form StagedInstaller compares against.
        return new(target, url, filename, sizeBytes, isInstaller, sha256.ToLowerInvariant());
    }

    private static string RequireString(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { Length: > 0 } value)
        {
            throw new InvalidDataException($"The signed update information has no valid \"{name}\" field.");
        }
        return value;
    }

    /// <summary>
    /// Letters, digits, '.', '-' and '_' only, starting and ending with a letter or digit. This
    /// rules out path separators, drive letters, "..", and the trailing dots Windows drops.
    /// </summary>
    private static bool IsPlainFileName(string name) =>
        IsLetterOrDigit(name[0]) && IsLetterOrDigit(name[^1]) && !name.Contains("..") &&
        name.All(character => IsLetterOrDigit(character) || character is '.' or '-' or '_');

    private static bool IsLetterOrDigit(char character) =>
        character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';

    private static bool IsHexDigit(char character) =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
}

/// <summary>One downloadable package of a signed release. Sha256 is 64 lowercase hex digits.</summary>
internal sealed record UpdateArtifact(
    string Target, Uri Url, string Filename, long SizeBytes, bool IsInstaller, string Sha256);

/// <summary>A newer signed release with the package for this installation.</summary>
internal sealed record UpdateOffer(ReleaseVersion Version, DateTimeOffset ExpiresAt, UpdateArtifact Artifact);
