using System.Text.Json.Serialization;

namespace CyneTix.Core.Dumps;

/// <summary>Kind of dump, as given by the dump file's header.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DumpKind>))]
public enum DumpKind
{
    Unknown,
    Full,
    Kernel,
    /// <summary>
    /// Triage is pinned to 4, so no member has the value 3. BitmapFull and BitmapKernel follow as 5
    /// and 6. A header value of 3 casts to an unnamed value.
    /// </summary>
    Triage = 4,
    BitmapFull,
    BitmapKernel,
}

/// <summary>Processor architecture of a dump, numbered by PE machine type.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DumpArchitecture>))]
public enum DumpArchitecture
{
    /// <summary>
    /// Values equal the PE machine types, so a header field casts directly. Any value not listed is
    /// not a named member, and 0 is the default.
    /// </summary>
    Unsupported = 0,

    /// <summary>x64 (AMD64) — PE machine type 0x8664.</summary>
    X64 = 0x8664,

    /// <summary>ARM64 (AArch64) — PE machine type 0xAA64.</summary>
    Arm64 = 0xAA64,
}

/// <summary>How certain we are about the driver credited as the culprit.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AttributionConfidence>))]
public enum AttributionConfidence
{
    None,
    Medium,
    High,
}
