/*
 * Runs the program's own jobs against this machine's registry, a file of event XML and local HTTP
 * endpoints. The jobs covered are the full checkup, writing the capture fix, sends that stop
 * before a message goes out, the result screen's copy and save buttons, and the choice of crash
 * files to attach. The static constructor points the process at a fresh registry folder and at the
 * stubs folder's wevtutil before any test runs. Each test then clears or writes the keys it reads,
 * reaches private form methods by reflection, or steers sending by rewriting the app's
 * configuration file.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Xml.Linq;
using CyneTix.Core.Analysis;
using CyneTix.Core.Dumps;
using CyneTix.Core.Events;
using CyneTix.Core.Launch;
using CyneTix.Core.Report;
using CyneTix.Core.Send;
using CyneTix.Core.Sources;
using Microsoft.Win32;
using Xunit;

namespace CyneTix.Tests;

/// <summary>
/// Tests in this collection run one at a time because they change process-wide environment
/// variables, registry keys, the configuration file and the clipboard.
/// </summary>
[CollectionDefinition("machine", DisableParallelization = true)]
public class MachineCollection
{
}

/// <summary>
/// The program's own jobs, on this machine's stand-ins for Windows: Mono's file registry in a
/// folder of the tests' own, and the wevtutil stand-in from stubs/ on PATH.
/// </summary>
[Collection("machine")]
public class ProgramTests
{
    /// <summary>
    /// Registry.SetValue takes a full key name that starts with the hive, while the LocalMachine
    /// calls take the path under it; the two constants serve those two forms.
    /// </summary>
    private const string Hklm = @"HKEY_LOCAL_MACHINE\";
    private const string CrashControl = @"SYSTEM\CurrentControlSet\Control\CrashControl";

    /// <summary>
    /// Runs once, before the class's first test. A new registry folder means no keys are left from
    /// earlier runs. Putting the stubs folder at the front of PATH makes its wevtutil the one found
    /// first, and SystemDrive is fixed at C:.
    /// </summary>
    static ProgramTests()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TestData.NewFolder());
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(TestData.RepoRoot(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SystemDrive", "C:");
    }

    /// <summary>
    /// Deleting the whole subtree, without failing when it's absent, leaves each test a key holding
    /// only the values it writes itself.
    /// </summary>
    private static void ClearKey(string key) => Registry.LocalMachine.DeleteSubKeyTree(key, throwOnMissingSubKey: false);

    [Fact]
    public async Task The_checkup_reads_this_PC_and_builds_the_report()
    {
        // Event times hang off the real clock because the checkup itself runs here rather than
        // being handed a fixed instant.
        var now = DateTime.UtcNow;
        var events = TestData.NewFolder();
        var dumps = Path.Combine(events, "Minidump");
        Directory.CreateDirectory(dumps);
        File.WriteAllText(Path.Combine(events, "system.xml"), string.Concat(
            TestData.Event(KernelPower41.Provider, 41, now.AddDays(-2), ("BugcheckCode", "209"),
                ("BugcheckParameter1", "0x1"), ("BugcheckParameter2", "0x2"), ("BugcheckParameter3", "0x3"), ("BugcheckParameter4", "0x4")),
            TestData.Event(KernelPower41.Provider, 41, now.AddDays(-5), ("BugcheckCode", "0")),
            TestData.Event(KernelPower41.Provider, 41, now.AddDays(-6), ("BugcheckCode", "0")),
            TestData.Event(Shutdown1074.Provider, 1074, now.AddDays(-3), ("param1", "TrustedInstaller.exe"), ("param5", "restart")),
            TestData.Event(KernelPower41.Provider, 41, now.AddDays(-40), ("BugcheckCode", "0"))));
        // The events file is passed on through WEVTUTIL_EVENTS, which is set before the checkup
        // runs.
        Environment.SetEnvironmentVariable("WEVTUTIL_EVENTS", Path.Combine(events, "system.xml"));
        // The dump is timed one minute before the stop two days back so it can be matched to that
        // blue screen. Its crash address lies 0x1234 into acme.sys.
        File.WriteAllBytes(Path.Combine(dumps, "120126-01.dmp"), TestData.TriageDump(0xD1, now.AddDays(-2).AddMinutes(-1), 0xFFFFF80000101234,
            [("ntoskrnl.exe", 0xFFFFF80000000000, 0x100000), ("acme.sys", 0xFFFFF80000100000, 0x10000)]));

        ClearKey(CrashControl);
        // Clearing the BIOS key makes the maker-and-model source come back unavailable below.
        ClearKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        Registry.SetValue(Hklm + CrashControl, "CrashDumpEnabled", 7, RegistryValueKind.DWord);
        Registry.SetValue(Hklm + CrashControl, "MinidumpDir", dumps, RegistryValueKind.ExpandString);
        Registry.SetValue(Hklm + CrashControl, "MinidumpsCount", 50, RegistryValueKind.DWord);
        // A paging file on C: with sizes 0 0; C: is the SystemDrive set in the static constructor.
        Registry.SetValue(Hklm + @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagingFiles",
            new[] { @"C:\pagefile.sys 0 0" }, RegistryValueKind.MultiString);
        Registry.SetValue(Hklm + @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows 11 Pro");

        var progress = new Listed();
        var note = new ClientNote("Ann, Acme Ltd", "It froze");
        // Not elevated, with a 30-day look-back.
        var report = await ReportGenerator.BuildReadAsync(new LaunchOptions(false, 30), note, progress, default);

        // The stop 40 days back is outside the look-back, so four incidents remain from five
        // records. It still sets OldestEventUtc below.
        Assert.Equal(
            [IncidentKind.BlueScreen, IncidentKind.PlannedRestart, IncidentKind.PowerLossOrHardFreeze, IncidentKind.PowerLossOrHardFreeze],
            report.Incidents.Select(i => i.Kind));
        Assert.Equal(("acme.sys", AttributionConfidence.High), (report.Incidents[0].Driver!.Name, report.Incidents[0].Confidence));
        // Only one crash names acme.sys, so the driver finding is the single-driver kind rather
        // than a repeated one.
        Assert.Equal(["single_driver_once", "power_loss_or_freeze"], report.Findings.Select(f => f.Id));
        // Three unexpected shutdowns: the blue screen and two power losses, with the planned
        // restart not counted.
        Assert.StartsWith("We found 3 unexpected shutdowns since", report.Headline);
        Assert.EndsWith("One of them points to a device driver. ZalteNix can take it from here.", report.Headline);
        Assert.Equal((7, "Windows 11 Pro", note), (report.DumpSettings.CrashDumpEnabled, report.Machine.WindowsEdition, report.Client));
        Assert.Equal(now.AddDays(-40), report.OldestEventUtc!.Value, TimeSpan.FromSeconds(1));

        var maker = Assert.Single(report.Sources, s => s.Id == "PC maker and model");
        Assert.Equal((SourceState.Unavailable, "Not present on this PC."), (maker.State, maker.Reason));
        Assert.All(report.Sources.Where(s => s.Id.Contains("event log") || s.Id.StartsWith("Crash dump")),
            s => Assert.Equal(SourceState.Collected, s.State));
        // Progress names every source, in the same order as the report lists them.
        Assert.Equal(report.Sources.Select(s => s.Id), progress.Entries.Select(e => e.Name));
    }

    [Fact]
    public void Applying_the_capture_fix_writes_only_the_planned_values()
    {
        ClearKey(CrashControl);
        // Capture is off and three minidumps are kept, so the plan should set 7 and 50.
        var settings = new CrashDumpSettings(0, @"C:\Windows\Minidump", "", true, 3, false);
        var plan = CaptureFix.For(settings);
        // A step the fix doesn't own is appended, to check that the writer only writes the value
        // names it plans itself.
        var withForeignStep = plan with { Steps = [.. plan.Steps, new CaptureFixStep("AutoReboot", 0, "", "", "")] };

        MainForm.WriteCaptureFix(withForeignStep);

        using var key = Registry.LocalMachine.OpenSubKey(CrashControl)!;
        // The key holds just the two planned names because it was cleared first.
        Assert.Equal(["CrashDumpEnabled", "MinidumpsCount"], key.GetValueNames().OrderBy(n => n));
        Assert.Equal((7, 50), ((int)key.GetValue("CrashDumpEnabled")!, (int)key.GetValue("MinidumpsCount")!));
        Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("MinidumpsCount"));
    }

    [Fact]
    public async Task Sending_stops_with_the_outcome_that_fits_before_the_message_is_built()
    {
        // Each case rewrites the app's configuration file, so its contents are kept and restored
        // in finally, or the file is deleted if there was none.
        var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        var original = File.Exists(configFile) ? File.ReadAllText(configFile) : null;
        try
        {
            // With every setting blank, the send stops as NotConfigured and no server is started.
            Assert.Equal(SendFailureKind.NotConfigured, (await Send(configFile, baseAddress: "", configured: false)).Failure);

            var port = FreePort();
            // The server refuses with 401 and a body that echoes the client secret. The detail
            // keeps the error code but drops the secret.
            var refused = await Send(configFile, $"http://127.0.0.1:{port}/", true, Serve(port, 401, "{\"error\":\"invalid_client\",\"echo\":\"s3cret\"}"));
            Assert.Equal((SendFailureKind.AuthRejected, SendOutcome.MessageFor(SendFailureKind.AuthRejected)), (refused.Failure, refused.Message));
            Assert.Contains("invalid_client", refused.Detail);
            Assert.DoesNotContain("s3cret", refused.Detail);

            port = FreePort();
            // A 500 on the one request served is reported as a transport failure whose detail
            // names the status.
            var broken = await Send(configFile, $"http://127.0.0.1:{port}/", true, Serve(port, 500, "{}"));
            Assert.Equal(SendFailureKind.Transport, broken.Failure);
            Assert.Contains("HTTP 500", broken.Detail);

            // A free port with nothing listening makes the connection fail, which maps to
            // NoNetwork.
            var unreachable = await Send(configFile, $"http://127.0.0.1:{FreePort()}/", true);
            Assert.Equal(SendFailureKind.NoNetwork, unreachable.Failure);
        }
        finally
        {
            if (original is null) File.Delete(configFile); else File.WriteAllText(configFile, original);
        }
    }

    [Fact]
    public void Copy_and_save_on_the_result_screen_put_out_the_text_and_html_reports()
    {
        var report = SampleReport.Build();
        var target = Path.Combine(TestData.NewFolder(), "saved.html");
        // The form is shown first so its controls exist before ShowResult, reached by reflection,
        // puts a ReportView on it.
        using var form = new MainForm(LaunchOptions.Default);
        form.Show();
        Call(form, "ShowResult", report);
        var view = FindAll(form).OfType<ReportView>().Single();

        Call(view, "OnCopyClick", view, EventArgs.Empty);
        // Copy puts the plain-text report on the clipboard.
        Assert.Equal(TextReport.Render(report), Clipboard.GetText());

        // The save dialog is answered as a person would: type where, then press its save button.
        using var answer = new System.Windows.Forms.Timer { Interval = 200 };
        // OnSaveClick opens a modal dialog and only returns once it closes. This timer ticks on
        // the dialog's message loop and finds the first open form other than the main one. It
        // stops itself so it acts once, then types the path and accepts the dialog.
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form) is not { } dialog) return;
            answer.Stop();
            dialog.ActiveControl!.Text = target;
            ((Button)dialog.AcceptButton!).PerformClick();
        };
        answer.Start();
        Call(view, "OnSaveClick", view, EventArgs.Empty);

        // The saved file is the HTML report.
        Assert.Equal(HtmlReport.Render(report), File.ReadAllText(target));
    }

    [Fact]
    public void Crash_files_go_with_the_report_only_when_ticked_and_when_they_fit()
    {
        var report = SampleReport.Build();
        // The sample report's first incident is pointed at a 1000-byte file of its own, so the
        // attachment choice reads a real file size.
        var file = Path.Combine(TestData.NewFolder(), "112026-01.dmp");
        File.WriteAllBytes(file, new byte[1000]);
        var incident = report.Incidents[0];
        report = report with { Incidents = [incident with { Dump = incident.Dump! with { Path = file } }] };

        // Builds the attachments and checks what every send carries first: the JSON and HTML
        // reports, with the HTML matching the renderer exactly. Returns the JSON's
        // crash_files_sent node.
        JsonNode Sent(bool ticked, out IReadOnlyList<MailAttachment> attachments)
        {
            attachments = MainForm.ReportAttachments(report, ticked, "Subject", "<p>Body</p>");
            Assert.Equal(["stability-report.json", "stability-report.html"], attachments.Take(2).Select(a => a.FileName));
            Assert.Equal(HtmlReport.Render(report), Encoding.UTF8.GetString(attachments[1].Content));
            return JsonNode.Parse(Encoding.UTF8.GetString(attachments[0].Content))!["crash_files_sent"]!;
        }

        // Ticked and small: the dump goes third and is listed as included, with nothing left out.
        var ticked = Sent(true, out var attachments);
        Assert.Equal("112026-01.dmp", attachments[2].FileName);
        Assert.Equal(("112026-01.dmp", 0), ((string)ticked["included"]![0]!, ticked["left_out"]!.AsArray().Count));

        // Unticked: only the two reports go, and the JSON records the unticked box and the dump
        // left out.
        var unticked = Sent(false, out attachments);
        Assert.Equal((2, false, "112026-01.dmp"), (attachments.Count, (bool)unticked["box_ticked"]!, (string)unticked["left_out"]![0]!));

        // A file as large as the whole request limit can't fit beside the reports, so it is left
        // out even when ticked.
        File.WriteAllBytes(file, new byte[GraphMail.MaxRequestBytes]);
        var tooLarge = Sent(true, out attachments);
        Assert.Equal((2, "112026-01.dmp"), (attachments.Count, (string)tooLarge["left_out"]![0]!));
    }

    private static async Task<SendOutcome> Send(string configFile, string baseAddress, bool configured, Task? server = null)
    {
        // Blanks every credential when not configured, leaving the base address as passed.
        string Value(string v) => configured ? v : "";
        // Writes the appSettings for the send; GraphBaseAddress points it at the local server.
        new XElement("configuration", new XElement("appSettings",
            Setting("TenantId", Value("contoso")), Setting("ClientId", Value("app-1")), Setting("ClientSecret", Value("s3cret")),
            Setting("SenderMailbox", Value("checkup@example.com")), Setting("Recipient", Value("tech@example.com")),
            Setting("GraphBaseAddress", baseAddress))).Save(configFile);

        var outcome = await MailSender.SendAsync("Subject", "<p>Body</p>", [new MailAttachment("r.json", "application/json", [1])], default);
        // Waiting on the server lets its one request finish and its listener stop before the next
        // case binds a port.
        if (server is not null) await server;
        return outcome;
    }

    private static XElement Setting(string key, string value) => new("add", new XAttribute("key", key), new XAttribute("value", value));

    /// <summary>Answers one request on the port with the status and body.</summary>
    private static Task Serve(int port, int status, string body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        // The listener starts before the task is returned, so it is already taking requests when
        // the send begins.
        listener.Start();
        return Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            // It serves one request only; a second call to the port finds nothing listening.
            listener.Stop();
        });
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The probe is stopped at once so the
        // caller can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Invokes a non-public instance method by name; a wrong name fails at the lookup with a null
    /// reference.
    /// </summary>
    private static void Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Every control under the parent, depth-first, with each control before its own children.
    /// </summary>
    private static IEnumerable<Control> FindAll(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => FindAll(c).Prepend(c));

    /// <summary>
    /// Collects progress reports, with a lock guarding the list in case Report is called from more
    /// than one thread.
    /// </summary>
    private sealed class Listed : IProgress<SourceEntry>
    {
        public List<SourceEntry> Entries { get; } = [];

        public void Report(SourceEntry value)
        {
            lock (Entries) Entries.Add(value);
        }
    }
}
