/*
 * Builds the plain-text form of a StabilityReport in one StringBuilder and returns it. The
 * client-facing part comes first: headline, client details, causes, other findings and a timeline
 * of incidents. A technical section follows with every finding and its evidence, blue screens,
 * dump settings and write failures, machine, run details and sources. Describe and Who turn one
 * incident into the short phrase used on each timeline line. Long lists are cut to fixed counts so
 * the text stays readable when pasted.
 */
using System.Text;
using CyneTix.Core.Analysis;
using CyneTix.Core.Dumps;

namespace CyneTix.Core.Report;

/// <summary>
/// The report as plain text, for anyone who would rather read it as an email.
///
/// People copy it into email clients and support tickets.
/// </summary>
public static class TextReport
{
  public static string Render(StabilityReport report)
  {
    var b = new StringBuilder();
    b.AppendLine("HARBORLINE PC SERVICE - PC STABILITY CHECKUP");
    b.AppendLine(new string('=', 62));
    b.AppendLine();
    b.AppendLine(report.Headline);
    b.AppendLine();

    var name = report.Client.NameAndCompany;
    if (name is not null) { b.AppendLine($"From: {name}"); }
    var said = report.Client.WhatHappened;
    if (said is not null) { b.AppendLine($"They said: {said}"); }
    // The blank line is written only if at least one client line came before it, so an empty
    // client block leaves no extra gap.
    if (report.Client.NameAndCompany is not null || report.Client.WhatHappened is not null)
    {
      b.AppendLine();
    }

    // Findings marked IsCause are the causes. Only the first three, in the order Findings holds
    // them, reach the client part, while the technical section below lists every finding.
    var findings = report.Findings.Where(f => f.IsCause).ToList();
    if (findings.Count > 0)
    {
      b.AppendLine("WHAT WE FOUND");
      foreach (var finding in findings.Take(3))
      {
        b.AppendLine($"  [{finding.Confidence}] {finding.ClientSentence}");
      }
      b.AppendLine();
    }

    var leads = report.Findings.Where(f => !f.IsCause).ToList();
    if (leads.Count > 0)
    {
      b.AppendLine("ALSO WORTH KNOWING");
      foreach (var lead in leads) { b.AppendLine($"  {lead.ClientSentence}"); }
      b.AppendLine();
    }

    // The plural "s" is dropped only for exactly one incident, so 0 gives "0 events" and 1 gives
    // "1 event".
    b.AppendLine($"TIMELINE ({report.Incidents.Count} event{(report.Incidents.Count == 1 ? "" : "s")}, newest first)");
    if (report.Incidents.Count == 0)
    {
      b.AppendLine("  Nothing unexpected in the period checked.");
    }
    // At most 25 incidents are listed. With 30 incidents, 25 lines are written and the check below
    // adds "... and 5 more".
    foreach (var incident in report.Incidents.Take(25))
    {
      var when = incident.TimeIsRestartNotCrash
        ? $"{incident.WhenUtc:yyyy-MM-dd HH:mm} (restart)"
        : $"{incident.WhenUtc:yyyy-MM-dd HH:mm}";
      // The date is 16 characters, or 26 with " (restart)". Padding to 28 keeps every description
      // starting in the same column.
      b.AppendLine($"  {when,-28} {Describe(incident)}");
    }
    if (report.Incidents.Count > 25)
    {
      b.AppendLine($"  ... and {report.Incidents.Count - 25} more");
    }
    b.AppendLine();

    // The technical part. Everything above is what gets shown first.
    b.AppendLine(new string('-', 62));
    b.AppendLine("FOR HARBORLINE PC SERVICE");
    b.AppendLine(new string('-', 62));
    b.AppendLine();
    foreach (var finding in report.Findings)
    {
      b.AppendLine($"  [{finding.Confidence}] {finding.Id}: {finding.TechSentence}");
      // Each finding shows no more than six evidence items.
      foreach (var item in finding.Evidence.Take(6)) { b.AppendLine($"      {item}"); }
      b.AppendLine();
    }

    var blueScreens = report.Incidents.Where(i => i.Kind == IncidentKind.BlueScreen).ToList();
    if (blueScreens.Count > 0)
    {
      b.AppendLine("  BLUE SCREENS");
      foreach (var bc in blueScreens.Take(20))
      {
        var who = bc.Driver is null ? "no driver named" : $"{bc.Driver.Name} ({bc.Confidence})";
        b.AppendLine($"    {bc.WhenUtc:yyyy-MM-dd HH:mm}  {bc.BugCheckCodeHex}  {who}");
        // Each parameter is written as "0x" followed by at least 16 uppercase hex digits,
        // zero-padded, and the parameters are joined with commas.
        b.AppendLine($"      parameters: {string.Join(", ", bc.BugCheckParameters.Select(p => "0x" + p.ToString("X16")))}");
      }
      b.AppendLine();
    }

    if (report.DumpSettings is { } dumps)
    {
      b.AppendLine("  CRASH DUMP SETTINGS");
      b.AppendLine($"    Saving: {dumps.Describe()}");
      b.AppendLine($"    Minidumps: {dumps.MinidumpDirectory}");
      if (dumps.MinidumpsKept is { } kept)
      {
        b.AppendLine($"    Kept: {kept}   <- older crashes lose their file; 'no dump' can mean recycled");
      }
      b.AppendLine($"    Auto-restart after a crash: {(dumps.AutoReboot ? "yes" : "no")}");
      b.AppendLine($"    Pagefile: {dumps.DescribePagefile()}");
      if (!string.IsNullOrWhiteSpace(dumps.DedicatedDumpFile))
      {
        b.AppendLine($"    Dedicated dump file: {dumps.DedicatedDumpFile}");
      }
      if (report.DumpWriteFailures is { Count: > 0 } failures)
      {
        var occasions = Events.DumpWriteFailure.Occasions(failures);
        // The extra clause appears only when there are more logged failures than occasions. For
        // example, 3 entries counted as 2 occasions give "2 time(s) in the window, logged 3
        // times".
        var logged = failures.Count > occasions
          ? $", logged {failures.Count} times"
          : "";
        b.AppendLine($"    Windows failed to write a dump: {occasions} time(s) in the window{logged}");
        // Only the six newest failures are listed, newest first.
        foreach (var f in failures.OrderByDescending(f => f.LoggedAtUtc).Take(6))
        {
          b.AppendLine($"      {f.LoggedAtUtc:u}  volmgr {f.EventId}: {f.Describe()}");
        }
      }
      if (dumps.CannotWriteAnyDump)
      {
        b.AppendLine("    ^^ no pagefile on the boot volume and no dedicated dump file: no dump can be written");
      }
      b.AppendLine();
    }

    b.AppendLine("  SYSTEM");
    b.AppendLine($"    {report.Machine.ComputerName}   {report.Machine.Manufacturer} {report.Machine.Model}");
    b.AppendLine($"    {report.Machine.WindowsEdition} {report.Machine.WindowsVersion} build {report.Machine.WindowsBuild} ({report.Machine.Architecture})");
    if (report.Machine.TotalMemoryGb is { } ram) { b.AppendLine($"    RAM {ram:0.#} GB"); }
    if (report.Machine.SystemDriveFreeGb is { } free)
    {
      // Below 15 GB the note is added. For example, 12.34 is printed as "Free space 12.3 GB"
      // followed by the warning.
      var low = free < 15 ? "   <- low; Windows discards crash dumps when space runs short" : "";
      b.AppendLine($"    Free space {free:0.#} GB{low}");
    }
    b.AppendLine();
    b.AppendLine("  RUN");
    b.AppendLine($"    {report.Run.StartedUtc:u}, took {report.Run.Duration.TotalSeconds:0.#}s, look-back {report.Run.LookbackDays} days");
    b.AppendLine($"    As {report.Run.Account}{(report.Run.Elevated ? " (administrator)" : " (standard user)")}");
    b.AppendLine($"    Tool {report.Run.ToolVersion}   Report {report.ReportId}");
    if (report.OldestEventUtc is { } oldest)
    {
      b.AppendLine($"    Oldest event available: {oldest:u}");
    }

    b.AppendLine();
    b.AppendLine("  SOURCES");
    foreach (var source in report.Sources)
    {
      // Any state other than Collected or Partial is shown in capitals as UNAVAILABLE.
      var state = source.State switch
      {
        Sources.SourceState.Collected => "ok",
        Sources.SourceState.Partial => "partial",
        _ => "UNAVAILABLE",
      };
      // Id and state are padded to fixed widths so the reasons line up in one column.
      b.AppendLine($"    {source.Id,-28} {state,-12} {source.Reason}");
    }

    return b.ToString();
  }

  private static string Describe(Incident incident)
  {
    // A blue screen adds its bug-check code in brackets only when one is present. Any kind not
    // listed here falls back to "Unexpected stop".
    return incident.Kind switch
    {
      IncidentKind.BlueScreen => "Windows stopped with an error" + (incident.BugCheckCodeHex is { } c ? $" ({c})" : ""),
      IncidentKind.PowerButtonHeld => "The power button was held down",
      IncidentKind.PowerLossOrHardFreeze => "Lost power or froze completely - nothing was recorded",
      IncidentKind.CrashDuringSleep => "Failed going to sleep or waking up",
      IncidentKind.PlannedRestart => $"Restart asked for by {Who(incident)}",
      IncidentKind.LiveKernelEvent => "A driver stopped responding and recovered",
      _ => "Unexpected stop",
    };
  }

  private static string Who(Incident incident)
  {
    // If Restart is null, or the requester is not one of the three listed, the phrase reads
    // "something".
    return incident.Restart?.RequestedBy switch
    {
      Events.RestartRequestedBy.WindowsUpdate => "Windows Update",
      Events.RestartRequestedBy.Person => "someone using the PC",
      Events.RestartRequestedBy.Program => "a program",
      _ => "something",
    };
  }
}
