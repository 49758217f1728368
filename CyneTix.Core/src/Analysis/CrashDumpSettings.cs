using System;
using System.Collections.Generic;

namespace CyneTix.Core.Analysis;

/// <summary>
/// The Windows crash-handling settings as read from the registry, with the plain readings the
/// checkup draws from them: whether dumps are on, whether the boot volume has a paging file to
/// write one into, and how large that paging file may grow.
///
/// A PC where crash saving is off never generates another dump however many times it crashes,
/// and a later scan sees "fewer crashes", not "dump capture was disabled".
/// </summary>
public sealed record CrashDumpSettings(
    int? CrashDumpEnabled,
    string MinidumpDirectory,
    string MemoryDumpPath,
    bool AutoReboot,
    int? MinidumpsKept,
    bool DriverVerifierOn,
    IReadOnlyList<string> PagingFiles = null,
    string DedicatedDumpFile = null,
    bool AlwaysKeepMemoryDump = false,
    string BootVolume = null)
{
    public bool DumpsAreOff => CrashDumpEnabled is 0;

    /// <summary>Complete, kernel or automatic memory dump.</summary>
    public bool WritesMemoryDump => CrashDumpEnabled is 1 or 2 or 7;

    /// <summary>Any setting under which Windows saves something on a crash.</summary>
    public bool DumpsAreOn => CrashDumpEnabled is 1 or 2 or 3 or 7;

    /// <summary>
    /// True when no paging file sits on the boot volume, false when one does, null when that
    /// can't be told (PagingFiles unread, a system-managed "?:" entry, or no known boot volume).
    /// </summary>
    public bool? PagefileMissingOnBootVolume
    {
        get
        {
            if (PagingFiles is null)
                return null;
            // An empty list means the paging file is switched off entirely, so no volume has one.
            if (PagingFiles.Count == 0)
                return true;

            var unsure = false;
            foreach (var entry in PagingFiles)
            {
                var path = PagefilePath(entry);
                // Blank entries carry no path and neither prove nor disprove anything.
                if (path.Length == 0)
                    continue;

                // A "?:" entry is system-managed with no fixed drive, so it can't prove the boot
                // volume has or lacks one.
                if (path.StartsWith('?'))
                    unsure = true;
                else if (BootVolume is null)
                    unsure = true;
                else if (path.StartsWith(BootVolume, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // With no match, true needs every entry checked; any unsure entry turns the answer
            // into null.
            return unsure ? null : true;
        }
    }

    public bool CannotWriteAnyDump =>
        DumpsAreOn &&
        PagefileMissingOnBootVolume == true &&
        string.IsNullOrWhiteSpace(DedicatedDumpFile);

    /// <summary>The maximum size in MB of the boot volume's paging file, when one is set.</summary>
    public int? PagefileMaxMb
    {
        get
        {
            if (PagingFiles is null)
                return null;

            foreach (var entry in PagingFiles)
            {
                var parts = entry.Split(' ').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                // An entry needs path, minimum and maximum; for "C:\pagefile.sys 1024 4096" the
                // last part gives 4096.
                if (parts.Length < 3)
                    continue;
                // Without a known boot volume, the first entry with a positive size is taken,
                // whichever drive it is on.
                if (BootVolume is not null && !parts[0].StartsWith(BootVolume, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A zero or unparsable maximum is skipped, so a system-managed "0 0" entry never
                // reports a cap.
                if (int.TryParse(parts[^1], out var mb) && mb > 0)
                    return mb;
            }

            return null;
        }
    }

    public string Describe() => CrashDumpEnabled switch
    {
        null => "unknown",
        0 => "off — Windows isn't saving crash details",
        1 => "complete memory dump",
        2 => "kernel memory dump",
        3 => "small memory dump (minidumps only)",
        7 => "automatic memory dump",
        _ => $"setting {CrashDumpEnabled}",
    };

    public string DescribePagefile() => PagingFiles switch
    {
        null => "unknown (couldn't read PagingFiles)",
        { Count: 0 } => "none — the pagefile is switched off",
        _ => string.Join("; ", PagingFiles),
    };

    private static string PagefilePath(string entry)
    {
        var trimmed = entry.Trim();
        var space = trimmed.IndexOf(' ');
        // The path ends at the first space, before the size fields.
        return space >= 0 ? trimmed.Substring(0, space) : trimmed;
    }
}
