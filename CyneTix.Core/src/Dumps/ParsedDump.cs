namespace CyneTix.Core.Dumps;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One parsed crash dump: the file, its header, its triage recovery when it has one, and
/// the attribution resolved from those.
/// </summary>
public sealed record ParsedDump(
    string Path,
    long SizeBytes,
    DateTime FileWrittenUtc,
    DumpHeader Header,
    TriageDump Triage,
    DriverAttribution Attribution)
{
    /// <summary>
    /// Path here means the record's property; the full System.IO name is needed to reach the static
    /// class.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>When the dump says the machine stopped, or <c>null</c> when it does not say.</summary>
    public DateTime? CrashedAtUtc => Header.CrashedAtUtc;

    /// <summary>
    /// Whether this dump carries the same bug check code and the same parameters as
    /// another: the signature that "is it the same problem" rests on.
    /// </summary>
    public bool Matches(uint code, IReadOnlyList<ulong> parameters)
    {
        // A count mismatch returns false before the loop, so the index can never run past either
        // list.
        if (Header.BugCheckCode != code || parameters.Count != Header.BugCheckParameters.Count)
        {
            return false;
        }

        // All parameters must agree, not just the code: two crashes with the same code but
        // different parameters count as different problems.
        for (var i = 0; i < parameters.Count; i++)
        {
            if (parameters[i] != Header.BugCheckParameters[i])
            {
                return false;
            }
        }

        return true;
    }
}
