namespace CyneTix.Core.Events;

/// <summary>
/// A failure to write the crash dump at all, as distinct from a crash that produced one.
///
/// These events are read by ID rather than by level.
/// </summary>
public sealed record DumpWriteFailure(DateTime LoggedAtUtc, int EventId, string? Volume = null)
{
    /// <summary>Source name "volmgr" in the System log.</summary>
    public const string Provider = "volmgr";

    public const int CreationFailed = 161;
    public const int InitializationFailed = 46;
    public const int DriverFailedToLoad = 45;

    /// <summary>
    /// Distinct seconds in which failures were logged. Two events in the same second
    /// against different files are one occasion, and counting both of them inflates the claim.
    /// </summary>
    public static int Occasions(IEnumerable<DumpWriteFailure> failures)
        => failures.Select(f => f.LoggedAtUtc.Ticks / TimeSpan.TicksPerSecond).Distinct().Count();

    /// <summary>
    /// Failures with no capture time at or after them, allowing five minutes of slack.
    /// </summary>
    public static IReadOnlyList<DumpWriteFailure> Unanswered(
        IEnumerable<DumpWriteFailure> failures, IEnumerable<DateTime> captureTimes)
    {
        var captures = captureTimes.ToList();
        var found = new List<DumpWriteFailure>();
        // A capture as much as five minutes before the failure still counts as answering it, so a
        // failure at 10:05 is matched by a capture at 10:01.
        found.AddRange(failures.Where(f => !captures.Any(c => c >= f.LoggedAtUtc - SameCrash)));
        return found.AsReadOnly();
    }

    /// <summary>
    /// Event 46 is the one that explains the rest: dump setup failed at boot, so dump
    /// writes have nowhere to go for the whole session.
    /// Event 45 is the same state seen from the other side — the driver never loaded.
    /// </summary>
    public bool BlocksWholeSession
        => EventId is InitializationFailed or DriverFailedToLoad;

    public string Describe() => EventId switch
    {
        InitializationFailed => "crash dump setup failed at boot",
        DriverFailedToLoad => "the crash dump driver didn't load",
        CreationFailed => "couldn't create the dump file while crashing",
        _ => $"volmgr {EventId}",
    };

    /// <summary>Null unless the event is one of the three IDs that matter.</summary>
    public static DumpWriteFailure? Map(SystemEvent e)
    {
        if (!string.Equals(e.Provider, Provider, StringComparison.OrdinalIgnoreCase)) return null;
        if (!EventIds.Contains(e.EventId)) return null;

        // volmgr writes these fields without names, so positional is all there is.
        var first = e.Data.FirstOrDefault(f => f.IsPositional)?.Value;

        return new DumpWriteFailure(e.TimeCreatedUtc, e.EventId,
            string.IsNullOrWhiteSpace(first) ? null : first);
    }

    public static readonly int[] EventIds = { CreationFailed, InitializationFailed, DriverFailedToLoad };

    private static readonly TimeSpan SameCrash = TimeSpan.FromMinutes(5);
}
