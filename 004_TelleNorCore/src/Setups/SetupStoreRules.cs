/*
 * Holds the naming and list-editing rules for setups stored as JsonObjects. Names are compared
 * after trimming and lowercasing. Ids come from a clock that can be replaced. Methods that can
 * refuse return a message key string, or null on success. The editing methods change the caller's
 * list in place and return the new object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using TelleNor.Core.Serialization;

namespace TelleNor.Core.Setups
{
    public static class SetupStoreRules
    {
        /// <summary>
        /// Can be replaced to fix the clock, which makes every NewId value predictable.
        /// </summary>
        public static Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// The id uses milliseconds since the Unix epoch, so 1.5 s after the epoch gives
        /// "setup_1500". Two calls within the same millisecond return the same id.
        /// </summary>
        public static string NewId() => "setup_" + ((long)(UtcNow() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
        public static bool IsDefault(JsonObject setup) => JsonValues.Text(setup["id"]) == "default";
        public static bool NameExists(IEnumerable<JsonObject> setups, string name, string? ignoreId = null)
        {
            string clean = (name ?? "").Trim().ToLowerInvariant();
            // ignoreId leaves out the setup being renamed, so it does not collide with its own
            // current name.
            return setups.Any(s => (ignoreId == null || JsonValues.Text(s["id"]) != ignoreId) && JsonValues.Text(s["name"]).Trim().ToLowerInvariant() == clean);
        }
        public static string UniqueName(IReadOnlyList<JsonObject> setups, string baseName)
        {
            // A null or blank base becomes "New setup". If "Night" is taken, "Night 2", then
            // "Night 3", and so on up to 998 are tried, and after that the clock id is appended.
            string clean = (baseName ?? "New setup").Trim();
            if (clean.Length == 0) clean = "New setup";
            if (!NameExists(setups, clean)) return clean;
            for (int i = 2; i < 999; i++)
            {
                string candidate = clean + " " + i.ToString(CultureInfo.InvariantCulture);
                if (!NameExists(setups, candidate)) return candidate;
            }
            return clean + " " + NewId();
        }
        public static string NumberedName(IReadOnlyList<JsonObject> setups, string baseName)
        {
            // Unlike UniqueName, the result always carries a number, starting at 1. When "Setup 1"
            // is taken the result is "Setup 2"; after 998 tries it falls back to UniqueName.
            string clean = (baseName ?? "Setup").Trim(); if (clean.Length == 0) clean = "Setup";
            for (int i = 1; i < 999; i++) { string candidate = clean + " " + i.ToString(CultureInfo.InvariantCulture); if (!NameExists(setups, candidate)) return candidate; }
            return UniqueName(setups, clean);
        }
        public static string CopyName(IReadOnlyList<JsonObject> setups, string currentName)
        {
            string clean = (currentName ?? "Setup").Trim(); if (clean.Length == 0) clean = "Setup";
            // Existing names are collected once into a set, so each candidate costs a lookup
            // rather than a scan of the list.
            HashSet<string> taken = new HashSet<string>(setups.Select(s => JsonValues.Text(s["name"]).Trim().ToLowerInvariant()), StringComparer.Ordinal);
            for (int i = 1; i < 999; i++) { string candidate = clean + " " + i.ToString(CultureInfo.InvariantCulture); if (!taken.Contains(candidate.Trim().ToLowerInvariant())) return candidate; }
            return clean + " " + NewId();
        }
        public static string? NameProblem(IReadOnlyList<JsonObject> setups, string name, string? ignoreName)
        {
            string clean = (name ?? "").Trim();
            if (clean.Length == 0) return "setup_name_empty_error";
            // A name equal to ignoreName, ignoring case and spaces, is not a duplicate, so a setup
            // can keep its own name; the result is a message key or null.
            bool duplicate = setups.Any(s => JsonValues.Text(s["name"]).Trim().ToLowerInvariant() == clean.ToLowerInvariant() && (ignoreName == null || JsonValues.Text(s["name"]).Trim().ToLowerInvariant() != ignoreName.Trim().ToLowerInvariant()));
            return duplicate ? "setup_name_duplicate_error" : null;
        }

        public static JsonObject New(List<JsonObject> setups, string name, string localizedDefaultName)
        {
            // The new setup starts from the first-use defaults and is not passed through the
            // normalizer; the caller is expected to check the name first.
            JsonObject setup = LegendSetupDefaults.CreateFirstUse(localizedDefaultName).ToJsonObject();
            setup["id"] = NewId();
            setup["name"] = name.Trim();
            setups.Add(setup);
            return setup;
        }

        public static JsonObject Duplicate(List<JsonObject> setups, JsonObject current, string name)
        {
            // A deep clone keeps edits to the copy from reaching the original's nodes.
            JsonObject copy = (JsonObject)current.DeepClone();
            copy["id"] = NewId();
            copy["name"] = name.Trim();
            setups.Add(copy);
            return copy;
        }

        public static string? Rename(JsonObject current, string name)
        {
            // Only the setup whose id is "default" is locked against renaming.
            if (IsDefault(current)) return "cannot_rename_default_setup";
            current["name"] = name.Trim();
            return null;
        }

        public static string? Delete(List<JsonObject> setups, JsonObject current)
        {
            // The last-setup check comes first, so the only remaining setup gets that message even
            // when it is the default.
            if (setups.Count <= 1) return "cannot_delete_last_setup";
            if (IsDefault(current)) return "cannot_delete_default_setup";
            // current must be the object held in setups for the removal to take effect.
            setups.Remove(current);
            return null;
        }
    }
}
