/*
 * Draws a flat button entirely by itself so its colours follow the app theme in idle, hover,
 * pressed, disabled and focused states. Three flags track pointer position, a held left mouse
 * button and a held Space key. The input overrides set or clear them and repaint, and OnPaint
 * turns them into a fill colour. A bool in Tag marks the primary style, and both RefreshTheme and
 * OnPaint read it. RefreshTheme sets the idle colours and cursor, and runs again whenever Enabled
 * changes.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Galveno;

internal class ThemedButton : Button
{
    private bool pointerInside;
    private bool mousePressed;
    private bool keyboardPressed;

    public ThemedButton()
    {
        // FlatStyle prevents Windows 11 from drawing its rounded native
        // visual-style chrome behind WinForms button controls.
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;

        // DoubleBuffered reduces flicker while hover or pressed colours
        // change.
        DoubleBuffered = true;
    }

    public static ThemedButton CreateDialogAction(
        string text,
        DialogResult result,
        int minimumWidth)
    {
        return new ThemedButton
        {
            Text = text,
            DialogResult = result,
            AutoSize = true,
            MinimumSize = new Size(minimumWidth, 41),

            // The primary dialogue action reuses the same colour scheme as
            // ControlFactory.CreateButton's primary action.
            Tag = result == DialogResult.OK
        };
    }

    public void RefreshTheme()
    {
        // Tag counts as primary only when it is a bool true; any other Tag, including null or a
        // string, gives the normal style. Hover and pressed are passed as false because OnPaint
        // recomputes them on each paint.
        bool primary = Tag is bool value && value;
        BackColor = AppTheme.ButtonFill(
            Enabled,
            primary,
            false,
            false);
        ForeColor = AppTheme.ButtonText(Enabled, primary);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    // Paint the complete surface, including mouse and keyboard interaction
    // states.
    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle bounds = ClientRectangle;
        // The border scales with DPI: 96 gives 1 pixel, 120 rounds 1.25 down to 1, and 192 gives
        // 2.
        int borderWidth = Math.Max(
            1,
            (int)Math.Round(e.Graphics.DpiX / 96d));
        Rectangle face = Rectangle.Inflate(bounds, -borderWidth, -borderWidth);

        bool primary = Tag is bool value && value;
        // && binds tighter than ||, so a mouse press looks pressed only while the pointer is over
        // the button, while a held Space key looks pressed regardless of the pointer.
        Color fill = AppTheme.ButtonFill(
            Enabled,
            primary,
            pointerInside,
            keyboardPressed || mousePressed && pointerInside);

        using SolidBrush borderBrush = new(
            AppTheme.ButtonBorder(Enabled && pointerInside));
        e.Graphics.FillRectangle(borderBrush, bounds);

        using SolidBrush faceBrush = new(fill);
        // When the border takes up the whole control, only the border is drawn, so no empty or
        // negative face rectangle is filled.
        if (face.Width <= 0 || face.Height <= 0) {
            return;
        }

        e.Graphics.FillRectangle(faceBrush, face);

        Rectangle textBounds = new(
            face.X + Padding.Left,
            face.Y + Padding.Top,
            Math.Max(0, face.Width - Padding.Horizontal),
            Math.Max(0, face.Height - Padding.Vertical));
        TextFormatFlags flags =
            TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.EndEllipsis;

        // With mnemonics off, an ampersand is drawn literally; with them on but keyboard cues
        // hidden, the underline is suppressed.
        if (!UseMnemonic) {
            flags |= TextFormatFlags.NoPrefix;
        } else if (!ShowKeyboardCues) {
            flags |= TextFormatFlags.HidePrefix;
        }

        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            textBounds,
            ForeColor,
            flags);

        if (Focused && ShowFocusCues) {
            Rectangle focusBounds = Rectangle.Inflate(face, -3, -3);
            if (focusBounds.Width > 0 && focusBounds.Height > 0) {
                ControlPaint.DrawFocusRectangle(
                    e.Graphics,
                    focusBounds,
                    ForeColor,
                    fill);
            }
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        pointerInside = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        pointerInside = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) {
            mousePressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Recomputing the inside state on every move lets the pressed look switch off and back on
        // as a held pointer drags out and returns.
        bool stillInside = ClientRectangle.Contains(e.Location);
        if (pointerInside != stillInside) {
            pointerInside = stillInside;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        mousePressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // Losing capture while the button is held ends the mouse press, so the button does not
        // stay drawn pressed.
        if (!Capture) {
            mousePressed = false;
        }
        Invalidate();
        base.OnMouseCaptureChanged(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) {
            keyboardPressed = true;
            Invalidate();
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Any key release clears the Space press, not only a Space release.
        keyboardPressed = false;
        Invalidate();
        base.OnKeyUp(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        keyboardPressed = false;
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // All interaction flags reset, so a control that is enabled again starts idle rather than
        // in a stale hover or pressed look.
        pointerInside = false;
        mousePressed = false;
        keyboardPressed = false;
        RefreshTheme();
        base.OnEnabledChanged(e);
    }
}
