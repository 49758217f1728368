/*
 * Checks the core library without touching the machine. Event-log XML is parsed and mapped into
 * crash evidence, built into incidents, and judged by the rules into findings and a headline.
 * Crash dump bytes are parsed and a driver attributed to them. The capture-fix plan, update
 * classification, the three report renderers, the mail request with its status and retry handling,
 * and launch-argument parsing are each pinned to exact values. Every scenario is dated relative to
 * one fixed instant, so the day offsets give the same incidents on each run.
 */
using System.Text.Json.Nodes;
using CyneTix.Core.Analysis;
using CyneTix.Core.Dumps;
using CyneTix.Core.Events;
using CyneTix.Core.Launch;
using CyneTix.Core.Report;
using CyneTix.Core.Send;
using Xunit;

namespace CyneTix.Tests;

public class CoreTests
{
    /// <summary>
    /// A fixed UTC instant rather than the clock, so every AddDays offset below lands in the same
    /// place against the 30-day look-back on each run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Dump capture is on, with CrashDumpEnabled 7 and 50 minidumps kept, going by how the other
    /// tests vary these positions. Being an expression-bodied property, each read builds a fresh
    /// record, so the with-copies below never reach another test.
    /// </summary>
    private static CrashDumpSettings DumpsOn => new(7, @"C:\Windows\Minidump", @"C:\Windows\MEMORY.DMP", true, 50, false);

    [Fact]
    public void System_log_records_become_incidents_findings_and_a_headline()
    {
        // Seven inputs, the last of them broken XML, which the parser drops, leaving six events.
        // The two records two days back are a stop with code 209, which is 0xD1, and the report
        // written a minute later; they are expected to merge into one blue screen. The three
        // code-0 stops at five, six and seven days back differ only in their extra fields.
        var xml = new[]
        {
            TestData.Event(KernelPower41.Provider, 41, Now.AddDays(-2), ("BugcheckCode", "209"),
                ("BugcheckParameter1", "0x1"), ("BugcheckParameter2", "0x2"), ("BugcheckParameter3", "0x3"), ("BugcheckParameter4", "0x4")),
            TestData.Event(BugCheck1001.Provider, 1001, Now.AddDays(-2).AddMinutes(1),
                ("param1", "0x000000d1 (0x0000000000000001, 0x0000000000000002, 0x0000000000000003, 0x0000000000000004)"),
                ("param2", @"C:\Windows\Minidump\120126-01.dmp")),
            TestData.Event(KernelPower41.Provider, 41, Now.AddDays(-5), ("BugcheckCode", "0"), ("SleepInProgress", "0")),
            TestData.Event(KernelPower41.Provider, 41, Now.AddDays(-6), ("BugcheckCode", "0")),
            TestData.Event(KernelPower41.Provider, 41, Now.AddDays(-7), ("BugcheckCode", "0"), ("LongPowerButtonPressDetected", "true")),
            TestData.Event(Shutdown1074.Provider, 1074, Now.AddDays(-3),
                ("param1", @"C:\Windows\servicing\TrustedInstaller.exe (PC-7)"), ("param5", "restart")),
            "<Event><System>not a record",
        };

        var events = EventXmlParser.ParseAll(xml);
        Assert.Equal(6, events.Count);
        // Each mapper runs over every event, and OfType keeps only the record type that mapper
        // produces, dropping nulls and anything else. The fourth list, parsed dumps, is empty
        // here.
        var evidence = new CrashEvidence(
            [.. events.Select(KernelPower41.Map).OfType<UnexpectedStop>()],
            [.. events.Select(BugCheck1001.Map).OfType<BugCheckReport>()],
            [.. events.Select(Shutdown1074.Map).OfType<PlannedRestart>()],
            []);
        var incidents = IncidentBuilder.Build(evidence);
        // DumpFolderReadable is set, yet the evidence holds no parsed dump for the blue screen;
        // this run expects that state to end in a dumps_failing finding.
        var context = new AnalysisContext(incidents, DumpsOn, null, 30, Now, DumpFolderReadable: true);
        var findings = Rules.Run(context);

        // Newest first. Six events make five incidents because the stop and its report merge. The
        // stop seven days back with the long power-button press is a kind of its own, and the
        // plain code-0 stops become power loss or hard freeze.
        Assert.Equal(
            [IncidentKind.BlueScreen, IncidentKind.PlannedRestart, IncidentKind.PowerLossOrHardFreeze, IncidentKind.PowerLossOrHardFreeze, IncidentKind.PowerButtonHeld],
            incidents.Select(i => i.Kind));
        Assert.Equal("0x000000D1", incidents[0].BugCheckCodeHex);
        Assert.Contains(incidents[0].Evidence, e => e.Contains("120126-01.dmp"));
        // The requester is read from the TrustedInstaller path in param1 of the 1074 record.
        Assert.Equal(RestartRequestedBy.WindowsUpdate, incidents[1].Restart!.RequestedBy);
        Assert.Equal(["power_button_held", "power_loss_or_freeze", "dumps_failing"], findings.Select(f => f.Id));
        // Two power-loss incidents earn only Possible confidence.
        Assert.Equal(Confidence.Possible, findings[1].Confidence);

        var headline = Rules.Headline(context, findings);
        // Four unexpected shutdowns: the five incidents less the planned restart.
        Assert.StartsWith("We found 4 unexpected shutdowns since", headline);
        Assert.Contains("someone held the power button", headline);

        // A codeless stop takes the code of the crash file matched to it by time.
        var header = new DumpHeader(0xD1, [1, 2, 3, 4], DumpKind.Triage, DumpArchitecture.X64, Now.AddDays(-6).AddHours(-1), 19045, 8);
        var dump = new ParsedDump("1.dmp", 1, Now, header, TriageDump.Empty(), new DriverAttribution(null, AttributionConfidence.None, []));
        // Worked case: the code-0 stop six days back, with a dump whose crash time is one hour
        // earlier, comes back as a single blue screen carrying code 0xD1 and the dump itself.
        var matched = Assert.Single(IncidentBuilder.Build(new CrashEvidence([KernelPower41.Map(events[3])!], [], [], [dump])));
        Assert.Equal((IncidentKind.BlueScreen, (uint?)0xD1, dump), (matched.Kind, matched.BugCheckCode, matched.Dump));
    }

    [Fact]
    public void Setup_and_info_findings_never_stand_in_for_a_cause()
    {
        // One blue screen with code 0x50, no dump and no driver, with dump capture turned off. The
        // oldest log record is only three days old against a 30-day look-back.
        var crash = new Incident(Now.AddDays(-1), IncidentKind.BlueScreen, true, 0x50, [], null, null, []);
        var context = new AnalysisContext([crash], DumpsOn with { CrashDumpEnabled = 0 }, Now.AddDays(-3), 30, Now);
        var findings = Rules.Run(context);

        // Both findings concern setup and log length, so neither counts as a cause, and the
        // headline falls back to saying there is no single cause.
        Assert.Equal(["dumps_off", "log_too_short"], findings.Select(f => f.Id));
        Assert.All(findings, f => Assert.False(f.IsCause));
        Assert.EndsWith("There isn't one clear cause, so ZalteNix should take a look.", Rules.Headline(context, findings));
    }

    [Fact]
    public void Graphics_stop_codes_and_drivers_are_told_apart_and_only_high_attribution_names_a_driver()
    {
        // Builds a blue screen the given number of days back. Its dump header has the given stop
        // code, and its attribution names the driver, or none, at the given confidence.
        Incident Crash(int day, uint code, string? driver, AttributionConfidence confidence)
        {
            var header = new DumpHeader(code, [0, 0, 0, 0], DumpKind.Triage, DumpArchitecture.X64, Now.AddDays(-day), 19045, 8);
            var attribution = new DriverAttribution(driver is null ? null : new LoadedDriver(driver, 0x1000, 0x100), confidence, []);
            var dump = new ParsedDump($"{day}.dmp", 1, Now, header, TriageDump.Empty(), attribution);
            return new Incident(Now.AddDays(-day), IncidentKind.BlueScreen, false, code, [0, 0, 0, 0], dump, null, []);
        }

        // 0x116 is in the built-in catalog under the graphics tag, so two such stops with no
        // driver named give a Strong graphics finding.
        var tdr = Rules.Run(new AnalysisContext([Crash(1, 0x116, null, AttributionConfidence.None), Crash(2, 0x116, null, AttributionConfidence.None)], DumpsOn, null, 30, Now));
        Assert.Equal(("graphics_trouble", FindingCategory.GraphicsDriver, Confidence.Strong), (tdr[0].Id, tdr[0].Category, tdr[0].Confidence));

        // Code 0x50 isn't in the catalog, so only the drivers count. Two of the three crashes name
        // the same display driver at High, which gives a repeated-driver finding filed under
        // graphics rather than device driver.
        var nvidia = Rules.Run(new AnalysisContext([Crash(1, 0x50, "nvlddmkm.sys", AttributionConfidence.High), Crash(2, 0x50, "nvlddmkm.sys", AttributionConfidence.High), Crash(3, 0x50, "acme.sys", AttributionConfidence.High)], DumpsOn, null, 30, Now));
        Assert.Equal(("same_driver_repeated", FindingCategory.GraphicsDriver, "2 of them point to the graphics driver."), (nvidia[0].Id, nvidia[0].Category, nvidia[0].ClientSentence));

        // Two drivers named once each: no driver finding, so the graphics stop code still counts.
        var twoDrivers = Rules.Run(new AnalysisContext([Crash(1, 0x116, "nvlddmkm.sys", AttributionConfidence.High), Crash(2, 0x50, "acme.sys", AttributionConfidence.High)], DumpsOn, null, 30, Now));
        Assert.Contains(twoDrivers, f => f.Id == "graphics_trouble");

        // The same driver named twice at Medium gives no driver finding of either category; only
        // High attribution names a driver.
        var medium = Rules.Run(new AnalysisContext([Crash(1, 0x50, "acme.sys", AttributionConfidence.Medium), Crash(2, 0x50, "acme.sys", AttributionConfidence.Medium)], DumpsOn, null, 30, Now));
        Assert.DoesNotContain(medium, f => f.Category is FindingCategory.DeviceDriver or FindingCategory.GraphicsDriver);
    }

    [Fact]
    public void A_crash_dump_made_here_is_parsed_and_its_driver_named()
    {
        var crashed = new DateTime(2026, 11, 30, 8, 0, 0, DateTimeKind.Utc);
        // Worked case: acme.sys spans 0xFFFFF80000100000 to 0xFFFFF80000110000, starting where
        // ntoskrnl.exe ends. The crash address sits 0x1234 into acme.sys.
        var file = TestData.TriageDump(0xD1, crashed, 0xFFFFF80000101234,
            [("ntoskrnl.exe", 0xFFFFF80000000000, 0x100000), ("acme.sys", 0xFFFFF80000100000, 0x10000)]);

        var header = KernelDumpHeaderParser.Parse(file);
        Assert.True(header.IsReadable);
        Assert.Equal((0xD1u, DumpKind.Triage, crashed, 19045u), (header.Header!.BugCheckCode, header.Header.Kind, header.Header.CrashedAtUtc!.Value, header.Header.OsBuild));
        // A triage dump is read whole. A kernel dump of 10,000,000 bytes is read only up to
        // MaxKernelDumpBytes.
        Assert.Equal(file.Length, DumpReadPlan.BytesToRead(header.Header, file.Length));
        Assert.Equal(DumpReadPlan.MaxKernelDumpBytes, DumpReadPlan.BytesToRead(header.Header with { Kind = DumpKind.Kernel }, 10_000_000));

        var triage = TriageDumpParser.Parse(file, header.Header);
        Assert.True(triage.IsComplete);
        // The driver list keeps each driver's full path alongside its name.
        Assert.Equal(@"\SystemRoot\system32\drivers\acme.sys", triage.Drivers[1].Path);

        var attribution = DriverAttribution.From(triage);
        Assert.Equal(("acme.sys", AttributionConfidence.High), (attribution.Driver!.Name, attribution.Confidence));
        // The first evidence line is the crash-address line, with the address written as 16 hex
        // digits.
        Assert.Contains("0xFFFFF80000101234", attribution.Evidence[0]);
        Assert.Contains("acme.sys", attribution.Evidence[0]);
    }

    [Fact]
    public void Windows_own_modules_are_passed_over_and_the_stack_gives_a_weaker_attribution()
    {
        (string, ulong, uint)[] drivers = [("ntoskrnl.exe", 0x10000, 0x10000), ("myfault.sys", 0x30000, 0x1000), ("acme.sys", 0x40000, 0x1000)];
        var crashed = new DateTime(2026, 11, 30, 8, 0, 0, DateTimeKind.Utc);

        // The triage parser needs the parsed header, so each file goes through both parsers.
        TriageDump Parse(byte[] file) => TriageDumpParser.Parse(file, KernelDumpHeaderParser.Parse(file).Header!);

        // Trace: the crash address 0x10010 lies in ntoskrnl.exe (0x10000-0x20000), which is
        // Windows' own, so the stack is walked. Slot 0 lies in no driver and 0x10020 lies in
        // ntoskrnl.exe again. 0x30010 lies in myfault.sys (0x30000-0x31000), which ends the walk
        // at Medium before 0x40010 in acme.sys is reached.
        var onStack = DriverAttribution.From(Parse(TestData.TriageDump(0xE2, crashed, 0x10010, drivers, 0, 0x10020, 0x30010, 0x40010)));
        Assert.Equal(("myfault.sys", AttributionConfidence.Medium), (onStack.Driver!.Name, onStack.Confidence));
        Assert.Contains("part of Windows", onStack.Evidence[0]);

        // With only a Windows slot on the stack, nothing outside Windows is found, so there is no
        // driver and confidence is None.
        var onlyWindows = DriverAttribution.From(Parse(TestData.TriageDump(0xE2, crashed, 0x10010, drivers, 0x10020)));
        Assert.Equal((null, AttributionConfidence.None), (onlyWindows.Driver, onlyWindows.Confidence));

        // Here the crash address 0x40010 would fall in acme.sys. After the one-byte change below,
        // the attribution names nothing, and its evidence says the dump has no driver list of its
        // own.
        var kernelDump = TestData.TriageDump(0xE2, crashed, 0x40010, drivers);
        kernelDump[0xF98] = 2;
        var noTriage = DriverAttribution.From(Parse(kernelDump));
        Assert.Equal((null, AttributionConfidence.None), (noTriage.Driver, noTriage.Confidence));
        Assert.Contains(noTriage.Evidence, e => e.Contains("doesn't carry its own driver list"));
    }

    [Fact]
    public void The_capture_fix_plans_both_writes_with_their_reasons()
    {
        // Capture is off and only five minidumps are kept, with no paging files listed.
        var settings = new CrashDumpSettings(0, @"C:\Windows\Minidump", "", true, 5, false, PagingFiles: [], BootVolume: "C:");
        var plan = CaptureFix.For(settings, windowsReportedFailedWrites: true);

        // Both registry writes are planned, each with its value: capture mode 7 and 50 minidumps.
        Assert.Equal([("CrashDumpEnabled", 7), ("MinidumpsCount", 50)], plan.Steps.Select(s => (s.ValueName, s.ProposedValue)));
        Assert.Equal(("keeping the last 5", "keeping the last 50"), (plan.Steps[1].Current, plan.Steps[1].Proposed));
        Assert.Contains("crash files before writing over the oldest", plan.Steps[1].Why);
        Assert.Equal(2, plan.StillNeedsATech.Count);
        // Null settings get the shared empty plan instance, not a new one.
        Assert.Same(CaptureFixPlan.Nothing, CaptureFix.For(null!));
    }

    /// <summary>
    /// Rows: the boot volume's entry gives its second size, 4096, whatever whitespace separates the
    /// fields. An entry on another volume gives no cap, and so does one with sizes 0 0.
    /// </summary>
    [Theory]
    [InlineData("C:\\pagefile.sys  1024\t 4096 ", "C:", 4096)]
    [InlineData("D:\\pagefile.sys 1024 4096", "C:", null)]
    [InlineData("C:\\pagefile.sys 0 0", "C:", null)]
    public void The_pagefile_cap_is_read_from_the_boot_volume_entry(string entry, string bootVolume, int? expected) =>
        Assert.Equal(expected, (DumpsOn with { PagingFiles = [entry], BootVolume = bootVolume }).PagefileMaxMb);

    /// <summary>
    /// The title alone decides the kind. A KB number anywhere in the title comes back upper-cased,
    /// so kb2267602 becomes KB2267602, and a title without one gives null.
    /// </summary>
    [Theory]
    [InlineData("2024-01 Cumulative Update for Windows 11 (KB5034123)", UpdateKind.WindowsQuality, "KB5034123")]
    [InlineData("Intel - Display - 31.0.101.4502", UpdateKind.Driver, null)]
    [InlineData("9NBLGGH4NNS1-Microsoft.DesktopAppInstaller", UpdateKind.StoreApp, null)]
    [InlineData("Security Intelligence Update for Microsoft Defender Antivirus - kb2267602", UpdateKind.DefenderDefinitions, "KB2267602")]
    public void Windows_update_events_are_classified_by_title(string title, UpdateKind kind, string? kb)
    {
        var update = WindowsUpdateEvents.Map(EventXmlParser.Parse(
            TestData.Event(WindowsUpdateEvents.Provider, WindowsUpdateEvents.Installed, Now, ("updateTitle", title)))!);
        Assert.Equal((kind, kb), (update!.Kind, update.Kb));
    }

    [Fact]
    public void The_reports_render_the_same_report_as_text_html_and_json()
    {
        // One shared sample report drives all three renderers, so the same content is checked in
        // each format.
        var report = SampleReport.Build();

        var text = TextReport.Render(report);
        Assert.Contains("From: Ann, Acme Ltd", text);
        // Plain text keeps the client's angle brackets as typed; the HTML below must escape them.
        Assert.Contains("They said: It froze <twice>", text);
        Assert.Contains("[Likely] It points to a device driver.", text);
        // Line endings are turned into CRLF first, so the heading-and-indent check holds whatever
        // Environment.NewLine is on the machine running it.
        Assert.Contains("ALSO WORTH KNOWING\r\n  Windows only kept records", text.Replace(Environment.NewLine, "\r\n"));
        Assert.Matches(@"System event log\s+ok", text);
        // Source rows are laid out in aligned columns, so the whitespace between name, state and
        // reason is matched loosely.
        Assert.Matches(@"Crash dump folder\s+UNAVAILABLE\s+Needs admin rights\.", text);

        var html = HtmlReport.Render(report);
        Assert.Contains("<th>They said</th><td>It froze &lt;twice&gt;</td>", html);
        Assert.Contains("<td class=\"ok\">Collected</td>", html);
        Assert.Contains("<p class=\"tech\">acme.sys attributed High.</p>", html);
        Assert.Contains("<h2>Crash dump settings</h2>", html);
        // The email body is the HTML report without its dump settings section.
        Assert.DoesNotContain("<h2>Crash dump settings</h2>", HtmlReport.RenderEmailBody(report));

        // The JSON uses snake_case keys and records which crash files went with it.
        var json = JsonNode.Parse(JsonReport.Render(report, new CrashFilesSent(true, ["112026-01.dmp"], [])))!;
        Assert.Equal("device_driver", (string)json["findings"]![0]!["category"]!);
        Assert.False((bool)json["findings"]![1]!["is_cause"]!);
        Assert.Equal("acme.sys", (string)json["incidents"]![0]!["driver"]!["file_name"]!);
        Assert.Equal("112026-01.dmp", (string)json["crash_files_sent"]!["included"]![0]!);
        Assert.Equal("unavailable", (string)json["envelope"]!["sources"]![1]!["status"]!);
        Assert.True((bool)json["summary"]!["elevation_would_add_more"]!);
        Assert.Equal("PC Stability Checkup: PC-7 - 1 unexpected shutdown, likely acme.sys", report.EmailSubject());
    }

    [Fact]
    public void The_sendmail_request_carries_the_message_and_its_attachments()
    {
        // The attachment bytes 1, 2, 3 go out base64-encoded as AQID.
        var json = GraphMail.BuildSendMailJson("tech@example.com", "Subject", "<p>Body</p>",
            [new MailAttachment("report.json", "application/json", [1, 2, 3])]);
        var message = JsonNode.Parse(json)!["message"]!;

        Assert.Equal("tech@example.com", (string)message["toRecipients"]![0]!["emailAddress"]!["address"]!);
        Assert.Equal("AQID", (string)message["attachments"]![0]!["contentBytes"]!);
        Assert.True(GraphMail.FitsInOneRequest(json));
        // One character over MaxRequestBytes no longer fits in one request.
        Assert.False(GraphMail.FitsInOneRequest(new string('x', GraphMail.MaxRequestBytes + 1)));
        // The mailbox is percent-escaped into the path, with @ becoming %40.
        Assert.Equal(new Uri("https://graph.microsoft.com/v1.0/users/a%40b.com/sendMail"), GraphMail.SendMailEndpoint("a@b.com"));
    }

    [Theory]
    [InlineData(401, SendFailureKind.AuthRejected)]
    [InlineData(503, SendFailureKind.Transport)]
    [InlineData(429, SendFailureKind.GraphRejected)]
    public void Sign_in_statuses_map_to_failures(int status, SendFailureKind kind)
    {
        // Each failed sign-in status gets the message MessageFor gives its kind. On this path 429
        // counts as a rejection, not a transport error.
        var outcome = SendOutcome.FromTokenStatus(status, "detail");
        Assert.Equal((false, kind, SendOutcome.MessageFor(kind)), (outcome.Sent, outcome.Failure, outcome.Message));
    }

    /// <summary>
    /// Only 202 counts as sent. 413 is singled out as too large, and 500 counts as a rejection.
    /// </summary>
    [Theory]
    [InlineData(202, true, SendFailureKind.None)]
    [InlineData(413, false, SendFailureKind.TooLarge)]
    [InlineData(500, false, SendFailureKind.GraphRejected)]
    public void Sendmail_statuses_map_to_outcomes(int status, bool sent, SendFailureKind kind) =>
        Assert.Equal((sent, kind), (SendOutcome.FromSendMailStatus(status, "").Sent, SendOutcome.FromSendMailStatus(status, "").Failure));

    /// <summary>
    /// Rows: a 429 with no Retry-After waits 2 seconds on attempt 1. A 503 asking for 60 seconds on
    /// attempt 2 is capped at 15. A 503 on attempt 3 gets no retry, and neither does any 500.
    /// </summary>
    [Theory]
    [InlineData(429, null, 1, 2.0)]
    [InlineData(503, 60.0, 2, 15.0)]
    [InlineData(503, null, 3, null)]
    [InlineData(500, null, 1, null)]
    public void Only_throttling_is_retried_and_the_wait_is_capped(int status, double? retryAfter, int attempt, double? seconds) =>
        Assert.Equal(seconds, GraphMail.RetryDelay(status, retryAfter is { } r ? TimeSpan.FromSeconds(r) : null, attempt)?.TotalSeconds);

    [Fact]
    public void The_elevated_arguments_parse_back_to_the_same_launch()
    {
        // Turning the launch into elevated arguments and parsing them back keeps the 90-day
        // look-back and sets the elevated flag.
        var launch = new LaunchOptions(false, 90);
        Assert.Equal(new LaunchOptions(true, 90), LaunchOptions.Parse(launch.ToElevatedArguments().Split(' ')));
        // The mixed-case flag is still recognised. With 14 followed by a bare --lookback, the
        // result is still a 30-day look-back.
        Assert.Equal(new LaunchOptions(true, 30), LaunchOptions.Parse(["--Elevated", "--lookback", "14", "--lookback"]));
    }
}
