/*
 * Outcomes describing how a legend view was obtained.
 */
namespace TelleNor.Revit.LegendViews;

public enum LegendViewAction
{
    ExistingReused,
    CreatedFromSeed,
    Duplicated,
}
