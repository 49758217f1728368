namespace CyneTix.Core.Dumps;

using System.Buffers.Binary;
using System.Text;

public sealed record TriageDump(
    IReadOnlyList<LoadedDriver> Drivers,
    IReadOnlyList<LoadedDriver> UnloadedDrivers,
    ulong? InstructionPointer,
    IReadOnlyList<ulong> StackAddresses,
    IReadOnlyList<string> Problems
)
{
    /// <summary>
    /// A dump that yields nothing still carries at least one reason, so it never reads as complete.
    /// </summary>
    public static TriageDump Empty(params string[] problems) =>
        new([], [], null, [], problems);

    /// <summary>
    /// Complete means nothing was reported missing or cut short, not that drivers were found.
    /// </summary>
    public bool IsComplete => Problems.Count == 0;
}

/// <summary>
/// Reads the triage section of a dump: the list of drivers that were loaded when
/// the system stopped, which is what turns a stop code into a name.
///
/// Complete and kernel memory dumps don't carry that section, and neither do
/// their bitmap variants. They still name the stop code and its parameters, so
/// they are still useful on their own; they just can't say which driver was
/// involved.
/// </summary>
public static class TriageDumpParser
{
    /// <summary>
    /// The layout of the part of a dump that is about the crash itself, as
    /// opposed to the memory that was captured along with it.
    ///
    /// The block's fields are measured from <see cref="BlockStart"/>, a driver
    /// entry's fields from the start of that entry, and the instruction pointer
    /// from the start of the context record.
    /// </summary>
    public static class TriageLayout
    {
        /// <summary>The part of the file the rest are measured from: exactly two pages in.</summary>
        public const int BlockStart = 0x2000;

        public const int ServicePackBuild = 0;
        public const int SizeOfDump = 0x04;
        public const int ValidOffset = 0x08;
        public const int ContextOffset = 0x0C;
        public const int ExceptionOffset = 0x10;
        public const int MmOffset = 0x14;
        public const int UnloadedDriversOffset = 0x18;
        public const int PrcbOffset = 0x1C;
        public const int ProcessOffset = 0x20;
        public const int ThreadOffset = 0x24;
        public const int CallStackOffset = 0x28;
        public const int SizeOfCallStack = 0x2C;
        public const int DriverListOffset = 0x30;
        public const int DriverCount = 0x34;
        public const int StringPoolOffset = 0x38;
        public const int StringPoolSize = 0x3C;
        public const int BrokenDriverOffset = 0x40;
        public const int TriageOptions = 0x44;
        public const int TopOfStack = 0x48;
        public const int MinimumSize = 0x50;

        public const int DriverEntrySize = 0x90;
        public const int DriverEntryNameOffset = 0x00;
        public const int DriverEntryDllBase = 0x38;
        public const int DriverEntrySizeOfImage = 0x48;

        /// <summary>How many bytes a pooled string's length takes up.</summary>
        public const int StringLengthSize = 4;

        /// <summary>The context record: just the instruction pointer is read here.</summary>
        public const int ContextRip = 0xF8;
    }

    public const int MaximumDrivers = 2048;

    private const uint UnloadedDriverBugcheck = 0xCE;

    public static TriageDump Parse(ReadOnlySpan<byte> bytes, DumpHeader header)
    {
        if (!header.HasTriageBlock)
        {
            return TriageDump.Empty(
                $"This is {Describe(header.Kind)} dump, which doesn't carry its own driver list. "
                + "Only the stop code and its parameters could be read."
            );
        }

        var block = TriageLayout.BlockStart;
        if (bytes.Length < block + TriageLayout.MinimumSize)
        {
            return TriageDump.Empty("The crash dump was cut short before its driver list.");
        }

        // Fields in the block are read relative to this slice, but every offset stored in it is
        // measured from the start of the file, so the helpers below are given both.
        var triage = bytes[block..];
        var problems = new List<string>();

        // Each reader adds its own problems and returns what it could get, so one damaged section
        // never stops the others from being read.
        var drivers = ReadDrivers(bytes, triage, problems);
        var unloaded = ReadUnloadedDrivers(bytes, triage, header, problems);
        var instructionPointer = ReadInstructionPointer(bytes, triage, header, problems);
        var stack = ReadStack(bytes, triage, problems);

        return new TriageDump(drivers, unloaded, instructionPointer, stack, problems);
    }

    private static List<LoadedDriver> ReadDrivers(
        ReadOnlySpan<byte> file,
        ReadOnlySpan<byte> block,
        List<string> problems
    )
    {
        var drivers = new List<LoadedDriver>();
        var count = U32(block, TriageLayout.DriverCount);
        var listOffset = U32(block, TriageLayout.DriverListOffset);

        if (count == 0 || listOffset == 0)
        {
            return drivers;
        }

        // A corrupt count would otherwise drive millions of reads; capping it keeps the loop
        // bounded while still reading as many entries as can be believed.
        if (count > MaximumDrivers)
        {
            problems.Add(
                $"The crash dump claims {count} drivers, which isn't believable; "
                    + $"only the first {MaximumDrivers} were read."
            );
            count = MaximumDrivers;
        }

        var skipped = 0;
        for (uint i = 0; i < count; i++)
        {
            // Widened to long so a large list offset plus an index times 0x90 can't wrap a uint;
            // Fits then rejects it. For example, entry 3 of a list at 0x3000 starts at 0x3000 + 3
            // * 0x90 = 0x31B0.
            var offset = listOffset + (long)i * TriageLayout.DriverEntrySize;
            if (!Fits(file, offset, TriageLayout.DriverEntrySize))
            {
                problems.Add(
                    $"The driver list ran past the end of what was read after {drivers.Count} of {count} drivers."
                );
                break;
            }

            var entry = file[(int)offset..];
            var imageBase = U64(entry, TriageLayout.DriverEntryDllBase);
            var imageSize = U32(entry, TriageLayout.DriverEntrySizeOfImage);
            var path = ReadPooledString(file, U64(entry, TriageLayout.DriverEntryNameOffset));

            // An imageSize of zero gives a range that can hold no address.
            if (path is null || imageSize == 0)
            {
                // An entry without a readable name or an address range has
                // nothing to match anything against.
                skipped++;
                continue;
            }

            drivers.Add(LoadedDriver.FromPath(path, imageBase, imageSize));
        }

        if (skipped > 0)
        {
            // Skipped entries are counted against the capped count, not the count the dump
            // claimed.
            problems.Add($"{skipped} of {count} driver entries couldn't be read and were left out.");
        }

        return drivers;
    }

    private static List<LoadedDriver> ReadUnloadedDrivers(
        ReadOnlySpan<byte> file,
        ReadOnlySpan<byte> block,
        DumpHeader header,
        List<string> problems
    )
    {
        var unloaded = new List<LoadedDriver>();
        var offset = U32(block, TriageLayout.UnloadedDriversOffset);
        // Only the offset's presence is checked; the list itself is never read here, so this
        // always returns an empty list.
        if (offset == 0 || !Fits(file, offset, 1))
        {
            return unloaded;
        }

        if (header.BugCheckCode == UnloadedDriverBugcheck)
        {
            // This stop code blames a driver that has already been unloaded.
            // That list is stored differently from the loaded one, so it is
            // reported rather than half-read.
            problems.Add(
                "This stop code blames a driver that had already unloaded, "
                    + "and reading that list isn't supported yet."
            );
        }

        return unloaded;
    }

    private static ulong? ReadInstructionPointer(
        ReadOnlySpan<byte> file,
        ReadOnlySpan<byte> block,
        DumpHeader header,
        List<string> problems
    )
    {
        if (header.Architecture != DumpArchitecture.X64)
        {
            problems.Add("This PC isn't a 64-bit Intel or AMD one, so the crash location couldn't be read.");
            return null;
        }

        var offset = U32(block, TriageLayout.ContextOffset);
        // The whole context record up to and including the 8-byte instruction pointer must lie
        // inside the file, not just its start.
        if (offset == 0 || !Fits(file, offset, TriageLayout.ContextRip + 8))
        {
            problems.Add("The crash dump's processor state wasn't in the part of the file that was read.");
            return null;
        }

        var rip = U64(file[(int)offset..], TriageLayout.ContextRip);
        // A zero instruction pointer is treated as not captured rather than as address zero.
        return rip == 0 ? null : rip;
    }

    /// <summary>
    /// The kernel stack as it was captured, one 8-byte slot at a time. Zeros are
    /// kept in the list deliberately: they are real slots.
    /// </summary>
    private static List<ulong> ReadStack(
        ReadOnlySpan<byte> file,
        ReadOnlySpan<byte> block,
        List<string> problems
    )
    {
        var addresses = new List<ulong>();
        var offset = U32(block, TriageLayout.CallStackOffset);
        var length = U32(block, TriageLayout.SizeOfCallStack);
        if (offset == 0 || length == 0)
        {
            return addresses;
        }

        if (!Fits(file, offset, length))
        {
            // Fits has already failed with a non-zero offset, so this is either negative or
            // shorter than length; below 8 there isn't a single whole slot.
            var available = file.Length - offset;
            if (available < 8)
            {
                problems.Add("The crash dump's call stack wasn't in the part of the file that was read.");
                return addresses;
            }

            problems.Add("Only part of the crash dump's call stack was read.");
            length = (uint)available;
        }

        // A trailing partial slot is dropped: a length of 0x1F keeps 0x18 bytes, which is three
        // addresses.
        var stack = file.Slice((int)offset, (int)(length - (length % 8)));
        for (var i = 0; i + 8 <= stack.Length; i += 8)
        {
            addresses.Add(BinaryPrimitives.ReadUInt64LittleEndian(stack[i..]));
        }

        return addresses;
    }

    /// <summary>
    /// Reads a name out of the dump's string pool.
    ///
    /// A string in the pool is stored as its length in characters — two bytes
    /// each — then the characters. There is no offset in an entry, only that
    /// length: the text starts where the length ends.
    /// </summary>
    private static string? ReadPooledString(ReadOnlySpan<byte> file, ulong offset)
    {
        // The offset is a 64-bit value from the file; checking it as a long before the int cast
        // keeps a huge value from wrapping into a valid-looking index.
        if (offset == 0 || !Fits(file, (long)offset, TriageLayout.StringLengthSize))
        {
            return null;
        }

        var length = U32(file[(int)offset..], 0);
        // A length of 512 characters caps the read at 1024 bytes, so a garbage length can't pull
        // in a large part of the file.
        if (length == 0 || length > 512)
        {
            return null;
        }

        var start = (long)offset + TriageLayout.StringLengthSize;
        var byteLength = (long)length * 2;
        if (!Fits(file, start, byteLength))
        {
            return null;
        }

        // Trailing NULs are trimmed so a padded name still matches by file name; a name that is
        // only NULs or spaces counts as unreadable.
        var text = Encoding.Unicode.GetString(file.Slice((int)start, (int)byteLength)).TrimEnd('\0');
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Both halves are longs, so the sum can't overflow for any offset or length read from a uint.
    /// </summary>
    private static bool Fits(ReadOnlySpan<byte> file, long offset, long length) =>
        offset >= 0 && length >= 0 && offset + length <= file.Length;

    private static uint U32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);

    private static ulong U64(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(bytes[offset..]);

    private static string Describe(DumpKind kind) =>
        kind switch
        {
            DumpKind.Full or DumpKind.BitmapFull => "a complete memory",
            DumpKind.Kernel or DumpKind.BitmapKernel => "a kernel memory",
            _ => "an unrecognised kind of",
        };
}
