/*
 * Works out the start and end of long and short reference lines around a set of boxes. Margins are
 * measured on paper in millimetres and converted to feet at the view scale. The dimension side is
 * the right when the vertical position is "right", and the left otherwise. The other side gets a
 * fixed 6.35 mm clearance.
 */
using TelleNor.Core.Dimensions;
using TelleNor.Core.Geometry;

namespace TelleNor.Core.ReferenceLines;

public static class NptRules
{
    public const double ShortLeftExtensionInches=0.7;
    public const double ShortRightExtensionInches=0.25;
    /// <summary>
    /// The margin is half the spacing, but never less than 0.2 m converted to feet.
    /// </summary>
    public static double LongMargin(double spacingFeet)=>Math.Max(spacingFeet*0.5,Units.MetersToFeet(0.2));
    public static (double Left,double Right)LongMargins(double spacingFeet,int viewScale,
        string verticalPosition,DimensionSpacing? dimensions=null)
    {
        var half=spacingFeet*0.5;
        // Each side is at least half the spacing. The dimension side uses NptDimensionSideMm from
        // the given spacing, or from the default spacing when none is given.
        var dimensionSide=Math.Max(half,PaperRules.Feet((dimensions??DimensionSpacing.Default).NptDimensionSideMm,viewScale));
        var clearSide=Math.Max(half,PaperRules.Feet(6.35,viewScale));
        return IsRight(verticalPosition)?(clearSide,dimensionSide):(dimensionSide,clearSide);
    }
    public static (double Start,double End)? LongExtent(IEnumerable<(double Left,double Right)> boxes,
        (double Left,double Right)margins)
    {
        var plain=LongExtent(boxes,0);
        return plain is null?null:(plain.Value.Start-margins.Left,plain.Value.End+margins.Right);
    }
    private static bool IsRight(string verticalPosition)=>
        (verticalPosition??"").Trim().ToLowerInvariant()=="right";
    /// <summary>
    /// Takes the union of all boxes (smallest left, largest right) and widens it by the margin on
    /// both sides. An empty sequence gives null.
    /// </summary>
    public static (double Start,double End)? LongExtent(IEnumerable<(double Left,double Right)> boxes,double margin)
    {
        double? l=null,r=null;
        foreach(var item in boxes){l=l is null?item.Left:Math.Min(l.Value,item.Left);r=r is null?item.Right:Math.Max(r.Value,item.Right);}
        return l is null||r is null?null:(l.Value-margin,r.Value+margin);
    }
    public static (double Start,double End)LongLine(double start,double end)=>
        end<=start?(start,start+Units.MetersToFeet(1)):(start,end);
    public static (double Start,double End)ShortLine(double bboxLeft,double bboxRight,int viewScale,
        string verticalPosition,DimensionSpacing? dimensions=null)
    {
        // A scale of zero or less is treated as 1 before the paper sizes are converted.
        var scale=viewScale<=0?1:viewScale;
        var before=PaperRules.Feet((dimensions??DimensionSpacing.Default).NptDimensionSideMm,scale);
        var after=PaperRules.Feet(6.35,scale);
        return IsRight(verticalPosition)?(bboxLeft-after,bboxRight+before):(bboxLeft-before,bboxRight+after);
    }
}
