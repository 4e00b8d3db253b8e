using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Galveno;

/// <summary>
/// Runs one process attached to a Windows pseudoconsole (ConPTY), so it writes its output as it
/// would to a console window instead of the buffered output of redirected pipes.
/// </summary>
internal sealed class Pseudoconsole : IDisposable
{
    private const int ExtendedStartupInfoPresent = 0x00080000;
    private const int UseStdHandles = 0x00000100;
    private static readonly IntPtr PseudoconsoleAttribute = (IntPtr)0x00020016;
    private static readonly char[] QuotedCharacters = [' ', '\t', '\n', '\v', '"'];

    // Our ends of the pipes: input is written by us and read by the console, output the reverse.
    private SafeFileHandle? input;
    private SafeFileHandle? output;
    private IntPtr console;
    private IntPtr attributes;
    private ProcessWaitHandle? process;

    private Pseudoconsole() { }

    /// <summary>
    /// Returns null when no pseudoconsole can start: off Windows, before Windows 10 1809, or when
    /// any step fails, so the caller falls back to redirected pipes.
    /// </summary>
    public static Pseudoconsole? TryStart(ProcessStartInfo start)
    {
        // Mono on Linux has no kernel32, so the P/Invokes must not be reached there.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return null;

        var session = new Pseudoconsole();
        SafeFileHandle? consoleInput = null;
        SafeFileHandle? consoleOutput = null;
        try
        {
            Check(CreatePipe(out consoleInput, out session.input, IntPtr.Zero, 0));
            Check(CreatePipe(out session.output, out consoleOutput, IntPtr.Zero, 0));
            // Windows before 10 1809 lacks this entry point and throws EntryPointNotFoundException.
            var result = CreatePseudoConsole(
                new Coord { X = 120, Y = 30 }, consoleInput, consoleOutput, 0, out session.console);
            if (result < 0)
                throw new Win32Exception(result);

            // The first call only reports the size the list needs, so its failure is expected.
            var size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            var list = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(list, 1, 0, ref size))
            {
                var error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(list);
                throw new Win32Exception(error);
            }
            session.attributes = list;
            Check(UpdateProcThreadAttribute(list, 0, PseudoconsoleAttribute, session.console,
                (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero));

            var startup = new StartupInfoEx
            {
                Size = Marshal.SizeOf<StartupInfoEx>(),
                // Null standard handles stop the child from getting this process's own
                // redirected handles (under a debugger, say) in place of the pseudoconsole.
                Flags = UseStdHandles,
                AttributeList = list
            };
            var directory = string.IsNullOrEmpty(start.WorkingDirectory) ? null : start.WorkingDirectory;
            Check(CreateProcess(
                null, new StringBuilder(CommandLine(start)), IntPtr.Zero, IntPtr.Zero, false,
                ExtendedStartupInfoPresent, IntPtr.Zero, directory, ref startup, out var created));
            session.process = new ProcessWaitHandle(created.Process);
            CloseHandle(created.Thread);
            return session;
        }
        catch (Exception error)
        {
            session.Dispose();
            if (error is Win32Exception or EntryPointNotFoundException or DllNotFoundException)
                return null;
            throw;
        }
        finally
        {
            // The pseudoconsole holds its own copies of these ends. Ours must close, or the output
            // pipe would never reach end of file.
            consoleInput?.Dispose();
            consoleOutput?.Dispose();
        }
    }

    /// <summary>
    /// Reports output lines until the process exits and returns its exit code. After exit the
    /// output gets 2 seconds to drain, and a timeout there still returns the exit code.
    /// </summary>
    public async Task<int> ObserveUntilExitAsync(Action<string> observe)
    {
        using var drain = new CancellationTokenSource();
        // Started on the caller's context, so observe runs there as it does for redirected pipes.
        var reading = ProcessOutput.ObserveAsync(
            new StreamReader(new FileStream(output!, FileAccess.Read, 4096, false), Encoding.UTF8),
            observe,
            drain.Token);

        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ThreadPool.RegisterWaitForSingleObject(
            process!, (_, _) => exited.TrySetResult(true), null, Timeout.Infinite, true);
        await exited.Task.ConfigureAwait(false);
        registration.Unregister(null);

        // The console keeps the output pipe open after the process exits; closing it ends the
        // pipe. Before Windows 11 24H2, ClosePseudoConsole waits until the console has written its
        // last output, so it runs off this thread while the reader keeps draining.
        var closing = Task.Run(CloseConsole);
        drain.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await Task.WhenAll(reading, closing).WaitAsync(drain.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (drain.IsCancellationRequested)
        {
        }
        Check(GetExitCodeProcess(process!.SafeWaitHandle, out var exitCode));
        return exitCode;
    }

    public void Dispose()
    {
        // The output end closes first, so ClosePseudoConsole cannot wait on a pipe nobody reads.
        // The input end stays open until here, since the console may take a closed input pipe as
        // the end of the session.
        output?.Dispose();
        input?.Dispose();
        CloseConsole();
        var list = Interlocked.Exchange(ref attributes, IntPtr.Zero);
        if (list != IntPtr.Zero)
        {
            DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);
        }
        process?.Dispose();
    }

    private void CloseConsole()
    {
        // The exchange makes a second close, from Dispose after a drain, a no-op.
        var handle = Interlocked.Exchange(ref console, IntPtr.Zero);
        if (handle != IntPtr.Zero)
            ClosePseudoConsole(handle);
    }

    /// <summary>
    /// Quotes as CommandLineToArgvW parses, for example the argument <c>a "b\</c> becomes
    /// <c>"a \"b\\"</c>.
    /// </summary>
    private static string CommandLine(ProcessStartInfo start)
    {
        // The program path is only wrapped: the first token ends at the next quote and its
        // backslashes are never escapes.
        var line = new StringBuilder().Append('"').Append(start.FileName).Append('"');
        foreach (var argument in start.ArgumentList)
        {
            line.Append(' ');
            if (argument.Length > 0 && argument.IndexOfAny(QuotedCharacters) < 0)
            {
                line.Append(argument);
                continue;
            }
            line.Append('"');
            var backslashes = 0;
            foreach (var character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes are literal unless a quote follows, so only those runs double.
                line.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                line.Append(character);
                backslashes = 0;
            }
            line.Append('\\', backslashes * 2).Append('"');
        }
        return line.ToString();
    }

    private static void Check(bool succeeded)
    {
        if (!succeeded)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>Lets the thread pool wait on the process handle, which it owns.</summary>
    private sealed class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(IntPtr process) => SafeWaitHandle = new SafeWaitHandle(process, true);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Coord
    {
        public short X, Y;
    }

    // STARTUPINFOEXW; the string members stay null, so IntPtr keeps the struct blittable.
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public int Size;
        public IntPtr Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public IntPtr Reserved2, StdInput, StdOutput, StdError;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(
        out SafeFileHandle readPipe, out SafeFileHandle writePipe, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(
        Coord size, SafeFileHandle input, SafeFileHandle output, int flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(
        IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, int flags, IntPtr attribute,
        IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int flags,
        IntPtr environment, string? directory, ref StartupInfoEx startup, out ProcessInformation created);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeWaitHandle process, out int exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
