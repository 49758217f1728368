/*
 * Holds two fixed settings: ProcessRunnerTimeout, a twenty-second TimeSpan, and Probes, five
 * DumpFileInfo entries that each give a title, the string "Windows", a one-line explanation and an
 * array of numeric IDs.
 */
using CyneTix.Core.Events;

/// <summary>
/// Runs the full checkup and returns the report.
/// </summary>
public static partial class ReportGenerator
{
    private static readonly TimeSpan ProcessRunnerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Most entries carry one ID, the disk entry two, and the last reuses DumpWriteFailure.EventIds
    /// instead of listing its own.
    /// </summary>
    private static readonly DumpFileInfo[] Probes =
    [
        new("System event log", "Windows", "Finds the crash bucket behind each blue screen, which points at the driver to update", [41]),
        new("Bugcheck event log", "Windows", "The direct blue-screen record", [1001]),
        new("Shutdown event log", "Windows", "Whether each reboot was deliberate or a crash", [1074]),
        new("Disk health events", "Windows", "A failing drive can corrupt the system no matter which driver is at fault", [19, 20]),
        new("Crash dump write failure", "Windows", "Records that a crash happened but its memory dump was never saved, so the Windows reason behind the crash is missing", DumpWriteFailure.EventIds)
    ];
}
