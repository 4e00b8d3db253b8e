/*
 * Builds the app's standard controls with shared sizes and theme colours, and defines a progress
 * meter. ScanMeter keeps Percent, a moving flag and a frame. ShowProgress sets them, Animate steps
 * the frame, and both trigger a repaint that OnPaint draws from that state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Galveno;

internal static class ControlFactory
{
    public static Button CreateButton(string text, bool primary = false)
    {
        // Tag holds the primary flag that RefreshTheme reads, so it is set before that call.
        ThemedButton button = new()
        {
            AutoSize = true,
            Text = text,
            MinimumSize = new Size(81, 40),
            Padding = new Padding(9, 0, 9, 0),
            Tag = primary
        };
        button.RefreshTheme();
        return button;
    }

    public static FlowLayoutPanel CreateFlow()
    {
        return new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty
        };
    }

    public static TextBox CreateDetails()
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = AppTheme.Surface,
            ForeColor = AppTheme.Ink
        };
    }

    public static Panel FrameDetails(TextBoxBase content)
    {
        // The outer panel's 1-pixel padding leaves a thin ring of its own background around the
        // inner panel, whose 10-pixel padding spaces the content from that ring.
        Panel border = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1),
            Tag = "border"
        };

        Panel padding = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            Tag = "surface"
        };
        padding.Controls.Add(content);
        border.Controls.Add(padding);
        return border;
    }
}

internal sealed class ScanMeter : Control
{
    private bool moving;
    private int frame;
    public int Percent { get; private set; }

    public ScanMeter()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        AccessibleRole = AccessibleRole.ProgressBar;
    }

    public void ShowProgress(int percent, bool moving = false)
    {
        Percent = Math.Clamp(percent, 0, 100);
        // Frame restarts at 5 only when moving switches on, so repeated moving calls do not
        // restart the sweep.
        if (moving && !this.moving) {
            frame = 5;
        }
        this.moving = moving;
        AccessibleDescription = moving ? "In progress" : $"{Percent}% complete";
        Invalidate();
    }

    public void Animate()
    {
        if (!moving) {
            return;
        }

        frame = (frame + 1) % 25;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using SolidBrush background = new(AppTheme.ProgressTrack);
        using SolidBrush indicator = new(AppTheme.ProgressFill);
        e.Graphics.FillRectangle(background, ClientRectangle);

        if (moving) {
            // At width 200 the band is 50 wide and travels 250: frame 0 puts it at x = -50, off
            // the left, frame 24 at x = 200, off the right, and the restart frame 5 at x = 2.
            int indicatorWidth = Math.Max(1, ClientSize.Width / 4);
            int travel = ClientSize.Width + indicatorWidth;
            int x = travel * frame / 24 - indicatorWidth;
            e.Graphics.FillRectangle(indicator, x, 0, indicatorWidth, ClientSize.Height);
        } else {
            e.Graphics.FillRectangle(indicator, 0, 0, ClientSize.Width * Percent / 100, ClientSize.Height);
        }
    }
}
