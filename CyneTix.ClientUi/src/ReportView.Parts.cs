using System.Windows.Forms;
using CyneTix.Core.Analysis;
using CyneTix.Core.Report;

internal sealed partial class ReportView
{
    /// <summary>Whether the crash files go along with the report.</summary>
    public bool IncludeCrashFiles => includeCrashFiles.Checked;

    /// <summary>The capture-fix plan this view offers.</summary>
    public CaptureFixPlan FixPlan => fixPlan;

    /// <summary>Joins the view's five actions to what the form does for each.</summary>
    public void SetActions(Action elevate, Action fix, Action send, Action copy, Action save)
    {
        // Until this is called every action field is null, and the click handlers then do nothing.
        // A second call replaces the earlier actions.
        elevateRequested = elevate;
        fixRequested = fix;
        sendRequested = send;
        copyRequested = copy;
        saveRequested = save;
    }

    /// <summary>Causes, as the text report lists them under "what we found".</summary>
    private static bool IsTopFinding(Finding finding) => finding.IsCause;

    /// <summary>Everything else: setup gaps and context.</summary>
    private static bool IsMinorFinding(Finding finding) => !finding.IsCause;

    /// <summary>
    /// The sentence wraps at 616, so it plus the card's 12 + 12 side padding fills the 640 width
    /// the rest of the view uses.
    /// </summary>
    private static Control BuildFindingCard(Control owner, Finding finding)
    {
        var card = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.PanelBackground,
            Padding = new Padding(12, 8, 12, 8),
            Margin = new Padding(0, 0, 0, 8),
        };
        card.Controls.Add(Theme.Label(finding.Confidence.ToString().ToUpperInvariant(), Theme.CaptionFont, Theme.AccentBlue));
        card.Controls.Add(Theme.Label(owner, finding.ClientSentence, 616, Theme.BodyFont, null));
        return card;
    }

    /// <summary>The timeline of incidents, newest first, then what could and couldn't be read.</summary>
    private static Control BuildDetails(StabilityReport report)
    {
        var lines = new List<string>();
        foreach (var incident in report.Incidents)
        {
            // TrimEnd drops the trailing gap when there is no driver; a missing code in the middle
            // still leaves a double gap.
            lines.Add($"{incident.WhenUtc:yyyy-MM-dd HH:mm}  {incident.Kind}  {incident.BugCheckCodeHex}  {incident.Driver?.Name}".TrimEnd());
        }
        if (report.Incidents.Count == 0)
        {
            lines.Add("No stops in the period checked.");
        }
        // The blank line separates the incident timeline from the list of sources.
        lines.Add("");
        foreach (var source in report.Sources)
        {
            // The " - " is added only when Reason is not null, so an empty reason still gets the
            // dash.
            lines.Add($"{source.Id}: {source.State}{(source.Reason is null ? "" : " - " + source.Reason)}");
        }

        return new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = Theme.CaptionFont,
            BackColor = Theme.PanelBackground,
            Width = 640,
            Height = 180,
            Text = string.Join(Environment.NewLine, lines),
        };
    }

    /// <summary>
    /// The null-conditional call makes a click before SetActions a no-op rather than a crash.
    /// </summary>
    private void OnElevateClick(object? sender, EventArgs e) => elevateRequested?.Invoke();

    private void OnFixCaptureClick(object? sender, EventArgs e) => fixRequested?.Invoke();

    private void OnSendClick(object? sender, EventArgs e) => sendRequested?.Invoke();

    private void OnCopyClick(object? sender, EventArgs e) => copyRequested?.Invoke();

    private void OnSaveClick(object? sender, EventArgs e) => saveRequested?.Invoke();
}
