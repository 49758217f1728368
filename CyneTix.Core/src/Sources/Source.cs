using System.ComponentModel;
using System.Diagnostics;

namespace CyneTix.Core.Sources;

/// <summary>
/// Wraps a source read so an optional subsystem can never fail the whole assessment —
/// it just answers <b>Unavailable</b> with a Reason a non-technical person can read.
/// Pure and platform-free: the caller supplies the <c>read</c> delegate, which
/// is what keeps the resilience rule unit-testable.
/// </summary>
public static class Source
{
    /// <summary>Reason used when the OS says we're not allowed to read a source.</summary>
    public const string NeedsAdmin = "Needs admin rights.";

    /// <summary>
    /// Run a source and never let an exception escape: any failure becomes a labelled
    /// <i>Unavailable</i> result, and the elapsed time is recorded either way.
    /// </summary>
    public static SourceResult<T> Run<T>(string id, Func<T> read) where T : class
    {
        // Started before the try so a failing read still reports how long it ran before throwing.
        var sw = Stopwatch.StartNew();
        try
        {
            // sw.Elapsed is read only after read() returns, so the time covers the whole read.
            return SourceResult<T>.Collected(id, read(), sw.Elapsed);
        }
        catch (Exception ex)
        {
            // Every exception lands here, cancellation included, so no read can fail the
            // assessment. The Reason from Describe is what WouldElevationHelp compares with
            // NeedsAdmin, so the admin label must stay that constant.
            return SourceResult<T>.Unavailable(id, Describe(ex), sw.Elapsed);
        }
    }

    /// <summary>
    /// Turn an exception into a label a non-technical person can read — never a stack
    /// trace, never a crash. Public so readers, and tests, share one vocabulary.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        UnauthorizedAccessException => NeedsAdmin,
        Win32Exception { NativeErrorCode: 5 } => NeedsAdmin,
        DirectoryNotFoundException or FileNotFoundException => "Not present on this PC.",
        TimeoutException => "Took too long, so it was skipped.",
        OperationCanceledException => "Took too long, so it was skipped.",
        _ => $"Couldn't be read ({ex.GetType().Name})."
    };

    /// <summary>
    /// True when elevation would plausibly change what we can read — so the report can say
    /// plainly that re-running as Administrator would give a fuller picture.
    /// </summary>
    public static bool WouldElevationHelp<T>(SourceResult<T> result) =>
        result.State != SourceState.Collected && result.Reason == NeedsAdmin;
}
