/*
 * Builds the inputs the tests feed to the code under test. Event renders one System-log record as
 * namespaced XML, and TriageDump fills a fixed 32 KiB array with a little-endian 64-bit triage
 * dump through the U32 and U64 helpers. NewFolder makes a unique temp folder, and RepoRoot finds
 * the folder that holds stubs/wevtutil. SampleReport assembles a finished StabilityReport around
 * one fixed crash time.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;
using CyneTix.Core.Analysis;
using CyneTix.Core.Dumps;
using CyneTix.Core.Report;
using CyneTix.Core.Sources;

namespace CyneTix.Tests;

/// <summary>Inputs the tests make: System-log records, crash dumps and the machine stand-ins.</summary>
internal static class TestData
{
    /// <summary>
    /// Every element is created in this namespace, as in wevtutil's output.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>One &lt;Event&gt; record as wevtutil prints it; a field with no name is positional.</summary>
    public static string Event(string provider, int id, DateTime utc, params (string? Name, string Value)[] data) =>
        new XElement(Ns + "Event",
            new XElement(Ns + "System",
                new XElement(Ns + "Provider", new XAttribute("Name", provider)),
                new XElement(Ns + "EventID", id),
                new XElement(Ns + "TimeCreated", new XAttribute("SystemTime", utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")))),
            new XElement(Ns + "EventData", data.Select(d => new XElement(Ns + "Data",
                d.Name is null ? null : new XAttribute("Name", d.Name), d.Value)))).ToString();

    /// <summary>
    /// A 64-bit kernel triage dump: the header, then the triage block with the context record's
    /// instruction pointer, the driver list and its string pool, and the stack.
    /// </summary>
    public static byte[] TriageDump(uint code, DateTime crashedUtc, ulong instructionPointer,
        (string Name, ulong Base, uint Size)[] drivers, params ulong[] stack)
    {
        // These are fixed offsets into the 0x8000-byte file. Driver entries of 0x90 bytes fit 49
        // times between 0x2400 and 0x4000. The stack region holds 1024 values before the end of
        // the file, and writing past the end throws.
        const int context = 0x2100, list = 0x2400, pool = 0x4000, stackAt = 0x6000;
        var file = new byte[0x8000];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(file, 0);
        U32(file, 0x0C, 19045);
        U32(file, 0x30, 0x8664);
        U32(file, 0x34, 8);
        U32(file, 0x38, code);
        // Four bug-check parameters, 1 to 4, matching the values SampleReport uses.
        for (var i = 0; i < 4; i++) U64(file, 0x40 + i * 8, (ulong)(i + 1));
        U32(file, 0xF98, 4);
        // Stored as a FILETIME count of 100-ns ticks since 1601 UTC.
        U64(file, 0xFA8, (ulong)crashedUtc.ToFileTimeUtc());

        // The triage block starts at 0x2000, and its fields hold the offsets of the other regions.
        U32(file, 0x2000 + 0x0C, context);
        // In the x64 context record, the instruction pointer sits at 0xF8.
        U64(file, context + 0xF8, instructionPointer);
        U32(file, 0x2000 + 0x28, stackAt);
        // The size is in bytes: three stack values give 24.
        U32(file, 0x2000 + 0x2C, (uint)stack.Length * 8);
        for (var i = 0; i < stack.Length; i++) U64(file, stackAt + i * 8, stack[i]);
        U32(file, 0x2000 + 0x30, list);
        U32(file, 0x2000 + 0x34, (uint)drivers.Length);
        var next = pool;
        for (var i = 0; i < drivers.Length; i++)
        {
            // Each entry's first field points at its name in the pool, with the base at +0x38 and
            // the size at +0x48.
            var entry = list + i * 0x90;
            U64(file, entry, (ulong)next);
            U64(file, entry + 0x38, drivers[i].Base);
            U32(file, entry + 0x48, drivers[i].Size);
            var name = @"\SystemRoot\system32\drivers\" + drivers[i].Name;
            // A name is a 32-bit character count followed by UTF-16LE characters with no
            // terminator. For example, acme.sys becomes a 37-character path taking 78 bytes, so
            // the next name starts at 0x404E.
            U32(file, next, (uint)name.Length);
            Encoding.Unicode.GetBytes(name).CopyTo(file, next + 4);
            next += 4 + name.Length * 2;
        }
        return file;
    }

    /// <summary>
    /// AsSpan throws if the offset lies past the array, and the write throws if fewer than 4 bytes
    /// remain.
    /// </summary>
    private static void U32(byte[] file, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(offset), value);

    private static void U64(byte[] file, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(offset), value);

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string NewFolder()
    {
        // A 32-hex-digit GUID makes each call's folder unique, and nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "cynetix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The repository's root, found by walking up from the test assembly.</summary>
    public static string RepoRoot()
    {
        // Walking past the filesystem root leaves dir null, and the next check then throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "wevtutil"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// Returns fixed values, except for a fresh report Guid on each call.
/// </summary>
internal static class SampleReport
{
    /// <summary>A small finished report: one blue screen blamed on a driver, a setup gap, a client note.</summary>
    public static StabilityReport Build()
    {
        var crashed = new DateTime(2026, 11, 20, 9, 30, 0, DateTimeKind.Utc);
        var header = new DumpHeader(0xD1, [1, 2, 3, 4], DumpKind.Triage,
            DumpArchitecture.X64, crashed, 19045, 8);
        // A base of 0x1000 and a size of 0x1000 cover addresses 0x1000 to 0x1FFF.
        var driver = new LoadedDriver("acme.sys", 0x1000, 0x1000);
        var dump = new ParsedDump(@"C:\Windows\Minidump\112026-01.dmp", 4096, crashed, header,
            TriageDump.Empty(),
            new DriverAttribution(driver, AttributionConfidence.High, ["in acme.sys"]));
        var incident = new Incident(crashed, IncidentKind.BlueScreen, false,
            0xD1, [1, 2, 3, 4], dump, null, ["Crash file 112026-01.dmp"]);
        // The report and the run are both dated one day after the crash.
        return new StabilityReport(
            Guid.NewGuid(), crashed.AddDays(1), "UTC",
            new MachineInfo("PC-7", "pc-7.local", "Acme", "Box <1>", "", "", "", "Windows 11 Pro", "23H2", "22631", "X64", 120.5, 16),
            new RunInfo(@"ACME\ann", false, 30, crashed.AddDays(1), TimeSpan.FromSeconds(3), "1.0.0.0"),
            new ClientNote("Ann, Acme Ltd", "It froze <twice>"),
            "We found 1 unexpected shutdown since 22 October 2026.",
            [
                new Finding("single_driver_once", Confidence.Likely,
                    FindingCategory.DeviceDriver, "It points to a device driver.", "acme.sys attributed High.", ["e1"], 1),
                new Finding("log_too_short", Confidence.Strong,
                    FindingCategory.Info, "Windows only kept records back to May.", "Oldest entry.", [], 0),
            ],
            [incident],
            new CrashDumpSettings(3, @"C:\Windows\Minidump", @"C:\Windows\MEMORY.DMP", true, 5, false),
            null,
            [
                new SourceReport("System event log", SourceState.Collected, null, 12),
                new SourceReport("Crash dump folder", SourceState.Unavailable, "Needs admin rights.", 1),
            ]);
    }
}
