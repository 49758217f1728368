/*
 * Source states, written to JSON as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace CyneTix.Core.Sources;

[JsonConverter(typeof(JsonStringEnumConverter<SourceState>))]
public enum SourceState
{
    Collected,
    Partial,
    Unavailable,
}
