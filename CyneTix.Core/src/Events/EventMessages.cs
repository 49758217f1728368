using System.Text.Json.Serialization;

namespace CyneTix.Core.Events;

/// <summary>The kinds of unexpected stop Windows records.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<UnexpectedStopKind>))]
public enum UnexpectedStopKind
{
    /// <summary>
    /// Written to JSON by name, so renaming a member changes the serialized text even though its
    /// number stays the same.
    /// </summary>
    BlueScreen,
    PowerButtonHeld,
    DuringSleep,
    PowerLossOrHardFreeze,
}

/// <summary>Why Windows restarted, per its own code.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RestartRequestedBy>))]
public enum RestartRequestedBy
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown.
    /// </summary>
    Unknown,
    WindowsUpdate,
    Person,
    Program,
}

/// <summary>Grouping of installed updates by family.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<UpdateKind>))]
public enum UpdateKind
{
    WindowsQuality,
    Driver,
    DefenderDefinitions,
    DefenderPlatform,
    StoreApp,
    Other,
}
