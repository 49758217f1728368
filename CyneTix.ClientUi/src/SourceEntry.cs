/*
 * Pairs a source name and description with its SourceState and detail text.
 */
using CyneTix.Core.Sources;

public sealed record SourceEntry(string Name, string Description, SourceState State, string Detail);
