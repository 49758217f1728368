namespace CyneTix.Core.Events;

/// <summary>
/// Event 1074 — the planned-restart audit. One per coordinated shutdown or restart,
/// from any source: Windows Update, an app, the Start menu, or a person.
/// </summary>
/// <remarks>
/// The requesting process decides who asked: the Windows Update installer and
/// orchestrator processes, a person through the logon screen, the shell or
/// <c>shutdown.exe</c>, or else some other program.
/// </remarks>
public static class Shutdown1074
{
    /// <summary>The provider.</summary>
    public const string Provider = "User32";

    /// <summary>The event id.</summary>
    public const int EventId = 1074;

    /// <summary>True when an event is a 1074 from this provider.</summary>
    public static bool Matches(SystemEvent e)
        => e.EventId == EventId && string.Equals(e.Provider, Provider, StringComparison.OrdinalIgnoreCase);

    /// <summary>Maps a 1074 event, or returns null if it is something else.</summary>
    public static PlannedRestart? Map(SystemEvent e)
    {
        // Anything but a User32 1074 yields null, so callers can pass every event through and keep
        // only the non-null results.
        if (!Matches(e)) return null;

        // The process is read once and used twice: it is stored as given and also decides who
        // asked for the restart.
        var process = Get(e, "param1", 0);
        return new PlannedRestart(
            RequestedAtUtc: e.TimeCreatedUtc,
            RequestedBy: Classify(process),
            Process: process,
            ReasonText: Get(e, "param3", 2),
            ReasonCode: Get(e, "param4", 3),
            Type: Get(e, "param5", 4),
            User: Get(e, "param7", 6),
            Comment: Get(e, "param6", 5));
    }

    // Matched by name rather than by path, because the same Update client runs out of
    // several directories.
    private static readonly string[] UpdateProcesses =
        ["TrustedInstaller.exe", "MoUsoCoreWorker.exe", "wuauclt.exe", "UsoClient.exe"];

    private static readonly string[] PersonProcesses =
        ["winlogon.exe", "explorer.exe", "shutdown.exe", "LogonUI.exe"];

    /// <summary>
    /// Order matters: a process matching both lists counts as Windows Update, because that list is
    /// checked first.
    /// </summary>
    private static RestartRequestedBy Classify(string? process)
    {
        // A blank or missing process gives Unknown rather than Program, so an unreadable event is
        // never blamed on an application.
        if (string.IsNullOrWhiteSpace(process)) return RestartRequestedBy.Unknown;

        // Contains, not equality, so a full path or a name with extra text still matches; an entry
        // found inside a longer name matches too.
        foreach (var p in UpdateProcesses)
            if (process.Contains(p, StringComparison.OrdinalIgnoreCase))
                return RestartRequestedBy.WindowsUpdate;

        foreach (var p in PersonProcesses)
            if (process.Contains(p, StringComparison.OrdinalIgnoreCase))
                return RestartRequestedBy.Person;

        return RestartRequestedBy.Program;
    }

    // Named first, positional second: a source that ordered properties by channel layout
    // rather than declaration order keeps its named fields correct at each one.
    private static string? Get(SystemEvent e, string name, int index)
    {
        // A named field wins even when it is blank, and the positional value is then never tried,
        // so the result is null.
        var v = e.Field(name) ?? e.At(index);
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
