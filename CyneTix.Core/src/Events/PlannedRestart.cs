namespace CyneTix.Core.Events;

/// <summary>
/// One line of the planned triage view: a Windows restart, in human terms.
/// </summary>
/// <remarks>
/// Populated from Windows Event 1074.
/// </remarks>
public sealed record PlannedRestart(
    DateTime RequestedAtUtc,
    RestartRequestedBy RequestedBy,
    string? Process,
    string? ReasonText,
    string? ReasonCode,
    string? Type,
    string? User,
    string? Comment)
{
    /// <summary>True when this is an actual restart rather than a shutdown.</summary>
    public bool IsRestart => Type?.Contains("restart", StringComparison.OrdinalIgnoreCase) ?? false;
}
