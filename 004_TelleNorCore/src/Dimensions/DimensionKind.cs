namespace TelleNor.Core.Dimensions
{
    /// <summary>
    /// Which chain is drawn: horizontal near (Width) and far (RoughWidth), vertical near (Height)
    /// and far (RoughHeight). The lower-case names end up in warning codes.
    /// </summary>
    public enum DimensionKind
    {
        Width,
        RoughWidth,
        Height,
        RoughHeight,
    }

    /// <summary>A rough chain was asked for but the type has only its plain size.</summary>
    public enum DimensionNotice
    {
        NoRoughWidth,
        NoRoughHeight,
    }
}
