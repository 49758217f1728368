/*
 * Turns a StabilityReport into one HTML string, built top to bottom in a single StringBuilder. The
 * order is: head with the inline stylesheet, title and headline, machine and run details,
 * findings, the incident timeline, optional crash dump settings, what each source returned, and a
 * footer. Render and RenderEmailBody both call Build and differ only by the full flag, which sets
 * the timeline row cap and whether dump settings appear. Report text is HTML-encoded through
 * Escape, either directly or through Row.
 */
using System.Net;
using System.Text;
using CyneTix.Core.Analysis;
using CyneTix.Core.Events;
using CyneTix.Core.Sources;

namespace CyneTix.Core.Report;

/// <summary>
/// The single self-contained HTML file the tool produces - one file, no external assets.
/// </summary>
public static class HtmlReport
{
    // Inline CSS only - no web fonts, no scripts, no external resources. Light colours throughout
    // because this is an ordinary document that gets printed, emailed and read.
    private const string Css = @"body { font-family: Segoe UI, system-ui, sans-serif; color: #1B1F24; max-width: 900px; margin: 24px auto; padding: 0 16px; }
h1 { color: #0B3A75; font-size: 20px; margin-bottom: 4px; }
h2 { color: #0B3A75; font-size: 15px; margin-top: 28px; border-bottom: 1px solid #D9DEE4; padding-bottom: 4px; }
.headline { font-size: 16px; font-weight: 600; margin: 8px 0 20px; }
.muted { color: #5B6570; font-weight: normal; }
table { border-collapse: collapse; width: 100%; font-size: 13px; }
table.meta th { text-align: left; width: 130px; color: #5B6570; font-weight: normal; padding: 3px 8px 3px 0; vertical-align: top; }
table.meta td { padding: 3px 0; }
table.grid th { text-align: left; background: #F3F5F8; padding: 6px 8px; border-bottom: 1px solid #D9DEE4; }
table.grid td { padding: 5px 8px; border-bottom: 1px solid #EEF1F4; vertical-align: top; }
.finding { margin: 14px 0; padding-left: 12px; border-left: 3px solid #D9DEE4; }
.chip { font-size: 11px; letter-spacing: .04em; font-weight: 600; }
.chip.strong { color: #1E7B34; } .chip.likely { color: #0B3A75; } .chip.possible { color: #8A5A00; }
.client { margin: 4px 0; }
.tech { margin: 4px 0; color: #0B3A75; font-size: 13px; }
.evidence { margin: 4px 0 0; color: #5B6570; font-size: 12px; font-family: Consolas, monospace; }
.ok { color: #1E7B34; } .warn { color: #8A5A00; } .bad { color: #B42318; }
.footer { margin-top: 28px; color: #5B6570; font-size: 11px; }";

    /// <summary>
    /// The full report can show up to 200 timeline rows, plus the dump settings section when the
    /// report has one.
    /// </summary>
    public static string Render(StabilityReport report) => Build(report, full: true);

    /// <summary>
    /// The email body: the same report with the timeline cut to 12 rows and without the
    /// crash dump settings.
    /// </summary>
    public static string RenderEmailBody(StabilityReport report) => Build(report, full: false);

    /// <summary>
    /// Build appends sections strictly in document order, so moving an Append moves that section in
    /// the output; full only changes the timeline cap and the dump section.
    /// </summary>
    private static string Build(StabilityReport report, bool full)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
            .Append(Escape("PC Stability Checkup - " + report.Machine.ComputerName))
            .Append("</title><style>").Append(Css).Append("</style></head><body>");

        // &mdash; is written as a raw entity because this literal never goes through Escape.
        html.Append("<h1>Brightfield IT &mdash; PC Stability Checkup</h1>");
        html.Append($"<p class=\"headline\">{Escape(report.Headline)}</p>");

        html.Append("<table class=\"meta\">");
        // Row encodes the whole value, so these strings stay plain text with literal characters
        // rather than entities, unlike the h1 literal above.
        Row(html, "PC", $"{report.Machine.ComputerName} \u2014 {report.Machine.Manufacturer} {report.Machine.Model}");
        Row(html, "Windows", $"{report.Machine.WindowsEdition} {report.Machine.WindowsVersion} (build {report.Machine.WindowsBuild}, {report.Machine.Architecture})");
        // The u format writes a sortable timestamp ending in Z and does no time zone conversion,
        // so CollectedAtUtc must already be UTC.
        Row(html, "Checked", $"{report.CollectedAtUtc:u}, looking back {report.Run.LookbackDays} days");
        Row(html, "Run as", report.Run.Account + (report.Run.Elevated ? " (administrator)" : " (standard user)"));
        // These rows appear only when the values are non-null; an empty string still produces a
        // row with an empty cell.
        if (report.Client.NameAndCompany is { } who) Row(html, "From", who);
        if (report.Client.WhatHappened is { } story) Row(html, "They said", story);
        html.Append("</table>");

        html.Append("<h2>Findings</h2>");
        // With no findings the note is written and the loop below adds nothing.
        if (report.Findings.Count == 0)
        {
            html.Append("<p class=\"muted\">Nothing to report.</p>");
        }
        foreach (var f in report.Findings)
        {
            // The chip class is the lower-cased Confidence name, which picks up the strong, likely
            // or possible colour from Css; any other name gets only the base chip style.
            html.Append("<div class=\"finding\">")
                .Append($"<span class=\"chip {f.Confidence.ToString().ToLowerInvariant()}\">{Escape(f.Confidence.ToString())}</span>")
                .Append($"<p class=\"client\">{Escape(f.ClientSentence)}</p>")
                .Append($"<p class=\"tech\">{Escape(f.TechSentence)}</p>");
            // The list is skipped when there is no evidence, so no empty list is written. At most
            // the first 10 items are shown, so 14 evidence lines render as 10.
            if (f.Evidence.Count > 0)
            {
                html.Append("<ul class=\"evidence\">");
                foreach (var e in f.Evidence.Take(10))
                {
                    html.Append($"<li>{Escape(e)}</li>");
                }
                html.Append("</ul>");
            }
            html.Append("</div>");
        }

        // The count is the total number of incidents, not the rows shown: 30 incidents in the
        // email body read (30) above 12 rows.
        html.Append($"<h2>Timeline <span class=\"muted\">({report.Incidents.Count})</span></h2>");
        html.Append("<table class=\"grid\"><tr><th>When (UTC)</th><th>What</th><th>Stop code</th><th>Driver</th></tr>");
        foreach (var i in report.Incidents.Take(full ? 200 : 12))
        {
            // A restart marker flags rows whose time is a restart rather than the crash itself.
            // The confidence note is written only when a driver is named.
            html.Append("<tr>")
                .Append($"<td>{Escape($"{i.WhenUtc:yyyy-MM-dd HH:mm}")}{(i.TimeIsRestartNotCrash ? " <span class=\"muted\">(restart)</span>" : "")}</td>")
                .Append($"<td>{Escape(i.Kind.ToString())}</td>")
                .Append($"<td>{Escape(i.BugCheckCodeHex ?? "")}</td>")
                .Append($"<td>{Escape(i.Driver?.Name ?? "")}{(i.Driver is null ? "" : $" <span class=\"muted\">({Escape(i.Confidence.ToString())})</span>")}</td>")
                .Append("</tr>");
        }
        html.Append("</table>");

        // Dump settings go only into the full report, and only when the report carries them.
        if (full && report.DumpSettings is { } d)
        {
            html.Append("<h2>Crash dump settings</h2><table class=\"meta\">");
            Row(html, "Saving", d.Describe());
            Row(html, "Minidumps", d.MinidumpDirectory);
            if (d.MinidumpsKept is { } kept) Row(html, "Kept", $"{kept} \u2014 older crashes lose their file, so \"no dump\" can mean recycled");
            Row(html, "Auto-restart", d.AutoReboot ? "yes" : "no");
            Row(html, "Pagefile", d.DescribePagefile());
            // The whitespace check means the null-forgiving operator is only reached when there is
            // text.
            if (!string.IsNullOrWhiteSpace(d.DedicatedDumpFile)) Row(html, "Dedicated dump file", d.DedicatedDumpFile!);
            // The Count > 0 pattern guarantees that Max and First each have an element. The event
            // id is taken from the newest logged failure.
            if (report.DumpWriteFailures is { Count: > 0 } failures)
            {
                Row(html, "Failed dump writes",
                    $"{DumpWriteFailure.Occasions(failures)} \u2014 newest {failures.Max(f => f.LoggedAtUtc):u} " +
                    $"(volmgr {failures.OrderByDescending(f => f.LoggedAtUtc).First().EventId})");
            }
            if (d.CannotWriteAnyDump) Row(html, "Can write a dump", "no \u2014 nothing on the boot volume to stage one through");
            html.Append("</table>");
        }

        html.Append("<h2>What we could read</h2><table class=\"grid\"><tr><th>Source</th><th>Result</th><th>Note</th></tr>");
        foreach (var s in report.Sources)
        {
            // Any state other than Collected or Partial is shown as a failure ("bad").
            var cls = s.State == SourceState.Collected ? "ok" : s.State == SourceState.Partial ? "warn" : "bad";
            // Source id, state and reason are all encoded; a null reason becomes an empty cell.
            html.Append($"<tr><td>{Escape(s.Id)}</td><td class=\"{cls}\">{Escape(s.State.ToString())}</td><td>{Escape(s.Reason ?? "")}</td></tr>");
        }
        html.Append("</table>");

        html.Append("<p class=\"footer\">");
        // The 0.# format gives at most one decimal place, so 12.34 seconds prints as 12.3s and 5.0
        // as 5s.
        html.Append(Escape($"Report {report.ReportId} · tool {report.Run.ToolVersion} · took {report.Run.Duration.TotalSeconds:0.#}s"));
        // The oldest-record note is appended only when the report knows that time.
        if (report.OldestEventUtc is { } oldest) html.Append(Escape($" · oldest record available {oldest:u}"));
        html.Append("</p></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// A null value renders as an empty cell; both label and value are encoded.
    /// </summary>
    private static void Row(StringBuilder html, string label, string value)
        => html.Append($"<tr><th>{Escape(label)}</th><td>{Escape(value ?? "")}</td></tr>");

    /// <summary>
    /// Null becomes an empty string, so callers can pass nullable text without checking it first.
    /// </summary>
    private static string Escape(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
