/*
 * Draws the horizontal detail lines of the NPT reference, either a long line or a short one. Their
 * end x values come from NptRules, and the y value is supplied by the caller. Each line is created
 * in the given view and then given the wide line style, which is resolved once per builder. The
 * lookup tries the catalog's "FL - WL" subcategory first, then searches the Lines subcategories by
 * localized exact name, then by keyword, then by heaviest projection weight. Dimensions, when set
 * beforehand, feeds the short-line calculation.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Dimensions;
using TelleNor.Core.ReferenceLines;
using TelleNor.Revit.Styles;

namespace TelleNor.Revit.ReferenceLines;

/// <summary> Construit les lignes techniques NPT : longue ligne, ou ligne courte. </summary>
public sealed class NptLineBuilder
{
    private readonly Document _doc;
    private readonly IStepLog _log;
    private GraphicsStyle? _style;
    /// <summary>
    /// Set even when nothing is found, so a missing style is searched for and logged at most once
    /// per builder.
    /// </summary>
    private bool _resolved;

    /// <summary>Espacement des cotes transmis au calcul de la ligne courte.</summary>
    public DimensionSpacing? Dimensions { get; set; }

    public NptLineBuilder(Document doc, IStepLog? log = null)
    {
        _doc = doc;
        _log = log ?? NullStepLog.Instance;
    }

    /// <summary>Ligne épaisse du catalogue. Tout repli est journalisé.</summary>
    public GraphicsStyle? WideLinesStyle()
    {
        if (_resolved) return _style;
        _resolved = true;
        _style = TelleNorStyleCatalog.WideLine(_doc);
        if (_style is not null) return _style;
        // The fallback is logged with the category name it picked, or "no style" when the legacy
        // search also failed.
        _style = LegacyWideLinesStyle();
        _log.Step("npt.wide_line_fallback", "FL - WL missing: " + (_style?.GraphicsStyleCategory?.Name ?? "no style"));
        return _style;
    }

    /// <summary>Compatibilité avec les projets qui n'ont pas encore reçu les styles.</summary>
    private GraphicsStyle? LegacyWideLinesStyle()
    {
        GraphicsStyle? result = null;
        var category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        if (category is null) return null;
        // Materialized once because the subcategories may be scanned up to three times.
        var subCategories = category.SubCategories.Cast<Category>().ToList();

        foreach (var subCategory in subCategories)
        {
            // Angle brackets are stripped, so a subcategory named either "<Wide Lines>" or "Wide
            // Lines" matches the list.
            var name = subCategory.Name.Replace("<", "").Replace(">", "").Trim();
            if (ExactNames.Contains(subCategory.Name) || ExactNames.Contains(name))
                return subCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        // Second pass is a case-insensitive substring match, so a name such as "Extra Wide"
        // matches "wide". The first subcategory in collection order wins.
        foreach (var subCategory in subCategories)
        {
            var lower = subCategory.Name.ToLowerInvariant();
            if (Keywords.Any(k => lower.Contains(k.ToLowerInvariant())))
                return subCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        // Last resort picks the heaviest projection weight. Starting at -1 lets any weight
        // qualify, the strict comparison keeps the first of equal weights, and subcategories
        // without a weight are skipped.
        var bestWeight = -1;
        foreach (var subCategory in subCategories)
        {
            var weight = subCategory.GetLineWeight(GraphicsStyleType.Projection);
            if (weight is null || weight.Value <= bestWeight) continue;
            bestWeight = weight.Value;
            result = subCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        return result;
    }

    private DetailCurve Create(View view, double x0, double x1, double y)
    {
        // Both endpoints share y and z = 0, so the line is always horizontal.
        var line = Line.CreateBound(new XYZ(x0, y, 0), new XYZ(x1, y, 0));
        var curve = _doc.Create.NewDetailCurve(view, line);
        var style = WideLinesStyle();
        if (style is not null)
        {
            // If Revit refuses the style, the curve keeps its default style rather than failing
            // the drawing.
            try { curve.LineStyle = style; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* propriété refusée : style par défaut */ }
        }

        return curve;
    }

    /// <summary> Longue ligne horizontale. </summary>
    public DetailCurve LongLine(View view, double start, double end, double y)
    {
        var (left, right) = NptRules.LongLine(start, end);
        return Create(view, left, right, y);
    }

    /// <summary> Ligne courte ; ses extrémités sont calculées par le noyau. </summary>
    public DetailCurve ShortLine(View view, double left, double right, double bottom,
        double? baselineY, string verticalPosition)
    {
        var (x0, x1) = NptRules.ShortLine(left, right, view.Scale, verticalPosition, Dimensions);
        // A given baselineY overrides bottom as the line height.
        return Create(view, x0, x1, baselineY ?? bottom);
    }

    private static readonly string[] ExactNames =
    {
        "<Wide Lines>", "Wide Lines", "<Lignes larges>", "Lignes larges",
        "<Traits épais>", "Traits épais", "<Traits epais>", "Traits epais",
        "<Breite Linien>", "Breite Linien", "<Linee larghe>", "Linee larghe",
        "<Linee spesse>", "Linee spesse", "<太線>", "太線", "<굵은 선>", "굵은 선",
        "<Grube linie>", "Grube linie", "<Líneas gruesas>", "Líneas gruesas",
        "<Lineas gruesas>", "Lineas gruesas", "<Líneas anchas>", "Líneas anchas",
        "<Lineas anchas>", "Lineas anchas", "<宽线>", "宽线", "<寬線>", "寬線", "<粗線>", "粗線",
        "<Linhas largas>", "Linhas largas", "<Linhas grossas>", "Linhas grossas",
        "<Широкие линии>", "Широкие линии", "<Tlusté čáry>", "Tlusté čáry",
        "<Tluste cary>", "Tluste cary", "<Široké čáry>", "Široké čáry", "<Siroke cary>", "Siroke cary"
    };

    private static readonly string[] Keywords =
    {
        "wide", "large", "thick", "bold", "ancha", "anchas", "gruesa", "gruesas",
        "larga", "largas", "grossa", "grossas", "larges", "épais", "epais", "épaisse",
        "epaisse", "breit", "breite", "larghe", "spessa", "spesse", "grube", "tlust",
        "sirok", "širok", "широк", "толст", "太線", "굵은", "宽线", "寬線", "粗線"
    };
}
