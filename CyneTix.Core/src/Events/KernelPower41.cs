namespace CyneTix.Core.Events;

/// <summary>
/// Kernel-Power 41 is the machine's own account of booting without having shut down,
/// read here by its named fields.
/// </summary>
public static class KernelPower41
{
    public const string Provider = "Microsoft-Windows-Kernel-Power";
    public const int EventId = 41;

    public static bool Matches(SystemEvent e)
        => e.EventId == EventId && string.Equals(e.Provider, Provider, StringComparison.OrdinalIgnoreCase);

    public static UnexpectedStop? Map(SystemEvent e)
    {
        if (!Matches(e)) return null;

        // A BugCheck field that is absent or 0 is the overwhelmingly common case —
        // most unexpected shutdowns have no bugcheck, and the field reads 0 rather
        // than going null.
        var code = e.Decimal("BugcheckCode");
        // Both absent and 0 become null, which makes a null code the test for "no blue screen"
        // further down.
        if (code == 0) code = null;

        var parameters = new List<ulong>();
        for (var i = 1; i <= 4; i++)
            parameters.Add(e.Hex($"BugcheckParameter{i}") ?? 0);

        var (kind, evidence) = Classify(e, code);
        return new UnexpectedStop(e.TimeCreatedUtc, kind, code, parameters, evidence);
    }

    private static (UnexpectedStopKind Kind, string? Evidence) Classify(SystemEvent e, uint? code)
    {
        // A bugcheck makes it a blue screen no matter what else is in the record.
        if (code is not null)
            return (UnexpectedStopKind.BlueScreen, null);

        // Checked ahead of sleep, so a held power button wins even when sleep was also in
        // progress.
        var held = PowerButtonHeld(e);
        if (held is not null)
            return (UnexpectedStopKind.PowerButtonHeld, held);

        var sleep = e.Decimal("SleepInProgress");
        // Sleep counts when either the numeric value is positive or the flag reads true, since the
        // field may come back as either form.
        if (sleep is > 0 || e.Flag("SleepInProgress") == true)
            return (UnexpectedStopKind.DuringSleep, null);

        // Anything left over, with no bugcheck, no button and no sleep, is put down to power loss
        // or a hard freeze.
        return (UnexpectedStopKind.PowerLossOrHardFreeze, null);
    }

    /// <summary>
    /// Null when there's nothing to say; otherwise the name of the field that shows
    /// the power button was held.
    /// </summary>
    private static string? PowerButtonHeld(SystemEvent e)
    {
        if (e.Flag("LongPowerButtonPressDetected") == true)
            return "LongPowerButtonPressDetected";

        // The field is there and not set, so the button wasn't held.
        if (e.Has("LongPowerButtonPressDetected"))
            return null;

        // The hex reading is tried first; the decimal reading is only used when the hex one gives
        // nothing.
        var timestamp = e.Hex("PowerButtonTimestamp") ?? e.Decimal("PowerButtonTimestamp");
        // Catches both null and zero, so a missing timestamp and a zero timestamp are treated
        // alike.
        if (timestamp is not > 0)
            return null;

        // An older build without the field: a nonzero timestamp is the only hint, so it
        // comes with that caveat attached rather than asserted as verified.
        return "PowerButtonTimestamp (older build, no LongPowerButtonPressDetected)";
    }
}
