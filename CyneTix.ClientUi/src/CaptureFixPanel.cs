/*
 * Lays out one scrolling page from a CaptureFixPlan: three opening labels, then for each step its
 * Why text and a caption joining Current and Proposed, then a closing caption. When
 * plan.IncompleteWithoutATech is true, an amber heading and one amber line per entry of
 * plan.StillNeedsATech follow. Everything stacks in one top-down column, ending with a row of two
 * buttons wired to OnPrimaryClick and OnSecondaryClick.
 */
using System.Windows.Forms;
using CyneTix.Core.Analysis;

internal sealed partial class CaptureFixPanel : UserControl
{
    private Action? m_primaryAction;
    private Action? m_secondaryAction;

    public CaptureFixPanel(CaptureFixPlan plan)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        // The column docks to the top and grows with its content, so a long plan turns on
        // scrolling here instead of being cut off.
        AutoScroll = true;

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.Background,
        };

        column.Controls.Add(Theme.Label(this, Bootstrap.GetString(1940378042), 640, Theme.SectionFont, Theme.BrandBlue));
        // Empty fixed-height panels act as vertical gaps between labels; the one-pixel width keeps
        // them from widening the column.
        column.Controls.Add(new Panel { Height = 6, Width = 1 });
        column.Controls.Add(Theme.Label(this, Bootstrap.GetString(1940378095), 640, Theme.BodyFont, null));
        column.Controls.Add(new Panel { Height = 12, Width = 1 });
        column.Controls.Add(Theme.Label(Bootstrap.GetString(1940377289), Theme.EmphasisFont, null));

        foreach (CaptureFixStep step in plan.Steps)
        {
            column.Controls.Add(new Panel { Height = 6, Width = 1 });
            column.Controls.Add(Theme.Label(this, step.Why, 620, Theme.BodyFont, null));
            // Each step gives two labels, Why in body text and then the Current-to-Proposed
            // caption in muted text.
            column.Controls.Add(Theme.Label(this, Bootstrap.GetString(1940377313) + step.Current + Bootstrap.GetString(1940377333) + step.Proposed, 620, Theme.CaptionFont, Theme.MutedText));
        }

        column.Controls.Add(new Panel { Height = 10, Width = 1 });
        column.Controls.Add(Theme.Label(this, Bootstrap.GetString(1940377366), 620, Theme.CaptionFont, Theme.MutedText));

        if (plan.IncompleteWithoutATech)
        {
            column.Controls.Add(new Panel { Height = 12, Width = 1 });
            column.Controls.Add(Theme.Label(Bootstrap.GetString(1940377483), Theme.EmphasisFont, Theme.WarningAmber));
            // An empty StillNeedsATech list leaves only the amber heading.
            foreach (string item in plan.StillNeedsATech)
            {
                column.Controls.Add(Theme.Label(this, item, 620, Theme.BodyFont, Theme.WarningAmber));
            }
        }

        column.Controls.Add(new Panel { Height = 16, Width = 1 });

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };

        Button primary = Theme.PrimaryButton(Bootstrap.GetString(1940377521));
        primary.Click += OnPrimaryClick;
        buttons.Controls.Add(primary);

        Button secondary = Theme.SecondaryButton(Bootstrap.GetString(1940377544));
        secondary.Click += OnSecondaryClick;
        buttons.Controls.Add(secondary);

        // Added last, so the buttons sit below every step and warning.
        column.Controls.Add(buttons);
        Controls.Add(column);
    }
}
