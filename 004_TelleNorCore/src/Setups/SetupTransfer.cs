/*
 * Moves setups between installations as a versioned JSON document. Export wraps deep clones of the
 * setups with a format tag, the format version, a timestamp and the plugin version. Parse checks
 * the text size, the JSON syntax, the document shape, the format and the version, then normalizes
 * each object entry and skips entries that fail. Import is meant to take Parse's setups and append
 * them with new ids and unique names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelleNor.Core.Serialization;

namespace TelleNor.Core.Setups
{
    /// <summary>Turns setups into a portable document for export and validates
    /// imported documents back into setups.</summary>
    public static class SetupTransfer
    {
        public const string Format = "tellenor-setups";
        public const int Version = 1;
        public const int MaxSetups = 200;
        public const int MaxFileBytes = 4 * 1024 * 1024;
        public const string FileExtension = ".json";

        public sealed class ParseResult
        {
            /// <summary>Key of the problem, null when valid.</summary>
            public string? Problem { get; set; }
            /// <summary>Normalized setups, ready to import.</summary>
            public List<JsonObject> Setups { get; } = new List<JsonObject>();
        }

        public static string Export(IEnumerable<JsonObject> setups, string pluginVersion, DateTimeOffset now)
        {
            JsonArray list = new JsonArray();
            foreach (JsonObject setup in setups ?? Enumerable.Empty<JsonObject>()) list.Add(setup.DeepClone());
            JsonObject document = new JsonObject
            {
                ["format"] = Format,
                ["version"] = Version,
                ["exported"] = now.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture),
                ["plugin"] = pluginVersion ?? "",
                ["setups"] = list,
            };
            return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        public static ParseResult Parse(string text, string? localizedDefaultName = null)
        {
            ParseResult result = new ParseResult();
            if (string.IsNullOrWhiteSpace(text)) { result.Problem = "setup_import_empty"; return result; }
            // The limit is compared with the string's character count.
            if (text.Length > MaxFileBytes) { result.Problem = "setup_import_too_large"; return result; }

            JsonNode? root;
            try { root = JsonNode.Parse(text); }
            catch (JsonException) { result.Problem = "setup_import_not_json"; return result; }

            JsonObject? document = root as JsonObject;
            if (document is null || !(document["setups"] is JsonArray setups))
            {
                result.Problem = "setup_import_not_setups";
                return result;
            }

            string format = JsonValues.Text(document["format"]);
            // A document with no format tag is still accepted when it has a setups array; only a
            // different, non-empty tag is rejected.
            if (format.Length > 0 && format != Format)
            { result.Problem = "setup_import_not_setups"; return result; }
            // The version is checked only for tagged documents, and a missing version counts as 1,
            // so only versions above 1 are refused as newer.
            if (format == Format && JsonValues.Integer(document["version"], 1) > Version)
            { result.Problem = "setup_import_newer"; return result; }

            LegendSetupNormalizer normalizer = new LegendSetupNormalizer();
            // Only object entries count toward MaxSetups, and entries past the 200th are ignored
            // without a problem being reported.
            foreach (JsonObject item in setups.OfType<JsonObject>().Take(MaxSetups))
            {
                // Cloning first leaves the parsed document untouched when LegendSetup or the
                // normalizer changes the entry.
                try { result.Setups.Add(normalizer.Normalize(new LegendSetup((JsonObject)item.DeepClone()), localizedDefaultName).ToJsonObject()); }
                catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException) { /* skip broken entry */ }
            }
            // If every entry was dropped, the document is reported as not setups even though the
            // array was present.
            if (result.Setups.Count == 0) result.Problem = "setup_import_not_setups";
            return result;
        }

        /// <summary>Appends imported setups with fresh ids and unique names.</summary>
        public static IReadOnlyList<JsonObject> Import(List<JsonObject> existing, IEnumerable<JsonObject> incoming)
        {
            List<JsonObject> imported = new List<JsonObject>();
            // The id set starts with the existing ids and grows with each import, so new ids clash
            // with neither.
            HashSet<string> ids = new HashSet<string>(existing.Select(s => JsonValues.Text(s["id"])), StringComparer.Ordinal);
            foreach (JsonObject source in incoming ?? Enumerable.Empty<JsonObject>())
            {
                JsonObject copy = (JsonObject)source.DeepClone();
                string id = SetupStoreRules.NewId();
                // NewId repeats within one millisecond, so a clash retries with a suffix; for
                // example, if "setup_1500" is taken, the next try is "setup_1500_2".
                for (int suffix = 2; ids.Contains(id); suffix++) id = SetupStoreRules.NewId() + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                ids.Add(id);
                copy["id"] = id;
                // existing grows inside the loop, so two incoming setups named "Night" become
                // "Night" and "Night 2"; an unnamed setup starts from "Setup".
                copy["name"] = SetupStoreRules.UniqueName(existing, JsonValues.Text(copy["name"], "Setup"));
                existing.Add(copy);
                imported.Add(copy);
            }
            return imported;
        }
    }
}
