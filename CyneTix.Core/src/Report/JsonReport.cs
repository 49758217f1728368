/*
 * Turns a finished StabilityReport into an indented JSON document. Render hands the report and an
 * optional CrashFilesSent to Build, which assembles one JsonObject whose sections each come from a
 * small helper. Every helper writes a literal JSON null for an absent section rather than dropping
 * the key or writing an empty value. Enum names are written in lower case, or in snake case via
 * Snake, and every timestamp goes through Utc, so all sections share one format.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyneTix.Core.Analysis;
using CyneTix.Core.Events;

namespace CyneTix.Core.Report;

/// <summary>
/// The run's JSON artifact: an envelope identifying the tool, report and machine, followed by the
/// summary, findings, incidents and the settings and records behind them.
/// </summary>
public static class JsonReport
{
    /// <summary>
    /// Written into the envelope's tool block as report_schema.
    /// </summary>
    public const string SchemaId   = "stability-report-v2";
    /// <summary>
    /// Written into the envelope's tool block as its id.
    /// </summary>
    public const string ToolId     = "pc-stability-checkup";

    /// <summary>
    /// One shared options instance, so every rendered report is indented the same way.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// With no crashFiles argument, crash_files_sent is still written, as a JSON null.
    /// </summary>
    public static string Render(StabilityReport report, CrashFilesSent? crashFiles = null) =>
        Build(report, crashFiles).ToJsonString(Options);

    static JsonObject Build(StabilityReport report, CrashFilesSent? crashFiles)
    {
        // JsonObject keeps insertion order, so keys appear in the output in the order written
        // here. planned_restart_count is counted from the incidents at render time, whereas the
        // other two counts are read straight from the report.
        var root = new JsonObject
        {
            ["envelope"]  = Envelope(report),
            ["summary"]   = new JsonObject
            {
                ["headline"]                    = report.Headline,
                ["unexpected_shutdown_count"]   = report.UnexpectedCount,
                ["blue_screen_count"]           = report.BlueScreenCount,
                ["planned_restart_count"]       = report.Incidents.Count(i => i.Kind == IncidentKind.PlannedRestart),
                ["oldest_record_available_utc"] = Utc(report.OldestEventUtc),
                ["elevation_would_add_more"]    = report.ElevationWouldHelp
            },
            ["findings"]  = new JsonArray([.. report.Findings.Select(Finding)]),
            ["incidents"] = new JsonArray([.. report.Incidents.Select(Incident)]),
            ["crash_dump_settings"] = DumpSettings(report.DumpSettings),
            ["windows_updates"]     = Updates(report.Updates),
            ["failed_dump_writes"]  = FailedDumpWrites(report.DumpWriteFailures),

            ["crash_files_sent"] = crashFiles is null ? null : new JsonObject
            {
                ["box_ticked"] = crashFiles.BoxTicked,
                ["included"]   = new JsonArray([.. crashFiles.Included.Select(n => (JsonNode?)n)]),
                ["left_out"]   = new JsonArray([.. crashFiles.LeftOut    .Select(n => (JsonNode?)n)])
            },

            ["system"] = new JsonObject
            {
                ["windows_edition"]      = report.Machine.WindowsEdition,
                ["windows_version"]      = report.Machine.WindowsVersion,
                ["windows_build"]        = report.Machine.WindowsBuild,
                ["architecture"]         = report.Machine.Architecture,
                ["total_memory_gb"]      = report.Machine.TotalMemoryGb,
                ["system_drive_free_gb"] = report.Machine.SystemDriveFreeGb
            },
            ["run_details"] = new JsonObject
            {
                ["duration_s"]         = Math.Round(report.Run.Duration.TotalSeconds, 2),
                ["source_durations_ms"] = new JsonArray([.. report.Sources.Select(
                    s => (JsonNode?)new JsonObject { ["id"] = s.Id, ["duration_ms"] = s.Milliseconds })])
            }
        };

        return root;
    }

    /// <summary>
    /// envelope_version is fixed at 1 and run.mode is fixed at "standard"; the remaining envelope
    /// values are copied from the report's Run, Machine and Client parts.
    /// </summary>
    static JsonObject Envelope(StabilityReport report) => new()
    {
        ["envelope_version"]  = 1,
        ["tool"]              = new JsonObject
        {
            ["id"]            = ToolId,
            ["name"]          = "PC Stability Checkup",
            ["version"]       = report.Run.ToolVersion,
            ["report_schema"] = SchemaId
        },
        ["report_id"]       = report.ReportId.ToString(),
        ["collected_at_utc"] = Utc(report.CollectedAtUtc),
        ["time_zone"]       = report.TimeZone,
        ["machine"]         = new JsonObject
        {
            ["computer_name"] = report.Machine.ComputerName,
            ["dns_host_name"] = report.Machine.DnsHostName,
            ["manufacturer"]  = report.Machine.Manufacturer,
            ["model"]         = report.Machine.Model,
            ["serial_number"] = report.Machine.SerialNumber,
            ["smbios_uuid"]   = report.Machine.SmbiosUuid,
            ["chassis"]       = report.Machine.Chassis
        },
        ["run"] = new JsonObject
        {
            ["account"]       = report.Run.Account,
            ["elevated"]      = report.Run.Elevated,
            ["mode"]          = "standard",
            ["lookback_days"] = report.Run.LookbackDays
        },

        ["client"] = new JsonObject
        {
            ["name_and_company"] = report.Client.NameAndCompany,
            ["note"]             = report.Client.WhatHappened
        },

        ["sources"] = new JsonArray([.. report.Sources.Select(s => (JsonNode?)new JsonObject
        {
            // Each source's state is written as its enum name in lower case. The same sources
            // appear again under run_details, there with their timings.
            ["id"]     = s.Id,
            ["status"] = s.State.ToString().ToLowerInvariant(),
            ["reason"] = s.Reason
        })])
    };

    /// <summary>
    /// Confidence is written as its lower-case enum name and category is snake-cased, so a category
    /// named FooBar becomes "foo_bar". Each evidence string becomes one array element.
    /// </summary>
    static JsonNode Finding(Finding finding) => new JsonObject
    {
        ["id"]                 = finding.Id,
        ["confidence"]         = finding.Confidence.ToString().ToLowerInvariant(),
        ["category"]           = Snake(finding.Category.ToString()),
        ["client_sentence"]    = finding.ClientSentence,
        ["tech_sentence"]      = finding.TechSentence,
        ["incidents_explained"] = finding.IncidentsExplained,
        ["is_cause"]           = finding.IsCause,
        ["evidence"]           = new JsonArray([.. finding.Evidence.Select(e => (JsonNode?)e)])
    };

    /// <summary>
    /// An empty parameter list is written as null, not as []. Each parameter is zero-padded to 16
    /// upper-case hex digits, so 255 becomes "0x00000000000000FF". The driver's
    /// attribution_confidence is taken from the incident's Confidence, not from the driver object.
    /// </summary>
    static JsonNode Incident(Incident incident) => new JsonObject
    {
        ["when_utc"]  = Utc(incident.WhenUtc),
        ["time_is_restart_not_crash"] = incident.TimeIsRestartNotCrash,
        ["kind"]      = Snake(incident.Kind.ToString()),
        ["bugcheck_code"]       = incident.BugCheckCodeHex,
        ["bugcheck_parameters"] = incident.BugCheckParameters.Count == 0
            ? null
            : new JsonArray([.. incident.BugCheckParameters.Select(p => (JsonNode?)$"0x{p:X16}")]),
        ["driver"] = incident.Driver is null ? null : new JsonObject
        {
            ["file_name"]              = incident.Driver.Name,
            ["path"]                   = incident.Driver.Path,
            ["attribution_confidence"] = incident.Confidence.ToString().ToLowerInvariant()
        },
        ["crash_file"] = incident.Dump is null ? null : new JsonObject
        {
            ["file_name"]     = incident.Dump.FileName,
            ["size_bytes"]    = incident.Dump.SizeBytes,
            ["crashed_at_utc"] = Utc(incident.Dump.CrashedAtUtc)
        },
        ["restart_requested_by"] = incident.Restart is null ? null : Snake(incident.Restart.RequestedBy.ToString()),
        ["evidence"]             = new JsonArray([.. incident.Evidence.Select(e => (JsonNode?)e)])
    };

    /// <summary>Null rather than empty when Windows Update was not read — “no updates listed” and
    /// “we could not look” must never look the same.</summary>
    static JsonNode? Updates(IReadOnlyList<WindowsUpdateEvent>? updates)
    {
        // A null list means the update history was not read, and it maps to null. An empty list
        // still produces the object, with an empty listed array and a count of zero.
        if (updates is null)
        {
            return null;
        }

        // Only non-routine updates are listed one by one, newest first. Routine ones are reduced
        // to a single count, and the two groups split the input between them with no overlap.
        return new JsonObject
        {
            ["listed"]                = new JsonArray([.. updates.Where(u => !u.IsRoutine)
                                                                 .OrderByDescending(u => u.WhenUtc)
                                                                 .Select(u => (JsonNode?)new JsonObject
                                                                 {
                                                                     // Each listed entry keeps whether it succeeded and
                                                                     // its error code, so failed installs stay visible
                                                                     // next to successful ones.
                                                                     ["when_utc"]   = Utc(u.WhenUtc),
                                                                     ["succeeded"]  = u.Succeeded,
                                                                     ["title"]      = u.Title,
                                                                     ["kind"]       = Snake(u.Kind.ToString()),
                                                                     ["kb"]         = u.Kb,
                                                                     ["error_code"] = u.ErrorCode
                                                                 })]),
            ["routine_installed_count"] = updates.Count(u => u.IsRoutine)
        };
    }

    /// <summary>What the PC was told before anything happened. Null when the key could not be
    /// read — that is a different statement from “the setting is off”.</summary>
    static JsonNode? DumpSettings(CrashDumpSettings? settings)
    {
        // Null settings produce a null section, so readers can tell an unread key apart from a key
        // whose values are off.
        if (settings is null)
        {
            return null;
        }

        // Both the readable description from Describe and the raw CrashDumpEnabled code are
        // written, so a reader can check one against the other. The remaining flags are copied
        // from the settings object as it reports them.
        return new JsonObject
        {
            ["mode"]                        = settings.Describe(),
            ["mode_code"]                   = settings.CrashDumpEnabled,
            ["dumps_are_off"]               = settings.DumpsAreOff,
            ["writes_memory_dump"]          = settings.WritesMemoryDump,
            ["minidump_directory"]          = settings.MinidumpDirectory,
            ["minidumps_kept"]              = settings.MinidumpsKept,
            ["auto_reboot"]                 = settings.AutoReboot,
            ["driver_verifier_on"]          = settings.DriverVerifierOn,
            ["pagefile"]                    = settings.DescribePagefile(),
            ["pagefile_max_mb"]             = settings.PagefileMaxMb,
            ["pagefile_missing_on_boot_volume"] = settings.PagefileMissingOnBootVolume,
            ["dedicated_dump_file"]         = settings.DedicatedDumpFile,
            ["always_keep_memory_dump"]     = settings.AlwaysKeepMemoryDump,
            ["cannot_write_any_dump"]       = settings.CannotWriteAnyDump
        };
    }

    /// <summary>What kept a machine's last crashes from leaving a record.</summary>
    static JsonNode? FailedDumpWrites(IReadOnlyList<DumpWriteFailure>? failures)
    {
        // Null means the failures were not looked for; an empty list becomes [], meaning they were
        // looked for and none were found.
        if (failures is null)
        {
            return null;
        }

        // One object per failure, in the order the list gives them.
        return new JsonArray([.. failures.Select(f => (JsonNode?)new JsonObject
        {
            ["logged_at_utc"]        = Utc(f.LoggedAtUtc),
            ["event_id"]             = f.EventId,
            ["meaning"]              = f.Describe(),
            ["volume"]               = f.Volume,
            ["blocks_whole_session"] = f.BlocksWholeSession
        })]);
    }

    /// <summary>
    /// Null in gives null out. Local and Unspecified kinds are converted from local time, while Utc
    /// values pass through unchanged. The output keeps whole seconds only and ends in a literal Z.
    /// </summary>
    static string? Utc(DateTime? value) =>
        value?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns an enum name into snake case by placing an underscore before every upper-case letter
    /// except a leading one, then lower-casing each character. "PlannedRestart" becomes
    /// "planned_restart"; runs of capitals are split letter by letter, so "UIFail" becomes
    /// "u_i_fail".
    /// </summary>
    static string Snake(string pascal)
    {
        var builder = new StringBuilder();

        // Characters are handled one at a time, and nothing already appended is revisited.
        foreach (var c in pascal)
        {
            // The builder length check stops an underscore being added before the first character.
            if (char.IsUpper(c) && builder.Length > 0)
            {
                builder.Append('_');
            }

            // The invariant culture keeps the output the same whatever the machine's locale.
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
}
