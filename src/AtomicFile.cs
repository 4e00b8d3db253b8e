/*
 * Writes text or JSON to a uniquely named temporary file beside the target, then moves it over the
 * target, so the target is replaced only after the whole contents have been written. Both writers
 * call Prepare first for the parent directory and the name. Both delete the temporary file in
 * finally, which removes leftovers when writing or moving fails.
 */
using System.IO;
using System.Text.Json;

namespace Galveno;

/// <summary>Write a complete temporary file before moving it over the target.</summary>
internal static class AtomicFile
{
    public static void WriteText(string path, string contents)
    {
        var temporaryPath = Prepare(path);
        try
        {
            // CreateNew throws rather than truncating if the name already exists.
            using (var file = new FileStream(temporaryPath, FileMode.CreateNew,
                                             FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(file))
                writer.Write(contents);

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { DeleteTemporaryFile(temporaryPath); }
    }

    public static async Task WriteJsonAsync<T>(string path, T contents, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        var temporaryPath = Prepare(path);
        try
        {
            using (var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                                                   FileShare.None, 65536, FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(file, contents, (JsonSerializerOptions?)null, cancellation);

            // A cancellation after serialization but before the move leaves the target untouched.
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { DeleteTemporaryFile(temporaryPath); }
    }

    private static string Prepare(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // For settings.json this gives settings.json plus a 32-hex-digit GUID and .tmp in the same
        // directory.
        return path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    }

    private static void DeleteTemporaryFile(string path)
    {
        // After a successful move the path is gone and the delete does nothing. IO or access
        // errors here are swallowed so they do not replace an exception already unwinding.
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
