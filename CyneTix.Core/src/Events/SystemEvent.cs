namespace CyneTix.Core.Events;

/// <summary>
/// One event, reduced to the few things the stability rules read.
/// </summary>
/// <remarks>
/// Fields may be named or positional, so nothing here assumes an <c>&lt;Event&gt;</c>
/// wrapper or a named data block.
/// </remarks>
public sealed record SystemEvent(
    string Provider,
    int EventId,
    DateTime TimeCreatedUtc,
    IReadOnlyList<EventField> Data)
{
    /// <summary>
    /// Value of the named data field, or null. Where more than one field shares a name,
    /// this returns the first.
    /// </summary>
    public string? Field(string name)
    {
        // Names compare ignoring case, so "Param1" and "param1" count as the same field.
        foreach (var f in Data)
            if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                return f.Value;
        // Positional fields carry an empty name and are never returned for a non-empty name.
        return null;
    }

    /// <summary>Value of the field at a position, or null if there are fewer fields.</summary>
    public string? At(int index)
        => index >= 0 && index < Data.Count ? Data[index].Value : null;

    /// <summary>True when the named field is present at all.</summary>
    public bool Has(string name) => Field(name) is not null;

    /// <summary>
    /// Decimal value of the named field, or null when it is missing or not a plain
    /// decimal number.
    /// </summary>
    public uint? Decimal(string name)
        => uint.TryParse(Field(name), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    /// <summary>
    /// Value of the named field read as hex, with or without a <c>0x</c> prefix.
    /// </summary>
    public ulong? Hex(string name) => ParseHex(Field(name));

    /// <summary>
    /// Value of the named field read as a flag. Accepts booleans, decimal and hex rather
    /// than trusting the declared type.
    /// </summary>
    public bool? Flag(string name)
    {
        // The named field is read once, so the boolean, decimal and hex attempts all see the same
        // text.
        var raw = Field(name);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // The tests run in order: boolean first, then decimal with no sign, spaces or separators,
        // then hex. So "10" is ten, not sixteen, and "0x1F" falls through to hex and gives true.
        if (bool.TryParse(raw, out var b)) return b;
        if (ulong.TryParse(raw, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return d != 0;
        // Plain hex with no prefix such as "ff" reaches this step only after the decimal parse has
        // failed, and gives true.
        if (ParseHex(raw) is { } h) return h != 0;
        return null;
    }

    /// <summary>Parses a hex value that may or may not carry a <c>0x</c> prefix.</summary>
    internal static ulong? ParseHex(string? text)
    {
        // The text is trimmed before the prefix check, so " 0x1A " reads as 26. "0x" alone leaves
        // an empty string and gives null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        return ulong.TryParse(
            t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t[2..] : t,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }
}
