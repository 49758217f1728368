/*
 * Shows a waiting screen during the checkup: a heading, a muted intro, an animated bar and a list
 * that grows beneath them. Each ShowProgress call appends one caption line, so sources appear in
 * the order they are reported.
 */
using System.Windows.Forms;
using CyneTix.Core.Sources;

internal sealed class ProgressPanel : UserControl
{
    // One line per source, added as each read completes.
    private readonly FlowLayoutPanel m_sources = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        Margin = new Padding(0, 14, 0, 0),
    };

    public ProgressPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.Background,
        };

        column.Controls.Add(Theme.Label(Bootstrap.GetString(1940374952), Theme.SectionFont, Theme.BrandBlue));
        column.Controls.Add(Theme.Label(this, Bootstrap.GetString(1940375011), 640, Theme.BodyFont, Theme.MutedText));
        // Marquee style animates without a value, since the panel tracks no count of sources left.
        column.Controls.Add(new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            Width = 360,
            Height = 6,
            Margin = new Padding(0, 14, 0, 0),
        });
        column.Controls.Add(m_sources);

        Controls.Add(column);
    }

    /// <summary>Lists a source that has just been read: what it looks for, or why it couldn't be read.</summary>
    public void ShowProgress(SourceEntry entry)
    {
        // Only Collected counts as read; a source in any other state shows its Detail text in red
        // instead of its Description in green.
        var read = entry.State == SourceState.Collected;
        m_sources.Controls.Add(Theme.Label(
            this,
            $"{entry.Name}: {(read ? entry.Description : entry.Detail)}",
            640,
            Theme.CaptionFont,
            read ? Theme.SuccessGreen : Theme.ErrorRed));
    }
}
