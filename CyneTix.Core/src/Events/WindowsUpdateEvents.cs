using System.Text.RegularExpressions;

namespace CyneTix.Core.Events;

/// <summary>
/// The Windows Update client events: 19 for an install, 20 for a failure.
/// </summary>
/// <remarks>
/// Deliberately a separate reader from the Setup channel, so that the two are not
/// collapsed into one "update happened" signal in the report.
/// </remarks>
public static class WindowsUpdateEvents
{
    /// <summary>The provider that owns both ids below.</summary>
    public const string Provider = "Microsoft-Windows-WindowsUpdateClient";

    /// <summary>19 — a software update was installed successfully.</summary>
    public const int Installed = 19;

    /// <summary>20 — a software update failed to install.</summary>
    public const int Failed = 20;

    /// <summary>True when an event is a 19 or 20 from this provider.</summary>
    public static bool Matches(SystemEvent e)
        => e.EventId is Installed or Failed
           && string.Equals(e.Provider, Provider, StringComparison.OrdinalIgnoreCase);

    /// <summary>Maps a 19 or 20 event, or returns null if it is something else.</summary>
    public static WindowsUpdateEvent? Map(SystemEvent e)
    {
        // A title is required: an event without updateTitle gives null rather than an untitled
        // record.
        if (!Matches(e)) return null;

        var title = e.Field("updateTitle")?.Trim();
        if (string.IsNullOrEmpty(title)) return null;

        // Only the first KB number in the title is kept, for example "KB5034441", and it is
        // upper-cased.
        var kb = KbNumber.Match(title);

        return new WindowsUpdateEvent(
            WhenUtc: e.TimeCreatedUtc,
            Succeeded: e.EventId == Installed,
            Title: title,
            Kind: Classify(title),
            Kb: kb.Success ? kb.Value.ToUpperInvariant() : null,
            // A success carries no error code. Keep errorCode for failures and nothing else.
            ErrorCode: e.EventId == Failed ? e.Field("errorCode")?.Trim() : null);
    }

    /// <summary>Classifies a title as one of the kinds the product describes distinctly.</summary>
    public static UpdateKind Classify(string title)
    {
        // Defender signatures and the Defender platform are told apart by the names
        // their titles carry.
        if (title.Contains("Security Intelligence Update", StringComparison.OrdinalIgnoreCase))
            return UpdateKind.DefenderDefinitions;

        // Definitions are tested first, so a title naming both goes to DefenderDefinitions.
        if (title.Contains("antimalware platform", StringComparison.OrdinalIgnoreCase))
            return UpdateKind.DefenderPlatform;

        // The store pattern has no IgnoreCase. It needs exactly twelve upper-case letters or
        // digits, then a dash and a non-space character.
        if (StoreTitle.IsMatch(title))
            return UpdateKind.StoreApp;

        // Drivers before quality: the driver titles are the only ones carrying a driver
        // version as a bare dotted number, and testing this first keeps the order explicit.
        if (DriverTitle.IsMatch(title))
            return UpdateKind.Driver;

        // A dated title ("2024-01 ... Update") or a named servicing family counts as quality, but
        // only after the store and driver tests have let it through.
        if (QualityTitle.IsMatch(title))
            return UpdateKind.WindowsQuality;

        // Anything not recognised lands here, and CanAffectStability treats Other as able to
        // matter.
        return UpdateKind.Other;
    }

    /// <summary>
    /// The word boundaries keep KB numbers that are part of a longer token out. Six to eight digits
    /// are accepted.
    /// </summary>
    private static readonly Regex KbNumber = new(@"\bKB\d{6,8}\b", RegexOptions.IgnoreCase);

    private static readonly Regex StoreTitle = new(@"^[0-9A-Z]{12}-\S");

    /// <summary>
    /// The date part is anchored to the start of the title. The other alternatives may appear
    /// anywhere in it.
    /// </summary>
    private static readonly Regex QualityTitle = new(
        @"^\d{4}-\d{2} .*\bUpdate\b|Cumulative Update|Servicing Stack Update|\.NET Framework|Feature update to Windows|Security Update for Windows",
        RegexOptions.IgnoreCase);

    // Two distinct shapes: "<host> - <Category> - <version>" and a title that simply
    // names Driver, or Firmware, with "Update". A title with dash-separated segments but
    // no dotted version is kept out by the version anchor.
    private static readonly Regex DriverTitle = new(
        @"^[^-]+ - [A-Za-z][^-]* - \d+(\.\d+)+\s*$|\b(Driver|Firmware)\b.*\bUpdate\b",
        RegexOptions.IgnoreCase);
}
