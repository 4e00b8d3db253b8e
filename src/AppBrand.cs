namespace Galveno;

/// <summary>
/// The product's version and art. There is no art yet: the icon and logo are blank placeholders.
/// </summary>
internal static class AppBrand
{
    /// <summary>The assembly version as x.y.z, the form ReleaseVersion.Parse accepts.</summary>
    public static string Version { get; } = typeof(AppBrand).Assembly.GetName().Version!.ToString(3);

    public static Icon Icon { get; } = Icon.FromHandle(new Bitmap(32, 32).GetHicon());

    public static PictureBox CreateLogo(int size) => new()
    {
        Size = new Size(size, size),
        Image = new Bitmap(size, size),
        SizeMode = PictureBoxSizeMode.Zoom,
        AccessibleName = "GALVENO",
    };
}
