namespace TelleNor.Core.Dimensions
{
    /// <summary>Map-case dimension switches with fixed defaults.</summary>
    public sealed class DimensionOptions
    {
        public bool Width { get; set; } = true;
        public bool RoughWidth { get; set; } = true;
        public bool Height { get; set; } = true;
        public bool RoughHeight { get; set; } = true;
        /// <summary>
        /// Positions are free-form strings; only "Above" and "Left" appear as defaults here.
        /// </summary>
        public string HorizontalPosition { get; set; } = "Above";
        public string VerticalPosition { get; set; } = "Left";
        public bool UseAnchors { get; set; } = true;
    }

    /// <summary>Pick values prior to target snapping (map-case plan/elevation Width/Height); null means that kind is missing.</summary>
    public sealed class DimensionSource
    {
        /// <summary>
        /// Null marks that a kind is absent, unlike Sill, which defaults to 0.
        /// </summary>
        public double? RoughWidth { get; set; }
        public double? Width { get; set; }
        public double? RoughHeight { get; set; }
        public double? Height { get; set; }
        /// <summary>
        /// Not nullable, so a missing sill cannot be told apart from zero here, unlike the double?
        /// sill in ElevationBaseRules.
        /// </summary>
        public double Sill { get; set; }
    }
}
