using System.Collections.Generic;

/// <summary>
/// One System-log read: its name, the log source, its purpose as shown to the user, and the event
/// IDs it reads.
/// </summary>
public sealed record DumpFileInfo(string Name, string Source, string Purpose, IReadOnlyList<int> EventIds);
