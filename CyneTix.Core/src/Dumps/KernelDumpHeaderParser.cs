namespace CyneTix.Core.Dumps;

using System;
using System.Buffers.Binary;
using System.Text;

/// <summary>
/// Reads the header of a kernel crash dump — the <c>PAGE...</c> file Windows writes next
/// to a bug check — into a <see cref="DumpHeaderResult"/>.
///
/// The fields come from <see cref="BinaryPrimitives"/> little-endian reads rather than
/// <see cref="BitConverter"/>, which reads the host's byte order.
/// <para>
/// Total over arbitrary input: a file that isn't a dump, a short one, or one with a
/// damaged header becomes a plain reason in the result rather than an exception.
/// </para>
/// </summary>
public static class KernelDumpHeaderParser
{
    /// <summary>
    /// Compared as four ASCII characters read at fixed offsets, so both constants must stay exactly
    /// four characters long.
    /// </summary>
    private const string ExpectedSignature = "PAGE";
    private const string ExpectedValidDump = "DU64";

    /// <summary>
    /// The offsets this parser reads in the 64-bit dump header, named once.
    /// </summary>
    private static class Offset
    {
        public const int Signature = 0x00;
        public const int ValidDump = 0x04;
        // The version words come straight after; the second one carries the build
        // number (19045/22621/26100) the report shows.
        public const int MajorVersion = 0x08;
        /// <summary>
        /// The build is read from this word, not from MajorVersion.
        /// </summary>
        public const int MinorVersion = 0x0C;
        public const int MachineImageType = 0x30;
        public const int NumberProcessors = 0x34;
        public const int BugCheckCode = 0x38;
        public const int BugCheckParameters = 0x40;
        /// <summary>
        /// DumpType and SystemTime lie deepest in the header, which is why MinimumBytes is measured
        /// to the end of SystemTime.
        /// </summary>
        public const int DumpType = 0xF98;
        public const int SystemTime = 0xFA8;
    }

    /// <summary>The fewest bytes a 64-bit kernel dump header can be: through the system time.</summary>
    public const int MinimumBytes = Offset.SystemTime + sizeof(long);

    /// <summary>The full size of the 64-bit dump header.</summary>
    public const int HeaderSize = 0x2000;

    /// <summary>
    /// Parses a dump's first bytes.
    /// </summary>
    public static DumpHeaderResult Parse(ReadOnlySpan<byte> bytes)
    {
        // Every fixed-offset read below falls before the end of SystemTime, so this one check
        // keeps every Slice in range.
        if (bytes.Length < MinimumBytes)
        {
            return DumpHeaderResult.Unreadable(
                $"The file is too short to be a crash dump ({bytes.Length} bytes read, " +
                $"{MinimumBytes} needed).");
        }

        // Bytes outside ASCII decode to '?', so a file that only looks like the signature still
        // fails the comparison.
        if (Ascii(bytes, Offset.Signature) != ExpectedSignature)
        {
            return DumpHeaderResult.Unreadable("This file isn't a Windows crash dump.");
        }

        var valid = Ascii(bytes, Offset.ValidDump);
        // Only the 64-bit layout matches the offsets above; reading any other layout with them
        // would give wrong values.
        if (valid != ExpectedValidDump)
        {
            // "DUMP" is the 32-bit header layout; everything after it is laid out
            // differently, so the honest statement is the one about the layout.
            return valid == "DUMP"
                ? DumpHeaderResult.Unreadable(
                    "This is a 32-bit crash dump, which this tool doesn't read.")
                : DumpHeaderResult.Unreadable("This crash dump's header is damaged or incomplete.");
        }

        // The code and all four parameters are what everything else keys on.
        var parameters = new ulong[4];
        for (var i = 0; i < parameters.Length; i++)
        {
            // The parameters are consecutive 8-byte words: 0x40, 0x48, 0x50, 0x58.
            parameters[i] = ReadU64(bytes, Offset.BugCheckParameters + (i * 8));
        }

        return DumpHeaderResult.Readable(new DumpHeader(
            BugCheckCode: ReadU32(bytes, Offset.BugCheckCode),
            BugCheckParameters: parameters,
            Kind: KindOf(ReadU32(bytes, Offset.DumpType)),
            Architecture: ArchitectureOf(ReadU32(bytes, Offset.MachineImageType)),
            CrashedAtUtc: TimeOf(BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(Offset.SystemTime))),
            OsBuild: ReadU32(bytes, Offset.MinorVersion),
            NumberOfProcessors: ReadU32(bytes, Offset.NumberProcessors)));
    }

    private static string Ascii(ReadOnlySpan<byte> bytes, int offset) =>
        Encoding.ASCII.GetString(bytes.Slice(offset, sizeof(uint)));

    private static uint ReadU32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset));

    private static ulong ReadU64(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(offset));

    /// <summary>
    /// Any value not listed becomes Unknown, which HasTriageBlock treats like every other
    /// non-triage kind.
    /// </summary>
    private static DumpKind KindOf(uint value) => value switch
    {
        1 => DumpKind.Full,
        2 => DumpKind.Kernel,
        4 => DumpKind.Triage,
        5 => DumpKind.BitmapFull,
        6 => DumpKind.BitmapKernel,
        _ => DumpKind.Unknown,
    };

    /// <summary>
    /// These are PE machine types; anything else is reported as Unsupported instead of being
    /// rejected.
    /// </summary>
    private static DumpArchitecture ArchitectureOf(uint value) => value switch
    {
        0x8664 => DumpArchitecture.X64,
        0xAA64 => DumpArchitecture.Arm64,
        _ => DumpArchitecture.Unsupported,
    };

    /// <summary>
    /// Converts the Windows FILETIME the header stores. Zero means the kernel never wrote
    /// one, and an implausible value (anything before 2000, which no machine running this
    /// can have) stays absent rather than rendering a date from 1601.
    /// </summary>
    private static DateTime? TimeOf(long fileTime)
    {
        // Zero and negative values both mean no time, and a negative one would otherwise throw
        // below.
        if (fileTime <= 0)
        {
            return null;
        }

        // FromFileTimeUtc throws on values past DateTime.MaxValue, and a damaged header can hold
        // any 64 bits.
        try
        {
            var time = DateTime.FromFileTimeUtc(fileTime);
            return time.Year >= 2000 ? time : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
