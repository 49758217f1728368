/// <summary>
/// Holds search text, a crashes-only flag, optional day bounds and a source.
/// </summary>
public sealed record ReportFilter(string Text, bool CrashesOnly, int? FromDays, int? ToDays, string Source);
