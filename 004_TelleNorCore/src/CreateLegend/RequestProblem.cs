namespace TelleNor.Core.CreateLegend
{
    /// <summary>
    /// A reason the dialog values cannot make a request. The names are string-table keys: the
    /// add-in shows each as "req_" + name.
    /// </summary>
    public enum RequestProblem
    {
        ScaleMissing,
        ExistingViewMissing,
        LegendNameEmpty,
        SpacingInvalid,
        RowSpacingInvalid,
        PlanGapInvalid,
        LayoutCountInvalid,
        NoItems,
        DimensionsWithoutKinds,
        GroupedWithoutInfo,
        GroupedMissingInfoField,
        /// <summary>The setup editor's start point is not a number.</summary>
        StartInvalid,
    }
}
