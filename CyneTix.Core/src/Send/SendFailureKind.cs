using System.Text.Json.Serialization;

namespace CyneTix.Core.Send;

/// <summary>Why a send attempt ended the way it did.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SendFailureKind>))]
public enum SendFailureKind
{
    /// <summary>
    /// None is 0, so default(SendFailureKind) means no failure.
    /// </summary>
    None,
    NotConfigured,
    NoNetwork,
    AuthRejected,
    GraphRejected,
    TooLarge,
    Timeout,
    Unexpected,
    /// <summary>The service was reached but answered with a server error.</summary>
    Transport,
}
