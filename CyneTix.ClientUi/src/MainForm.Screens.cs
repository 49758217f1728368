using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using CyneTix.Core.Analysis;
using CyneTix.Core.Dumps;
using CyneTix.Core.Report;
using CyneTix.Core.Send;
using Microsoft.Win32;

internal sealed partial class MainForm
{
    /// <summary>Puts one screen in the content area, in place of the one before.</summary>
    private void ShowScreen(Control screen)
    {
        m_content.Controls.Clear();
        m_content.Controls.Add(screen);
    }

    private void ShowConsent() =>
        ShowScreen(new ConsentPanel(m_launch.LookbackDays, request => _ = RunReadAsync(request)));

    private void ShowResult(StabilityReport report)
    {
        var view = new ReportView(report);
        view.SetActions(
            elevate: RunElevated,
            fix: () => ShowCaptureFix(view.FixPlan),
            send: () => _ = SendReportAsync(report, view.IncludeCrashFiles),
            copy: () => Clipboard.SetText(TextReport.Render(report)),
            save: () => SaveReport(report));
        ShowScreen(view);
    }

    /// <summary>
    /// Starts this program again with administrator rights and the look-back the report used.
    /// This window closes once the new copy has started, and stays when the prompt is refused.
    /// </summary>
    private void RunElevated()
    {
        var relaunch = m_launch with { LookbackDays = m_report?.Run.LookbackDays ?? m_launch.LookbackDays };
        try
        {
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, relaunch.ToElevatedArguments())
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            Close();
        }
        catch (Win32Exception)
        {
            // The prompt was refused or the copy couldn't start.
        }
    }

    private void ShowCaptureFix(CaptureFixPlan plan)
    {
        var panel = new CaptureFixPanel(plan);
        panel.SetActions(primary: () => ApplyCaptureFix(plan), secondary: () => ShowResult(m_report!));
        ShowScreen(panel);
    }

    /// <summary>Writes the plan with administrator rights, or asks for them first.</summary>
    private void ApplyCaptureFix(CaptureFixPlan plan)
    {
        if (!m_admin)
        {
            RunElevated();
            return;
        }

        try
        {
            WriteCaptureFix(plan);
            MessageBox.Show(this, "The crash settings were changed. Windows reads them the next time it starts, so restart the PC when you can.", Text);
            ShowResult(m_report!);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            MessageBox.Show(this, "The crash settings couldn't be changed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Each step's value as a DWORD under the capture-fix key; only the values it may write.</summary>
    internal static void WriteCaptureFix(CaptureFixPlan plan)
    {
        foreach (var step in plan.Steps.Where(s => CaptureFix.WritableValues.Contains(s.ValueName)))
        {
            Registry.SetValue(CaptureFix.KeyPath, step.ValueName, step.ProposedValue, RegistryValueKind.DWord);
        }
    }

    private void SaveReport(StabilityReport report)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Web page (*.html)|*.html",
            FileName = ReportFileName(report),
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            File.WriteAllText(dialog.FileName, HtmlReport.Render(report));
        }
    }

    /// <summary>
    /// Saves the report to the user's documents, then sends it with the JSON and HTML reports and,
    /// when the box is ticked, the crash files that still fit in one request.
    /// </summary>
    private async Task SendReportAsync(StabilityReport report, bool includeCrashFiles)
    {
        try
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            File.WriteAllText(Path.Combine(documents, ReportFileName(report)), HtmlReport.Render(report));

            var subject = report.EmailSubject();
            var body = HtmlReport.RenderEmailBody(report);
            var outcome = await MailSender.SendAsync(subject, body, ReportAttachments(report, includeCrashFiles, subject, body), CancellationToken.None);
            MessageBox.Show(this, outcome.Message, Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The report couldn't be sent: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static IReadOnlyList<MailAttachment> ReportAttachments(StabilityReport report, bool includeCrashFiles, string subject, string body)
    {
        var files = new List<MailAttachment>();
        var leftOut = new List<string>();
        foreach (var dump in report.Incidents.Select(i => i.Dump).OfType<ParsedDump>())
        {
            MailAttachment? file = null;
            if (includeCrashFiles)
            {
                try { file = new MailAttachment(dump.FileName, "application/octet-stream", File.ReadAllBytes(dump.Path)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* left out */ }
            }

            var trial = file is null ? null : Attach(report, [.. files, file], leftOut, includeCrashFiles);
            if (trial is not null && GraphMail.FitsInOneRequest(GraphMail.BuildSendMailJson("", subject, body, trial)))
            {
                files.Add(file!);
            }
            else
            {
                leftOut.Add(dump.FileName);
            }
        }

        return Attach(report, files, leftOut, includeCrashFiles);
    }

    private static List<MailAttachment> Attach(StabilityReport report, List<MailAttachment> files, List<string> leftOut, bool boxTicked)
    {
        var sent = new CrashFilesSent(boxTicked, [.. files.Select(f => f.FileName)], leftOut);
        return
        [
            new("stability-report.json", "application/json", Encoding.UTF8.GetBytes(JsonReport.Render(report, sent))),
            new("stability-report.html", "text/html", Encoding.UTF8.GetBytes(HtmlReport.Render(report))),
            .. files,
        ];
    }

    private static string ReportFileName(StabilityReport report) =>
        $"PC Stability Checkup {report.Machine.ComputerName} {report.CollectedAtUtc:yyyy-MM-dd HHmm}.html";
}
