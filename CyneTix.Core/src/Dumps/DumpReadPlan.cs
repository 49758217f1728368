namespace CyneTix.Core.Dumps;

using System;

/// <summary>
/// How much of a dump to read.
///
/// A pure function of the type the header declares and the file's length, kept apart from
/// the OS read so the caps can be tested without a file.
///
/// Two caps, both to keep one file from costing too much. A dump with a triage block gets
/// the larger cap, which is what resolving a stack needs; any other dump is read only as
/// far as its header.
/// </summary>
public static class DumpReadPlan
{
    /// <summary>
    /// Bytes read from the start of the file regardless of kind: larger than any
    /// crash-dump header.
    /// </summary>
    public const int HeaderWindow = 12 * 1024;

    /// <summary>
    /// Most of a triage dump read.
    /// </summary>
    public const int MaxMinidumpBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Most of a dump without a triage block read.
    /// </summary>
    public const int MaxKernelDumpBytes = 64 * 1024;

    /// <summary>
    /// How many bytes to read: the cap for the dump's kind (never less than the header
    /// window), capped at the length of the file. Without a header the smaller cap applies.
    /// </summary>
    public static int BytesToRead(DumpHeader? header, long fileLength)
    {
        // A null header gets the smaller cap, since without a header there's no triage block to
        // read toward.
        var wanted = header != null && header.HasTriageBlock ? MaxMinidumpBytes : MaxKernelDumpBytes;
        // A negative length counts as zero, so the cast below can never see a negative value.
        var room = Math.Max(fileLength, 0L);
        // The header window is the floor of the cap, then the file length bounds it: a 5,000-byte
        // triage dump gives 5,000, and a 10 MB kernel dump gives 65,536.
        return (int)Math.Min(Math.Max(wanted, HeaderWindow), room);
    }
}
