/*
 * Shows a fixed-size dialog with a heading, a summary line, an overall meter, one labelled row per
 * planned stage and a cancel button. Report stores a stage's latest values and recomputes the
 * overall meter as the average stage percent. A 130 ms timer animates every stage bar and
 * refreshes the summary between reports. Cancelling is one-way: the button, Escape or a user close
 * sets the cancelling flag once, marks unfinished rows and invokes the callback, and later reports
 * are ignored. Only Dismiss sets finished, so a user close is turned into a cancel request until
 * Dismiss runs.
 */
using System.Diagnostics;
using System.Drawing;

namespace Galveno;

/// <summary>
/// A modeless, accessible progress surface for a running scan. The application
/// feed supplies every detail shown here.
/// </summary>
internal sealed class ScanProgressWindow : Form
{
    /// <summary>
    /// Keyed by stage; Dictionary.Add throws if the plan lists the same stage twice.
    /// </summary>
    private readonly Dictionary<ScanStage, StageRow> stages = new();
    private readonly ScanMeter overall = new()
    {
        Dock = DockStyle.Fill,
        Height = 14,
        AccessibleName = "Overall scan progress",
    };
    private readonly Label summary = new()
    {
        Dock = DockStyle.Fill,
        AutoEllipsis = true,
    };
    private readonly ThemedButton cancel = new()
    {
        Text = "Cancel scan",
        AutoSize = true,
        MinimumSize = new Size(110, 33),
    };
    /// <summary>
    /// A Windows Forms timer, so its ticks run on the UI thread alongside Report.
    /// </summary>
    private readonly System.Windows.Forms.Timer clock = new() { Interval = 130 };
    /// <summary>
    /// Started at construction; elapsed time and each row's UpdatedAt are measured on this one
    /// clock.
    /// </summary>
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly Action requestCancellation;
    /// <summary>
    /// Set only by Dismiss; lets OnFormClosing allow the close.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Set once by RequestCancel and never cleared.
    /// </summary>
    private bool cancelling;

    public ScanProgressWindow(ScanStage[] plan, Action requestCancellation)
    {
        this.requestCancellation = requestCancellation;
        Text = "GALVENO scan in progress";
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = MinimizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Fixed part plus one 43-pixel row per stage, e.g. 3 stages give 158 + 129 = 287.
        ClientSize = new Size(620, 158 + plan.Length * 43);

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18, 11, 18, 12),
            ColumnCount = 2,
        };
        // Stage names sit in a fixed 213-pixel column; details and bars take the rest.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 213F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(panel);

        // Each Add call appends one row style, so calls must run in row order: rows 0 to 2 here,
        // stage rows from 3, then the cancel row.
        Add(new Label
        {
            Text = "Scanning your PC",
            Font = new Font("Segoe UI Semibold", 16F),
            Dock = DockStyle.Fill,
        }, 0, 34);
        Add(summary, 1);
        Add(overall, 2, 25);

        for (var i = 0; i < plan.Length; i++)
        {
            var stage = plan[i];
            // Stage rows follow the three header rows, e.g. 4 stages use rows 3 to 6 and the
            // cancel button row 7.
            var rowIndex = i + 3;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            panel.Controls.Add(new Label
            {
                Text = ScanProgress.Name(stage),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
            }, 0, rowIndex);

            var textAndBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
            };
            // Splits the 43-pixel row into a taller text area and a shorter bar.
            textAndBar.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));
            textAndBar.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            var detail = new Label
            {
                Text = "Queued",
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Tag = "muted",
            };
            var bar = new ScanMeter
            {
                Dock = DockStyle.Fill,
                AccessibleName = $"{ScanProgress.Name(stage)} progress",
                Margin = new Padding(3, 0, 3, 5),
            };
            textAndBar.Controls.Add(detail, 0, 0);
            textAndBar.Controls.Add(bar, 0, 1);
            stages.Add(stage, new StageRow(detail, bar));
            panel.Controls.Add(textAndBar, 1, rowIndex);
        }

        cancel.Anchor = AnchorStyles.Right;
        Add(cancel, plan.Length + 3, 44);
        cancel.Click += (_, _) => RequestCancel();
        // Makes Escape click the cancel button, which routes into RequestCancel.
        CancelButton = cancel;

        clock.Tick += (_, _) =>
        {
            foreach (var stage in stages.Values)
            {
                stage.Bar.Animate();
            }
            ShowSummary();
        };
        clock.Start();
        // Fills the summary immediately instead of waiting for the first tick.
        ShowSummary();
        AppTheme.Apply(this);
        HandleCreated += (_, _) => AppTheme.Apply(this);

        void Add(Control control, int row, int height = 27)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            panel.Controls.Add(control, 0, row);
            panel.SetColumnSpan(control, 2);
        }
    }

    public void Report(ScanProgress progress)
    {
        // Drops reports after Dismiss or cancellation and for stages not in the plan; this guard
        // also means stages.Count is nonzero below.
        if (finished || cancelling || !stages.TryGetValue(progress.Stage, out var row))
        {
            return;
        }

        row.Detail.Text = progress.Detail;
        // A missing percent counts as 0 in the overall average.
        row.Percent = progress.Percent ?? 0;
        row.Finished = progress.Finished;
        row.Estimate = progress.Estimate;
        // Remembers when the estimate arrived so ShowSummary can subtract time passed since.
        row.UpdatedAt = elapsed.Elapsed;
        row.Bar.ShowProgress(row.Percent, progress.Percent is null);
        // Integer average, e.g. stages at 100, 100 and 0 give 200 / 3 = 66.
        overall.ShowProgress(stages.Values.Sum(item => item.Percent) / stages.Count, false);
        ShowSummary();
    }

    public void Dismiss()
    {
        // Must precede Close so OnFormClosing does not turn this close into a cancel request.
        finished = true;
        clock.Stop();
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close while running keeps the window open and requests cancellation instead.
        if (!finished && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            RequestCancel();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            clock.Dispose();
        }
        base.Dispose(disposing);
    }

    private void RequestCancel()
    {
        // Makes repeated clicks or close attempts invoke the cancellation callback only once.
        if (cancelling)
        {
            return;
        }
        cancelling = true;
        cancel.Enabled = false;
        // Finished rows keep their final detail text; only unfinished ones show Stopping.
        foreach (var stage in stages.Values.Where(stage => !stage.Finished))
        {
            stage.Detail.Text = "Stopping…";
            stage.Bar.ShowProgress(stage.Percent, false);
        }
        requestCancellation();
        ShowSummary();
    }

    private void ShowSummary()
    {
        var now = elapsed.Elapsed;
        if (cancelling)
        {
            summary.Text = $"Cancelling scan · {now:m\\:ss} elapsed";
            return;
        }

        // Remaining time per unfinished row is its estimate minus time since it was reported, e.g.
        // 100 s reported 10 s ago leaves 90 s; the largest wins, or zero if none.
        var longestEstimate = stages.Values
            .Where(row => !row.Finished && row.Estimate is not null)
            .Select(row => row.Estimate!.Value - (now - row.UpdatedAt))
            .DefaultIfEmpty(TimeSpan.Zero)
            .Max();
        // Rounds up to a multiple of 15 seconds, e.g. 47 s becomes 60 s and shows 1 min 00 sec;
        // zero or negative results show no estimate.
        var roundedSeconds = (int)(Math.Ceiling(longestEstimate.TotalSeconds / 15.0) * 15.0);
        var eta = roundedSeconds >= 60
            ? $" · App lookups about {roundedSeconds / 60} min {roundedSeconds % 60:00} sec remaining"
            : roundedSeconds > 0
                ? $" · App lookups about {roundedSeconds} sec remaining"
                : "";
        summary.Text = $"{stages.Values.Count(row => row.Finished)} of {stages.Count} checks finished · {now:m\\:ss} elapsed{eta}";
    }

    /// <summary>
    /// Pairs a row's controls with the last reported values that Report, RequestCancel and
    /// ShowSummary read.
    /// </summary>
    private sealed record StageRow(Label Detail, ScanMeter Bar)
    {
        public int Percent { get; set; }
        public bool Finished { get; set; }
        public TimeSpan? Estimate { get; set; }
        public TimeSpan UpdatedAt { get; set; }
    }
}
