/*
 * Builds the whole result screen once, in the constructor, as one top-down FlowLayoutPanel inside
 * a scrolling control. Each section appears only when the report calls for it: up to three top
 * findings, minor notes, an elevation prompt, a crash-file option or blue-screen note, and
 * capture-fix advice. That advice comes from a plan computed from the dump settings and the
 * failed-write flag. The send, copy and save actions always close the stack.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CyneTix.Core.Analysis;
using CyneTix.Core.Report;

/// <summary>
/// The result screen: headline, the top findings, minor notes, the
/// elevation and capture-fix hints, and the send/copy/save actions.
/// </summary>
internal sealed partial class ReportView : UserControl
{
    /// <summary>
    /// Always created, even when hidden because the report has no crash files, so reads after
    /// construction never meet null.
    /// </summary>
    private readonly CheckBox includeCrashFiles;
    /// <summary>
    /// Kept after construction; the same plan decides both the advice wording and whether the fix
    /// button exists.
    /// </summary>
    private readonly CaptureFixPlan fixPlan;
    private Action elevateRequested;
    private Action fixRequested;
    private Action sendRequested;
    private Action copyRequested;
    private Action saveRequested;

    public ReportView(StabilityReport report)
    {
        fixPlan = CaptureFix.For(report.DumpSettings, report.WindowsReportedFailedDumpWrites);
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        // AutoScroll, together with the stack docked Top and sized to its content, lets the page
        // scroll when the sections outgrow the control.
        AutoScroll = true;

        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.Background,
        };
        stack.Controls.Add(Theme.Label(this, report.Headline, 640, Theme.SectionFont, Theme.BrandBlue));
        // Fixed-height panels one pixel wide act as vertical gaps between sections in the flow.
        stack.Controls.Add(new Panel { Height = 8, Width = 1 });

        // Report order is kept: if five findings pass IsTopFinding, only the first three get
        // cards.
        foreach (var finding in report.Findings.Where(IsTopFinding).Take(3))
        {
            stack.Controls.Add(BuildFindingCard(this, finding));
        }

        // Materialised so that an empty list suppresses the heading as well as the notes.
        var minorFindings = report.Findings.Where(IsMinorFinding).ToList();
        if (minorFindings.Count > 0)
        {
            stack.Controls.Add(new Panel { Height = 6, Width = 1 });
            stack.Controls.Add(Theme.Label(Bootstrap.Text(1940375627), Theme.EmphasisFont, null));
            foreach (var finding in minorFindings)
            {
                stack.Controls.Add(Theme.Label(this, finding.ClientSentence, 640, Theme.BodyFont, Theme.MutedText));
            }
        }

        // The elevation hint is shown only on a non-elevated run where the report says elevation
        // would help.
        if (!report.Run.Elevated && report.ElevationWouldHelp)
        {
            stack.Controls.Add(new Panel { Height = 10, Width = 1 });
            stack.Controls.Add(Theme.Label(this, Bootstrap.Text(1940375650), 640, Theme.BodyFont, Theme.WarningAmber));
            var elevateButton = Theme.Button(Bootstrap.Text(1940375763));
            elevateButton.Click += OnElevateClick;
            stack.Controls.Add(elevateButton);
        }

        stack.Controls.Add(new Panel { Height = 12, Width = 1 });
        stack.Controls.Add(Theme.Label(Bootstrap.Text(1940375801), Theme.EmphasisFont, null));
        stack.Controls.Add(BuildDetails(report));
        stack.Controls.Add(new Panel { Height = 14, Width = 1 });

        // Checked by default; UseMnemonic false makes an ampersand in the text show literally
        // instead of marking an access key.
        includeCrashFiles = new CheckBox
        {
            Text = Bootstrap.Text(1940375835),
            Font = Theme.BodyFont,
            Checked = true,
            AutoSize = true,
            UseMnemonic = false,
            Visible = report.HasCrashFiles,
            Margin = new Padding(0, 0, 0, 2),
        };
        stack.Controls.Add(includeCrashFiles);

        // Crash files take precedence. The blue-screen note, worded by elevation, appears only
        // when there are no crash files and BlueScreenCount is above zero. Otherwise neither line
        // is added.
        if (report.HasCrashFiles)
        {
            stack.Controls.Add(Theme.Label(Bootstrap.Text(1940375897), Theme.CaptionFont, Theme.MutedText));
        }
        else if (report.BlueScreenCount > 0)
        {
            stack.Controls.Add(Theme.Label(
                this,
                report.Run.Elevated ? Bootstrap.Text(1940375054) : Bootstrap.Text(1940375998),
                640,
                Theme.BodyFont,
                Theme.MutedText));
        }

        // The advice wording depends on whether the plan is incomplete without a technician, and
        // the button wording depends on elevation.
        if (fixPlan.HasSteps)
        {
            stack.Controls.Add(new Panel { Height = 10, Width = 1 });
            stack.Controls.Add(Theme.Label(
                this,
                fixPlan.IncompleteWithoutATech ? Bootstrap.Text(1940375198) : Bootstrap.Text(1940375099),
                640,
                Theme.BodyFont,
                null));
            var fixButton = Theme.Button(report.Run.Elevated ? Bootstrap.Text(1940375335) : Bootstrap.Text(1940375292));
            fixButton.Click += OnFixCaptureClick;
            stack.Controls.Add(fixButton);
        }

        stack.Controls.Add(new Panel { Height = 10, Width = 1 });
        // Send, copy and save are always added, left to right, whichever sections came before.
        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var sendButton = Theme.PrimaryButton(Bootstrap.Text(1940375352));
        sendButton.Click += OnSendClick;
        actions.Controls.Add(sendButton);
        var copyLink = Theme.LinkButton(Bootstrap.Text(1940375388));
        copyLink.Click += OnCopyClick;
        actions.Controls.Add(copyLink);
        var saveLink = Theme.LinkButton(Bootstrap.Text(1940375413));
        saveLink.Click += OnSaveClick;
        actions.Controls.Add(saveLink);
        stack.Controls.Add(actions);

        Controls.Add(stack);
    }
}
