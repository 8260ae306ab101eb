/*
 * Models a window's position, size and minimum width, and the rules for widening it while a drawer
 * is open and putting it back afterwards. Opened widens both Width and MinWidth by the drawer
 * width. Same compares two bounds within a half-unit tolerance. Apply copies a target onto the
 * current bounds one property at a time, in the order given, and keeps the width at or above the
 * minimum in force at each step. PreviewDimensionLabels turns sorted dimension positions into
 * labelled gaps.
 */
using System.Globalization;
using TelleNor.Core.Dimensions;
namespace TelleNor.Core.Preview;
public sealed class WindowBounds
{
    public WindowBounds(double left,double top,double width,double height,double minWidth){Left=left;Top=top;Width=width;Height=height;MinWidth=minWidth;}
    public double Left{get;}public double Top{get;}public double Width{get;}public double Height{get;}public double MinWidth{get;}
    public override string ToString()=>string.Format(CultureInfo.InvariantCulture,"{0:0.#},{1:0.#} {2:0.#}x{3:0.#} (min width {4:0.#})",Left,Top,Width,Height,MinWidth);
}
public static class DrawerWindowRules
{
    public const double Tolerance=0.5;
    /// <summary>
    /// MinWidth comes before Width so that lowering the minimum first lets a narrower target width
    /// take effect. Example: current width 900 with minimum 700, target width 600 with minimum 500:
    /// the minimum becomes 500, then the width becomes max(600, 500) = 600. With Width first, the
    /// width would be max(600, 700) = 700, and it would stay 700.
    /// </summary>
    public static readonly string[] RestoreOrder={"MinWidth","Width","Height","Left","Top"};
    public static WindowBounds Opened(WindowBounds before,double drawerWidth)=>new(before.Left,before.Top,before.Width+drawerWidth,before.Height,before.MinWidth+drawerWidth);
    public static bool Same(WindowBounds a,WindowBounds b)=>Math.Abs(a.Left-b.Left)<=Tolerance&&Math.Abs(a.Top-b.Top)<=Tolerance&&Math.Abs(a.Width-b.Width)<=Tolerance&&Math.Abs(a.Height-b.Height)<=Tolerance&&Math.Abs(a.MinWidth-b.MinWidth)<=Tolerance;
    public static WindowBounds Apply(WindowBounds current,WindowBounds target,string[] order)
    {
        var left=current.Left;var top=current.Top;var width=current.Width;var height=current.Height;var minWidth=current.MinWidth;
        foreach(var setting in order)
        {
            switch(setting)
            {
                // Raising the minimum above the running width pushes the width up at once, so the
                // result never has a width below its minimum.
                case "MinWidth":minWidth=target.MinWidth;if(width<minWidth){width=minWidth;}break;
                // The clamp uses the minimum already applied, which is why the order of the
                // settings changes the result.
                case "Width":width=Math.Max(target.Width,minWidth);break;
                case "Height":height=target.Height;break;
                case "Left":left=target.Left;break;
                case "Top":top=target.Top;break;
            }
        }
        return new WindowBounds(left,top,width,height,minWidth);
    }
}

/// <summary>Label keys for dimension segments in the preview window.</summary>
public static class PreviewDimensionLabels
{
    public const string Width="preview_dim_width";
    public const string Height="preview_dim_height";
    public const string RoughWidth="preview_dim_rough_width";
    public const string RoughHeight="preview_dim_rough_height";
    public const string Sill="preview_dim_sill";
    public const string Dash="-";

    /// <summary>
    /// The gaps are the differences between neighbouring values. Fewer than two values give an
    /// empty result. Example: values 0, 10 and 40 give gaps 10 and 30, which become (10, "-") and
    /// (30, label).
    /// </summary>
    public static IReadOnlyList<(double Value,string Label)> Segments(
        DimensionKind kind,IReadOnlyList<double> sortedValues)
    {
        var gaps=new List<double>();
        for(var i=0;i+1<sortedValues.Count;i++)
            gaps.Add(sortedValues[i+1]-sortedValues[i]);
        var result=new List<(double Value,string Label)>();
        if(gaps.Count==0)
            return result;
        // For rough height, the last gap carries the rough-height label and every earlier gap is
        // labelled as a sill.
        if(kind==DimensionKind.RoughHeight)
        {
            for(var i=0;i<gaps.Count;i++)
                result.Add((gaps[i],i==gaps.Count-1?RoughHeight:Sill));
            return result;
        }
        // Any kind other than RoughWidth or Width gets the Height label.
        var label=kind==DimensionKind.RoughWidth?RoughWidth:kind==DimensionKind.Width?Width:Height;
        // IndexOf returns the first position of the maximum, so when gaps tie only the earliest
        // one gets the label.
        var largestIndex=gaps.IndexOf(gaps.Max());
        for(var i=0;i<gaps.Count;i++)
            result.Add((gaps[i],i==largestIndex?label:Dash));
        return result;
    }
}
