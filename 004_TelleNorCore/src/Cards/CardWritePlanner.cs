/*
 * Turns one CardWriteInput into a CardWritePlan without touching any model: a list of named
 * parameter writes tagged with kind strings, a JSON card-data record, identity entries and warning
 * strings. Plan drives the work. It normalises the scale and converts paper-millimetre settings to
 * model feet, clamping some of them. It resolves the three styles into element-id writes or
 * warnings, then fills three title slots and ten table-row slots. Last, it builds the card data
 * through BuildCardData and appends the identity entries, which are also copied to the end of
 * Writes. TableOptionsWithoutTitle applies the same title-row support checks to filter a switch's
 * option list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TelleNor.Core.Geometry;
using TelleNor.Core.Serialization;
using TelleNor.Core.Titles;

namespace TelleNor.Core.Cards
{
    /// <summary>
    /// Pure planning of one card write: the parameter writes, the card data
    /// and the shared identity. Every StorageType is identified by a
    /// lowercase kind string and ElementIds travel as plain ints.
    /// </summary>
    public static class CardWritePlanner
    {
        /// <summary>
        /// Used as the table prefix_mode in the card data whenever input.PrefixMode is null or
        /// empty.
        /// </summary>
        public const string PrefixOriginal = "Show original prefix";

        /// <summary>
        /// Title slots are capped at three: Plan, BuildCardData and TableOptionsWithoutTitle read
        /// at most this many entries of title_rows.
        /// </summary>
        public const int TitleRows = 3;
        /// <summary>
        /// Plan keeps at most ten table rows and always writes ten Row_NN label and value pairs,
        /// blanking the slots that have no row.
        /// </summary>
        public const int MaxRows = 10;

        /// <summary>
        /// Written both as the FL_Schema_Version identity entry and as family.identity_schema
        /// inside the card data.
        /// </summary>
        public const int IdentitySchemaVersion = 1;
        public const int CardDataVersion = 1;

        /// <summary>
        /// Recorded with TypeName under "family" in the card data.
        /// </summary>
        public const string FamilyName = "FL - Card Base";
        public const string TypeName = "Default";

        /// <summary>The styled table's final 40 mm width rule wins over a smaller saved value.</summary>
        public const double TableMinWidthMm = 40.0;

        /// <summary>
        /// The order of this array sets the order of the style loop in Plan. Each kind k reads
        /// settings k + "_style", input.Styles[k] and StyleParameters[k].
        /// </summary>
        public static readonly string[] StyleKinds = { "title", "marker", "table" };

        /// <summary>
        /// Pairs of a paper_mm key and a target parameter name, walked in this order by Plan, which
        /// writes one length per pair. Every key here must also be in PaperDefaults, because Number
        /// indexes that dictionary directly and a missing key would throw KeyNotFoundException.
        /// </summary>
        public static readonly (string, string)[] PaperParameters =
        {
            ("frame_offset", "Frame_Offset"),
            ("title_height", "Title_Height"),
            ("marker_width", "Marker_Width"),
            ("marker_height", "Marker_Height"),
            ("marker_title_gap", "Marker_Title_Gap"),
            ("table_row_height", "Table_Row_Height"),
            ("table_text_margin", "Table_Text_Margin"),
            ("table_right_width", "Table_Right_Width"),
            ("table_right_gap", "Table_Right_Gap"),
            ("table_right_top_gap", "Table_Right_Top_Gap"),
        };

        /// <summary>
        /// Millimetre fallbacks used when paper_mm lacks a key, or holds a negative value or a zero
        /// (a zero table_text_margin is kept).
        /// </summary>
        public static readonly IReadOnlyDictionary<string, double> PaperDefaults = new Dictionary<string, double>
        {
            { "frame_offset", 2.0 }, { "title_height", 12.0 },
            { "marker_width", 12.0 }, { "marker_height", 12.0 }, { "marker_title_gap", 2.0 },
            { "table_row_height", 6.0 }, { "table_text_margin", 2.0 },
            { "table_right_width", 40.0 }, { "table_right_gap", 4.0 }, { "table_right_top_gap", 4.0 },
        };

        /// <summary>
        /// Maps each style kind to the parameter that receives its resolved element id as an "eid"
        /// write.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> StyleParameters = new Dictionary<string, string>
        {
            { "title", "Title_Module_Type" },
            { "marker", "Marker_Module_Type" },
            { "table", "Table_Module_Type" },
        };

        /// <summary>
        /// Ordinal, case-sensitive name set. None of these names appear among the writes Plan
        /// produces.
        /// </summary>
        public static readonly HashSet<string> CalculatedParameters = new HashSet<string>
        {
            "Card_Width", "Content_Width",
            "Frame_Top_Extension", "Frame_Bottom_Extension",
            "Marker_Center_Offset", "Marker_Height_Used", "Marker_Used_Height", "Marker_Used_Width",
            "Marker_Title_Gap_Used",
            "Title_Half_Height", "Title_Bottom_Offset", "Title_Bottom_Used",
            "Table_Height", "Table_Used_Height", "Table_Layout_Width", "Table_Safe_Width",
            "Table_Top_Offset", "Table_X_Offset", "Table_Y_Offset",
            "Table_Right_Safe_Width", "Table_Right_Safe_Gap", "Table_Right_Used_Width",
            "Table_Right_Used_Gap", "Table_Right_Bottom_Overflow",
        };

        public static bool IsOvalMarker(string markerStyle)
        {
            // Compares whatever CardStyleDisplay.TypeOnly returns against "Oval", ignoring case.
            return string.Equals(CardStyleDisplay.TypeOnly(markerStyle), "Oval",
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWideMarker(string markerStyle)
        {
            // Only the Oval and Rectangle types count as wide. Any other type, including an empty
            // style, gives a square marker.
            var typeName = CardStyleDisplay.TypeOnly(markerStyle);
            return string.Equals(typeName, "Oval", StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeName, "Rectangle", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Wide markers are half as tall as they are wide.</summary>
        public static (double Width, double Height) MarkerFeet(string markerStyle, double scale)
        {
            // The result is in feet and comes from the scale alone. For example, a size of 0.5 ft
            // gives (0.5, 0.25) for a Rectangle and (0.5, 0.5) for any other type.
            var size = ScaleGroupRules.MarkerFeet(scale);
            return IsWideMarker(markerStyle) ? (size, size / 2.0) : (size, size);
        }

        public static int ScaleValue(double scale)
        {
            // Rounds half away from zero, so 99.5 becomes 100. Any result of zero or less, such as
            // 0.4 or a negative scale, falls back to 50.
            var rounded = (int)Math.Round(scale, MidpointRounding.AwayFromZero);
            return rounded > 0 ? rounded : 50;
        }

        public static double PaperToModelFeet(double paperMm, double scale)
        {
            // Paper millimetres times the scale give model millimetres, and there are 304.8 mm in
            // a foot. Example: 2 mm at scale 100 gives 2 * 100 / 304.8 ≈ 0.656 ft.
            return paperMm * ScaleValue(scale) / 304.8;
        }

        private static JsonObject StyleRecord(string label)
        {
            // Splits at the first " : ", so "Tag : Round" gives family "Tag" and type "Round". A
            // label without the separator becomes the family, with an empty type.
            var idx = label.IndexOf(" : ", StringComparison.Ordinal);
            return idx < 0
                ? new JsonObject { ["family"] = label, ["type"] = "" }
                : new JsonObject { ["family"] = label.Substring(0, idx), ["type"] = label.Substring(idx + 3) };
        }

        /// <summary>
        /// The option list of a card switch drops options whose row is
        /// already shown as a title row the title style supports: listing
        /// it too would only offer a choice that is never used.
        /// </summary>
        public static IReadOnlyList<CardOption> TableOptionsWithoutTitle(
            IEnumerable<CardOption> options, JsonObject settings, TitleStyleCapabilities caps)
        {
            // A title counts as shown when the top title is visible (true when unset), or when the
            // bottom title is visible and the layout is not table_right.
            var rules = new CardTitleParameterRules();
            var tableRightLayout = JsonValues.Text(settings["layout"], "") == "table_right";
            var footer = JsonValues.Boolean(settings["title_top_visible"], true)
                || (JsonValues.Boolean(settings["title_bottom_visible"], false) && !tableRightLayout);
            var used = new HashSet<string>(StringComparer.Ordinal);
            if (footer)
            {
                // A slot contributes only when its entry is non-null, the style supports that row
                // and its canonical form is not empty.
                var configuredTitleRows = settings["title_rows"] as JsonArray;
                if (configuredTitleRows != null)
                {
                    for (var slot = 0; slot < Math.Min(configuredTitleRows.Count, TitleRows); slot++)
                    {
                        var supported = slot == 0 ? caps.SupportsRow1
                            : slot == 1 ? caps.SupportsRow2 : caps.SupportsRow3;
                        if (configuredTitleRows[slot] != null && supported)
                        {
                            var canonical = rules.Canonical(configuredTitleRows[slot]);
                            if (canonical.Length > 0)
                            {
                                used.Add(canonical);
                            }
                        }
                    }
                }
            }

            // When no title row is in use, an unfiltered copy of the options is returned.
            if (used.Count == 0)
            {
                return options.ToList();
            }

            // Each option is canonicalised through the same rules as the title rows, using its Key
            // (or its Name when Key is empty) and a copy of its Identity, so both sides compare in
            // the same form.
            return options
                .Where(o => !used.Contains(rules.Canonical(new JsonObject
                {
                    ["key"] = o.Key.Length > 0 ? o.Key : o.Name,
                    ["identity"] = o.Identity?.DeepClone(),
                })))
                .ToList();
        }

        /// <summary>
        /// Expects title to hold an entry for every configured title slot (Plan always passes
        /// three) and styles to contain all three StyleKinds; a missing kind throws on lookup.
        /// </summary>
        private static JsonObject BuildCardData(
            CardWriteInput input,
            JsonObject settings,
            int scale,
            List<(string, string)> title,
            string markerValue,
            List<(string, string)> table,
            bool tableVisible,
            int rowCount,
            Dictionary<string, string> styles)
        {
            var titleRows = new JsonArray();
            var configuredTitleRows = settings["title_rows"] as JsonArray ?? new JsonArray();
            for (var i = 0; i < Math.Min(configuredTitleRows.Count, TitleRows); i++)
            {
                // The param is copied even when null, so every configured position keeps a 1-based
                // slot. Label and value are added only for non-null entries, taken from the pairs
                // Plan built, which are empty for unsupported slots.
                var titleRow = new JsonObject { ["slot"] = i + 1, ["param"] = configuredTitleRows[i]?.DeepClone() };
                if (configuredTitleRows[i] != null)
                {
                    titleRow["label"] = title[i].Item1;
                    titleRow["value"] = title[i].Item2;
                }

                titleRows.Add(titleRow);
            }

            var tableRows = new JsonArray();
            for (var i = 0; i < table.Count; i++)
            {
                JsonObject entry;
                // Table rows pair with input.TableOptions by position. Rows past the end of the
                // option list record only their label, value and slot.
                if (i < input.TableOptions.Count)
                {
                    var option = input.TableOptions[i];
                    var param = option.Reference();
                    entry = new JsonObject
                    {
                        ["param"] = param,
                        ["name"] = option.Name ?? "",
                        ["custom_prefix"] = option.CustomPrefix ?? "",
                        ["label_mode"] = string.IsNullOrEmpty(option.LabelMode) ? "original" : option.LabelMode,
                        ["label"] = table[i].Item1,
                        ["value"] = table[i].Item2,
                    };
                }
                else
                {
                    entry = new JsonObject { ["label"] = table[i].Item1, ["value"] = table[i].Item2 };
                }

                entry["slot"] = i + 1;
                tableRows.Add(entry);
            }

            var linkedComponentUids = new JsonArray();
            foreach (var uid in input.AssemblyUids)
            {
                linkedComponentUids.Add(uid);
            }

            var imageCenter = new JsonArray();
            foreach (var value in input.ImageCenterFeet)
            {
                imageCenter.Add(value);
            }

            // paper_mm is copied exactly as saved, not as the clamped values Plan writes, and the
            // record version is the literal 1.
            return new JsonObject
            {
                ["version"] = 1,
                ["generator"] = "TelleNor",
                ["family"] = new JsonObject { ["name"] = FamilyName, ["type"] = TypeName, ["identity_schema"] = IdentitySchemaVersion },
                ["setup_id"] = input.SetupId,
                ["scale"] = scale,
                ["row"] = new JsonObject
                {
                    ["mode"] = input.RowMode,
                    ["count"] = input.Quantity ?? "",
                    ["linked_component_uids"] = linkedComponentUids,
                },
                ["layout"] = settings["layout"]?.DeepClone(),
                ["frame_visible"] = Flag(settings, "frame_visible"),
                ["paper_mm"] = settings["paper_mm"]?.DeepClone() ?? new JsonObject(),
                ["image_area"] = new JsonObject
                {
                    ["width_ft"] = input.ImageWidthFeet,
                    ["height_ft"] = input.ImageHeightFeet,
                    ["center_ft"] = imageCenter,
                    ["method"] = input.ImageMethod,
                },
                ["title"] = new JsonObject
                {
                    ["top_visible"] = Flag(settings, "title_top_visible"),
                    ["bottom_visible"] = Flag(settings, "title_bottom_visible"),
                    ["style"] = StyleRecord(styles["title"]),
                    ["rows"] = titleRows,
                },
                ["marker"] = new JsonObject
                {
                    ["visible"] = Flag(settings, "marker_visible"),
                    ["style"] = StyleRecord(styles["marker"]),
                    ["param"] = settings["marker_param"]?.DeepClone(),
                    ["value"] = markerValue,
                },
                ["table"] = new JsonObject
                {
                    ["visible"] = tableVisible,
                    ["style"] = StyleRecord(styles["table"]),
                    ["prefix_mode"] = string.IsNullOrEmpty(input.PrefixMode) ? PrefixOriginal : input.PrefixMode,
                    ["visible_row_count"] = rowCount,
                    ["rows"] = tableRows,
                },
            };
        }

        private static bool Flag(JsonObject settings, string key)
        {
            // Every flag read through here is false when missing or unreadable.
            // TableOptionsWithoutTitle, by contrast, reads title_top_visible with a default of
            // true.
            return JsonValues.Boolean(settings[key], false);
        }

        /// <summary>
        /// Plan one card write: every parameter value the create/update path
        /// assigns, the card data record and the identity. StorageTypes stay
        /// lowercase kind strings ("text", "int", "bool", "length", "eid")
        /// with values ready to be wired in (eid travels as a plain int).
        /// </summary>
        public static CardWritePlan Plan(CardWriteInput input)
        {
            // Writes keep call order: base parameters, paper lengths, styles, title rows, marker,
            // table rows, then the identity entries.
            var plan = new CardWritePlan();
            var settings = input.Settings;
            var scale = ScaleValue(input.Scale);
            // When paper_mm is missing or not an object, every Number call falls back to
            // PaperDefaults.
            var paper = settings["paper_mm"] as JsonObject ?? new JsonObject();
            var tableRightLayout = JsonValues.Text(settings["layout"], "") == "table_right";

            void Param(string name, string kind, object value)
            {
                plan.Writes.Add(new CardParameterWrite(name, kind, value));
            }

            double Number(string key)
            {
                // Example: a saved title_height of 0 or -3 gives the default 12, while a saved
                // table_text_margin of 0 stays 0.
                var value = JsonValues.Number(paper[key], PaperDefaults[key]);
                return value < 0 || (value == 0 && key != "table_text_margin")
                    // A corrupt 0 value would zero derived heights silently;
                    // the default keeps the card usable until re-saved.
                    ? PaperDefaults[key]
                    : value;
            }

            // Image sizes never drop below one paper millimetre.
            var minimumLength = PaperToModelFeet(1.0, scale);

            Param("Legend_Scale", "int", scale);
            // Example: at scale 50 the floor is 50 / 304.8 ≈ 0.164 ft.
            Param("Image_Area_Width", "length", Math.Max(input.ImageWidthFeet, minimumLength));
            Param("Image_Area_Height", "length", Math.Max(input.ImageHeightFeet, minimumLength));
            Param("Layout_Table_Right", "bool", tableRightLayout);
            Param("Frame_Visible", "bool", Flag(settings, "frame_visible"));

            // Marker size comes from marker_style and scale, so the saved marker_width and
            // marker_height millimetres are read but never used.
            var marker = MarkerFeet(JsonValues.Text(settings["marker_style"], ""), scale);
            foreach (var pair in PaperParameters)
            {
                var key = pair.Item1;
                var parameter = pair.Item2;
                var paperValue = Number(key);
                // Example: a saved 30 mm right-table width is raised to 40 mm before conversion.
                if (key == "table_right_width" && paperValue < TableMinWidthMm)
                {
                    paperValue = TableMinWidthMm;
                }

                if (key == "marker_height")
                {
                    Param(parameter, "length", marker.Height);
                    continue;
                }

                if (key == "marker_width")
                {
                    Param(parameter, "length", marker.Width);
                    continue;
                }

                // Example: the default 12 mm becomes 16 mm, which at scale 100 is 16 * 100 / 304.8
                // ≈ 5.25 ft.
                if (key == "title_height" && paperValue < 16.0)
                {
                    // Title height never drops below 16 mm.
                    paperValue = 16.0;
                }

                // Row height never drops below the scale group's row height.
                var modelValue = PaperToModelFeet(paperValue, scale);
                if (key == "table_row_height")
                {
                    modelValue = Math.Max(modelValue, ScaleGroupRules.TableRowHeightFeet(scale));
                }

                Param(parameter, "length", modelValue);
            }

            // Written only when the input asks for it. Example: 40 mm at scale 100 gives ≈ 13.12
            // ft.
            if (input.HasTableMinWidth)
            {
                Param("Table_Min_Width", "length", PaperToModelFeet(CardWritePlanner.TableMinWidthMm, scale));
            }

            var styleValues = new Dictionary<string, string>();
            foreach (var kind in CardWritePlanner.StyleKinds)
            {
                var savedName = JsonValues.Text(settings[kind + "_style"], "");
                CardStyleResolution resolution;
                // TryGetValue leaves resolution null when the kind is absent, which is treated the
                // same as an unresolved style.
                input.Styles.TryGetValue(kind, out resolution);
                // The resolved label wins over the saved name and goes into the card data even
                // when no element id is written.
                var label = resolution?.Label ?? savedName;
                styleValues[kind] = label;
                if (resolution == null || !resolution.ElementId.HasValue)
                {
                    // Warnings are pipe-separated strings: code, kind, then a label or name.
                    plan.Warnings.Add("style_not_available|" + kind + "|" + label);
                    continue;
                }

                Param(CardWritePlanner.StyleParameters[kind], "eid", resolution.ElementId.Value);
                // A resolved style whose label differs from the saved name means a substitute was
                // used. That warning carries the saved name, not the label.
                if (label != savedName)
                {
                    plan.Warnings.Add("style_default_used|" + kind + "|" + savedName);
                }
            }

            Param("Title_Top_Visible", "bool", Flag(settings, "title_top_visible"));
            Param("Title_Bottom_Visible", "bool", Flag(settings, "title_bottom_visible"));

            var title = new List<(string, string)>();
            var configuredTitleRows = settings["title_rows"] as JsonArray ?? new JsonArray();
            var configuredTitleLabels = settings["title_row_labels"] as JsonArray ?? new JsonArray();
            var titleCaps = input.TitleCapabilities;
            // A title row is written only when it is configured and the
            // title style supports it; otherwise its label and value stay empty.
            for (var slot = 0; slot < TitleRows; slot++)
            {
                // A slot past the end of title_rows counts as unconfigured.
                var configured = slot < configuredTitleRows.Count ? configuredTitleRows[slot] : null;
                var supported = slot == 0 ? titleCaps.SupportsRow1
                    : slot == 1 ? titleCaps.SupportsRow2 : titleCaps.SupportsRow3;
                string label;
                string value;
                if (configured != null && supported)
                {
                    // TitleLabels and TitleValues are indexed only for configured, supported
                    // slots, so those lists need an entry at each such index.
                    label = input.TitleLabels[slot];
                    value = input.TitleValues[slot];
                    var savedLabel = slot < configuredTitleLabels.Count ? JsonValues.Text(configuredTitleLabels[slot], "") : "";
                    // Applies only to the third slot, and only when title_row_3_original is
                    // explicitly false, since an unset value reads as true.
                    if (slot == TitleRows - 1 && titleCaps.Row3HasVisibleLabel && !JsonValues.Boolean(settings["title_row_3_original"], true))
                    {
                        // A styled display-only Row 3 uses the editable slot as its
                        // visible, grouped label rather than duplicating the Value.
                        label = savedLabel;
                    }
                }
                else
                {
                    label = "";
                    value = "";
                }

                // The "00" format makes slot 0 write Title_Row_01_Label and Title_Row_01_Value.
                Param("Title_Row_" + (slot + 1).ToString("00") + "_Label", "text", label);
                Param("Title_Row_" + (slot + 1).ToString("00") + "_Value", "text", value);
                // title always ends with three entries, which BuildCardData indexes by slot.
                title.Add((label, value));
            }

            // With no marker_param configured, the marker value is blank whatever the input holds.
            var markerValue = settings["marker_param"] != null ? input.MarkerValue : "";
            Param("Marker_Visible", "bool", Flag(settings, "marker_visible"));
            Param("Marker_Value", "text", markerValue);

            // Rows beyond the tenth are dropped without a warning.
            var table = input.TableRows.Take(CardWritePlanner.MaxRows).ToList();
            // A table the settings request but that has no rows is written as hidden, with a
            // table_hidden_no_rows warning.
            var tableVisible = Flag(settings, "table_visible") && table.Count > 0;
            if (Flag(settings, "table_visible") && table.Count == 0)
            {
                plan.Warnings.Add("table_hidden_no_rows");
            }

            for (var slot = 0; slot < CardWritePlanner.MaxRows; slot++)
            {
                var pair = slot < table.Count
                    ? table[slot]
                    : ("", "");
                Param("Row_" + (slot + 1).ToString("00") + "_Label", "text", pair.Item1);
                Param("Row_" + (slot + 1).ToString("00") + "_Value", "text", pair.Item2);
            }

            // The visible row count never goes below 1: zero rows still writes 1, with the table
            // hidden.
            var rowCount = table.Count > 0 ? table.Count : 1;
            Param("Table_Visible_Row_Count", "int", rowCount);
            Param("Table_Visible", "bool", tableVisible);
            plan.TableRowCount = rowCount;
            plan.TableVisible = tableVisible;

            plan.CardData = CardWritePlanner.BuildCardData(
                input, settings, scale, title, markerValue, table, tableVisible, rowCount, styleValues);

            // Source instance uids are serialised to JSON text for a single text parameter.
            var linkedUids = new JsonArray();
            foreach (var uid in input.SourceInstanceUids)
            {
                linkedUids.Add(uid);
            }

            plan.Identity.Add(("FL_Schema_Version", "int", (object)CardWritePlanner.IdentitySchemaVersion));
            plan.Identity.Add(("FL_Linked_Component_UID", "text", (object)input.LinkedComponentUid));
            plan.Identity.Add(("FL_Source_Type_UID", "text", (object)input.SourceTypeUid));
            plan.Identity.Add(("FL_Source_Instance_UIDs", "text", (object)PythonJsonText.Dumps(linkedUids, false)));
            plan.Identity.Add(("FL_Row_Mode", "text", (object)input.RowMode));
            plan.Identity.Add(("FL_Created_Scale", "int", (object)scale));
            plan.Identity.Add(("FL_Setup_Id", "text", (object)input.SetupId));
            // The full card data is serialised into a text identity entry, so the identity carries
            // its own copy of the record.
            plan.Identity.Add(("FL_Card_Data", "text", (object)PythonJsonText.Dumps(plan.CardData, true)));
            // Identity entries stay in plan.Identity and are also copied to the end of Writes, so
            // they are assigned after every other parameter.
            foreach (var entry in plan.Identity)
            {
                plan.Writes.Add(new CardParameterWrite(entry.Item1, entry.Item2, entry.Item3));
            }

            return plan;
        }
    }
}
