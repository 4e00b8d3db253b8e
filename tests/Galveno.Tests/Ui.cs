using System.Reflection;

// The stand-ins' registry and data are shared, so test classes do not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galveno.Tests;

/// <summary>
/// Runs a test on an STA thread with a Windows Forms message loop, as the program runs, and
/// answers the dialogs it opens.
/// </summary>
internal static class Ui
{
    // WinGetClient and the caches fix their paths on first use, so the stand-ins come first.
    static Ui() => StandIns.Ensure();

    // Mono's Windows Forms serves one message loop thread, so every window test runs on this one.
    private static readonly Lazy<SynchronizationContext> Loop = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Loop.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception exception) { done.SetException(exception); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(3)), "The window test did not finish.");
    }

    /// <summary>
    /// Acts once on the first open form of type T (with this caption, when given), for example a
    /// modal dialog or a MessageBox.
    /// </summary>
    public static void When<T>(Action<T> act, string? caption = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible && (caption is null || form.Text == caption)) is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>Under Mono a MessageBox is a Form that keeps its text in msgbox_text.</summary>
    public static string MessageText(Form box) =>
        (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().Single(control => control.Text == text);

    public static void Press(Control root, string text) => Find<Button>(root, text).PerformClick();
}
