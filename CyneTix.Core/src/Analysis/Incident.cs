using CyneTix.Core.Dumps;
using CyneTix.Core.Events;

namespace CyneTix.Core.Analysis;

/// <summary>One restart, and what the evidence says happened around it — what the UI lists and what everything else is built on.</summary>
/// <remarks>
/// <para>
/// One restart, not one dump and not one event: a crash, the bug check, the minidump and the
/// restart itself are four records of the same event, and merging them here is what keeps the
/// Issues view from showing the same time twice.
/// </para>
/// <para>
/// An unexpected stop with no dump and no bug check is what holding the power button gives
/// you — asleep or awake — so it is called out rather than left to look identical to an
/// actual fault.
/// </para>
/// </remarks>
/// <param name="WhenUtc">When it happened, as well as the evidence can say.</param>
public sealed record Incident(
    DateTime WhenUtc,
    IncidentKind Kind,
    bool TimeIsRestartNotCrash,
    uint? BugCheckCode,
    IReadOnlyList<ulong> BugCheckParameters,
    ParsedDump? Dump,
    PlannedRestart? Restart,
    IReadOnlyList<string> Evidence)
{
    /// <summary>The code as <c>0xXXXXXXXX</c>, which is how WinDbg, Event Viewer and Microsoft write it. Null when there is no code at all.</summary>
    public string? BugCheckCodeHex => BugCheckCode is { } code ? $"0x{code:X8}" : null;

    /// <summary>The driver the dump names, when it names one with any weight behind it.</summary>
    public LoadedDriver? Driver =>
        Dump?.Attribution is { Confidence: not AttributionConfidence.None } attribution ? attribution.Driver : null;

    /// <summary>How sure the attribution is — <see cref="AttributionConfidence.None"/> when there was no dump to read.</summary>
    public AttributionConfidence Confidence => Dump?.Attribution.Confidence ?? AttributionConfidence.None;

    /// <summary>Whether this crashed rather than being a clean stop.</summary>
    public bool IsUnexpected => Kind is not IncidentKind.PlannedRestart;
}

/// <summary>The raw evidence, before it is strung into incidents.</summary>
/// <remarks>
/// <para>
/// Kept as its own record so the merging — unexpected stop to bug check to dump — is one pure
/// function that takes this and returns incidents, and can be tested without ever touching
/// the event log or the dump folder. <see cref="CrashEvidence.Empty"/> is what a machine that
/// never crashed looks like.
/// </para>
/// </remarks>
public sealed record CrashEvidence(
    IReadOnlyList<UnexpectedStop> UnexpectedStops,
    IReadOnlyList<BugCheckReport> BugCheckReports,
    IReadOnlyList<PlannedRestart> PlannedRestarts,
    IReadOnlyList<ParsedDump> Dumps)
{
    /// <summary>A machine with nothing in it at all — which is the good answer.</summary>
    public static CrashEvidence Empty => new(
        Array.Empty<UnexpectedStop>(),
        Array.Empty<BugCheckReport>(),
        Array.Empty<PlannedRestart>(),
        Array.Empty<ParsedDump>());
}
