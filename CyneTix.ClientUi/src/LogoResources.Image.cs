using System.Drawing;

internal static partial class LogoResources
{
    /// <summary>The embedded logo as an image, or null when it is missing or can't be decoded.</summary>
    public static Image? Logo()
    {
        if (CachedLogoPng.Value is not { } png)
        {
            return null;
        }

        // The stream stays open for the image's lifetime, as GDI+ requires.
        try { return Image.FromStream(new MemoryStream(png)); }
        catch (ArgumentException) { return null; }
    }
}
