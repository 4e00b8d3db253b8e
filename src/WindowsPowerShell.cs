using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Galveno;

/// <summary>
/// Runs Windows PowerShell from the system directory, never from PATH, so another powershell.exe
/// cannot answer in its place.
/// </summary>
internal static class WindowsPowerShell
{
    private static readonly string Exe = Path.Combine(
        Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// A failing exit code, no output, unreadable JSON and the timeout all throw with a plain
    /// message, which ScanRun shows as an unavailable check.
    /// </summary>
    public static async Task<T> ReadJsonAsync<T>(string script, TimeSpan timeout, CancellationToken cancellation)
    {
        var start = StartInfo(script);
        WinGetClient.RedirectOutput(start);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        cancellation.ThrowIfCancellationRequested();
        using var process = Start(start);
        var (output, error) = await ProcessOutput.ReadAsync(
            process, deadline.Token, cancellation, "Windows PowerShell took too long to answer.");
        if (process.ExitCode != 0)
        {
            // The first error line is PowerShell's own explanation.
            var reason = error.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            throw new InvalidOperationException(string.IsNullOrEmpty(reason)
                ? $"Windows PowerShell exited with code {process.ExitCode}."
                : reason);
        }
        if (string.IsNullOrWhiteSpace(output))
            throw new InvalidDataException("Windows PowerShell returned no result.");
        try
        {
            return JsonSerializer.Deserialize<T>(output)
                ?? throw new InvalidDataException("Windows PowerShell returned an empty result.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Windows PowerShell returned a result GALVENO could not read.", exception);
        }
    }

    /// <summary>
    /// Creates a Windows restore point through the administrator prompt. A declined prompt or a
    /// failure throws, so the caller starts no app update.
    /// </summary>
    public static async Task CreateRestorePointAsync()
    {
        var start = StartInfo(
            "Checkpoint-Computer -Description 'GALVENO app updates' -RestorePointType APPLICATION_INSTALL -ErrorAction Stop");
        start.UseShellExecute = true;
        start.Verb = "runas";
        start.WindowStyle = ProcessWindowStyle.Hidden;
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException("Windows PowerShell could not start.");
        }
        // 1223 is ERROR_CANCELLED: the administrator prompt was declined.
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException("The administrator prompt was declined, so no restore point was created.", exception);
        }
        using (process)
        {
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                    $"Windows could not create a restore point (code {process.ExitCode}). Check that System Protection is on for the system drive.");
        }
    }

    /// <summary>
    /// The script goes as -EncodedCommand (UTF-16LE, base64), so its quotes and line breaks
    /// reach PowerShell unchanged. It first sets the output to UTF-8, which ReadJsonAsync reads.
    /// </summary>
    private static ProcessStartInfo StartInfo(string script)
    {
        script = "[Console]::OutputEncoding = [Text.Encoding]::UTF8" + Environment.NewLine + script;
        var start = new ProcessStartInfo(Exe) { UseShellExecute = false };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive",
                     "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            start.ArgumentList.Add(argument);
        return start;
    }

    private static Process Start(ProcessStartInfo start)
    {
        try
        {
            return Process.Start(start) ?? throw new InvalidOperationException("Windows PowerShell could not start.");
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException("Windows PowerShell could not start.", exception);
        }
    }
}
