using System.Collections.Generic;

namespace CyneTix.Core.Analysis;

/// <summary>
/// A finding: Id, Confidence, Category, ClientSentence, TechSentence, Evidence, and how many
/// incidents it explains.
/// </summary>
public sealed record Finding(
    string Id,
    Confidence Confidence,
    FindingCategory Category,
    string ClientSentence,
    string TechSentence,
    IReadOnlyList<string> Evidence,
    int IncidentsExplained)
{
    /// <summary>Whether this finding names a cause rather than context or a gap in the evidence.</summary>
    public bool IsCause => Category is not (FindingCategory.Info or FindingCategory.Setup);
}
