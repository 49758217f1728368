namespace CyneTix.Core.Report;

/// <summary>
/// The one place machine identity is normalised, so every consumer of a serial or UUID agrees
/// about what counts as an absent value.
/// </summary>
public static class MachineIdentity
{
    // Placeholders shipped by firmware that nobody filled in.
    static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "To Be Filled By O.E.M.",
        "Default string",
        "System Serial Number",
        "System Product Name",
        "System manufacturer",
        "Not Applicable",
        "Not Specified",
        "None",
        "N/A",
        "0",
        "00000000",
        "0123456789",
        "123456789",
        "Chassis Serial Number",
        "Base Board Serial Number",
        "OEM",
        "O.E.M.",
        "xxxxxxxxxx"
    };

    /// <summary>A serial that identifies a machine, or null when there is no identity to speak of.</summary>
    public static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();

        // Matching ignores case, so "none" and "NONE" are rejected the same as "None". Values are
        // trimmed before they are looked up.
        if (string.IsNullOrEmpty(trimmed) || Placeholders.Contains(trimmed))
        {
            return null;
        }

        // A value that is not a placeholder is returned trimmed but otherwise unchanged.
        return trimmed;
    }

    /// <summary>
    /// An SMBIOS UUID that identifies a machine, or null. Upper-case hyphenated form.
    /// </summary>
    /// <remarks>
    /// All-zero and all-F UUIDs identify no machine, so neither is returned.
    /// </remarks>
    public static string? NormalizeUuid(string? value)
    {
        // Anything Guid.TryParse rejects, including null and blank input, counts as no identity.
        if (!Guid.TryParse(value?.Trim(), out var parsed))
        {
            return null;
        }

        // Formatting the parsed value as upper-case "D" means braced, lower-case and hyphen-free
        // inputs for the same UUID all compare equal downstream.
        var canonical = parsed.ToString("D").ToUpperInvariant();
        var digits    = canonical.Replace("-", "");

        // Hyphens are removed before the check so that only the 32 hex digits are tested for being
        // all zeros or all F.
        return digits.All(c => c == '0') || digits.All(c => c == 'F') ? null : canonical;
    }
}
