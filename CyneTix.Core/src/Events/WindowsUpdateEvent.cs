namespace CyneTix.Core.Events;

/// <summary>
/// One update install or install failure, reduced to what the stability rules read.
/// </summary>
public sealed record WindowsUpdateEvent(
    DateTime WhenUtc,
    bool Succeeded,
    string Title,
    UpdateKind Kind,
    string? Kb,
    string? ErrorCode)
{
    /// <summary>
    /// True if the update could plausibly change what the machine does. A definition
    /// update replaces a small vector file and is not a cause; a driver is.
    /// </summary>
    public bool CanAffectStability => Kind is
        UpdateKind.WindowsQuality or UpdateKind.Driver or UpdateKind.Other;

    /// <summary>True for updates with no stability significance at all.</summary>
    public bool IsRoutine => Succeeded && Kind is UpdateKind.DefenderDefinitions or UpdateKind.StoreApp;
}
