namespace CyneTix.Core.Events;

/// <summary>
/// A blue screen, as Event 1001 reports it: the bugcheck code, the four
/// parameters that qualify it, and where the dump landed if one was written.
/// </summary>
public sealed record BugCheckReport(
    DateTime LoggedAtUtc,
    uint BugCheckCode,
    IReadOnlyList<ulong> BugCheckParameters,
    string? DumpPath,
    string? ReportId)
{
    /// <summary>The code as eight hex digits, e.g. 0x0000001A.</summary>
    public string BugCheckCodeHex => "0x" + BugCheckCode.ToString("X8");
}
