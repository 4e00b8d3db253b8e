using System.IO;
using System.Security.Cryptography;

namespace Galveno;

/// <summary>
/// One downloaded installer in its own staging folder. Disposing deletes the file and the folder
/// unless the file was kept for a started installer.
/// </summary>
internal sealed class StagedInstaller : IDisposable
{
    private readonly string directory;
    private bool kept;

    public StagedInstaller(string stagingRoot, string filename)
    {
        // A random folder per download, so an earlier or concurrent download never shares or
        // reuses this file.
        directory = Path.Combine(Path.GetFullPath(stagingRoot), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        InstallerPath = Path.Combine(directory, filename);
    }

    public string InstallerPath { get; }

    public async Task DownloadAsync(
        Stream body, UpdateArtifact artifact, IProgress<long>? progress, CancellationToken cancellation)
    {
        // CreateNew refuses a file that is already there. Nobody else may open it while it is
        // written.
        using var file = new FileStream(InstallerPath, FileMode.CreateNew, FileAccess.Write,
                                        FileShare.None, 81920, FileOptions.Asynchronous);
        await VerifyBytesAsync(body, artifact, progress, file, cancellation).ConfigureAwait(false);
        await file.FlushAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Read-only, and others may only read too, so the file cannot change or be replaced while the
    /// handle is open.
    /// </summary>
    public Stream OpenForLaunch() =>
        new FileStream(InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                       FileOptions.Asynchronous);

    /// <summary>
    /// Reads the stream to its end and checks its length and SHA-256 digest against the signed
    /// artifact, optionally copying the bytes on to copyTo. Progress gets the byte count so far.
    /// </summary>
    public static async Task VerifyBytesAsync(
        Stream stream, UpdateArtifact artifact, IProgress<long>? progress, Stream? copyTo,
        CancellationToken cancellation)
    {
        // A network body cannot seek and is read from where it is, which is its start.
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }
        using var hash = SHA256.Create();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation)
                   .ConfigureAwait(false)) > 0)
        {
            // Checked before the bytes are used, so an oversized body stops at the signed size.
            if (read > artifact.SizeBytes - total)
            {
                throw new InvalidDataException(
                    "The download size does not match the signed update information.");
            }
            total += read;
            hash.TransformBlock(buffer, 0, read, null, 0);
            if (copyTo is not null)
            {
                await copyTo.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
            }
            progress?.Report(total);
        }
        if (total != artifact.SizeBytes)
        {
            throw new InvalidDataException(
                "The download size does not match the signed update information.");
        }
        hash.TransformFinalBlock(buffer, 0, 0);
        var digest = string.Concat(hash.Hash!.Select(value => value.ToString("x2")));
        if (digest != artifact.Sha256)
        {
            throw new InvalidDataException("The installer does not match its signed SHA-256 digest.");
        }
    }

    /// <summary>
    /// A started installer still needs its file, so Dispose leaves it in place.
    /// </summary>
    public void KeepForInstaller() => kept = true;

    public void Dispose()
    {
        if (kept)
        {
            return;
        }
        // Cleanup is best effort. A file another process still holds stays behind; every download
        // gets a new folder, so a leftover never blocks the next one.
        try
        {
            File.Delete(InstallerPath);
            Directory.Delete(directory, recursive: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
