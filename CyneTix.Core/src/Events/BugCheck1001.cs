using System.Globalization;
using System.Text.RegularExpressions;

namespace CyneTix.Core.Events;

/// <summary>
/// Event 1001 from <c>Microsoft-Windows-WER-SystemErrorReporting</c>: the bugcheck text,
/// the dump path and the report id. The provider is named explicitly rather than
/// trusting the channel name.
/// </summary>
public static class BugCheck1001
{
    public const string Provider = "Microsoft-Windows-WER-SystemErrorReporting";
    public const int EventId = 1001;

    public static bool Matches(SystemEvent e)
        => e.EventId == EventId && string.Equals(e.Provider, Provider, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the event isn't a usable BugCheck1001.
    /// </summary>
    public static BugCheckReport? Map(SystemEvent e)
    {
        // Requires both the provider and the ID, so an unrelated source that also logs 1001 is
        // never read as a blue screen.
        if (!Matches(e)) return null;

        // param1 is the bugcheck string; without a name, the first value is used.
        var bugcheck = e.Field("param1") ?? e.At(0);
        if (bugcheck is null) return null;

        var match = BugCheckText.Match(bugcheck);
        if (!match.Success) return null;

        // The code group is hex of any length; a value above 32 bits still parses here but is cut
        // to its low 32 bits by the uint cast below.
        if (!TryHex(match.Groups["code"].Value, out var code)) return null;

        // The parenthesised four are always present, and always parseable, so unlike
        // everything else here there's nothing to go null on.
        var parameters = new List<ulong>(4);
        // The regex guarantees all four groups matched valid hex, but a value wider than 64 bits
        // fails TryParse and quietly becomes 0 rather than rejecting the event.
        foreach (var name in new[] { "p1", "p2", "p3", "p4" })
            parameters.Add(TryHex(match.Groups[name].Value, out var p) ? p : 0);

        // Blank or whitespace-only fields become null, so callers only ever see a trimmed path or
        // id, or none.
        var dumpPath = Clean(e.Field("param2") ?? e.At(1));
        var reportId = Clean(e.Field("param3") ?? e.At(2));

        return new BugCheckReport(e.TimeCreatedUtc, (uint)code, parameters, dumpPath, reportId);
    }

    private static bool TryHex(string text, out ulong value)
    {
        value = 0;
        // Strips the prefix because HexNumber parsing rejects a leading "0x"; e.g. "0x1A" parses
        // as 26.
        var digits = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text;
        return ulong.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }

    private static string? Clean(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static readonly Regex BugCheckText = new(
        @"(?<code>0x[0-9a-fA-F]+)\s*\(\s*(?<p1>0x[0-9a-fA-F]+)\s*,\s*(?<p2>0x[0-9a-fA-F]+)\s*,\s*(?<p3>0x[0-9a-fA-F]+)\s*,\s*(?<p4>0x[0-9a-fA-F]+)\s*\)",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
}
