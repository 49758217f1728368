namespace CyneTix.Core.Dumps;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Either a dump's header, or a plain reason there isn't one.
///
/// A sentence rather than an exception, because the caller shows it in the report as-is:
/// having to translate "the file does not begin with the expected signature" into words a
/// reader can act on would be the same translation in every place that does it.
/// </summary>
public sealed record DumpHeaderResult(DumpHeader? Header, string? Problem)
{
    /// <summary><c>true</c> when there's a header to report on.</summary>
    [MemberNotNullWhen(true, nameof(Header))]
    public bool IsReadable => Header != null;

    /// <summary>
    /// Exactly one of the two fields is set: Readable never carries a problem and Unreadable never
    /// carries a header, so IsReadable alone decides which to show.
    /// </summary>
    public static DumpHeaderResult Readable(DumpHeader header) => new(header, null);
    public static DumpHeaderResult Unreadable(string problem) => new(null, problem);
}
