/*
 * Reads a child process's redirected output within size and time bounds. ObserveAsync streams one
 * reader to a line callback for live display, while ReadAsync collects standard output and error
 * in full as it waits for exit, turning a passed deadline into a killed process tree and a
 * TimeoutException, or into cancellation when the caller stopped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Galveno;

internal static class ProcessOutput
{
  /// <summary>
  /// Limits count characters, not bytes: 8,388,608 for standard output and 65,536 for standard
  /// error.
  /// </summary>
  const int MaxOutputCharacters = 8 * 1024 * 1024;
  const int MaxErrorCharacters = 64 * 1024;

  /// <summary>
  /// Each \n or \r ends a frame, so \r\n gives one line and no empty one; a frame past 8,192
  /// characters drops the rest of that line. With no callback the stream is still read to its end.
  /// </summary>
  public static async Task ObserveAsync(
    StreamReader reader, Action<string>? observe, CancellationToken cancellation)
  {
    var buffer = new char[1024];
    var frame = new StringBuilder();
    while (true)
    {
      var count = await reader.ReadAsync(buffer.AsMemory(), cancellation);
      if (count == 0)
      {
        // A trailing line without a terminator must not vanish from the live
        // record.
        if (frame.Length > 0)
          observe?.Invoke(frame.ToString());
        return;
      }
      if (observe is null)
        continue;
      // Progress output may also redraw one line with carriage returns.
      for (int index = 0; index < count; index++)
      {
        var character = buffer[index];
        if (character is '\n' or '\r')
        {
          if (frame.Length > 0)
            observe(frame.ToString());
          frame.Clear();
        }
        else if (frame.Length < 8 * 1024)
        {
          frame.Append(character);
        }
      }
    }
  }

  public static async Task<(string Output, string Error)> ReadAsync(
    Process process, CancellationToken deadline, CancellationToken cancellation, string timeoutMessage)
  {
    var outputTask = ReadPipeAsync(process.StandardOutput, MaxOutputCharacters, deadline);
    var errorTask = ReadPipeAsync(process.StandardError, MaxErrorCharacters, deadline);
    // Reading both pipes during the exit wait keeps a child that fills one pipe from stalling
    // while the other goes unread.
    var exitTask = process.WaitForExitAsync(deadline);
    try
    {
      await Task.WhenAll(exitTask, outputTask, errorTask).WaitAsync(deadline);
    }
    catch (OperationCanceledException) when (deadline.IsCancellationRequested)
    {
      try
      {
        process.Kill(true);
      }
      catch (Exception killError) when (killError is InvalidOperationException
        or Win32Exception or AggregateException)
      {
      }
      // A caller's own Stop is not this command's timeout. Distinguish the two
      // so a user-cancelled command is not mislabelled a timeout.
      cancellation.ThrowIfCancellationRequested();
      throw new TimeoutException(timeoutMessage);
    }
    var output = await outputTask;
    var error = await errorTask;
    if (output == null || error == null)
      throw new InvalidDataException("The Windows command returned more output than GALVENO can read safely.");
    return (output, error);
  }

  /// <summary>
  /// After the limit the text is discarded but reading goes on to end of stream, and the result is
  /// null; e.g. 65,537 error characters against 65,536 gives null.
  /// </summary>
  static async Task<string?> ReadPipeAsync(
    StreamReader reader, int limit, CancellationToken deadline)
  {
    var buffer = new char[4096];
    var text = new StringBuilder();
    bool exceeded = false;
    while (true)
    {
      var count = await reader.ReadAsync(buffer.AsMemory(), deadline);
      if (count == 0)
        return exceeded ? null : text.ToString();
      if (count > limit - text.Length)
        exceeded = true;
      if (!exceeded)
        text.Append(buffer, 0, count);
    }
  }
}
