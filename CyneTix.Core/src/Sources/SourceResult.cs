namespace CyneTix.Core.Sources;

/// <summary>
/// What every diagnostic source returns to the assessment. Instead of throwing and
/// hoping someone catches it, a source always answers <b>Unavailable</b> with a
/// <b>Reason</b> a non-technical person can read — and the assessment carries on.
///
/// Pure data over one generic payload, so assessments can be tested with
/// hand-built results.
/// </summary>
public sealed record SourceResult<T>(
    string Id,
    SourceState State,
    T Value,
    string? Reason,
    TimeSpan Duration)
{
    /// <summary>
    /// True when there is data worth assessing — including a <i>Partial</i> read, which is
    /// still useful. Only a total <i>Unavailable</i> yields nothing to assess.
    /// </summary>
    public bool HasValue => State != SourceState.Unavailable && Value is not null;

    public static SourceResult<T> Collected(string id, T value, TimeSpan duration) =>
        new(id, SourceState.Collected, value, null, duration);

    public static SourceResult<T> Partial(string id, T value, string reason, TimeSpan duration) =>
        new(id, SourceState.Partial, value, reason, duration);

    public static SourceResult<T> Unavailable(string id, string reason, TimeSpan duration = default) =>
        new(id, SourceState.Unavailable, default!, reason, duration);
}
