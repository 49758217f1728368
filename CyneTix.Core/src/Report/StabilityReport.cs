/*
 * Immutable record holding one stability checkup's collected data (machine, run, incidents,
 * findings and per-source results), with summary counts, flags and an email subject derived from
 * those lists. Each computed property reruns its query on every access.
 */
using CyneTix.Core.Analysis;
using CyneTix.Core.Dumps;
using CyneTix.Core.Events;
using CyneTix.Core.Sources;

namespace CyneTix.Core.Report;

public sealed record StabilityReport(
    Guid ReportId,
    DateTime CollectedAtUtc,
    string TimeZone,
    MachineInfo Machine,
    RunInfo Run,
    ClientNote? Client,
    string Headline,
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<Incident> Incidents,
    CrashDumpSettings DumpSettings,
    DateTime? OldestEventUtc,
    IReadOnlyList<SourceReport> Sources,
    IReadOnlyList<WindowsUpdateEvent>? Updates = null,
    IReadOnlyList<DumpWriteFailure>? DumpWriteFailures = null)
{
    /// <summary>True when a memory.dmp write has no later success -- Windows itself says no dump made it to disk.</summary>
    public bool WindowsReportedFailedDumpWrites =>
        DumpWriteFailures is { Count: > 0 }
        && DumpWriteFailure.Unanswered(DumpWriteFailures, Incidents.Where(i => i.Dump is not null).Select(i => i.WhenUtc)).Count > 0;

    public int UnexpectedCount => Incidents.Count(i => i.IsUnexpected);
    public int BlueScreenCount => Incidents.Count(i => i.Kind == IncidentKind.BlueScreen);
    /// <summary>
    /// Only sources that were not collected count here, and only when their reason is exactly
    /// Source.NeedsAdmin.
    /// </summary>
    public bool ElevationWouldHelp => Sources.Any(s => s.State != SourceState.Collected && s.Reason == Source.NeedsAdmin);
    public bool HasCrashFiles => Incidents.Any(i => i.Dump is not null);

    /// <summary>The subject of the tech email: one line, easy to triage from a mailbox.</summary>
    public string EmailSubject()
    {
        var machine = Machine.ComputerName ?? "Unknown PC";
        // Picks the driver blamed most often among high-confidence incidents, grouping names
        // case-insensitively. On a tie, MaxBy keeps the group seen first in incident order. The
        // result is null when no incident qualifies.
        var driver = Incidents
            .Where(i => i.Driver is not null && i.Confidence == AttributionConfidence.High)
            .GroupBy(i => i.Driver!.Name, StringComparer.OrdinalIgnoreCase)
            .MaxBy(g => g.Count())?.Key;
        // For example, one shutdown gives "1 unexpected shutdown" and three give "3 unexpected
        // shutdowns", which becomes "3 unexpected shutdowns, likely X" when a driver was found.
        var count = UnexpectedCount == 0 ? "no unexpected shutdowns" : $"{UnexpectedCount} unexpected shutdown{(UnexpectedCount == 1 ? "" : "s")}";
        if (driver is not null) count += ", likely " + driver;
        return $"PC Stability Checkup: {machine} - {count}";
    }
}
