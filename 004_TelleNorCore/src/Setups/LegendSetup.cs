/*
 * Holds one legend setup as a JSON object and builds the default setups. LegendSetup deep-clones
 * the object it is given and every object it hands back, so later edits on either side never reach
 * the stored tree. LegendSetupDefaults.Create parses the embedded default JSON into a fresh tree
 * on each call and can swap in a localized name. CreateFirstUse takes that result and runs
 * ApplyFirstUse over a copy before wrapping it again. ApplyFirstUse edits the object it is passed
 * in place.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Setups
{
    /// <summary>Immutable setup entry; the data is deep-cloned on the way in and out.</summary>
    public sealed class LegendSetup
    {
        /// <summary>
        /// Only ever read through DeepClone or ToJsonString, so nothing outside the class holds a
        /// reference to this tree.
        /// </summary>
        private readonly JsonObject _data;
        /// <summary>
        /// Throws ArgumentNullException on null. The clone detaches the stored tree from the
        /// caller's object and from any parent it had.
        /// </summary>
        public LegendSetup(JsonObject data) => _data = (JsonObject)(data ?? throw new ArgumentNullException(nameof(data))).DeepClone();
        /// <summary>
        /// Each call returns a new clone, so callers may edit or re-parent the result freely.
        /// </summary>
        public JsonObject ToJsonObject() => (JsonObject)_data.DeepClone();
        /// <summary>
        /// Serializes the stored tree directly with no clone, because the output is a new string.
        /// </summary>
        public string ToJson() => _data.ToJsonString();
    }

    /// <summary>Default values for new setups.</summary>
    public static class LegendSetupDefaults
    {
        /// <summary>
        /// The full default setup: schema_version 2, three sort slots with "Type Mark" first, two
        /// filter groups with empty values, and a card whose third title row is null. The
        /// normalizer also uses this as the base that every stored setup is laid over.
        /// </summary>
        private const string SourceDefaults = "{\"id\":\"default\",\"name\":\"Default setup\",\"view_direction\":\"Back Elevation\",\"floor_plan_position\":\"Above elevation\",\"plan_elevation_gap_m\":1.0,\"start_x_m\":0.0,\"start_y_m\":0.0,\"horizontal_spacing_m\":1.5,\"layout_mode\":\"Horizontal / one row\",\"items_per_row_column\":5,\"vertical_row_spacing_m\":2.0,\"create_dimensions\":true,\"dimension_rough_width\":true,\"dimension_width\":true,\"dimension_rough_height\":true,\"dimension_height\":true,\"dimension_anchored\":true,\"horizontal_dimension_position\":\"Above\",\"vertical_dimension_position\":\"Left\",\"info_display_style\":\"None\",\"selected_info_parameter_names\":[],\"selected_info_parameter_labels\":[],\"selected_info_label_modes\":[],\"custom_prefixes\":[],\"prefix_mode\":\"Show original prefix\",\"schema_version\":2,\"category\":\"Doors\",\"type_source\":\"Placed types only\",\"sort_methods\":[\"Type Mark\",\"__NONE__\",\"__NONE__\"],\"itemize_every_instance\":false,\"filter_enabled\":false,\"filter_groups\":[{\"conditions\":[{\"param_key\":\"__BIP__:instance:PHASE_CREATED\",\"param_identity\":{\"kind\":\"builtin\",\"display_name\":\"Phase Created\",\"builtin_name\":\"PHASE_CREATED\",\"guid\":\"\",\"param_id\":null,\"storage_type\":\"\",\"source\":\"instance\"},\"param_label\":\"Phase Created\",\"operator\":\"contains\",\"value\":\"\"}]},{\"conditions\":[{\"param_key\":\"__BIP__:type:ALL_MODEL_TYPE_COMMENTS\",\"param_identity\":{\"kind\":\"builtin\",\"display_name\":\"Type Comments\",\"builtin_name\":\"ALL_MODEL_TYPE_COMMENTS\",\"guid\":\"\",\"param_id\":null,\"storage_type\":\"\",\"source\":\"type\"},\"param_label\":\"Type Comments\",\"operator\":\"contains\",\"value\":\"\"}]}],\"legend_scale\":50,\"detail_level\":\"Coarse\",\"search_scope\":\"model\",\"card\":{\"version\":1,\"layout\":\"vertical\",\"frame_visible\":true,\"title_top_visible\":true,\"title_bottom_visible\":false,\"title_style\":\"FL - Title Box - Full Bar : Default\",\"title_rows\":[{\"key\":\"__TYPE_MARK__\"},{\"key\":\"__TYPE__\"},null],\"title_row_labels\":[\"\",\"\",\"\"],\"title_row_3_original\":true,\"marker_visible\":true,\"marker_style\":\"FL - Marker - Basic : Hexagon\",\"marker_param\":{\"key\":\"__TYPE_MARK__\"},\"table_visible\":true,\"table_style\":\"FL - Table - Lined : Lined\",\"paper_mm\":{\"frame_offset\":2.0,\"title_height\":12.0,\"marker_width\":10.0,\"marker_height\":10.0,\"marker_title_gap\":2.0,\"table_row_height\":6.0,\"table_text_margin\":2.0,\"table_right_width\":40.0,\"table_right_gap\":4.0,\"table_right_top_gap\":4.0}}}";

        /// <summary>Defaults with the first-use overrides applied.</summary>
        public static LegendSetup CreateFirstUse(string localizedDefaultName = null)
        {
            // ToJsonObject already returns a clone, and the constructor at the return clones
            // again, so the object edited here is never shared.
            var defaults = Create(localizedDefaultName).ToJsonObject();
            ApplyFirstUse(defaults);
            return new LegendSetup(defaults);
        }

        /// <summary>
        /// Edits in place and returns nothing. Compared with the embedded defaults it shrinks the
        /// gap to 0.5 and both spacings to 0, fills the third title row with "__COUNT__" instead of
        /// null, and switches the marker to the Circle style.
        /// </summary>
        public static void ApplyFirstUse(JsonObject data)
        {
            data["plan_elevation_gap_m"] = 0.5;
            data["horizontal_spacing_m"] = 0.0;
            data["vertical_row_spacing_m"] = 0.0;
            // New setups default to No Information, not the Card / Table demo.
            data["info_display_style"] = "None";
            // If "card" is missing or is not an object, every card override is skipped without
            // error. The same applies to "paper_mm" below.
            if (data["card"] is JsonObject card)
            {
                card["layout"] = "vertical";
                card["frame_visible"] = true;
                card["title_top_visible"] = true;
                card["title_bottom_visible"] = false;
                card["title_style"] = "FL - Title Box - Full Bar : Default";
                // New nodes are built on each call because a JsonNode can belong to only one
                // parent.
                card["title_rows"] = new JsonArray(
                    new JsonObject { ["key"] = "__TYPE_MARK__" },
                    new JsonObject { ["key"] = "__TYPE__" },
                    new JsonObject { ["key"] = "__COUNT__" });
                card["title_row_3_original"] = true;
                card["marker_visible"] = true;
                card["marker_style"] = "FL - Marker - Basic : Circle";
                card["marker_param"] = new JsonObject { ["key"] = "__TYPE_MARK__" };
                card["table_visible"] = true;
                card["table_style"] = "FL - Table - Lined : Lined";
                if (card["paper_mm"] is JsonObject paper)
                {
                    paper["table_right_width"] = 40.0;
                    paper["table_right_gap"] = 4.0;
                    paper["table_right_top_gap"] = 4.0;
                }
            }
        }

        /// <summary>
        /// Parsing the constant on every call gives each caller an independent tree.
        /// </summary>
        public static LegendSetup Create(string localizedDefaultName = null)
        {
            var source = (JsonObject)JsonNode.Parse(SourceDefaults);
            // A null, empty or whitespace-only name keeps "Default setup".
            if (!string.IsNullOrWhiteSpace(localizedDefaultName)) source["name"] = localizedDefaultName;
            return new LegendSetup(source);
        }
    }
}
