/*
 * Repairs a stored setup by copying each of its keys over a fresh default setup and then checking
 * the known fields one at a time. Missing keys take their defaults and unknown keys pass through
 * unchanged. Sort slots are rebuilt against a fixed set of built-in names and parameter-key
 * prefixes. Filter groups go to TypeFilter and the card goes to CardTableRules for repair. A
 * legacy "Table" display style becomes "Card". SetupStoreData carries the list of setups, the
 * selected id, the source path and a read-error flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelleNor.Core.Cards;
using TelleNor.Core.Selection;
using TelleNor.Core.Serialization;

namespace TelleNor.Core.Setups
{
    public sealed class LegendSetupNormalizer
    {
        /// <summary>
        /// The length check requires text after the prefix only for the shorter prefixes.
        /// "__BIP__:" is 8 characters, so "__BIP__:ABCD" (12) is rejected and "__BIP__:ABCDE" (13)
        /// is accepted. "__PARAMNAME__:" is already 14 characters, so any string with that prefix
        /// passes.
        /// </summary>
        public static bool IsParameterSort(string sort) => sort != null && ((sort.StartsWith("__BIP__:", System.StringComparison.Ordinal) || sort.StartsWith("__GUID__:", System.StringComparison.Ordinal) || sort.StartsWith("__PARAMID__:", System.StringComparison.Ordinal) || sort.StartsWith("__PARAMNAME__:", System.StringComparison.Ordinal)) && sort.Length > 12);

        /// <summary>Repair missing keys/invalid values, preserving recognized sorters and all unknown keys.</summary>
        public LegendSetup Normalize(LegendSetup input, string localizedDefaultName = null)
        {
            // Works on a clone, so the input setup is left untouched.
            var result = input.ToJsonObject();
            var defaults = LegendSetupDefaults.Create(localizedDefaultName).ToJsonObject();
            // Read from the input before the overlay. A missing version counts as 1.
            int originalSchema = JsonValues.Integer(result["schema_version"], 1);
            // Each input value, known or not, replaces the default. The values are cloned because
            // they already belong to the result tree.
            foreach (var item in result) defaults[item.Key] = JsonValues.Clone(item.Value);

            // A blank id gets a new one from SetupStoreRules.
            defaults["id"] = string.IsNullOrWhiteSpace(JsonValues.Text(defaults["id"])) ? SetupStoreRules.NewId() : JsonValues.Text(defaults["id"]);
            defaults["name"] = string.IsNullOrWhiteSpace(JsonValues.Text(defaults["name"])) ? JsonValues.Text(LegendSetupDefaults.Create(localizedDefaultName).ToJsonObject()["name"]) : JsonValues.Text(defaults["name"]);
            // The built-in "default" setup always takes the localized name when one is given, even
            // over a stored name.
            if (JsonValues.Text(defaults["id"]) == "default" && !string.IsNullOrWhiteSpace(localizedDefaultName)) defaults["name"] = localizedDefaultName;

            // These fallbacks match the embedded defaults, not the first-use values.
            foreach (var pair in new[] { ("start_x_m", 0.0), ("start_y_m", 0.0), ("plan_elevation_gap_m", 1.0), ("horizontal_spacing_m", 1.5), ("vertical_row_spacing_m", 2.0) })
                defaults[pair.Item1] = JsonValues.Number(defaults[pair.Item1], pair.Item2);

            // Zero, negative or unreadable counts fall back to 5. The same rule applies to
            // legend_scale below.
            int items = JsonValues.Integer(defaults["items_per_row_column"], 5);
            defaults["items_per_row_column"] = items > 0 ? items : 5;

            string category = JsonValues.Text(defaults["category"]);
            if (category != "Doors" && category != "Windows" && category != "Doors + Windows") defaults["category"] = "Doors";
            string source = JsonValues.Text(defaults["type_source"]);
            if (source != "Placed types only" && source != "All family types") defaults["type_source"] = "Placed types only";

            var builtIns = new HashSet<string> { "Mark", "Type Mark", "Level", "Type Name", "Family Name", "Comments", "Type Comments", "Quantity", "From Room", "To Room", "Description", "Assembly Code", "Manual" };
            var validSorts = new JsonArray();
            var rawSorts = defaults["sort_methods"] as JsonArray;
            // A fourth slot is kept only when the input has a non-blank fourth entry other than
            // "__NONE__". For example, ["Mark","Level","__NONE__","Type Mark"] keeps 4 slots, and
            // any other input is cut or padded to 3.
            int maxSorts = rawSorts != null && rawSorts.Count > 3 && !string.IsNullOrWhiteSpace(JsonValues.Text(rawSorts[3])) && JsonValues.Text(rawSorts[3]).Trim() != "__NONE__" ? 4 : 3;
            for (int i = 0; i < maxSorts; i++)
            {
                string value = rawSorts != null && i < rawSorts.Count ? JsonValues.Text(rawSorts[i]).Trim() : "";
                // "Manual" is valid only in the first slot, and "__NONE__" is not in either set.
                // So ["Manual","Manual","x"] becomes ["Manual","__NONE__","__NONE__"], and a first
                // slot of "__NONE__" becomes "Type Mark".
                bool valid = (builtIns.Contains(value) || IsParameterSort(value)) && !(i > 0 && value == "Manual");
                validSorts.Add(valid ? value : (i == 0 ? "Type Mark" : "__NONE__"));
            }
            defaults["sort_methods"] = validSorts;

            defaults["itemize_every_instance"] = JsonValues.Boolean(defaults["itemize_every_instance"]);
            defaults["filter_enabled"] = JsonValues.Boolean(defaults["filter_enabled"]);
            defaults["filter_groups"] = new TypeFilter().NormalizeGroups(defaults["filter_groups"]);
            int scale = JsonValues.Integer(defaults["legend_scale"], 50);
            defaults["legend_scale"] = scale > 0 ? scale : 50;
            string detail = JsonValues.Text(defaults["detail_level"]);
            if (detail != "Coarse" && detail != "Medium" && detail != "Fine") defaults["detail_level"] = "Coarse";
            string scope = JsonValues.Text(defaults["search_scope"]);
            // A "schedule:" scope needs at least one character after the 9-character prefix.
            if (scope != "model" && scope != "active_view" && scope != "selection" && (!scope.StartsWith("schedule:", System.StringComparison.Ordinal) || scope.Length <= 9)) defaults["search_scope"] = "model";

            // Migrate the legacy Table presentation into the canonical Card Style model.
            string style = JsonValues.Text(defaults["info_display_style"]);
            if (style == "Table")
            {
                defaults["info_display_style"] = "Card";
                defaults["legacy_info_display_style"] = "Table";
                // Checks the input, not the merged object, because the merged object always has
                // the default card. A new table-visible card replaces it only when the stored
                // setup had no card object of its own.
                if (!(result["card"] is JsonObject))
                {
                    var legacyCard = new CardTableRules().Normalize(null);
                    legacyCard["table_visible"] = true; defaults["card"] = legacyCard;
                }
            }
            else if (style != "Card" && style != "Marker") defaults["info_display_style"] = "None";

            // Runs on every path, including the card built for the legacy migration.
            defaults["card"] = new CardTableRules().Normalize(defaults["card"]);
            // The version is raised to at least 2 and never lowered.
            defaults["schema_version"] = System.Math.Max(originalSchema, 2);
            return new LegendSetup((JsonObject)defaults);
        }
    }

    /// <summary>
    /// Starts with "default" as the selected id and an empty setup list.
    /// </summary>
    public sealed class SetupStoreData
    {
        public List<JsonObject> Setups { get; } = new List<JsonObject>();
        public string SelectedId { get; set; } = "default";
        public string SourcePath { get; set; }
        public bool HadReadError { get; set; }
    }
}
