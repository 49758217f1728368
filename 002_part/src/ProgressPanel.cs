using System.Windows.Forms;

internal sealed class ProgressPanel : UserControl
{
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

        // The marquee bar shows activity without a percentage, because the work has no known
        // length.
        column.Controls.Add(Theme.Label(Bootstrap.GetString(1940374952), Theme.SectionFont, Theme.BrandBlue));
        column.Controls.Add(Theme.Label(this, Bootstrap.GetString(1940375011), 640, Theme.BodyFont, Theme.MutedText));
        column.Controls.Add(new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            Width = LogicalToDeviceUnits(360),
            Height = LogicalToDeviceUnits(6),
            Margin = new Padding(0, 14, 0, 0),
        });

        Controls.Add(column);
    }
}
