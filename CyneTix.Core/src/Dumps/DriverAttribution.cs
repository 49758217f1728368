namespace CyneTix.Core.Dumps;

/// <summary>
/// Which driver a crash dump points at, how sure that is, and the lines that say why.
///
/// Only the triage block can name a driver: the driver whose range holds the instruction pointer
/// is named with High confidence, otherwise the first driver a stack slot falls in gets Medium.
/// Windows' own modules are never the one named (see <see cref="WindowsModules"/>).
/// </summary>
public sealed record DriverAttribution(
    LoadedDriver? Driver,
    AttributionConfidence Confidence,
    IReadOnlyList<string> Evidence)
{
    /// <summary>Resolves the attribution from a dump's triage recovery.</summary>
    public static DriverAttribution From(TriageDump triage)
    {
        var evidence = new List<string>();
        LoadedDriver? driver = null;
        var confidence = AttributionConfidence.None;

        if (triage.InstructionPointer is { } ip)
        {
            var owner = triage.Drivers.FirstOrDefault(d => d.Contains(ip));
            if (owner is null)
            {
                evidence.Add($"The crash address 0x{ip:X16} isn't inside any loaded driver.");
            }
            else if (WindowsModules.IsWindowsOwned(owner.Name))
            {
                evidence.Add($"The crash address 0x{ip:X16} is in {owner.Name} {Range(owner)}, which is part of Windows.");
            }
            else
            {
                driver = owner;
                confidence = AttributionConfidence.High;
                evidence.Add($"The crash address 0x{ip:X16} is in {owner.Name} {Range(owner)}.");
            }
        }

        if (driver is null)
        {
            foreach (var slot in triage.StackAddresses)
            {
                var owner = triage.Drivers.FirstOrDefault(d => d.Contains(slot) && !WindowsModules.IsWindowsOwned(d.Name));
                if (owner is null)
                {
                    continue;
                }

                driver = owner;
                confidence = AttributionConfidence.Medium;
                evidence.Add($"The stack holds 0x{slot:X16}, in {owner.Name} {Range(owner)}.");
                break;
            }
        }

        if (driver is null)
        {
            evidence.Add("No driver outside Windows could be placed at the crash.");
        }

        evidence.AddRange(triage.Problems);
        return new DriverAttribution(driver, confidence, evidence);
    }

    private static string Range(LoadedDriver driver) =>
        $"(0x{driver.ImageBase:X16}-0x{driver.ImageBase + driver.ImageSize:X16})";
}
