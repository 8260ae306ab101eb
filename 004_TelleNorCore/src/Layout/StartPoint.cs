namespace TelleNor.Core.Layout;

/// <summary>Base-view origin translated to the legend's internal start point, in decimal imperial feet.</summary>
public readonly struct StartPoint
{
    /// <summary>
    /// Stored as given, in model feet, with no conversion.
    /// </summary>
    public StartPoint(double xFeet, double yFeet)
    {
        XFeet = xFeet;
        YFeet = yFeet;
    }

    public double XFeet { get; }
    public double YFeet { get; }
}
