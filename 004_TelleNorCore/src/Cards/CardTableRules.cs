/*
 * Builds a canonical Card settings object by deep-cloning the legend setup defaults' "card"
 * section and overlaying checked values from a raw JSON node. Keys the defaults lack are carried
 * through unchanged. Layout, visibility flags, style names, title rows, the marker parameter, row
 * labels and paper sizes are each checked, and invalid values fall back to defaults. Title row and
 * marker references go through CardTitleParameterRules, which normalizes them and decides what
 * each row accepts. The result is stamped with version 1.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using TelleNor.Core.Parameters;
using TelleNor.Core.Serialization;
using TelleNor.Core.Setups;
using TelleNor.Core.Titles;

namespace TelleNor.Core.Cards;

/// <summary>
/// Normalizes persisted Card settings without interpreting Revit parameter sources.
/// </summary>
public sealed class CardTableRules
{
    /// <summary>
    /// Lower bound for table_right_width and also its default, so widths below 40 mm are raised to
    /// 40.
    /// </summary>
    public const double MinimumTableRightWidthMm = 40.0;
    /// <summary>
    /// Card-owned paper measurements in millimetres with their fallback values, matched
    /// case-sensitively; only these keys under paper_mm are range-checked.
    /// </summary>
    private static readonly Dictionary<string, double> PaperDefaults = new(StringComparer.Ordinal)
    {
        ["frame_offset"] = 2.0,
        ["title_height"] = 12.0,
        ["marker_width"] = 10.0,
        ["marker_height"] = 10.0,
        ["marker_title_gap"] = 2.0,
        ["table_row_height"] = 6.0,
        ["table_text_margin"] = 2.0,
        ["table_right_width"] = MinimumTableRightWidthMm,
        ["table_right_gap"] = 4.0,
        ["table_right_top_gap"] = 4.0,
    };

    /// <summary>Returns a canonical persisted card setup.</summary>
    public JsonObject Normalize(JsonNode? raw)
    {
        // Cloned so edits never reach the defaults object; a missing or non-object input returns
        // these defaults as they are.
        var values = (JsonObject)LegendSetupDefaults.Create().ToJsonObject()["card"]!.DeepClone();
        if (raw is not JsonObject settings) return values;
        // Only keys absent from the defaults are copied raw. A known key keeps its default unless
        // a step below reads it from settings.
        foreach (var entry in settings)
            if (!values.ContainsKey(entry.Key)) values[entry.Key] = JsonValues.Clone(entry.Value);

        var layout = JsonValues.Text(settings["layout"], "vertical");
        // Anything but exactly "table_right" becomes "vertical", so "Table_Right" also becomes
        // "vertical".
        values["layout"] = layout == "table_right" ? layout : "vertical";
        // Each flag takes the raw value if it reads as a boolean, else the default's value, else
        // true.
        foreach (var flag in new[]
        {
            "frame_visible", "title_top_visible", "title_bottom_visible", "marker_visible",
            "table_visible", "title_row_3_original",
        })
            values[flag] = JsonValues.Boolean(settings[flag], JsonValues.Boolean(values[flag], true));

        // A style name is kept only if it contains " : ", starts with its field's prefix and lacks
        // "borrar" in any case; otherwise the default style stays.
        foreach (var (field, expectedPrefix) in new[]
        {
            ("title", "FL - Title Box - "),
            ("marker", "FL - Marker - "),
            ("table", "FL - Table - "),
        })
        {
            var key = field + "_style";
            var style = JsonValues.Text(settings[key], "");
            if (style.Contains(" : ")
                && style.StartsWith(expectedPrefix, StringComparison.Ordinal)
                && style.IndexOf("borrar", StringComparison.OrdinalIgnoreCase) < 0)
            {
                values[key] = style;
            }
        }

        // Raw title rows are padded or truncated to three entries, with missing rows as null.
        if (settings["title_rows"] is JsonArray rows)
        {
            var persistedRows = new JsonArray();
            for (var row = 0; row < 3; row++) persistedRows.Add(row < rows.Count ? JsonValues.Clone(rows[row]) : null);
            values["title_rows"] = persistedRows;
        }

        var titleParameterRules = new CardTitleParameterRules();
        var normalizedRows = (JsonArray)values["title_rows"]!;
        var rowsWithRules = new JsonArray();
        for (var row = 0; row < 3; row++)
        {
            // A rejected row falls back per row: row 0 to Type Mark, row 1 to Type, row 2 to
            // nothing; a null reference passes every row.
            var reference = titleParameterRules.NormalizeReference(normalizedRows[row]);
            if (!titleParameterRules.AllowedInRow(reference, row))
                reference = row switch
                {
                    0 => new JsonObject { ["key"] = "__TYPE_MARK__" },
                    1 => new JsonObject { ["key"] = "__TYPE__" },
                    _ => null,
                };
            rowsWithRules.Add(reference);
        }
        values["title_rows"] = rowsWithRules;
        // Rewritten only when settings carry marker_param; a reference not allowed in row 0
        // becomes Type Mark.
        if (settings.ContainsKey("marker_param"))
        {
            values["marker_param"] = titleParameterRules.AllowedInMarker(titleParameterRules.NormalizeReference(settings["marker_param"]))
                ? titleParameterRules.NormalizeReference(settings["marker_param"])
                : new JsonObject { ["key"] = "__TYPE_MARK__" };
        }

        // Labels are trimmed and padded to three, with empty strings for missing rows.
        if (settings["title_row_labels"] is JsonArray labels)
        {
            var persistedLabels = new JsonArray();
            for (var row = 0; row < 3; row++)
                persistedLabels.Add(row < labels.Count ? JsonValues.Text(labels[row]).Trim() : "");
            values["title_row_labels"] = persistedLabels;
        }
        // Read from raw settings only with default true, replacing the value the flag loop chose.
        values["title_row_3_original"] = JsonValues.Boolean(settings["title_row_3_original"], true);

        // Top and bottom titles are exclusive and top wins: with both true, bottom becomes false.
        if (JsonValues.Boolean(values["title_top_visible"], true)
            && JsonValues.Boolean(values["title_bottom_visible"]))
            values["title_bottom_visible"] = false;

        if (layout == "table_right")
            values["title_bottom_visible"] = false;

        // Paper starts from the default paper_mm, which is used unchanged when settings have no
        // paper_mm object.
        var paperDefaults = (JsonObject)LegendSetupDefaults.Create().ToJsonObject()["card"]!["paper_mm"]!.DeepClone();
        var paper = settings["paper_mm"] as JsonObject;
        if (paper is not null)
        {
            // Keep keys the Card does not own; validate the ones it does.
            foreach (var entry in paper)
                if (!PaperDefaults.ContainsKey(entry.Key)) paperDefaults[entry.Key] = JsonValues.Clone(entry.Value);
            foreach (var pair in PaperDefaults)
            {
                // Negative values revert to the default, and so does zero, except for
                // table_text_margin. For example, frame_offset 0 becomes 2.0, table_text_margin 0
                // stays 0, and table_right_width 25 becomes 40.
                var number = JsonValues.Number(paper[pair.Key], pair.Value);
                if (number < 0 || number == 0 && pair.Key != "table_text_margin") number = pair.Value;
                if (pair.Key == "table_right_width") number = Math.Max(number, MinimumTableRightWidthMm);
                paperDefaults[pair.Key] = number;
            }
        }
        values["paper_mm"] = paperDefaults;
        values["version"] = 1;
        return values;
    }
}
