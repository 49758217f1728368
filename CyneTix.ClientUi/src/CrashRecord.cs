/// <summary>
/// Immutable value holding a crash entry's timestamp string, summary text and count.
/// </summary>
internal sealed record CrashRecord(string Timestamp, string Summary, int Count);
