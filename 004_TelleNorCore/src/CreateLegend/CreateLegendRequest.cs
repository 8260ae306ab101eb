/*
 * Carries every setting for one legend creation: naming, scale, view direction, layout spacing in
 * meters, dimension options, card display and the items to place. The builder overwrites most of
 * these defaults from the setup. The computed flags work out the view kind and the card mode from
 * the stored strings and the view value.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using TelleNor.Core.Cards;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Selection;

namespace TelleNor.Core.CreateLegend
{
    public sealed class CreateLegendRequest
    {
        public bool UseExisting { get; set; }
        public string ExistingViewName { get; set; }
        public string LegendName { get; set; } = "";
        public int Scale { get; set; } = 50;
        public string DetailLevel { get; set; } = "Coarse";
        public string ViewModeLabel { get; set; } = "Front Elevation";
        /// <summary>
        /// View codes match the builder's constants: -7 is front, -6 is back and -8 is plan, with
        /// front as the default.
        /// </summary>
        public int ViewValue { get; set; } = -7;
        public string FloorPlanPosition { get; set; } = "None";
        public double PlanGapMeters { get; set; } = 1.0;
        public double SpacingMeters { get; set; } = 1.5;
        public string LayoutMode { get; set; } = "Horizontal / one row";
        public int LayoutCount { get; set; } = 5;
        public double RowSpacingMeters { get; set; } = 2.0;
        public double StartXMeters { get; set; }
        public double StartYMeters { get; set; }
        public bool CreateDimensions { get; set; } = true;
        public DimensionOptions Dimensions { get; set; } = new DimensionOptions();
        public string InfoDisplayStyle { get; set; } = "None";
        /// <summary>
        /// Normalized card table settings JSON that the builder sets from the setup's card node.
        /// </summary>
        public JsonObject CardSettings { get; set; } = new JsonObject();
        public string SetupId { get; set; } = "";
        public IReadOnlyList<CardOption> TableOptions { get; set; } = new List<CardOption>();
        public string PrefixMode { get; set; } = "Show original prefix";
        public IReadOnlyList<LegendItemData> Items { get; set; } = new List<LegendItemData>();

        /// <summary>
        /// These compare the stored style exactly, so only values normalized through
        /// InfoDisplayStyles.Of are sure to match one flag.
        /// </summary>
        public bool CardEnabled { get { return InfoDisplayStyle == InfoDisplayStyles.Card; } }
        public bool MarkerOnly { get { return InfoDisplayStyle == InfoDisplayStyles.Marker; } }
        /// <summary>
        /// The back elevation (-6) also counts as front here, so both elevations can take a floor
        /// plan pair.
        /// </summary>
        public bool IsFrontElevation { get { return ViewValue == -7 || ViewValue == -6; } }
        public bool IsPlan { get { return ViewValue == -8; } }

        public bool AddFloorPlanPair
        {
            // True only for an elevation view whose position is one of these two exact strings.
            // "None" or any other text gives false.
            get
            {
                return IsFrontElevation && (FloorPlanPosition == "Above elevation"
                                            || FloorPlanPosition == "Below elevation");
            }
        }
    }
}
