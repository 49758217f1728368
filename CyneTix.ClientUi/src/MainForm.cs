/*
 * Builds the main window: a logo header docked above a content panel, which ShowConsent,
 * ShowScreen and ShowResult fill. RunReadAsync takes the lookback days, contact name and
 * description from a ConsentPanel, shows a ProgressPanel while ReportGenerator.BuildReadAsync
 * runs, and stores the report in m_report before passing it to ShowResult. Any failure returns to
 * ShowConsent.
 */
using System.Drawing;
using System.Windows.Forms;
using CyneTix.Core.Launch;
using CyneTix.Core.Report;

internal sealed partial class MainForm : Form
{
    private readonly LaunchOptions m_launch;
    private readonly Panel m_content;
    private readonly bool m_admin;
    private StabilityReport? m_report;
    private string m_machineLabel;

    public MainForm(LaunchOptions launch)
    {
        m_launch = launch;
        // Checked once here; the value stays fixed for the window's life.
        m_admin = ElevationChecker.IsAdministrator();

        Text = "TORTALIX Computers, Computer Checkup";
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.BodyFont;
        BackColor = Theme.Background;
        StartPosition = FormStartPosition.CenterScreen;
        // Sizes are given at 96 DPI; AutoScaleMode.Dpi scales them to the current display, so the
        // window keeps the same proportions on high-DPI screens.
        Size = new Size(900, 800);
        MinimumSize = new Size(760, 600);

        // The same icon Windows shows for the app.
        string? processPath = Environment.ProcessPath;
        // ProcessPath can be null, in which case the window keeps the default icon.
        if (processPath is not null)
        {
            try { Icon = Icon.ExtractAssociatedIcon(processPath); }
            catch (Exception ex) when (ex is ArgumentException or IOException) { /* default icon */ }
        }

        // The logo at the top of every page.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 84,
            Padding = new Padding(40, 12, 40, 4),
            BackColor = Theme.Background,
        };
        var logo = LogoResources.Logo();
        // Without an embedded logo, the brand name in large blue text takes its place at the left
        // of the header.
        if (logo is not null)
        {
            header.Controls.Add(new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Left,
                Width = 142,
                AccessibleName = "TORTALIX Computers",
                TabStop = false,
            });
        }
        else
        {
            Label fallback = Theme.Label("TORTALIX", Theme.HeadlineFont, Theme.BrandBlue);
            fallback.Dock = DockStyle.Left;
            header.Controls.Add(fallback);
        }

        m_content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(40, 16, 40, 16) };

        // WinForms docks controls from the last added to the first, so the header claims the top
        // strip before m_content fills the rest; swapping these lines would let content run under
        // the header.
        Controls.Add(m_content);
        Controls.Add(header);
        ShowConsent();
    }

    private async Task RunReadAsync(ConsentPanel request)
    {
        var panel = new ProgressPanel();
        ShowScreen(panel);
        // Progress<T> posts each report to the context captured here, the UI thread, so
        // ShowProgress can add labels while the read runs.
        var progress = new Progress<SourceEntry>(panel.ShowProgress);

        // The with expression copies the options with only LookbackDays replaced, so m_launch
        // stays as given for any later run.
        LaunchOptions launchWithPickedWindow = m_launch with { LookbackDays = request.GetLookbackDays() };

        var note = new ClientNote(request.GetContactName(), request.GetWhatHappened());

        try
        {
            m_report = await ReportGenerator.BuildReadAsync(launchWithPickedWindow, note, progress, default);
            ShowResult(m_report);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The checkup stopped early: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShowConsent();
        }
    }
}
