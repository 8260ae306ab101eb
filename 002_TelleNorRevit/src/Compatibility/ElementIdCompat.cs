using Autodesk.Revit.DB;

namespace TelleNor.Revit.Compatibility;

/// <summary>ElementId number compatibility.
/// 2026+ uses ElementId.Value as the element number.</summary>
public static class ElementIdCompat
{
    public static long Number(ElementId id)
    {
        // Always the 64-bit Value; no older integer path is kept here.
        return id.Value;
    }

    public static ElementId FromNumber(long value)
    {
        return new ElementId(value);
    }
}
