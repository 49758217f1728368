namespace CyneTix.Core.Dumps;

using System;
using System.Collections.Generic;

/// <summary>
/// The pieces of a crash dump's header the plain-English report needs.
///
/// Every field is copied straight out of the file, so everything here is only as true as
/// the file: the report shows what's there rather than checking it back.
/// </summary>
public sealed record DumpHeader(
    uint BugCheckCode,
    IReadOnlyList<ulong> BugCheckParameters,
    DumpKind Kind,
    DumpArchitecture Architecture,
    DateTime? CrashedAtUtc,
    uint OsBuild,
    uint NumberOfProcessors)
{
    /// <summary>
    /// The code as the report prints it (<c>0x0000009F</c>) — one width and one case
    /// everywhere, so two reports never show the same code two ways.
    /// </summary>
    public string BugCheckCodeHex => "0x" + BugCheckCode.ToString("X8");

    /// <summary>
    /// Whether the dump carries a triage block, and so resolved which driver was on the
    /// stack — the one thing in the file that can name the driver directly instead of
    /// through a module list. Decided by the dump kind the header records.
    /// </summary>
    public bool HasTriageBlock => Kind == DumpKind.Triage;
}
