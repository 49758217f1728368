using System.Text.Json.Serialization;

namespace CyneTix.Core.Analysis;

/// <summary>How strongly a finding is supported.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Confidence>))]
public enum Confidence
{
    /// <summary>
    /// Possible is 0, so default(Confidence) is the weakest level. The converter writes member
    /// names to JSON, so renaming one changes saved output.
    /// </summary>
    Possible,
    Likely,
    Strong,
}

/// <summary>Plain-English category of a finding.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<FindingCategory>))]
public enum FindingCategory
{
    DeviceDriver,
    GraphicsDriver,
    Storage,
    Memory,
    Hardware,
    Power,
    WindowsUpdate,
    Setup,
    Info,
    Unclear,
}

/// <summary>What kind of stop a bundle describes.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<IncidentKind>))]
public enum IncidentKind
{
    BlueScreen,
    PowerButtonHeld,
    PowerLossOrHardFreeze,
    CrashDuringSleep,
    PlannedRestart,
    LiveKernelEvent,
}
