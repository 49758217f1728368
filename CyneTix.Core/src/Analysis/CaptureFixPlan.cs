namespace CyneTix.Core.Analysis;

/// <summary>
/// One change to Windows' registry to make it keep the crash information it would
/// otherwise throw away: the value, what it is now, what it should become, and why.
/// </summary>
public sealed record CaptureFixStep(
    string ValueName,
    int ProposedValue,
    string Current,
    string Proposed,
    string Why
);

/// <summary>
/// The registry changes that would make Windows keep fuller crash information,
/// together with whatever still needs a person to do.
/// </summary>
public sealed record CaptureFixPlan(
    IReadOnlyList<CaptureFixStep> Steps,
    IReadOnlyList<string> StillNeedsATech
)
{
    /// <summary>
    /// A shared plan with no steps and nothing for a person to do, for when no change is needed.
    /// </summary>
    public static CaptureFixPlan Nothing { get; } = new([], []);

    /// <summary>
    /// A plan can have no steps and still need a person; check IncompleteWithoutATech as well
    /// before calling it done.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;

    /// <summary>True when the fix lists things that need a person anyway.</summary>
    public bool IncompleteWithoutATech => StillNeedsATech.Count > 0;
}
