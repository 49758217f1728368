using CyneTix.Core.Dumps;
using CyneTix.Core.Events;

namespace CyneTix.Core.Analysis;

/// <summary>Strings evidence that is gathered separately into one incident per restart, newest first.</summary>
/// <remarks>
/// <para>
/// <b>The unexpected stop is the anchor.</b> The bug check can be a second or two late, the
/// dump has to be written, and the restart itself moves as well, so each correlation uses a
/// window — the closest bug check report first, the nearest crash dump second.
/// </para>
/// <para>
/// A crash dump with no unexpected stop still yields an incident on its own, because it is
/// worth naming even on a machine whose Event Log no longer holds the 41.
/// </para>
/// </remarks>
public static class IncidentBuilder
{
    // How long after a restart a bug check can still be the same event. Ten minutes
    // is generous: the restart is sometimes several minutes later.
    private static readonly TimeSpan SameRestartWindow = TimeSpan.FromMinutes(10);

    // How long a crash can come before its own restart. A WATCHDOG_VIOLATION can write its dump
    // hours before Windows logs the Event Log 41, so this is generous.
    private static readonly TimeSpan CrashToRestartWindow = TimeSpan.FromHours(12);

    public static IReadOnlyList<Incident> Build(CrashEvidence evidence)
    {
        var incidents = new List<Incident>();
        var usedReports = new HashSet<BugCheckReport>();
        var usedDumps = new HashSet<ParsedDump>();

        // Newest stops go first, so when two stops compete for one report or dump, the newer stop
        // claims it.
        foreach (var stop in evidence.UnexpectedStops.OrderByDescending(s => s.LoggedAtUtc))
        {
            // The 41 usually carries the code itself; the 1001 adds the dump's own path and
            // the parameters Event Viewer prints.
            var report = MatchReport(stop, evidence.BugCheckReports, usedReports);
            // Marking the report used before the next stop is handled keeps one 1001 from being
            // merged into two incidents.
            if (report is not null) usedReports.Add(report);

            var code = stop.BugCheckCode ?? report?.BugCheckCode;
            // Parameters come from the same record as the code, so a code from the 41 is never
            // paired with a report's parameters. With neither, the list is empty and MatchDump
            // falls back to time alone.
            var parameters = stop.BugCheckCode is not null ? stop.BugCheckParameters : report?.BugCheckParameters ?? [];

            var dump = MatchDump(code, parameters, stop.LoggedAtUtc, evidence.Dumps, usedDumps);
            if (dump is not null) usedDumps.Add(dump);

            incidents.Add(Compose(stop, report, dump, code, parameters));
        }

        // A bug check with no 41 to go with it — possible, because the Event Log is bounded and
        // can lose the 41 while the 1001 survives.
        foreach (var report in evidence.BugCheckReports.Where(r => !usedReports.Contains(r)))
        {
            var dump = MatchDump(report.BugCheckCode, report.BugCheckParameters, report.LoggedAtUtc,
                evidence.Dumps, usedDumps);
            if (dump is not null) usedDumps.Add(dump);

            incidents.Add(new Incident(
                WhenUtc: dump?.CrashedAtUtc ?? report.LoggedAtUtc,
                Kind: IncidentKind.BlueScreen,
                TimeIsRestartNotCrash: dump?.CrashedAtUtc is null,
                BugCheckCode: report.BugCheckCode,
                report.BugCheckParameters,
                Dump: dump,
                Restart: null,
                Evidence: Describe(null, report, dump)));
        }

        // A dump with nothing in the Event Log around it — the log rolled over, or the machine
        // was powered off before Windows could write either record. It is still a crash.
        foreach (var dump in evidence.Dumps.Where(d => !usedDumps.Contains(d)))
        {
            incidents.Add(new Incident(
                WhenUtc: dump.CrashedAtUtc ?? dump.FileWrittenUtc,
                Kind: IncidentKind.BlueScreen,
                TimeIsRestartNotCrash: dump.CrashedAtUtc is null,
                BugCheckCode: dump.Header.BugCheckCode,
                dump.Header.BugCheckParameters,
                dump,
                Restart: null,
                Evidence: Describe(null, null, dump)));
        }

        // Planned restarts are never matched against crash evidence; each one becomes an incident
        // of its own.
        foreach (var restart in evidence.PlannedRestarts)
            incidents.Add(new Incident(
                WhenUtc: restart.RequestedAtUtc,
                Kind: IncidentKind.PlannedRestart,
                TimeIsRestartNotCrash: true,
                BugCheckCode: null,
                BugCheckParameters: [],
                Dump: null,
                Restart: restart,
                Evidence: [$"User32 1074: {restart.Process} asked for a {(restart.IsRestart ? "restart" : "power off")}"]));

        // Sorting happens once at the end because the four passes add incidents in no shared
        // order.
        return [.. incidents.OrderByDescending(i => i.WhenUtc)];
    }

    private static Incident Compose(UnexpectedStop stop, BugCheckReport? report, ParsedDump? dump, uint? code, IReadOnlyList<ulong> parameters)
    {
        // A codeless stop matched to a crash file by time takes the file's code and parameters.
        if (code is null && dump is not null) (code, parameters) = (dump.Header.BugCheckCode, dump.Header.BugCheckParameters);

        // Any stop code, from the 41, the report or the crash file, makes this a blue screen,
        // whatever kind the 41 gave. Only codeless stops fall back to the stop kind, and an unknown
        // kind is treated as power loss or a hard freeze.
        var kind = code is not null
            ? IncidentKind.BlueScreen
            : stop.Kind switch
            {
                UnexpectedStopKind.PowerButtonHeld => IncidentKind.PowerButtonHeld,
                UnexpectedStopKind.DuringSleep => IncidentKind.CrashDuringSleep,
                _ => IncidentKind.PowerLossOrHardFreeze,
            };

        return new Incident(
            WhenUtc: dump?.CrashedAtUtc ?? stop.LoggedAtUtc,
            Kind: kind,
            TimeIsRestartNotCrash: dump?.CrashedAtUtc is null,
            BugCheckCode: code,
            BugCheckParameters: parameters,
            Dump: dump,
            Restart: null,
            Evidence: Describe(stop, report, dump));
    }

    /// <summary>
    /// The <c>BugCheck 1001</c> closest to this stop. Matching on the code as well as the time
    /// matters, because a box that had BSODed earlier in the day has two reports two minutes
    /// apart and the wrong one is worse than none.
    /// </summary>
    private static BugCheckReport? MatchReport(UnexpectedStop stop, IReadOnlyList<BugCheckReport> reports, HashSet<BugCheckReport> used)
    {
        BugCheckReport? best = null;
        var bestDistance = SameRestartWindow;
        foreach (var report in reports)
        {
            if (used.Contains(report)) continue;
            var distance = (report.LoggedAtUtc - stop.LoggedAtUtc).Duration();
            // Starting bestDistance at the window and shrinking it means a report ten minutes and
            // one second away is never taken, and a later equal distance replaces an earlier one.
            if (distance > bestDistance) continue;
            // When the 41 carries no code, any report in the window may match; when it does, a
            // report with a different code is refused even if it is closer.
            if (stop.BugCheckCode is { } code && report.BugCheckCode != code) continue;
            best = report;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>
    /// The crash dump that belongs to this restart: the code and parameters it carries, if there
    /// are any, and otherwise the closest crash that ended inside the window before it.
    /// </summary>
    /// <remarks>
    /// The first leg is the important one. Two dumps with the same code can both fall inside the
    /// window before a restart, and taking the closest crash then can attribute the wrong dump,
    /// so a match on the parameters is tried first.
    /// </remarks>
    private static ParsedDump? MatchDump(uint? code, IReadOnlyList<ulong> parameters, DateTime restartUtc, IReadOnlyList<ParsedDump> dumps, HashSet<ParsedDump> used)
    {
        // Only a full set of four parameters is trusted for an exact match; with fewer, two dumps
        // with the same code could not be told apart, so the time window decides instead.
        if (code is { } wanted && parameters.Count == 4)
        {
            foreach (var dump in dumps)
                if (!used.Contains(dump) && dump.Matches(wanted, parameters))
                    return dump;
        }

        ParsedDump? best = null;
        var bestGap = CrashToRestartWindow;
        foreach (var dump in dumps)
        {
            if (used.Contains(dump) || dump.CrashedAtUtc is not { } crashed) continue;
            if (code is not null && dump.Header.BugCheckCode != code) continue;
            var gap = restartUtc - crashed;
            // A dump that crashed after the restart cannot belong to it, so negative gaps are
            // skipped. With a restart at 09:00, a crash at 08:55 gives a five-minute gap and beats
            // one at 03:00.
            if (gap < TimeSpan.Zero || gap > bestGap) continue;
            best = dump;
            bestGap = gap;
        }

        return best;
    }

    private static List<string> Describe(UnexpectedStop? stop, BugCheckReport? report, ParsedDump? dump)
    {
        var evidence = new List<string>();

        if (stop is not null)
            evidence.Add($"Kernel-Power 41 at {stop.LoggedAtUtc:u} (the restart, not the crash)");

        if (report is not null)
            evidence.Add($"BugCheck 1001: {report.BugCheckCodeHex}, dump recorded at {report.DumpPath ?? "(no path)"}");

        if (dump is not null)
        {
            evidence.Add($"Crash file {dump.FileName}: {dump.Header.BugCheckCodeHex}, crashed {dump.CrashedAtUtc:u}");
            foreach (var line in dump.Attribution.Evidence)
                evidence.Add("  " + line);
        }
        else if (report is not null || stop?.BugCheckCode is not null)
            evidence.Add("No crash file for this one — the stop code came from the event log alone.");

        return evidence;
    }
}
