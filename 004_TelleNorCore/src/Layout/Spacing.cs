namespace TelleNor.Core.Layout;

/// <summary>Inter-card spacing in decimal imperial feet. No Revit API types are exposed here.</summary>
public readonly struct Spacing
{
    /// <summary>
    /// Values are stored as given; no sign or range is checked.
    /// </summary>
    public Spacing(double horizontalFeet, double verticalFeet)
    {
        HorizontalFeet = horizontalFeet;
        VerticalFeet = verticalFeet;
    }

    public double HorizontalFeet { get; }
    public double VerticalFeet { get; }
}
