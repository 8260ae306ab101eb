namespace TelleNor.Core.Layout;

/// <summary>Typed form of the stored layout names ("Horizontal / one row" and the rest).</summary>
public enum LayoutMode
{
    Horizontal,
    Vertical,
    GridMaxPerRow,
    GridMaxPerColumn,
}
