/*
 * Records the steps of one automatic test run and turns them into JSON, back from JSON, or into a
 * text summary. Callers create an AutoTestReport with the environment details, call Add for each
 * step, and may set Finished before serialising. Passed and the per-status counts are always
 * worked out from Entries, so they cannot disagree with the recorded steps. FromOutcome maps
 * free-form runner results to statuses. StatusText and ParseStatus are the text mapping used by
 * ToJson and FromJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Diagnostics
{
    /// <summary>Outcome of one automatic-test step.</summary>
    public enum AutoTestStatus { Ok, Warning, Diff, Failed, Skipped }

    /// <summary>One step recorded by the automatic test suite.</summary>
    public sealed class AutoTestEntry
    {
        public AutoTestEntry(string suite, string name, AutoTestStatus status, string detail = "", double seconds = 0)
        {
            // Null strings become empty, so later code can read Length and concatenate without
            // null checks.
            Suite = suite ?? "";
            Name = name ?? "";
            Status = status;
            Detail = detail ?? "";
            Seconds = seconds;
        }

        public string Suite { get; }
        public string Name { get; }
        public AutoTestStatus Status { get; }
        public string Detail { get; }
        public double Seconds { get; }
    }

    /// <summary>
    /// Persistable record of one automatic test run, convertible to and from JSON.
    /// </summary>
    public sealed class AutoTestReport
    {
        public const int FormatVersion = 1;

        /// <summary>
        /// Add appends here, and every count, the JSON output and the summary are read from this
        /// list in insertion order.
        /// </summary>
        public List<AutoTestEntry> Entries { get; } = new List<AutoTestEntry>();

        public AutoTestReport(int revitYear, string revitBuild, string pluginVersion, DateTimeOffset started)
        {
            RevitYear = revitYear;
            RevitBuild = revitBuild ?? "";
            PluginVersion = pluginVersion ?? "";
            Started = started;
        }

        public int RevitYear { get; }
        public string RevitBuild { get; }
        public string PluginVersion { get; }
        public DateTimeOffset Started { get; }
        public DateTimeOffset? Finished { get; set; }

        public void Add(string suite, string name, AutoTestStatus status, string detail = "", double seconds = 0)
        {
            Entries.Add(new AutoTestEntry(suite, name, status, detail, seconds));
        }

        /// <summary>
        /// Scans the whole list on each call, so ToJson and Summary scan Entries once per status
        /// they print.
        /// </summary>
        public int Count(AutoTestStatus status)
        {
            return Entries.Count(e => e.Status == status);
        }

        /// <summary>A run passes only when it recorded steps and none failed.</summary>
        public bool Passed => Entries.Count > 0 && Count(AutoTestStatus.Failed) == 0;

        /// <summary>Maps a runner outcome string to a status; empty means the step was skipped.</summary>
        public static AutoTestStatus FromOutcome(string outcome)
        {
            // Matching is ordinal and case-sensitive after trimming. For example, "ok" falls
            // through to Warning and "  ERROR x" becomes Failed.
            string text = (outcome ?? "").Trim();
            if (text.Length == 0) return AutoTestStatus.Skipped;
            // The order of checks matters: ERROR wins over everything, and the FALLBACK test runs
            // before the OK test, so "OK; FALLBACK" becomes Warning rather than Ok.
            if (text.StartsWith("ERROR", StringComparison.Ordinal)) return AutoTestStatus.Failed;
            if (text.StartsWith("FALLBACK", StringComparison.Ordinal) || text.Contains("; FALLBACK"))
                return AutoTestStatus.Warning;
            // Any non-empty text that starts with neither marker is treated as a warning, not a
            // failure.
            return text.StartsWith("OK", StringComparison.Ordinal) ? AutoTestStatus.Ok : AutoTestStatus.Warning;
        }

        public static string StatusText(AutoTestStatus status)
        {
            switch (status)
            {
                case AutoTestStatus.Ok: return "OK";
                case AutoTestStatus.Warning: return "WARN";
                case AutoTestStatus.Diff: return "DIFF";
                case AutoTestStatus.Failed: return "FAIL";
                default: return "SKIP";
            }
        }

        public static AutoTestStatus ParseStatus(string text)
        {
            // Reverses StatusText. Null or unrecognised text, including lowercase forms, becomes
            // Skipped.
            switch (text)
            {
                case "OK": return AutoTestStatus.Ok;
                case "WARN": return AutoTestStatus.Warning;
                case "DIFF": return AutoTestStatus.Diff;
                case "FAIL": return AutoTestStatus.Failed;
                default: return AutoTestStatus.Skipped;
            }
        }

        public JsonObject ToJson()
        {
            var entries = new JsonArray();
            foreach (AutoTestEntry e in Entries)
            {
                entries.Add(new JsonObject
                {
                    ["suite"] = e.Suite,
                    ["name"] = e.Name,
                    ["status"] = StatusText(e.Status),
                    ["detail"] = e.Detail,
                    ["seconds"] = Math.Round(e.Seconds, 3)
                });
            }
            return new JsonObject
            {
                ["format"] = FormatVersion,
                ["revit"] = RevitYear,
                ["revit_build"] = RevitBuild,
                ["plugin"] = PluginVersion,
                ["started"] = Started.ToString("o", CultureInfo.InvariantCulture),
                ["finished"] = Finished?.ToString("o", CultureInfo.InvariantCulture),
                ["passed"] = Passed,
                ["counts"] = new JsonObject
                {
                    ["ok"] = Count(AutoTestStatus.Ok),
                    ["warn"] = Count(AutoTestStatus.Warning),
                    ["diff"] = Count(AutoTestStatus.Diff),
                    ["fail"] = Count(AutoTestStatus.Failed),
                    ["skip"] = Count(AutoTestStatus.Skipped)
                },
                ["entries"] = entries
            };
        }

        public static AutoTestReport FromJson(JsonObject json)
        {
            DateTimeOffset started;
            // If "started" is missing or unparseable, TryParse leaves started at
            // default(DateTimeOffset), and the report is still built.
            DateTimeOffset.TryParse(json["started"]?.ToString(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out started);
            var report = new AutoTestReport(
                json["revit"]?.GetValue<int>() ?? 0,
                json["revit_build"]?.ToString() ?? "",
                json["plugin"]?.ToString() ?? "",
                started);
            DateTimeOffset finished;
            if (DateTimeOffset.TryParse(json["finished"]?.ToString(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out finished))
                report.Finished = finished;
            // "format", "passed" and "counts" are ignored on input because they are worked out
            // again from the entries that are read.
            if (json["entries"] is JsonArray entries)
            {
                // Array items that are not objects, such as nulls or numbers, are skipped
                // silently.
                foreach (JsonObject e in entries.OfType<JsonObject>())
                {
                    report.Add(
                        e["suite"]?.ToString() ?? "",
                        e["name"]?.ToString() ?? "",
                        ParseStatus(e["status"]?.ToString()),
                        e["detail"]?.ToString() ?? "",
                        e["seconds"]?.GetValue<double>() ?? 0);
                }
            }
            return report;
        }

        public string Summary()
        {
            var sb = new StringBuilder();
            sb.Append("Revit ").Append(RevitYear.ToString(CultureInfo.InvariantCulture))
                .Append(": ").Append(Passed ? "PASSED" : "FAILED").AppendLine();
            // Only non-Ok steps are listed, one per line, for example "  FAIL Walls/Create -
            // timeout". A final line then gives all five counts.
            foreach (AutoTestEntry e in Entries.Where(e => e.Status != AutoTestStatus.Ok))
                sb.Append("  ").Append(StatusText(e.Status)).Append(' ').Append(e.Suite).Append('/')
                  .Append(e.Name).Append(e.Detail.Length > 0 ? " - " + e.Detail : "").AppendLine();
            sb.Append("  ok=").Append(Count(AutoTestStatus.Ok))
              .Append(" warn=").Append(Count(AutoTestStatus.Warning))
              .Append(" diff=").Append(Count(AutoTestStatus.Diff))
              .Append(" fail=").Append(Count(AutoTestStatus.Failed))
              .Append(" skip=").Append(Count(AutoTestStatus.Skipped));
            return sb.ToString();
        }
    }
}
