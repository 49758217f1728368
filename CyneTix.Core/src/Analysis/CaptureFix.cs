using System.Collections.Generic;
using System.Linq;

namespace CyneTix.Core.Analysis;

/// <summary>
/// The fix that comes before any analysis: telling Windows to write crash records at all.
///
/// It only ever touches registry values under the CrashControl key, and nothing else. A PC
/// that never writes crash records leaves nothing behind to explain why it crashed.
/// </summary>
public static class CaptureFix
{
    /// <summary>The one key this writes.</summary>
    public const string KeyPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl";

    /// <summary>CrashDumpEnabled=7: Windows' automatic memory dump, which adapts to the paging
    /// file it finds rather than assuming a size up front.</summary>
    public const int AutomaticMemoryDump = 7;

    /// <summary>How many minidumps to keep once the count is raised.</summary>
    public const int MinidumpsToKeep = 50;

    /// <summary>Below this, a run of crashes can overwrite its own history.</summary>
    private const int TooFewMinidumps = 10;

    /// <summary>
    /// What the crash-capture step would change on this PC, in the order it would be changed,
    /// together with any notices for the technician about why the change may not be enough.
    /// </summary>
    public static CaptureFixPlan For(CrashDumpSettings settings, bool windowsReportedFailedWrites = false)
    {
        // A missing settings read yields the empty plan rather than guessing at changes.
        if (settings is null)
            return CaptureFixPlan.Nothing;

        var steps = new List<CaptureFixStep>();

        // Only an explicit 0 adds a step; an unread (null) or unfamiliar setting writes nothing,
        // since its meaning isn't known.
        if (settings.CrashDumpEnabled is 0)
        {
            // Setting 7 is used instead of restoring a fixed dump type, since the automatic dump
            // adapts to the paging file present.
            steps.Add(new CaptureFixStep(
                ValueName: "CrashDumpEnabled",
                ProposedValue: AutomaticMemoryDump,
                Current: "not saving crash details",
                Proposed: "saving them the way Windows normally does",
                Why: "Right now Windows throws away the details of every crash. This turns that back on."));
        }

        // Only a count between 1 and 9 is raised; a missing, zero or already-high count is left
        // alone, so 10 or more never produces a step.
        if (settings.MinidumpsKept is { } kept and > 0 and < TooFewMinidumps)
        {
            steps.Add(new CaptureFixStep(
                ValueName: "MinidumpsCount",
                ProposedValue: MinidumpsToKeep,
                Current: $"keeping the last {kept}",
                Proposed: $"keeping the last {MinidumpsToKeep}",
                Why: $"This PC keeps only {kept} crash files before writing over the oldest, " +
                              "so a run of crashes can lose its own history."));
        }

        var notices = new List<string>();

        // Crash saving is on already, or will be once the steps above are applied.
        var dumpsWillBeOn = settings.DumpsAreOn || steps.Any(s => s.ValueName == "CrashDumpEnabled");

        // Notices assume the steps get applied, so a PC with dumps off still gets warned about a
        // missing paging file it will need.
        if (dumpsWillBeOn &&
            settings.PagefileMissingOnBootVolume == true &&
            string.IsNullOrWhiteSpace(settings.DedicatedDumpFile))
        {
            notices.Add(
                "There's nowhere for Windows to put a crash file: the drive Windows is on has no paging file, " +
                "which is where it writes one first. SOLBETRO Computers needs to sort that out — this tool won't change it.");
        }
        else if (dumpsWillBeOn && settings.PagefileMaxMb is { } cap and < 1024)
        {
            notices.Add(
                $"The paging file is capped at {cap} MB, which may be too small for Windows to save a " +
                "full crash file. Worth SOLBETRO Computers checking.");
        }

        // This notice is independent of the settings and is added even when no steps were planned.
        if (windowsReportedFailedWrites)
        {
            notices.Add(
                "Windows has already tried to save a crash file on this PC and failed, so these changes may " +
                "not be enough on their own. SOLBETRO Computers should look at why.");
        }

        return new CaptureFixPlan(steps, notices);
    }

    /// <summary>The only registry values the capture fix is allowed to write.</summary>
    public static IReadOnlyList<string> WritableValues { get; } = ["CrashDumpEnabled", "MinidumpsCount"];
}
