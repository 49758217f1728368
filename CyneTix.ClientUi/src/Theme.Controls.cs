using System.Drawing;
using System.Windows.Forms;

internal static partial class Theme
{
    /// <summary>A label that wraps at the given width, for sentences and paragraphs.</summary>
    public static Label Label(Control owner, string text, int width, Font font, Color? colour)
    {
        Label label = Label(text, font, colour);
        label.MaximumSize = new Size(width, 0);
        return label;
    }

    /// <summary>A label sized to its text, for headings and short lines.</summary>
    public static Label Label(string text, Font font, Color? colour) => new()
    {
        Text = text,
        Font = font,
        ForeColor = colour ?? TextDark,
        AutoSize = true,
        UseMnemonic = false,
        Margin = new Padding(0, 2, 0, 2),
    };

    /// <summary>The main action of a screen: filled in the brand colour.</summary>
    public static Button PrimaryButton(string text)
    {
        Button button = Button(text);
        button.BackColor = BrandBlue;
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderColor = BrandBlue;
        return button;
    }

    /// <summary>The way back or out: quiet grey text on the page colour.</summary>
    public static Button SecondaryButton(string text)
    {
        Button button = Button(text);
        button.ForeColor = MutedText;
        button.FlatAppearance.BorderColor = BorderGrey;
        return button;
    }

    /// <summary>An ordinary action: outlined in the accent colour.</summary>
    public static Button Button(string text)
    {
        var button = new Button
        {
            Text = text,
            Font = BodyFont,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = Background,
            ForeColor = AccentBlue,
            UseMnemonic = false,
            Padding = new Padding(12, 4, 12, 4),
            Margin = new Padding(0, 4, 12, 4),
        };
        button.FlatAppearance.BorderColor = AccentBlue;
        return button;
    }

    /// <summary>A lesser action shown as a link.</summary>
    public static LinkLabel LinkButton(string text) => new()
    {
        Text = text,
        Font = BodyFont,
        AutoSize = true,
        LinkColor = AccentBlue,
        UseMnemonic = false,
        Margin = new Padding(8, 12, 8, 4),
    };
}
