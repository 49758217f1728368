using System;
using System.Collections.Generic;
using System.Linq;
using CyneTix.Core.Dumps;
using CyneTix.Core.Events;

namespace CyneTix.Core.Analysis;

/// <summary>
/// The input to the analysis: the timeline of <see cref="Incident"/> records, the crash dump
/// settings captured at scan time, and the timestamp of the oldest retained event.
/// </summary>
/// <param name="Incidents">
/// The incidents, in an unspecified order. Passed through unchanged, not copied.
/// </param>
/// <param name="DumpSettings">
/// The <see cref="CrashDumpSettings"/> snapshot captured at scan time.
/// </param>
/// <param name="OldestEventUtc">
/// The earliest retained event, or <see langword="null"/> if none was reported.
/// </param>
/// <param name="LookbackDays">
/// The scanned window, in days.
/// </param>
/// <param name="NowUtc">The scan time, UTC.</param>
/// <param name="Catalog">The bugcheck name catalog; <see langword="null"/> means the built-in one.</param>
/// <param name="DumpWriteFailures">
/// The recorded failures to write crash dumps. <see langword="null"/> means none were collected.
/// </param>
/// <param name="DumpFolderReadable">
/// The result of the scan-time probe of the configured dump folder: <see langword="true"/> readable,
/// <see langword="false"/> unreadable, <see langword="null"/> means no probe ran.
/// </param>
public sealed record AnalysisContext(
    IReadOnlyList<Incident> Incidents,
    CrashDumpSettings DumpSettings,
    DateTime? OldestEventUtc,
    int LookbackDays,
    DateTime NowUtc,
    BugcheckCatalog? Catalog = null,
    IReadOnlyList<DumpWriteFailure>? DumpWriteFailures = null,
    bool? DumpFolderReadable = null)
{
    /// <summary>The bugcheck name catalog this context interprets bugchecks with.</summary>
    public BugcheckCatalog Bugchecks => Catalog ?? BugcheckCatalog.Default;

    /// <summary>
    /// Every <see cref="IncidentKind.Unexpected"/> incident, in <see cref="Incidents"/> order.
    /// A new read-only list on each access.
    /// </summary>
    public IReadOnlyList<Incident> Unexpected =>
        [.. Incidents.Where(i => i.IsUnexpected)];

    /// <summary>
    /// Every <see cref="IncidentKind.BlueScreen"/> incident, in <see cref="Incidents"/> order.
    /// A new read-only list on each access.
    /// </summary>
    public IReadOnlyList<Incident> BlueScreens =>
        [.. Incidents.Where(i => i.Kind == IncidentKind.BlueScreen)];
}
