/*
 * Runs SelfUpdateSession against an in-process HttpMessageHandler that answers from a
 * URI-to-factory table, using a P-256 key pair made for each test instance. Release builds the
 * release JSON, and Publish signs it and serves the envelope at the feed address. CreateSession
 * then builds a session that trusts only the public half of that key, under KeyId. The session
 * needs a check before a download and a verified download before a launch, and the tests keep that
 * order. After each step they assert what the session and the temp root hold, and Dispose removes
 * the root.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Galveno.Tests;

/// <summary>
/// Drives SelfUpdateSession the way the update window does, against an in-test server and keys
/// made here.
/// </summary>
public sealed class SelfUpdateTests : IDisposable
{
    /// <summary>
    /// The only key name CreateSession trusts; Publish signs under it by default, so a theory row
    /// passing another name gets the unknown-key error.
    /// </summary>
    private const string KeyId = "galveno-release-1";
    /// <summary>
    /// Used both as the server route for the envelope and as the feed value Release writes into the
    /// signed release, so the two agree unless a row overrides the latter.
    /// </summary>
    private static readonly Uri Feed = new("https://updates.example/downloads/galveno/signed-latest.json");
    /// <summary>
    /// Route for the installer bytes; Release copies its absolute URI into the artifact, and the
    /// launch test expects its file name on the staged file.
    /// </summary>
    private static readonly Uri Package = new("https://updates.example/downloads/galveno/Galveno-1.2.0-x64.msi");

    /// <summary>
    /// Per-instance staging root handed to the session; the GUID keeps instances apart, and nothing
    /// exists here until the session writes.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "galveno-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// xUnit builds a new instance per test, so every test signs with a key no other test shares.
    /// </summary>
    private readonly AsymmetricCipherKeyPair key = NewKey();
    /// <summary>
    /// 100,000 bytes whose length and SHA-256 become the artifact's signed size and digest.
    /// </summary>
    private readonly byte[] installer = new byte[100_000];
    private readonly Server server = new();

    public SelfUpdateTests()
    {
        // A fixed seed yields the same pseudo-random bytes on every run, so byte comparisons are
        // repeatable.
        new Random(7).NextBytes(installer);
        // The default route serves exactly the signed bytes; download tests replace it with
        // altered bodies.
        server.Routes[Package] = () => new(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) };
    }

    public void Dispose()
    {
        // Guarded because a test that only checks may never create the root.
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task NewerSignedReleaseIsDownloadedVerifiedAndHandedToTheLauncher()
    {
        Publish(Release());
        using var session = CreateSession();
        // Installed 1.0.0 is below the published 1.2.0, so an offer is expected; the ! lets the
        // assert read it without a null check.
        var offer = await session.CheckAsync(CancellationToken.None);
        Assert.Equal("1.2.0", offer!.Version.Text);

        var progress = new LastValue();
        await session.DownloadAsync(progress, CancellationToken.None);
        // The last reported value equals the full 100,000, so progress counts bytes and ends at
        // the total.
        Assert.Equal(installer.Length, progress.Value);
        Assert.True(session.HasVerifiedInstaller);

        string? launched = null;
        await session.LaunchAsync(true, path =>
        {
            launched = path;
            // Reading the file inside the callback proves it is complete and identical at the
            // moment of launch.
            Assert.Equal(installer, File.ReadAllBytes(path));
        }, CancellationToken.None);
        Assert.Equal("Galveno-1.2.0-x64.msi", Path.GetFileName(launched));
        // The started installer still needs its file after the session is gone.
        session.Dispose();
        Assert.True(File.Exists(launched));
    }

    [Fact]
    public async Task AnEqualReleaseGivesNoOffer()
    {
        Publish(Release());
        // Installed 1.2.0 equals the release, so the check yields null: only a strictly newer
        // version is offered.
        using var session = CreateSession(installed: "1.2.0");
        Assert.Null(await session.CheckAsync(CancellationToken.None));
        Assert.Null(session.Offer);
    }

    /// <summary>
    /// Each row breaks one property: a key name not trusted, the right name with a signature from a
    /// new key, a signed feed differing from the fetched one, an expiry one day past, and installed
    /// 1.3.0 above the released 1.2.0.
    /// </summary>
    [Theory]
    [InlineData("galveno-release-2", false, null, 30, "1.0.0", "The update is signed with an unknown key.")]
    [InlineData(KeyId, true, null, 30, "1.0.0", "The update signature is not valid.")]
    [InlineData(KeyId, false, "https://updates.example/downloads/other/signed-latest.json", 30, "1.0.0",
                "The signed release belongs to a different update feed.")]
    [InlineData(KeyId, false, null, -1, "1.0.0", "The signed update information has expired.")]
    [InlineData(KeyId, false, null, 30, "1.3.0", "The signed release is older than the installed GALVENO version.")]
    public async Task CheckRefusesReleasesThatMustNotBeOffered(
        string keyId, bool foreignSigner, string? feed, int expiresInDays, string installed, string message)
    {
        var release = Release(feed: feed, expiresAt: DateTimeOffset.UtcNow.AddDays(expiresInDays));
        Publish(release, keyId, foreignSigner ? NewKey() : key);
        using var session = CreateSession(installed);

        // A refusal must throw InvalidDataException rather than return null, and must leave Offer
        // unset.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => session.CheckAsync(CancellationToken.None));
        Assert.Equal(message, error.Message);
        Assert.Null(session.Offer);
    }

    /// <summary>
    /// extraBytes makes the body 100,001 or 99,999 bytes; declareLength picks ByteArrayContent,
    /// whose length is known, or an UnseekableStream, so no Content-Length is sent.
    /// </summary>
    [Theory]
    // The declared Content-Length is refused before anything is written.
    [InlineData(1, false, true, HttpStatusCode.OK, "The download size does not match the signed update information.")]
    // Without a length, the byte count while streaming catches both longer and shorter bodies.
    [InlineData(1, false, false, HttpStatusCode.OK, "The download size does not match the signed update information.")]
    [InlineData(-1, false, false, HttpStatusCode.OK, "The download size does not match the signed update information.")]
    [InlineData(0, true, true, HttpStatusCode.OK, "The installer does not match its signed SHA-256 digest.")]
    [InlineData(0, false, true, HttpStatusCode.Found, "The update server tried to redirect the request.")]
    public async Task DownloadRefusesBytesOtherThanTheSignedOnes(
        int extraBytes, bool changeOneByte, bool declareLength, HttpStatusCode status, string message)
    {
        Publish(Release());
        var body = new byte[installer.Length + extraBytes];
        // Math.Min copies as much of the installer as fits: a longer body ends in one zero byte, a
        // shorter one lacks the last byte.
        Array.Copy(installer, body, Math.Min(installer.Length, body.Length));
        // Flipping all bits of one byte keeps the size right, so only the digest comparison can
        // refuse it.
        if (changeOneByte) body[500] ^= 0xFF;
        server.Routes[Package] = () =>
        {
            var response = new HttpResponseMessage(status)
            {
                Content = declareLength ? new ByteArrayContent(body) : new StreamContent(new UnseekableStream(body)),
            };
            // Server is not an HttpClientHandler, so no redirect is followed automatically and the
            // session receives the 302 itself.
            if (status == HttpStatusCode.Found) response.Headers.Location = new Uri("https://elsewhere.example/x.msi");
            return response;
        };
        using var session = CreateSession();
        // A successful check is needed first so there is an offer to download.
        Assert.NotNull(await session.CheckAsync(CancellationToken.None));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => session.DownloadAsync(null, CancellationToken.None));
        Assert.Equal(message, error.Message);
        Assert.False(session.HasVerifiedInstaller);
        // A refused download leaves nothing staged behind.
        Assert.Empty(Directory.Exists(root) ? Directory.GetFileSystemEntries(root) : []);
        // With nothing verified, launching throws InvalidOperationException and the callback must
        // never run.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => session.LaunchAsync(true, _ => Assert.Fail("launched"), CancellationToken.None));
    }

    /// <summary>
    /// Trusts only the instance key, as base64 DER SubjectPublicKeyInfo under KeyId; the target
    /// win-x64 matches the artifact's target, and root is the staging directory.
    /// </summary>
    private SelfUpdateSession CreateSession(string installed = "1.0.0")
    {
        var trusted = new Dictionary<string, string>
        {
            [KeyId] = Convert.ToBase64String(
                SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded()),
        };
        return new SelfUpdateSession(new HttpClient(server),
            new SelfUpdateOptions(Feed, trusted, installed, "win-x64", root, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1)));
    }

    /// <summary>
    /// Size and lowercase hex SHA-256 are computed from the installer, so an unaltered download
    /// always matches; expiry is whole-second UTC ending in a literal Z, 30 days ahead by default.
    /// </summary>
    private string Release(string? feed = null, DateTimeOffset? expiresAt = null) => JsonSerializer.Serialize(new
    {
        feed = feed ?? Feed.AbsoluteUri,
        version = "1.2.0",
        expiresAt = (expiresAt ?? DateTimeOffset.UtcNow.AddDays(30)).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        artifacts = new[]
        {
            new
            {
                target = "win-x64",
                url = Package.AbsoluteUri,
                filename = "Galveno-1.2.0-x64.msi",
                sizeBytes = (long)installer.Length,
                sha256 = string.Concat(SHA256.Create().ComputeHash(installer).Select(value => value.ToString("x2"))),
                isInstaller = true,
            },
        },
    });

    /// <summary>Serves the release as the feed, signed with the given key under the given name.</summary>
    private void Publish(string release, string keyId = KeyId, AsymmetricCipherKeyPair? signer = null)
    {
        // The exact UTF-8 bytes are signed and shipped base64 inside the envelope, so no JSON
        // re-encoding changes them between signing and the session.
        var bytes = Encoding.UTF8.GetBytes(release);
        var signature = SignerUtilities.GetSigner("SHA-256withECDSA");
        // Without signer, the trusted key signs; another pair gives a well-formed signature that
        // does not verify under the trusted public key.
        signature.Init(true, (signer ?? key).Private);
        signature.BlockUpdate(bytes, 0, bytes.Length);
        var envelope = JsonSerializer.Serialize(new
        {
            keyId,
            release = Convert.ToBase64String(bytes),
            signature = Convert.ToBase64String(signature.GenerateSignature()),
        });
        server.Routes[Feed] = () => new(HttpStatusCode.OK) { Content = new StringContent(envelope) };
    }

    /// <summary>
    /// Fresh randomness on each call, so every pair is unrelated to any other.
    /// </summary>
    private static AsymmetricCipherKeyPair NewKey()
    {
        var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private sealed class Server : HttpMessageHandler
    {
        public Dictionary<Uri, Func<HttpResponseMessage>> Routes { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Exact URI match or 404; the factory runs on every request, so each request gets a
            // new response object.
            var response = Routes.TryGetValue(request.RequestUri!, out var route) ? route() : new(HttpStatusCode.NotFound);
            // Set as HttpClientHandler would, so code reading the response's RequestMessage sees
            // the requested URI.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    /// <summary>A body whose length HttpClient cannot know in advance.</summary>
    private sealed class UnseekableStream(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// StreamContent cannot compute a length from a stream that cannot seek, so the response
        /// carries no Content-Length.
        /// </summary>
        public override bool CanSeek => false;
    }

    private sealed class LastValue : IProgress<long>
    {
        public long Value { get; private set; }
        /// <summary>
        /// Keeps only the latest report, which the test compares with the full size.
        /// </summary>
        public void Report(long value) => Value = value;
    }
}
