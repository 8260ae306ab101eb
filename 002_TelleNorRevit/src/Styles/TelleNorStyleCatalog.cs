/*
 * Reads TelleNor styles from a Revit document. These are the "FL - WL" line subcategory and the
 * linear dimension types whose names TelleNorStyles.ScaleOf maps to a scale. DimensionTypeFor
 * picks one of those scales for a view scale through TelleNorStyles.ChooseDimensionScale.
 * DimensionSpacingFor reads that type's offset and spacing to build a DimensionSpacing.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Styles;

namespace TelleNor.Revit.Styles;

public static class TelleNorStyleCatalog
{
    /// <summary>Ligne épaisse du catalogue : sous-catégorie "FL - WL" des lignes.</summary>
    public static GraphicsStyle? WideLine(Document doc)
    {
        var category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        // Exact, case-sensitive name match. The result is null when either the Lines category or
        // the subcategory is missing.
        var subCategory = category?.SubCategories.Cast<Category>()
            .FirstOrDefault(c => c.Name == "FL - WL");
        return subCategory?.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    public static Dictionary<int, DimensionType> DimensionTypes(Document doc)
    {
        var result = new Dictionary<int, DimensionType>();
        foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>())
        {
            var scale = TelleNorStyles.ScaleOf(type.Name);
            if (scale is null || type.StyleType != DimensionStyleType.Linear) continue;
            // When several linear types map to the same scale, the first in collector order is
            // kept.
            if (!result.ContainsKey(scale.Value)) result[scale.Value] = type;
        }

        return result;
    }

    public static DimensionType? DimensionTypeFor(Document doc, int viewScale)
    {
        var types = DimensionTypes(doc);
        var scale = TelleNorStyles.ChooseDimensionScale(viewScale, types.Keys);
        return scale is null ? null : types[scale.Value];
    }

    /// <summary>
    /// Espacement réel de la vue, lu dans <see cref="BuiltInParameter.DIM_LINE_OFFSET"/>
    /// et <see cref="BuiltInParameter.LINEAR_DIM_SPACING"/> du type retenu, convertis en
    /// millimètres. Si un paramètre manque, on retombe sur la valeur déduite de l'échelle.
    /// </summary>
    public static DimensionSpacing DimensionSpacingFor(Document doc, int viewScale)
    {
        var type = DimensionTypeFor(doc, viewScale);
        // Without a type, both values are null, so ForScale works from the view scale alone.
        if (type is null) return DimensionSpacing.ForScale(viewScale, null, null);
        return DimensionSpacing.ForScale(viewScale,
            read(BuiltInParameter.DIM_LINE_OFFSET),
            read(BuiltInParameter.LINEAR_DIM_SPACING));

        double? read(BuiltInParameter id)
        {
            try
            {
                // Revit stores lengths in feet, and 304.8 converts them to millimetres, e.g. 0.03
                // ft gives 9.144 mm. Non-double or absent parameters give null.
                var parameter = type.get_Parameter(id);
                return parameter is not null && parameter.StorageType == StorageType.Double
                    ? parameter.AsDouble() * 304.8
                    : null;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // A Revit error while reading is treated like a missing parameter.
                return null;
            }
        }
    }
}
