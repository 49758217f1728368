/*
 * Turns an AnalysisContext into ranked findings and a one-sentence client headline. Run calls each
 * rule in turn. Each rule reads the context on its own and returns a Finding or null; Add drops
 * the nulls, and Rank orders what is left. Headline is a separate call that takes a finding list
 * and leads with the first cause in it, so it gives the strongest cause only when it is handed the
 * ranked list from Run. GraphicsTrouble calls the two driver rules again so it does not repeat
 * what they say, and Count and Since build the counts and dates the sentences share.
 */
using CyneTix.Core.Dumps;
using CyneTix.Core.Events;

namespace CyneTix.Core.Analysis;

/// <summary>
/// The fixed conclusions, each able to stand on its own.
///
/// This is a list of independent checks, not a cascade: every rule looks at
/// the whole picture and says either "I see this" or "not here".
/// </summary>
public static class Rules
{
    public static IReadOnlyList<Finding> Run(AnalysisContext context)
    {
        // The order of the calls below does not affect the result, because Rank sorts the whole
        // list at the end.
        var findings = new List<Finding>();
        Add(findings, SameDriverRepeated(context));
        Add(findings, SingleDriverOnce(context));
        Add(findings, GraphicsTrouble(context));
        Add(findings, ScatteredCodes(context));
        Add(findings, UpdateRestarts(context));
        Add(findings, PowerLoss(context));
        Add(findings, PowerButtonHeld(context));
        Add(findings, DumpsOff(context));
        Add(findings, DumpsFailing(context));
        Add(findings, DriverVerifierOn(context));
        Add(findings, LogTooShort(context));

        // Returning the ranked list means callers never see the order the rules were called in.
        return Rank(findings);
    }

    /// <summary>
    /// Strongest first, then most evidence. Ties break by id, so the order
    /// never changes between two reports over the same machine.
    /// </summary>
    public static IReadOnlyList<Finding> Rank(IEnumerable<Finding> findings)
    {
        // IsCause sorts descending, so every cause comes before every non-cause, whatever its
        // confidence. The Id tie-break uses ordinal comparison, so the result does not depend on
        // culture.
        var ranked = new List<Finding>();
        ranked.AddRange(findings
            .OrderByDescending(f => f.IsCause)
            .ThenByDescending(f => f.Confidence)
            .ThenByDescending(f => f.IncidentsExplained)
            .ThenBy(f => f.Id, StringComparer.Ordinal));
        return ranked;
    }

    /// <summary>
    /// One sentence for the client. It leads with the single biggest
    /// finding and then names the ZalteNix referral, because that is
    /// the whole point of the file: "do not work it out alone".
    /// </summary>
    public static string Headline(AnalysisContext context, IReadOnlyList<Finding> findings)
    {
        // Unexpected holds the shutdowns counted in the headline, while Incidents also includes
        // planned restarts, which only appear in the reassuring branch.
        var unexpected = context.Unexpected.Count;
        var since = Since(context);

        // With no unexpected shutdowns, the findings are ignored and the headline only reports
        // planned restarts. For example, two planned restarts give "The 2 restarts we found were
        // planned ones."
        if (unexpected == 0)
        {
            var planned = context.Incidents.Count(i => i.Kind == IncidentKind.PlannedRestart);
            return planned > 0
                ? $"No unexpected shutdowns {since}. The {Count(planned, "restart")} we found were planned ones."
                : $"No unexpected shutdowns {since}.";
        }

        // This takes the first cause in the list as given. With Run's ranked list, that is the
        // highest-ranked cause, and a list with no cause produces the referral sentence instead.
        var cause = findings.FirstOrDefault(f => f.IsCause);
        // For example, 3 unexpected shutdowns give "We found 3 unexpected shutdowns since …", with
        // the date coming from Since.
        var lead = $"We found {Count(unexpected, "unexpected shutdown")} {since}.";

        return cause is null
            ? lead + " There isn't one clear cause, so ZalteNix should take a look."
            : $"{lead} {cause.ClientSentence} ZalteNix can take it from here.";
    }

    /// <summary>
    /// Finds the driver named, with High attribution, on the most blue screens, as long as it is
    /// named on at least two. For example, High crashes on A, A and B group into A (2) and B (1),
    /// and A is reported. Names are grouped without regard to case.
    /// </summary>
    private static Finding? SameDriverRepeated(AnalysisContext context)
    {
        // High confidence only. Attributing a bugcheck to the wrong module
        // is a known Windows behaviour, and a false cause is worse than
        // none: it sends someone off updating a driver that was never at fault.
        var repeated = context.BlueScreens
            .Where(i => i.Driver is not null && i.Confidence == AttributionConfidence.High)
            .GroupBy(i => i.Driver!.Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 2)
            .MaxBy(g => g.Count());

        // No driver reached two High-attributed crashes, so the rule stays silent and
        // SingleDriverOnce or ScatteredCodes may apply instead.
        if (repeated is null)
        {
            return null;
        }

        // A graphics stop code on any crash in the group, or a driver name that looks like a
        // graphics driver, turns the finding into a GraphicsDriver one.
        var graphics = IsGraphics(context, repeated);
        // "They all" only when the group is every unexpected shutdown.
        var who = repeated.Count() == context.Unexpected.Count ? "They all" : $"{repeated.Count()} of them";
        // IncidentsExplained is the size of the group. Evidence is capped at 12 lines so a long
        // crash history cannot flood the report.
        return new Finding(
            Id: "same_driver_repeated",
            Confidence: Confidence.Strong,
            Category: graphics ? FindingCategory.GraphicsDriver : FindingCategory.DeviceDriver,
            ClientSentence: graphics
                ? $"{who} point to the graphics driver."
                : $"{who} point to one device driver.",
            TechSentence: $"{repeated.Key} attributed High on {Count(repeated.Count(), "crash")}. Update or roll back this driver.",
            Evidence: repeated.SelectMany(i => i.Evidence).Take(12).ToList(),
            IncidentsExplained: repeated.Count());
    }

    /// <summary>
    /// Fires only when exactly one blue screen in the whole context has a High-attributed driver.
    /// Because of that, it can never fire alongside SameDriverRepeated, which needs at least two.
    /// </summary>
    private static Finding? SingleDriverOnce(AnalysisContext context)
    {
        var once = context.BlueScreens
            .Where(i => i.Driver is not null && i.Confidence == AttributionConfidence.High)
            .ToList();
        // Two or more High incidents are handled by SameDriverRepeated, or by nobody if their
        // drivers differ. Zero means there is nothing to name.
        if (once.Count != 1)
        {
            return null;
        }

        var incident = once[0];
        var graphics = IsGraphics(context, new[] { incident });
        // "It" is used only when this crash is the only unexpected shutdown. Otherwise the
        // sentence makes clear it covers just one of several.
        var who = context.Unexpected.Count == 1 ? "It" : "One of them";
        return new Finding(
            Id: "single_driver_once",
            Confidence: Confidence.Likely,
            Category: graphics ? FindingCategory.GraphicsDriver : FindingCategory.DeviceDriver,
            ClientSentence: graphics ? $"{who} points to the graphics driver." : $"{who} points to a device driver.",
            TechSentence: $"{incident.Driver!.Name} attributed High on the {incident.BugCheckCodeHex} crash.",
            Evidence: incident.Evidence,
            IncidentsExplained: 1);
    }

    /// <summary>
    /// Counts blue screens whose stop code the Bugchecks catalogue places in the "graphics" group.
    /// Codes missing from the catalogue, and incidents with no code, do not count.
    /// </summary>
    private static Finding? GraphicsTrouble(AnalysisContext context)
    {
        var graphics = context.BlueScreens
            .Where(i => i.BugCheckCode is { } code
                && context.Bugchecks.Find(code)?.IsIn("graphics") == true)
            .ToList();
        if (graphics.Count == 0)
        {
            return null;
        }

        // If a driver finding already names the graphics driver, that finding is
        // the stronger one and says the same thing more precisely.
        var alreadyNamed = (SameDriverRepeated(context) ?? SingleDriverOnce(context))?.Category == FindingCategory.GraphicsDriver;
        // Re-running the driver rules here gives the same answer Run already got. That answer
        // suppresses this finding when a driver finding is already categorised GraphicsDriver,
        // whether that came from the stop code or the driver name.
        if (alreadyNamed)
        {
            return null;
        }

        // The codes are de-duplicated and sorted ordinally, so the tech sentence reads the same
        // across runs. For example, three crashes with two distinct codes list those two codes
        // once each.
        var codes = graphics.Select(i => i.BugCheckCodeHex).Distinct().Order(StringComparer.Ordinal);
        return new Finding(
            Id: "graphics_trouble",
            Confidence: graphics.Count >= 2 ? Confidence.Strong : Confidence.Likely,
            Category: FindingCategory.GraphicsDriver,
            ClientSentence: graphics.Count >= 2
                ? "The display stopped responding more than once, which points to the graphics driver."
                : "The display stopped responding, which points to the graphics driver.",
            TechSentence: $"{Count(graphics.Count, "crash")} with a graphics stop code ({string.Join(", ", codes)}). Update the display driver from the vendor, not Windows Update; check GPU temperature and power.",
            Evidence: graphics.SelectMany(i => i.Evidence).Take(12).ToList(),
            IncidentsExplained: graphics.Count);
    }

    /// <summary>
    /// A hardware pattern: many crashes with different stop codes and no single driver behind most
    /// of them.
    /// </summary>
    private static Finding? ScatteredCodes(AnalysisContext context)
    {
        var crashes = context.BlueScreens.Where(i => i.BugCheckCode is not null).ToList();
        // Only blue screens that carry a stop code are counted. Fewer than three cannot show a
        // spread.
        if (crashes.Count < 3)
        {
            return null;
        }

        var distinct = crashes.Select(i => i.BugCheckCode).Distinct().Count();
        // For example, crashes with codes X, X, Y, Z give three distinct codes and pass this
        // check, while X, X, Y does not.
        if (distinct < 3)
        {
            return null;
        }

        // A dominant driver is a different pattern and has its own finding.
        var dominant = crashes
            .Where(i => i.Driver is not null)
            .GroupBy(i => i.Driver!.Name, StringComparer.OrdinalIgnoreCase)
            .MaxBy(g => g.Count());
        // A driver counts as dominant when it is named on at least half the crashes. For example,
        // with 4 crashes a driver on 2 gives 2*2 >= 4, and the rule stays silent; a driver on 1
        // out of 4 does not.
        if (dominant is not null && dominant.Count() * 2 >= crashes.Count)
        {
            return null;
        }

        return new Finding(
            Id: "scattered_codes",
            Confidence: Confidence.Likely,
            Category: FindingCategory.Hardware,
            ClientSentence: "The errors are all different, which usually means the memory or another part is faulty.",
            TechSentence: $"{distinct} distinct stop codes across {Count(crashes.Count, "crash")} with no common driver. Run a memory test, then check storage and power.",
            Evidence: crashes.Select(i => $"{i.WhenUtc:u}  {i.BugCheckCodeHex}").Take(12).ToList(),
            IncidentsExplained: crashes.Count);
    }

    /// <summary>
    /// Only planned restarts whose Restart record says Windows Update asked for them are counted.
    /// Other planned restarts are ignored here.
    /// </summary>
    private static Finding? UpdateRestarts(AnalysisContext context)
    {
        var updates = context.Incidents
            .Where(i => i.Kind == IncidentKind.PlannedRestart
                && i.Restart?.RequestedBy == RestartRequestedBy.WindowsUpdate)
            .ToList();
        if (updates.Count == 0)
        {
            return null;
        }

        // On its own, with no genuine shutdowns, this is not a problem at
        // all and deserves no weight. Reported as a quiet aside otherwise.
        var onlyThing = context.Unexpected.Count == 0;
        // When there are genuine shutdowns as well, a single update restart is left out, and two
        // or more are reported at Likely rather than Strong. With no unexpected shutdowns, even
        // one restart is reported, at Strong.
        if (!onlyThing && updates.Count < 2)
        {
            return null;
        }

        return new Finding(
            Id: "update_restarts",
            Confidence: onlyThing ? Confidence.Strong : Confidence.Likely,
            Category: FindingCategory.WindowsUpdate,
            ClientSentence: $"{Count(updates.Count, "restart")} came from Windows Update, not from a fault.",
            TechSentence: $"{updates.Count} User32 1074 restarts by Windows Update. "
                + "Check active hours and the restart policy if the timing is disruptive.",
            Evidence: updates.Select(i => $"{i.WhenUtc:u}  {i.Restart?.Process}").Take(12).ToList(),
            IncidentsExplained: updates.Count);
    }

    /// <summary>
    /// A single unexplained stop is not enough. This rule needs at least two PowerLossOrHardFreeze
    /// incidents, and even then it stays at Possible, since the tech text says Windows cannot tell
    /// power loss from a freeze.
    /// </summary>
    private static Finding? PowerLoss(AnalysisContext context)
    {
        var lost = context.Incidents.Where(i => i.Kind == IncidentKind.PowerLossOrHardFreeze).ToList();
        if (lost.Count < 2)
        {
            return null;
        }

        return new Finding(
            Id: "power_loss_or_freeze",
            Confidence: Confidence.Possible,
            Category: FindingCategory.Power,
            ClientSentence: $"{Count(lost.Count, "time")} the PC stopped without recording anything, which usually means it lost power or froze completely.",
            TechSentence: $"{lost.Count} Kernel-Power 41 with no bugcheck and no dump. "
                + "Check the power supply, the outlet or power strip, the battery if it's a laptop, cooling, and whether dumps are being written at all. Windows cannot tell these apart.",
            Evidence: lost.Select(i => $"{i.WhenUtc:u}  no stop code recorded").Take(12).ToList(),
            IncidentsExplained: lost.Count);
    }

    /// <summary>
    /// Unlike PowerLoss, one occurrence is enough, because the power-button field makes the cause
    /// of the stop itself certain.
    /// </summary>
    private static Finding? PowerButtonHeld(AnalysisContext context)
    {
        var held = context.Incidents.Where(i => i.Kind == IncidentKind.PowerButtonHeld).ToList();
        if (held.Count == 0)
        {
            return null;
        }

        return new Finding(
            Id: "power_button_held",
            Confidence: Confidence.Strong,
            Category: FindingCategory.Power,
            ClientSentence: $"{Count(held.Count, "time")} someone held the power button to turn it off. That's not a fault by itself, but it's often how a frozen PC gets restarted.",
            TechSentence: $"{held.Count} Kernel-Power 41 with the power-button field set. "
                + "Ask what the PC was doing first: this usually means it had already hung.",
            Evidence: held.Select(i => $"{i.WhenUtc:u}  power button held").Take(12).ToList(),
            IncidentsExplained: held.Count);
    }

    /// <summary>
    /// Fires only when dump settings were read and they say dumps are off. With no settings,
    /// nothing is claimed.
    /// </summary>
    private static Finding? DumpsOff(AnalysisContext context)
    {
        var settings = context.DumpSettings;
        if (settings is null || !settings.DumpsAreOff)
        {
            return null;
        }

        return new Finding(
            Id: "dumps_off",
            Confidence: Confidence.Strong,
            Category: FindingCategory.Setup,
            ClientSentence: "Windows isn't set to save crash details on this PC, so there's less to go on. ZalteNix can turn that on.",
            TechSentence: "CrashDumpEnabled is 0. Set it to 7 (automatic) under Startup and Recovery, then reboot — it's read at boot.",
            Evidence: new[] { @"HKLM\SYSTEM\CurrentControlSet\Control\CrashControl\CrashDumpEnabled = 0" },
            IncidentsExplained: 0);
    }

    /// <summary>
    /// The companion to DumpsOff: it covers dumps that are switched on but not being produced. The
    /// first check makes the two rules exclusive, and an unread CrashDumpEnabled value leaves the
    /// rule silent.
    /// </summary>
    private static Finding? DumpsFailing(AnalysisContext context)
    {
        var settings = context.DumpSettings;
        if (settings is null || settings.DumpsAreOff || settings.CrashDumpEnabled is null)
        {
            return null;
        }

        // A missing failure list is treated as empty, so the counts below work without null
        // checks.
        var failures = context.DumpWriteFailures ?? Array.Empty<DumpWriteFailure>();
        var crashes = context.BlueScreens;
        // These are the times of any incident that has a dump, not only blue screens. They are
        // used to judge which logged write failures a later successful dump has already answered.
        var captured = context.Incidents
            .Where(i => i.Dump is not null)
            .Select(i => i.WhenUtc)
            .ToList();

        var blueScreensWithDump = crashes.Count(i => i.Dump is not null);

        // Only the failures returned here drive the finding, its confidence and the client's date.
        // The rest appear only as detail.
        var actionable = DumpWriteFailure.Unanswered(failures, captured);

        // This check stays off unless the dump folder was confirmed readable. A null or false
        // DumpFolderReadable means an empty folder proves nothing.
        var nothingCaptured = context.DumpFolderReadable == true
            && crashes.Count > 0
            && blueScreensWithDump == 0;

        var noRoom = settings.CannotWriteAnyDump;

        // Any one of the three signals is enough to report: unanswered write failures, no space to
        // stage a dump, or blue screens with no dump in a readable folder.
        if (actionable.Count == 0 && !noRoom && !nothingCaptured)
        {
            return null;
        }

        // HasSteps decides whether the client is told this device can help or that someone must
        // look into it.
        var fix = CaptureFix.For(settings, windowsReportedFailedWrites: actionable.Count > 0);
        // The date passed on is the newest unanswered failure, or null when there are none. A null
        // date moves the wording to the crash-count branches.
        var action = ClientWordsForFailingDumps(crashes.Count, blueScreensWithDump, actionable.Count > 0
            ? actionable.Max(f => f.LoggedAtUtc)
            : null, fix.HasSteps);

        var evidence = new List<string>();
        if (actionable.Count > 0)
        {
            // Only the most recent unanswered failure is described by event id and volume. Any
            // others are summed up as a number of occasions.
            var last = actionable.OrderByDescending(f => f.LoggedAtUtc).First();
            // Say how many occasions, not how many events: the event that
            // fires once per byte is deduplicated, and reporting its raw
            // count would quote a number nobody could find in Event Viewer.
            var occasions = DumpWriteFailure.Occasions(actionable);
            evidence.Add($"volmgr {last.EventId} ({last.Describe()})"
                + (last.Volume is null ? "" : $" on {last.Volume}")
                + (occasions > 1 ? $", on {occasions} separate occasions" : ""));
        }
        if (noRoom)
        {
            evidence.Add($"no pagefile on {settings.BootVolume ?? "the boot volume"} and no DedicatedDumpFile, so no dump of any type can be staged");
        }
        if (nothingCaptured)
        {
            evidence.Add($"{settings.MinidumpDirectory} is readable and holds no .dmp, after {Count(crashes.Count, "blue screen")}");
        }

        // The detail list is for technicians and always starts with the raw CrashDumpEnabled value
        // and the pagefile description, even when the evidence is about something else.
        var detail = new List<string>
        {
            $"CrashDumpEnabled = {settings.CrashDumpEnabled} ({settings.Describe()})",
            "PagingFiles: " + settings.DescribePagefile()
        };
        if (!string.IsNullOrWhiteSpace(settings.DedicatedDumpFile))
        {
            detail.Add("DedicatedDumpFile = " + settings.DedicatedDumpFile);
        }
        if (settings.PagefileMaxMb is { } fixedMb)
        {
            detail.Add($"pagefile is fixed at {fixedMb} MB, not system-managed");
        }
        if (settings.MinidumpsKept is { } kept)
        {
            detail.Add($"MinidumpsCount = {kept} (Windows keeps this many, then recycles)");
        }
        // This lists up to six failures, newest first, taken from the full list rather than only
        // the unanswered ones. That is why the next line explains how many of them are discounted.
        detail.AddRange(failures
            .OrderByDescending(f => f.LoggedAtUtc)
            .Take(6)
            .Select(f => $"{f.LoggedAtUtc:u}  volmgr {f.EventId}: {f.Describe()}" + (f.Volume is null ? "" : $" ({f.Volume})")));
        // For example, 5 logged failures with 2 unanswered add "3 of those are not counted…",
        // quoting the newest captured dump time.
        if (failures.Count > actionable.Count)
        {
            detail.Add($"{failures.Count - actionable.Count} of those are not counted against this PC: " +
                       $"a dump was captured at {captured.Max():u}, after they were logged");
        }

        // Strong when Windows itself reported failed writes or there is nowhere to stage a dump.
        // Likely when the only sign is an empty dump folder.
        return new Finding(
            Id: "dumps_failing",
            Confidence: actionable.Count > 0 || noRoom ? Confidence.Strong : Confidence.Likely,
            Category: FindingCategory.Setup,
            ClientSentence: action,
            TechSentence: $"Dumps are on ({settings.Describe()}) but aren't landing: "
                + string.Join("; ", evidence)
                + ". Fix capture before chasing the cause — the next crash is the one that will have evidence.",
            Evidence: detail,
            IncidentsExplained: 0);
    }

    /// <summary>
    /// The client-facing words, per PC rather than the generic "PC":
    /// one blue screen with no dump is a different sentence from four.
    /// Says whether this device can fix it, rather than always sending
    /// someone away with nowhere to go.
    ///
    /// "A win32 error", "a registry key" and "the system drive" are never
    /// spoken to a client. A user reading their own report has no way to
    /// act on a raw error code or a path they were never shown, and it
    /// reads as our reasoning rather than their PC's.
    /// </summary>
    private static string ClientWordsForFailingDumps(
        int blueScreens, int captured, DateTime? windowsComplainedOn, bool fixableHere)
    {
        // The branches are checked in order. A logged failure date always wins, then blue screens
        // that left no dump, and the generic sentence covers the rest, such as no room to stage a
        // dump while earlier crashes did get their dumps.
        if (windowsComplainedOn is { } on)
        {
            // The date is the proof. It also keeps the sentence honest when
            // the failure was transient: Windows saying "couldn't" in 2024 must
            // not be read as "still can't" on a 2026 report.
            return $"The last time Windows tried to save crash details, on {on:d MMMM yyyy}, "
                + "it couldn't — so there was nothing to send with this report. "
                + (fixableHere
                    ? "ZalteNix can improve some of this PC's crash settings, though that may not be the whole fix."
                    : "ZalteNix will need to look at why.");
        }

        // The crash count decides only between "that crash" for exactly one and "those crashes"
        // for two or more.
        if (blueScreens > 0 && captured == 0)
        {
            return "This PC isn't keeping the crash files Windows makes, so there's nothing "
                + $"from {(blueScreens == 1 ? "that crash" : "those crashes")} to study. "
                + (fixableHere
                    ? "ZalteNix can set it up to keep them, which would make the next crash much easier to explain."
                    : "ZalteNix will need to look at why they aren't being kept.");
        }

        return "This PC isn't set up to save crash details, so if it crashes again "
            + "there'd be nothing to look at. "
            + (fixableHere ? "ZalteNix can turn that on." : "ZalteNix will need to set that up.");
    }

    /// <summary>
    /// Driven purely by the settings flag. No incidents are needed, so IncidentsExplained is 0.
    /// </summary>
    private static Finding? DriverVerifierOn(AnalysisContext context)
    {
        var settings = context.DumpSettings;
        if (settings is null || !settings.DriverVerifierOn)
        {
            return null;
        }

        return new Finding(
            Id: "driver_verifier_on",
            Confidence: Confidence.Strong,
            Category: FindingCategory.Setup,
            ClientSentence: "A Windows testing mode is switched on that deliberately causes crashes. ZalteNix should check whether it's still needed.",
            TechSentence: "Driver Verifier is enabled (VerifyDrivers is set). It bugchecks on purpose, typically 0xC4. Run `verifier /reset` and reboot unless it was enabled deliberately.",
            Evidence: new[] { @"Session Manager\Memory Management\VerifyDrivers is set" },
            IncidentsExplained: 0);
    }

    /// <summary>
    /// Warns when the System log does not reach back over the whole lookback window. An unknown
    /// oldest event gives no warning.
    /// </summary>
    private static Finding? LogTooShort(AnalysisContext context)
    {
        if (context.OldestEventUtc is not { } oldest)
        {
            return null;
        }

        var wanted = context.NowUtc.AddDays(-context.LookbackDays);
        // For example, with a 30-day lookback and an oldest event 10 days ago, oldest is later
        // than the window start, so the finding fires. An oldest event 40 days ago returns null.
        if (oldest <= wanted)
        {
            return null;
        }

        return new Finding(
            Id: "log_too_short",
            Confidence: Confidence.Strong,
            Category: FindingCategory.Info,
            ClientSentence: $"Windows only kept records back to {oldest:d MMMM yyyy}, so anything before that can't be checked.",
            TechSentence: $"The System log's oldest entry is {oldest:u}, inside the {context.LookbackDays}-day window. "
                + "Increase the log size if this PC needs a longer history.",
            Evidence: new[] { $"Oldest System log event: {oldest:u}" },
            IncidentsExplained: 0);
    }

    /// <summary>
    /// Lets each rule return null for "not here" without Run checking each result itself.
    /// </summary>
    private static void Add(List<Finding> findings, Finding? finding)
    {
        if (finding is not null)
        {
            findings.Add(finding);
        }
    }

    /// <summary>
    /// These are matched as case-insensitive prefixes in IsGraphics, so a name that merely starts
    /// with one of these entries also matches.
    /// </summary>
    private static readonly string[] GraphicsDriverNames =
        { "nvlddmkm", "atikmdag", "amdkmdag", "igdkmd", "igdkmdn", "amdkmpfd", "nvlddmkmpf" };

    /// <summary>
    /// Returns true as soon as any incident passes any of three tests: a stop code in the
    /// "graphics" group, a "graphics" hint from WindowsModules for the driver, or a driver name
    /// starting with a listed prefix. An empty sequence returns false.
    /// </summary>
    private static bool IsGraphics(AnalysisContext context, IEnumerable<Incident> incidents)
    {
        foreach (var incident in incidents)
        {
            if (incident.BugCheckCode is { } code && context.Bugchecks.Find(code)?.IsIn("graphics") == true)
            {
                return true;
            }
            if (incident.Driver is not null
                && WindowsModules.CategoryHint(incident.Driver.Name) == "graphics")
            {
                return true;
            }
            if (incident.Driver is not null
                && GraphicsDriverNames.Any(n => incident.Driver.Name.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For example, Count(1, "crash") gives "1 crash", Count(3, "crash") gives "3 crashes", and
    /// Count(0, "time") gives "0 times". Only exactly one uses the singular.
    /// </summary>
    internal static string Count(int n, string noun) =>
        n == 1 ? "1 " + noun : $"{n} {Plural(noun)}";

    /// <summary>
    /// Adds "es" after s, x, z, ch or sh, and "s" otherwise. For example, "crash" becomes "crashes"
    /// and "restart" becomes "restarts". Irregular nouns are not handled, so callers pass only
    /// regular ones.
    /// </summary>
    private static string Plural(string noun) =>
        noun.EndsWith("s", StringComparison.OrdinalIgnoreCase)
        || noun.EndsWith("x", StringComparison.OrdinalIgnoreCase)
        || noun.EndsWith("z", StringComparison.OrdinalIgnoreCase)
        || noun.EndsWith("ch", StringComparison.OrdinalIgnoreCase)
        || noun.EndsWith("sh", StringComparison.OrdinalIgnoreCase)
            ? noun + "es"
            : noun + "s";

    /// <summary>
    /// Uses whichever is later: the oldest event or the start of the lookback window. So the
    /// headline never claims a period the log cannot cover, matching what LogTooShort reports.
    /// </summary>
    private static string Since(AnalysisContext context)
    {
        var oldest = context.OldestEventUtc;
        // For example, with a 30-day lookback and an oldest event 10 days ago, the date shown is
        // that oldest event. With no oldest event, it falls back to 30 days before NowUtc.
        var window = oldest is { } o && o > context.NowUtc.AddDays(-context.LookbackDays)
            ? o
            : context.NowUtc.AddDays(-context.LookbackDays);

        return $"since {window:d MMMM yyyy}";
    }
}
