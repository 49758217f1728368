/*
 * Shared colors and fonts for the screens: static readonly fields, so each Color and Font is
 * created once, when Theme is first used, and the same instance is handed to every control that
 * asks for it.
 */
using System.Drawing;

internal static partial class Theme
{
    /// <summary>
    /// Color.FromArgb with three arguments sets full opacity, so every color here is solid.
    /// </summary>
    public static readonly Color BrandBlue = Color.FromArgb(11, 58, 117);
    public static readonly Color TextDark = Color.FromArgb(27, 31, 36);
    public static readonly Color MutedText = Color.FromArgb(91, 101, 112);
    public static readonly Color BorderGrey = Color.FromArgb(217, 222, 228);
    public static readonly Color Background = Color.White;
    public static readonly Color PanelBackground = Color.FromArgb(243, 245, 248);
    public static readonly Color AccentBlue = Color.FromArgb(11, 92, 173);
    public static readonly Color WarningAmber = Color.FromArgb(138, 90, 0);
    public static readonly Color ErrorRed = Color.FromArgb(180, 35, 24);
    public static readonly Color SuccessGreen = Color.FromArgb(30, 123, 52);

    /// <summary>
    /// All fonts are Segoe UI in points, from 9 for captions up to 20 for the headline.
    /// </summary>
    public static readonly Font BodyFont = new("Segoe UI", 10f);
    public static readonly Font EmphasisFont = new("Segoe UI", 10.5f);
    public static readonly Font CaptionFont = new("Segoe UI", 9f);
    public static readonly Font HeadlineFont = new("Segoe UI", 20f);
    public static readonly Font SectionFont = new("Segoe UI", 17f);
    public static readonly Font LabelFont = new("Segoe UI", 11f);
    public static readonly Font CodeFont = new("Segoe UI", 11f);
}
