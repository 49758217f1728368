/*
 * Immutable records that hold a report's data: the machine, the run, a client's note, which crash
 * files were sent, and how each gather source ended, whose state type comes from the Sources
 * namespace.
 */
using CyneTix.Core.Sources;

namespace CyneTix.Core.Report;

/// <summary>
/// Free drive space and total memory are nullable, so an absent figure stays distinct from zero.
/// </summary>
public sealed record MachineInfo(
    string ComputerName, string DnsHostName, string Manufacturer, string Model,
    string SerialNumber, string SmbiosUuid, string Chassis,
    string WindowsEdition, string WindowsVersion, string WindowsBuild, string Architecture,
    double? SystemDriveFreeGb, double? TotalMemoryGb);

public sealed record RunInfo(
    string Account, bool Elevated, int LookbackDays,
    DateTime StartedUtc, TimeSpan Duration, string ToolVersion);

/// <summary>
/// Either part of the note may be null.
/// </summary>
public sealed record ClientNote(string? NameAndCompany, string? WhatHappened);

public sealed record CrashFilesSent(
    bool BoxTicked, IReadOnlyList<string> Included, IReadOnlyList<string> LeftOut);

/// <summary>
/// One gather step: what it was, and whether it worked.
/// </summary>
public sealed record SourceReport(
    string Id, SourceState State, string? Reason, int Milliseconds);
