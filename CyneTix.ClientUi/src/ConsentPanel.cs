using System.Windows.Forms;
using CyneTix.Core.Launch;

/// <summary>
/// The first screen: what the checkup will read, how far back to look, who is asking and what
/// happened. Its start button hands the panel itself on as the checkup's request.
/// </summary>
internal sealed class ConsentPanel : UserControl
{
    private readonly ComboBox m_lookback;
    private readonly TextBox m_nameAndCompany;
    private readonly TextBox m_whatHappened;

    public ConsentPanel(int lookbackDays, Action<ConsentPanel> start)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        AutoScroll = true;

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.Background,
        };

        column.Controls.Add(Theme.Label("Check why this PC stopped unexpectedly", Theme.SectionFont, Theme.BrandBlue));
        column.Controls.Add(Theme.Label(this,
            "The checkup reads Windows' own records of crashes, restarts and crash settings on this PC. " +
            "It changes nothing, and nothing is sent until you choose to send the report.",
            640, Theme.BodyFont, Theme.MutedText));
        column.Controls.Add(new Panel { Height = 12, Width = 1 });

        column.Controls.Add(Theme.Label("How far back to look", Theme.EmphasisFont, null));
        m_lookback = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Width = 200 };
        foreach (var days in LaunchOptions.LookbackChoices)
        {
            m_lookback.Items.Add($"{days} days");
        }
        m_lookback.SelectedIndex = Math.Max(0, LaunchOptions.LookbackChoices.ToList().IndexOf(lookbackDays));
        column.Controls.Add(m_lookback);

        column.Controls.Add(Theme.Label("Your name and company", Theme.EmphasisFont, null));
        m_nameAndCompany = new TextBox { Font = Theme.BodyFont, Width = 640 };
        column.Controls.Add(m_nameAndCompany);

        column.Controls.Add(Theme.Label("What happened?", Theme.EmphasisFont, null));
        m_whatHappened = new TextBox { Font = Theme.BodyFont, Width = 640, Height = 110, Multiline = true, ScrollBars = ScrollBars.Vertical };
        column.Controls.Add(m_whatHappened);

        column.Controls.Add(new Panel { Height = 12, Width = 1 });
        Button startButton = Theme.PrimaryButton("Start the checkup");
        startButton.Click += (_, _) => start(this);
        column.Controls.Add(startButton);

        Controls.Add(column);
    }

    public int GetLookbackDays() => LaunchOptions.LookbackChoices[m_lookback.SelectedIndex];

    /// <summary>The name and company as typed, or null when left blank.</summary>
    public string? GetContactName() => Typed(m_nameAndCompany);

    /// <summary>What the user said happened, or null when left blank.</summary>
    public string? GetWhatHappened() => Typed(m_whatHappened);

    private static string? Typed(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
}
