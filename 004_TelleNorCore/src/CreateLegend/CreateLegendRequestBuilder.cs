/*
 * Turns a stored legend setup JSON, the chosen items and the user's inputs into a
 * CreateLegendRequest and a list of problems. Build fills the request from setup keys with
 * defaults and checks the values. It then reads the view direction, normalizes the card settings
 * and, only for the card style, collects the table options. Last, it checks that any grouping by
 * instance fields is backed by a selected card field. The request is returned even when problems
 * exist, so callers must inspect the list first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TelleNor.Core.Cards;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Parameters;
using TelleNor.Core.Selection;
using TelleNor.Core.Serialization;

namespace TelleNor.Core.CreateLegend
{
    public static class CreateLegendRequestBuilder
    {
        public const int LegendViewBack = -6;
        public const int LegendViewFront = -7;
        public const int LegendViewPlan = -8;

        /// <summary>
        /// Normalized sort names that group by per-instance values. The set compares ordinally, so
        /// Normalize's output must match one of these exactly, which is why both spaced and
        /// unspaced room forms are listed.
        /// </summary>
        private static readonly HashSet<string> InstanceOrderKeys =
            new HashSet<string>(StringComparer.Ordinal) { "mark", "comments", "from room", "fromroom", "to room", "toroom", "level" };

        /// <summary>
        /// The name is normalized before lookup, so callers may pass raw sort text.
        /// </summary>
        public static bool OrderRequiresInstanceRows(string method)
        {
            return InstanceOrderKeys.Contains(ParameterNameNormalizer.Normalize(method));
        }

        /// <summary>
        /// Any direction other than the exact "Floor Plan" or "Back Elevation" strings, including
        /// empty, gives the front elevation.
        /// </summary>
        public static (int ViewValue, string Label) ViewValue(string viewDirection)
        {
            if (viewDirection == "Floor Plan") return (LegendViewPlan, "Floor Plan");
            if (viewDirection == "Back Elevation") return (LegendViewBack, "Back Elevation");
            return (LegendViewFront, "Front Elevation");
        }

        /// <summary>
        /// Itemized output has no grouping, so it returns empty. Otherwise it keeps, in order, the
        /// trimmed sort methods that need instance rows, skipping blanks, "__NONE__" and "Manual".
        /// The duplicate check uses the trimmed raw text, so "Mark" and "mark" would both be kept.
        /// </summary>
        public static IReadOnlyList<string> GroupingMethods(
            IReadOnlyList<string> sortMethods, bool itemize)
        {
            if (itemize) return Array.Empty<string>();
            var result = new List<string>();
            foreach (var raw in sortMethods)
            {
                var method = (raw ?? "").Trim();
                if (method.Length == 0 || method == "__NONE__"
                    || method == "Manual") continue;
                if (OrderRequiresInstanceRows(method) && !result.Contains(method)) result.Add(method);
            }
            return result;
        }

        /// <summary>
        /// Gathers the normalized forms of each selected option's key, the display name that key
        /// maps to, and the option's own name. It then returns the grouping methods whose
        /// normalized form matches none of them, so a field chosen by key still covers a method
        /// spelled as its display name.
        /// </summary>
        public static IReadOnlyList<string> MissingGroupingFields(
            IReadOnlyList<string> groupingMethods,
            IEnumerable<CardOption> selected,
            Func<string, string> displayNameForKey)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var option in selected)
            {
                var key = (option.Key ?? "").Trim();
                var name = (option.Name ?? "").Trim();
                if (key.Length > 0)
                {
                    keys.Add(ParameterNameNormalizer.Normalize(key));
                    keys.Add(ParameterNameNormalizer.Normalize(displayNameForKey(key)));
                }
                if (name.Length > 0) keys.Add(ParameterNameNormalizer.Normalize(name));
            }
            // Distinct works on the raw method text, so two spellings of one missing field both
            // appear.
            return groupingMethods.Where(m => !keys.Contains(ParameterNameNormalizer.Normalize(m)))
                .Distinct().ToList();
        }

        /// <summary>
        /// Problems are collected, not thrown, and checking goes on after a failure so the caller
        /// sees every problem at once. Both items and setup must be non-null.
        /// </summary>
        public static (CreateLegendRequest Request, IReadOnlyList<RequestProblem> Problems) Build(
            JsonObject setup,
            IReadOnlyList<LegendItemData> items,
            bool useExisting,
            string existingViewName,
            string legendName,
            int? scale,
            string detailLevel,
            IReadOnlyList<string> sortMethods,
            bool itemize,
            Func<string, string> displayNameForKey)
        {
            var problems = new List<RequestProblem>();
            var request = new CreateLegendRequest();
            // A null or non-positive scale is reported, but the request still gets 50 for null and
            // keeps a zero or negative value as given.
            if (!scale.HasValue || scale.Value <= 0) problems.Add(RequestProblem.ScaleMissing);
            if (useExisting && string.IsNullOrWhiteSpace(existingViewName))
                problems.Add(RequestProblem.ExistingViewMissing);
            if (!useExisting && string.IsNullOrWhiteSpace(legendName))
                problems.Add(RequestProblem.LegendNameEmpty);

            request.UseExisting = useExisting;
            request.ExistingViewName = existingViewName;
            // With an existing view, the legend name is that view's untrimmed name; otherwise the
            // typed name is trimmed.
            request.LegendName = useExisting ? (existingViewName ?? "") : (legendName ?? "").Trim();
            request.Scale = scale ?? 50;
            request.DetailLevel = string.IsNullOrEmpty(detailLevel) ? "Coarse" : detailLevel;
            request.StartXMeters = JsonValues.Number(setup["start_x_m"], 0);
            request.StartYMeters = JsonValues.Number(setup["start_y_m"], 0);
            request.SpacingMeters = JsonValues.Number(setup["horizontal_spacing_m"], 1.5);
            request.RowSpacingMeters = JsonValues.Number(setup["vertical_row_spacing_m"], 2.0);
            request.PlanGapMeters = JsonValues.Number(setup["plan_elevation_gap_m"], 1.0);
            // Missing keys take the defaults shown. Items per row defaults to 1 here, not to the
            // request's own default of 5.
            request.LayoutCount = JsonValues.Integer(setup["items_per_row_column"], 1);
            if (request.SpacingMeters < 0) problems.Add(RequestProblem.SpacingInvalid);
            if (request.RowSpacingMeters < 0) problems.Add(RequestProblem.RowSpacingInvalid);
            if (request.PlanGapMeters < 0) problems.Add(RequestProblem.PlanGapInvalid);
            if (request.LayoutCount < 1) problems.Add(RequestProblem.LayoutCountInvalid);
            // An empty item list is reported but still goes into the request.
            if (items.Count == 0) problems.Add(RequestProblem.NoItems);

            var view = ViewValue(JsonValues.Text(setup["view_direction"], ""));
            request.ViewValue = view.ViewValue;
            request.ViewModeLabel = view.Label;
            request.FloorPlanPosition = JsonValues.Text(setup["floor_plan_position"], "None");
            request.LayoutMode = JsonValues.Text(setup["layout_mode"], "Horizontal / one row");
            request.CreateDimensions = JsonValues.Boolean(setup["create_dimensions"], true);
            request.Dimensions = new DimensionOptions
            {
                RoughWidth = JsonValues.Boolean(setup["dimension_rough_width"], true),
                Width = JsonValues.Boolean(setup["dimension_width"], true),
                RoughHeight = JsonValues.Boolean(setup["dimension_rough_height"], true),
                Height = JsonValues.Boolean(setup["dimension_height"], true),
                UseAnchors = JsonValues.Boolean(setup["dimension_anchored"], true),
                HorizontalPosition = JsonValues.Text(setup["horizontal_dimension_position"], "Above"),
                VerticalPosition = JsonValues.Text(setup["vertical_dimension_position"], "Left"),
            };
            // Dimensions switched on with all four kinds off would draw nothing, so this is
            // reported; anchors and positions don't count as kinds.
            if (request.CreateDimensions && !request.Dimensions.RoughWidth
                && !request.Dimensions.Width && !request.Dimensions.RoughHeight
                && !request.Dimensions.Height)
                problems.Add(RequestProblem.DimensionsWithoutKinds);

            request.InfoDisplayStyle = InfoDisplayStyles.Of(
                JsonValues.Text(setup["info_display_style"], InfoDisplayStyles.None));
            // The card node is normalized whatever the display style.
            request.CardSettings = new CardTableRules().Normalize(setup["card"]);
            request.SetupId = JsonValues.Text(setup["id"], "");
            request.PrefixMode = JsonValues.Text(setup["prefix_mode"], CardRowLabelRules.PrefixOriginal);
            // Table options are read only for the card style. Marker and None leave the list
            // empty.
            request.TableOptions = request.CardEnabled ? TableOptions(setup)
                : new List<CardOption>();
            request.Items = items;

            // At most one grouping problem is raised, and without the card style the field check
            // is skipped. Example: grouping by Mark with Marker gives GroupedWithoutInfo; with
            // Card but no selected field matching Mark, it gives GroupedMissingInfoField.
            var groupingMethods = GroupingMethods(sortMethods, itemize);
            if (groupingMethods.Count > 0 && !request.CardEnabled)
                problems.Add(RequestProblem.GroupedWithoutInfo);
            else if (groupingMethods.Count > 0
                     && MissingGroupingFields(groupingMethods, request.TableOptions,
                         displayNameForKey).Count > 0)
                problems.Add(RequestProblem.GroupedMissingInfoField);

            return (request, problems);
        }

        /// <summary>
        /// Reads the setup's parallel arrays by index. A keys entry may be a plain string or an
        /// object that carries "key" plus further definition fields.
        /// </summary>
        public static IReadOnlyList<CardOption> TableOptions(JsonObject setup)
        {
            var keys = setup["selected_info_parameter_names"] as JsonArray ?? new JsonArray();
            var labels = setup["selected_info_parameter_labels"] as JsonArray ?? new JsonArray();
            var customArray = setup["custom_prefixes"] as JsonArray ?? new JsonArray();
            var modeArray = setup["selected_info_label_modes"] as JsonArray ?? new JsonArray();
            var defaultMode = CardRowLabelRules.ModeFor(
                JsonValues.Text(setup["prefix_mode"], CardRowLabelRules.PrefixOriginal));
            var result = new List<CardOption>();
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Looping to the longer of keys and labels lets a label with no key stand in as the
            // key.
            var count = Math.Max(keys.Count, labels.Count);
            for (int i = 0; i < count; i++)
            {
                var node = i < keys.Count ? keys[i] : null;
                var entry = node as JsonObject;
                var key = entry != null ? JsonValues.Text(entry["key"], "") : JsonValues.Text(node, "");
                var nameOnly = i < labels.Count ? JsonValues.Text(labels[i], "") : "";
                if (key.Length == 0) key = nameOnly;
                // Empty keys and repeats of an earlier key are skipped. Custom prefixes and modes
                // are still read at the same index i, so skipping doesn't shift them against the
                // keys.
                if (key.Length == 0 || !used.Add(key)) continue;
                JsonObject definition = null;
                if (entry != null)
                {
                    // The definition is a clone without "key", which leaves the setup JSON
                    // untouched.
                    definition = (JsonObject)entry.DeepClone();
                    definition.Remove("key");
                }
                var custom = i < customArray.Count ? JsonValues.Text(customArray[i], "") : "";
                var mode = i < modeArray.Count ? JsonValues.Text(modeArray[i], defaultMode) : defaultMode;
                // A stored original mode becomes custom when a non-blank custom prefix differs,
                // after trimming, from the label, or from the key when there is no label. Example:
                // label "Width" with custom "W" becomes custom, while custom " Width " stays
                // original.
                if (mode == CardRowLabelRules.ModeOriginal && custom.Trim().Length > 0
                    && custom.Trim() != (nameOnly.Length > 0 ? nameOnly : key).Trim())
                    mode = CardRowLabelRules.ModeCustom;
                var source = definition != null ? JsonValues.Text(definition["source"], "") : null;
                // A missing or empty source becomes null. With no custom text the label serves as
                // the prefix, and an empty mode falls back to the prefix-mode default.
                result.Add(new CardOption(key, nameOnly.Length > 0 ? nameOnly : key, definition,
                    string.IsNullOrEmpty(source) ? null : source,
                    custom.Length > 0 ? custom : nameOnly,
                    mode.Length > 0 ? mode : defaultMode));
            }
            return result;
        }
    }
}
