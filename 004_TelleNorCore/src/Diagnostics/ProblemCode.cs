namespace TelleNor.Core.Diagnostics
{
    /// <summary>Fatal problems of a create run, the same as the codes the Revit part reports.</summary>
    public enum ProblemCode
    {
        ReferenceItemMissing,
        LegendViewFailed,
        SeedFailed,
        CardBaseMissing,
        MarkerBaseMissing,
        PhaseFailed,
    }
}
