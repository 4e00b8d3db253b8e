using Microsoft.Win32;

namespace Galveno;

/// <summary>
/// The saved appearance choice. Classic is the light theme; System follows Windows' app theme.
/// </summary>
internal enum SystemColorMode
{
    Classic,
    System,
    Dark,
}

/// <summary>
/// Light and dark colours for every window. Controls opt in through their Tag: "surface",
/// "border", "muted" and "brand"; a bool Tag marks a ThemedButton as primary.
/// </summary>
internal static class AppTheme
{
    private sealed record Palette(
        Color Window, Color Surface, Color Ink, Color Muted, Color Brand, Color Border,
        Color Track, Color Fill, Color Urgent, Color SelectionText, Color Group, Color Selection,
        Color Button, Color ButtonHover, Color ButtonPressed,
        Color Primary, Color PrimaryHover, Color PrimaryPressed, Color Disabled, Color DisabledText);

    private static readonly Palette Light = new(
        Color.FromArgb(243, 244, 246), Color.White, Color.FromArgb(28, 31, 36), Color.FromArgb(92, 98, 108),
        Color.FromArgb(0, 95, 184), Color.FromArgb(206, 210, 216), Color.FromArgb(226, 229, 233),
        Color.FromArgb(0, 103, 192), Color.FromArgb(176, 32, 32), Color.White, Color.FromArgb(234, 238, 244),
        Color.FromArgb(0, 103, 192), Color.FromArgb(251, 251, 252), Color.FromArgb(238, 240, 243),
        Color.FromArgb(224, 227, 231), Color.FromArgb(0, 103, 192), Color.FromArgb(0, 92, 173),
        Color.FromArgb(0, 80, 150), Color.FromArgb(232, 233, 235), Color.FromArgb(150, 154, 160));

    private static readonly Palette Dark = new(
        Color.FromArgb(30, 32, 36), Color.FromArgb(40, 43, 48), Color.FromArgb(236, 238, 241), Color.FromArgb(165, 171, 180),
        Color.FromArgb(96, 175, 255), Color.FromArgb(70, 74, 82), Color.FromArgb(58, 62, 69),
        Color.FromArgb(76, 160, 255), Color.FromArgb(255, 128, 120), Color.White, Color.FromArgb(48, 53, 61),
        Color.FromArgb(0, 92, 173), Color.FromArgb(52, 56, 62), Color.FromArgb(62, 66, 73),
        Color.FromArgb(74, 79, 87), Color.FromArgb(76, 160, 255), Color.FromArgb(110, 178, 255),
        Color.FromArgb(140, 192, 255), Color.FromArgb(48, 51, 56), Color.FromArgb(120, 125, 133));

    private static SystemColorMode current = SystemColorMode.System;
    private static Palette palette = WindowsUsesLightTheme() ? Light : Dark;

    /// <summary>Setting it picks the palette, reading Windows' theme once for System.</summary>
    public static SystemColorMode Current
    {
        get => current;
        set
        {
            current = value;
            palette = value switch
            {
                SystemColorMode.Dark => Dark,
                SystemColorMode.Classic => Light,
                _ => WindowsUsesLightTheme() ? Light : Dark,
            };
        }
    }

    public static Color Surface => palette.Surface;
    public static Color Ink => palette.Ink;
    public static Color ProgressTrack => palette.Track;
    public static Color ProgressFill => palette.Fill;
    public static Color Urgent => palette.Urgent;
    public static Color SelectionText => palette.SelectionText;
    public static Color Group => palette.Group;

    public static Color ButtonFill(bool enabled, bool primary, bool hover, bool pressed)
    {
        var colors = palette;
        if (!enabled) return colors.Disabled;
        if (primary) return pressed ? colors.PrimaryPressed : hover ? colors.PrimaryHover : colors.Primary;
        return pressed ? colors.ButtonPressed : hover ? colors.ButtonHover : colors.Button;
    }

    public static Color ButtonText(bool enabled, bool primary) =>
        !enabled ? palette.DisabledText : primary ? Color.White : palette.Ink;

    public static Color ButtonBorder(bool hover) => hover ? palette.Fill : palette.Border;

    /// <summary>Colours the control and everything inside it.</summary>
    public static void Apply(Control control)
    {
        var colors = palette;
        switch (control)
        {
            case ThemedButton button:
                button.RefreshTheme();
                break;
            case DataGridView grid:
                grid.EnableHeadersVisualStyles = false;
                grid.BackgroundColor = grid.DefaultCellStyle.BackColor = colors.Surface;
                grid.ColumnHeadersDefaultCellStyle.BackColor = colors.Window;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = grid.DefaultCellStyle.ForeColor = colors.Ink;
                grid.DefaultCellStyle.SelectionBackColor = colors.Selection;
                grid.DefaultCellStyle.SelectionForeColor = colors.SelectionText;
                grid.GridColor = colors.Border;
                break;
            case TextBoxBase text:
                text.BackColor = colors.Surface;
                text.ForeColor = colors.Ink;
                break;
            case Form or { Parent: null }:
                control.BackColor = colors.Window;
                control.ForeColor = colors.Ink;
                break;
            default:
                // Untagged controls take their parent's colours again.
                if (control.Tag is "surface") control.BackColor = colors.Surface;
                else if (control.Tag is "border") control.BackColor = colors.Border;
                else control.ResetBackColor();
                if (control.Tag is "muted") control.ForeColor = colors.Muted;
                else if (control.Tag is "brand") control.ForeColor = colors.Brand;
                else control.ResetForeColor();
                break;
        }
        foreach (Control child in control.Controls) Apply(child);
    }

    /// <summary>
    /// Windows stores the app theme as AppsUseLightTheme; a missing value means light.
    /// </summary>
    private static bool WindowsUsesLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception error) when (error is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
