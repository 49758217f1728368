namespace CyneTix.Core.Analysis;

/// <summary>One stop code the catalog knows: its name and the tags the rules group it by.</summary>
public sealed record BugcheckEntry(uint Code, string Name, IReadOnlyList<string> Tags)
{
    /// <summary>Whether this stop code carries the tag, ignoring case.</summary>
    public bool IsIn(string tag) => Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The stop codes the rules interpret, by code. A code the catalog doesn't hold has no entry, so
/// it never counts towards any tag.
/// </summary>
public sealed class BugcheckCatalog
{
    private readonly Dictionary<uint, BugcheckEntry> m_entries;

    public BugcheckCatalog(IEnumerable<BugcheckEntry> entries) =>
        m_entries = entries.ToDictionary(e => e.Code);

    /// <summary>
    /// The built-in catalog: the stop codes raised by the display driver and its scheduler, which
    /// the rules read as "graphics".
    /// </summary>
    public static BugcheckCatalog Default { get; } = new(
    [
        new(0x10E, "VIDEO_MEMORY_MANAGEMENT_INTERNAL", ["graphics"]),
        new(0x113, "VIDEO_DXGKRNL_FATAL_ERROR", ["graphics"]),
        new(0x116, "VIDEO_TDR_FAILURE", ["graphics"]),
        new(0x117, "VIDEO_TDR_TIMEOUT_DETECTED", ["graphics"]),
        new(0x119, "VIDEO_SCHEDULER_INTERNAL_ERROR", ["graphics"]),
        new(0x141, "VIDEO_ENGINE_TIMEOUT_DETECTED", ["graphics"]),
        new(0x1A8, "VIDEO_DWMINIT_TIMEOUT_FALLBACK_BDD", ["graphics"]),
    ]);

    /// <summary>The entry for a stop code, or null when the catalog doesn't hold it.</summary>
    public BugcheckEntry? Find(uint code) => m_entries.TryGetValue(code, out var entry) ? entry : null;
}
