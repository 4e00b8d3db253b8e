/*
 * Checks a signed update feed for a newer release, then downloads, verifies and launches the
 * installer for the configured target. CheckAsync, DownloadAsync and LaunchAsync must run in that
 * order. CheckAsync sets Offer, DownloadAsync needs a current, unexpired Offer and stages a
 * verified file, and LaunchAsync verifies the staged bytes again before handing the path to the
 * caller's delegate. These three and Dispose are serialized through one semaphore. Every HTTP
 * request passes through GetAsync, which rejects redirects, any status other than 200, and encoded
 * bodies. Each network step runs under a linked deadline, so a timeout surfaces as
 * TimeoutException while caller cancellation stays an OperationCanceledException.
 */
using System.Net;
using System.Security.Cryptography;

namespace Galveno;

internal sealed class SelfUpdateSession : IDisposable
{
    /// <summary>
    /// 131072 bytes (128 KiB) caps the feed envelope, both as a declared Content-Length and as
    /// bytes actually read.
    /// </summary>
    private const long MaxFeedBytes = 131072;

    private readonly HttpClient http;
    private readonly SelfUpdateOptions options;
    private readonly ReleaseVersion installedVersion;
    private readonly TimeProvider time;
    /// <summary>
    /// A single slot means at most one operation mutates Offer, staged or launched at a time.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Set only by a successful DownloadAsync; cleared at the start of CheckAsync and
    /// DownloadAsync, on any LaunchAsync failure, and on Dispose.
    /// </summary>
    private StagedInstaller? staged;
    /// <summary>
    /// Once true, EnsureActive rejects every further check, download or launch, and
    /// HasVerifiedInstaller reports false.
    /// </summary>
    private bool launched;
    private bool disposed;

    /// <summary>
    /// Creates a staging-only updater for an explicitly supplied installed version. The supplied
    /// HttpClient must enforce the supported TLS and certificate-validation settings; this session
    /// adds feed, artifact, replay, timeout, redirect, and cancellation protections.
    /// </summary>
    public SelfUpdateSession(
        HttpClient http, SelfUpdateOptions options, TimeProvider? time = null)
    {
        // The pattern requires an absolute https URI; the UserInfo check also rejects credentials
        // embedded before the host.
        if (options.Feed is not { IsAbsoluteUri: true, Scheme: "https" } ||
            options.Feed.UserInfo.Length != 0)
        {
            throw new ArgumentException(
                "The update feed must use an approved HTTPS endpoint.", nameof(options));
        }

        this.http = http;
        this.options = options;
        this.time = time ?? TimeProvider.System;
        installedVersion = ReleaseVersion.Parse(options.InstalledVersion);
    }

    public UpdateOffer? Offer { get; private set; }

    /// <summary>
    /// True only in the window between a successful download and a launch.
    /// </summary>
    public bool HasVerifiedInstaller => staged is not null && !launched;

    public async Task<UpdateOffer?> CheckAsync(CancellationToken cancellation)
    {
        await operation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            EnsureActive();
            // Earlier results are discarded first, so a failed check leaves neither a stale offer
            // nor a staged file behind.
            ClearInstaller();
            Offer = null;

            using var deadline = CreateDeadline(options.FeedTimeout, cancellation);
            try
            {
                using var response = await GetAsync(options.Feed, deadline.Token)
                    .ConfigureAwait(false);
                var envelope = await ReadEnvelopeAsync(response.Content, deadline.Token)
                    .ConfigureAwait(false);
                var release = SignedUpdateFeed.Verify(
                    envelope, options.Feed, options.TrustedKeys, time.GetUtcNow());
                // Verification is synchronous, so the deadline is checked again before acting on
                // its result.
                deadline.Token.ThrowIfCancellationRequested();

                var order = release.Version.CompareTo(installedVersion);
                // A signed release older than the installed one is treated as an error rather than
                // as "no update", which refuses rollbacks.
                if (order < 0)
                {
                    throw new InvalidDataException(
                        "The signed release is older than the installed GALVENO version.");
                }
                // For example, installed 2.0.0 against release 2.1.0-beta returns null: it is
                // newer, but a prerelease is offered only to prerelease installs. Equal versions
                // also return null.
                if (order == 0 || release.Version.IsPrerelease && !installedVersion.IsPrerelease)
                {
                    return null;
                }
                // SingleOrDefault also throws if two artifacts share the same target.
                var artifact = release.Artifacts.SingleOrDefault(item => item.Target == options.Target);
                if (artifact is null)
                {
                    throw new InvalidDataException(
                        "The signed release does not contain a package for this Windows architecture.");
                }
                if (!artifact.IsInstaller)
                {
                    throw new InvalidDataException(
                        "The signed release has no Windows installer for this architecture.");
                }
                Offer = new UpdateOffer(release.Version, release.ExpiresAt, artifact);
                return Offer;
            }
            catch (OperationCanceledException exception) when (
                !cancellation.IsCancellationRequested && deadline.IsCancellationRequested)
            {
                // Reached only when the deadline fired and the caller did not cancel; caller
                // cancellation propagates unchanged.
                throw new TimeoutException("Checking for GALVENO updates timed out.", exception);
            }
        }
        finally
        {
            operation.Release();
        }
    }

    public async Task DownloadAsync(IProgress<long>? progress, CancellationToken cancellation)
    {
        await operation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            EnsureActive();
            ClearInstaller();
            // Throws if CheckAsync has not produced an offer or the offer has expired.
            var offer = GetCurrentOffer();
            using var deadline = CreateDeadline(options.DownloadTimeout, cancellation);
            // Owned here until it is handed to staged; the finally block disposes it on every
            // failure path.
            StagedInstaller? candidate = null;
            try
            {
                using var response = await GetAsync(offer.Artifact.Url, deadline.Token)
                    .ConfigureAwait(false);
                var length = response.Content.Headers.ContentLength;
                // A missing Content-Length passes; only a declared size that differs from the
                // signed size fails early.
                if (length is { } declared && declared != offer.Artifact.SizeBytes)
                {
                    throw new InvalidDataException(
                        "The download size does not match the signed update information.");
                }
                var body = await response.Content.ReadAsStreamAsync(deadline.Token)
                    .ConfigureAwait(false);
                using (body)
                {
                    candidate = new StagedInstaller(options.StagingRoot, offer.Artifact.Filename);
                    await candidate.DownloadAsync(
                        body, offer.Artifact, progress, deadline.Token).ConfigureAwait(false);
                    // A long download can cross ExpiresAt, so expiry is checked again before the
                    // file is accepted.
                    EnsureOfferUnexpired(offer);
                    deadline.Token.ThrowIfCancellationRequested();
                    staged = candidate;
                    // Clearing the local hands ownership to the session, so the finally block does
                    // not dispose the accepted file.
                    candidate = null;
                }
            }
            catch (OperationCanceledException exception) when (
                !cancellation.IsCancellationRequested && deadline.IsCancellationRequested)
            {
                throw new TimeoutException("Downloading the GALVENO update timed out.", exception);
            }
            finally
            {
                candidate?.Dispose();
            }
        }
        finally
        {
            operation.Release();
        }
    }

    public async Task LaunchAsync(
        bool approved, Action<string> launch, CancellationToken cancellation)
    {
        // Approval is checked before waiting on the semaphore, so a refused call never queues.
        if (!approved)
        {
            throw new InvalidOperationException(
                "Approve the verified update before starting the installer.");
        }
        await operation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            EnsureActive();
            try
            {
                var offer = GetCurrentOffer();
                var installer = staged ?? throw new InvalidOperationException(
                    "Download and verify the installer before installing.");
                // One handle from verification through process creation closes both the
                // time-of-check/time-of-use rename gap and concurrent-writer corruption.
                using var file = installer.OpenForLaunch();
                await StagedInstaller.VerifyBytesAsync(
                    file, offer.Artifact, null, null, cancellation).ConfigureAwait(false);
                EnsureOfferUnexpired(offer);
                cancellation.ThrowIfCancellationRequested();
                // KeepForInstaller runs only after the delegate returns, so an exception thrown by
                // launch still clears the staged file.
                launch(installer.InstallerPath);
                installer.KeepForInstaller();
                launched = true;
            }
            catch
            {
                // Any failure, including expiry or a byte mismatch, discards the staged file, and
                // a fresh download is then required.
                ClearInstaller();
                throw;
            }
        }
        finally
        {
            operation.Release();
        }
    }

    public void Dispose()
    {
        // The synchronous wait blocks until any in-flight operation finishes before state is torn
        // down.
        operation.Wait();
        try
        {
            disposed = true;
            ClearInstaller();
        }
        finally
        {
            operation.Release();
        }
    }

    private UpdateOffer GetCurrentOffer()
    {
        var offer = Offer ??
            throw new InvalidOperationException("Check for a signed GALVENO update first.");
        EnsureOfferUnexpired(offer);
        return offer;
    }

    private void EnsureOfferUnexpired(UpdateOffer offer)
    {
        var now = time.GetUtcNow();
        // An ExpiresAt equal to now already counts as expired. Nulling Offer forces a new
        // CheckAsync before any later download or launch.
        if (offer.ExpiresAt <= now)
        {
            Offer = null;
        }
        SignedUpdateFeed.EnsureUnexpired(offer.ExpiresAt, now);
    }

    private void ClearInstaller()
    {
        staged?.Dispose();
        staged = null;
    }

    private void EnsureActive()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(SelfUpdateSession));
        }
        if (launched)
        {
            throw new InvalidOperationException("The GALVENO installer has already been started.");
        }
    }

    private async Task<HttpResponseMessage> GetAsync(Uri address, CancellationToken cancellation)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed and the size
        // limits apply while reading.
        var response = await http
            .GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellation)
            .ConfigureAwait(false);
        try
        {
            // A final request URI that differs from the requested one means the handler followed a
            // redirect. A 3xx status catches redirects that were returned unfollowed.
            if (response.RequestMessage?.RequestUri != address ||
                (int)response.StatusCode is >= 300 and < 400)
            {
                throw new InvalidDataException("The update server tried to redirect the request.");
            }
            // After this call removes non-2xx responses, the next check also rejects 2xx codes
            // other than 200, such as 206 partial content.
            response.EnsureSuccessStatusCode();
            // GZip or Deflate would change byte count and break the signed digest before opening.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentEncoding.Any(encoding =>
                    !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(
                    "The update server did not return the expected file bytes.");
            }
            return response;
        }
        catch
        {
            // The caller never receives the response on failure, so it is disposed here.
            response.Dispose();
            throw;
        }
    }

    private static async Task<byte[]> ReadEnvelopeAsync(
        HttpContent content, CancellationToken cancellation)
    {
        var length = content.Headers.ContentLength;
        // A missing length passes this check; the loop below still enforces the cap.
        if (length is > MaxFeedBytes)
        {
            throw new InvalidDataException("The signed update feed is too large.");
        }
        var source = await content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using (source)
        {
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false);
                if (read == 0)
                {
                    return output.ToArray();
                }
                // For example, with 131000 bytes buffered, a read of 8192 exceeds the remaining 72
                // and throws. A feed of exactly 131072 bytes is accepted.
                if (read > MaxFeedBytes - output.Length)
                {
                    throw new InvalidDataException("The signed update feed is too large.");
                }
                output.Write(buffer, 0, read);
            }
        }
    }

    private static CancellationTokenSource CreateDeadline(
        TimeSpan duration, CancellationToken cancellation)
    {
        // The linked source cancels when either the caller's token fires or the duration elapses;
        // callers dispose it through using.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        source.CancelAfter(duration);
        return source;
    }
}

/// <summary>
/// Positional record holding a release version, its expiry instant and its artifact list.
/// </summary>
internal sealed record SignedRelease(
    ReleaseVersion Version,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<UpdateArtifact> Artifacts);
