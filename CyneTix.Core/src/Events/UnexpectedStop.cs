namespace CyneTix.Core.Events;

/// <summary>
/// A Kernel-Power 41: Windows booted without cleanly shutting down the previous session.
/// Reading-only — the machine's own record of a stop, good or bad.
/// </summary>
public sealed record UnexpectedStop(
    DateTime LoggedAtUtc,
    UnexpectedStopKind Kind,
    uint? BugCheckCode,
    IReadOnlyList<ulong> BugCheckParameters,
    string? PowerButtonEvidence)
{
    /// <summary>
    /// Null when there was no bugcheck, so a plain power loss never shows a code such as
    /// 0x00000000.
    /// </summary>
    public string? BugCheckCodeHex => BugCheckCode is { } code ? "0x" + code.ToString("X8") : null;
}
