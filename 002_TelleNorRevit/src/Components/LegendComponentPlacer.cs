/*
 * Copies legend components in a Revit document, sets their component type, view direction and host
 * length, and moves them so their visible geometry lines up. Parameters are found by built-in id
 * first and then by English, Spanish or Portuguese names. Geometry boxes and lines come from
 * LegendGeometry, and offsets, snapping, widths and centring ranges come from the Core rule
 * classes. Sill heights are kept per type in the run context's shared Cache. CreateFloorPlanPair
 * chains the other members: copy, retype, set the plan direction, adjust host length, place, then
 * centre. Most moves are followed by Doc.Regenerate so the next box read sees the new position.
 */
using Autodesk.Revit.DB;
using TelleNor.Core;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Geometry;
using TelleNor.Core.HostLength;
using TelleNor.Core.Parameters;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;
using TelleNor.Revit.Reading;

namespace TelleNor.Revit.Components;

/// <summary>
/// Write-side component operations: copying legend components, component-type
/// and view parameters, sill heights, host-length adjustment, alignment and
/// the plan counterpart. Geometry reads live in LegendGeometry.
/// </summary>
public sealed class LegendComponentPlacer
{
    /// <summary>
    /// ReadSill tries these names in array order and takes the first one with Double storage, so
    /// earlier names win when a family has several.
    /// </summary>
    private static readonly string[] SillNames =
    {
        "Sill Height", "Default Sill Height",
        "Window Sill Height", "Door Sill Height",
        "Altura de antepecho", "Altura del antepecho",
        "Altura de alf\u00e9izar", "Altura del alf\u00e9izar",
    };

    /// <summary>
    /// Built-in parameter names kept as strings and resolved with BuiltInParameterNames.TryResolve;
    /// a name that does not resolve is skipped.
    /// </summary>
    private static readonly string[] HostLengthBips =
    {
        "LEGEND_COMPONENT_HOST_LENGTH", "LEGEND_COMPONENT_LENGTH", "LEGEND_COMPONENT_HOST_LENGTH_PARAM",
    };

    /// <summary>
    /// HostLengthParameter matches these exactly and also through
    /// ParameterNameNormalizer.Normalize, which is why both accented and unaccented spellings are
    /// listed.
    /// </summary>
    private static readonly string[] HostLengthNames =
    {
        "Host Length", "Longitud de anfitri\u00f3n", "Longitud del anfitri\u00f3n", "Longitud de anfitrion", "Longitud del anfitrion", "Comprimento do hospedeiro", "Comprimento do anfitriao", "Comprimento do anfitri\u00e3o",
    };

    /// <summary>
    /// ViewParameter tries these only after LEGEND_COMPONENT_VIEW, and the first name present wins.
    /// </summary>
    private static readonly string[] ViewNames =
    {
        "View Direction", "Direcci\u00f3n de vista", "Direcci\u00f3n de la vista", "Direction", "View", "Vista",
    };

    // Imperial: 0.005 m ≈ 0.0164042 ft; 0.2 m ≈ 0.6561680 ft.
    private static readonly double BaseOffsetTolerance = TelleNor.Core.Geometry.Units.MetersToFeet(0.005);
    /// <summary>
    /// BelowInsertionOffset returns zero for offsets at or below the tolerance and caps larger ones
    /// at this maximum.
    /// </summary>
    private static readonly double BaseOffsetMax = TelleNor.Core.Geometry.Units.MetersToFeet(0.2);

    /// <summary>
    /// Integer written to the view-direction parameter of the plan copy made by
    /// CreateFloorPlanPair.
    /// </summary>
    public const int ViewPlan = -8;

    private readonly RevitRunContext _context;
    private readonly RoughSizeReader _sizes = new();
    private readonly HostLengthRule _hostRule = new();

    /// <summary>
    /// Holds "Family : Type" labels for types whose host-length base width could not be resolved;
    /// the ordinal set records each label once.
    /// </summary>
    public HashSet<string> HostLengthProblems { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Set at the end of CreateFloorPlanPair and empty when neither box was enlarged; it is left
    /// unchanged when that method returns early.
    /// </summary>
    public string LastPlanNote { get; private set; } = "";

    public LegendComponentPlacer(RevitRunContext context)
    {
        _context = context;
    }

    private Document Doc => _context.Document;

    /// <summary>
    /// Copies the single seed id and returns the first copied id that resolves to an element, or
    /// null. XYZ.Zero places the copy exactly over the seed.
    /// </summary>
    public Element Copy(Element seed, XYZ translation)
    {
        ICollection<ElementId>? copied = ElementTransformUtils.CopyElements(
            Doc, new List<ElementId> { seed.Id }, translation);
        if (copied is null)
        {
            return null;
        }

        foreach (ElementId id in copied)
        {
            Element copy = Doc.GetElement(id);
            if (copy is not null)
            {
                return copy;
            }
        }

        return null;
    }

    /// <summary>
    /// Lookup order is explicit names, then the LEGEND_COMPONENT built-in, then a scan limited to
    /// writable ElementId parameters with the same names.
    /// </summary>
    public static Parameter ComponentTypeParameter(Element element)
    {
        string[] explicitNames = { "Component Type", "Tipo de componente" };
        foreach (string name in explicitNames)
        {
            Parameter byName = element.LookupParameter(name);
            if (byName is not null)
            {
                return byName;
            }
        }

        Parameter builtIn = element.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
        if (builtIn is not null)
        {
            return builtIn;
        }

        foreach (Parameter param in element.Parameters)
        {
            if (param.IsReadOnly || param.StorageType != StorageType.ElementId)
            {
                continue;
            }

            if (param.Definition?.Name == "Component Type" ||
                param.Definition?.Name == "Tipo de componente")
            {
                return param;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the parameter is missing, does not store an ElementId, holds
    /// InvalidElementId, or points to something that is not a FamilySymbol.
    /// </summary>
    public FamilySymbol ComponentSymbol(Element element)
    {
        Parameter param = ComponentTypeParameter(element);
        if (param is null || param.StorageType != StorageType.ElementId)
        {
            return null;
        }

        ElementId typeId = param.AsElementId();
        return typeId != ElementId.InvalidElementId
            ? element.Document.GetElement(typeId) as FamilySymbol
            : null;
    }

    /// <summary>
    /// Lookup order is the built-in parameter, then LookupParameter over ViewNames, then a scan
    /// that compares every parameter's definition name against ViewNames.
    /// </summary>
    public static Parameter ViewParameter(Element element)
    {
        Parameter builtIn = element.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW);
        if (builtIn is not null)
        {
            return builtIn;
        }

        foreach (string name in ViewNames)
        {
            Parameter byName = element.LookupParameter(name);
            if (byName is not null)
            {
                return byName;
            }
        }

        foreach (Parameter param in element.Parameters)
        {
            if (ViewNames.Contains(param.Definition?.Name ?? ""))
            {
                return param;
            }
        }

        return null;
    }

    /// <summary>
    /// Null means no view parameter was found or it does not store an integer; callers cannot tell
    /// these two cases apart.
    /// </summary>
    public static int? ViewValue(Element element)
    {
        Parameter param = ViewParameter(element);
        return param is null || param.StorageType != StorageType.Integer
            ? (int?)null
            : param.AsInteger();
    }

    /// <summary>
    /// Returns null on success or when value is null, in which case nothing is written. Otherwise
    /// it returns a short status code naming the check that failed.
    /// </summary>
    public static string SetViewDirection(Element element, int? value)
    {
        if (value is null)
        {
            return null;
        }

        Parameter param = ViewParameter(element);
        if (param is null)
        {
            return "view_parameter_missing";
        }

        if (param.IsReadOnly)
        {
            return "view_parameter_read_only";
        }

        if (param.StorageType != StorageType.Integer)
        {
            return "view_parameter_not_integer";
        }

        param.Set(value.Value);
        // The value is read back after Set, so a value the parameter does not keep is reported
        // instead of being taken as written.
        return param.AsInteger() != value.Value ? "view_direction_not_persisted" : null;
    }

    /// <summary>
    /// Passes the bottom of the visible box and the type's sill height to ReferenceFromBottom;
    /// returns null when the component has no visible box.
    /// </summary>
    public double? RefLevelY(Element component, View view)
    {
        TelleNor.Core.Geometry.Box2? bbox = LegendGeometry.VisibleBox(component, view);
        return bbox is null
            ? (double?)null
            : TelleNor.Core.Geometry.ElevationBaseRules.ReferenceFromBottom(bbox.Value.Bottom, TrySillHeight(ComponentSymbol(component)));
    }

    /// <summary>
    /// SillUsed turns the nullable sill from TrySillHeight into a plain number, so callers get a
    /// value even when no sill exists.
    /// </summary>
    public double SillHeight(FamilySymbol symbol)
    {
        return TelleNor.Core.Geometry.ElevationBaseRules.SillUsed(TrySillHeight(symbol));
    }

    // Sill height of the type; if the type has none or zero, the first
    // instance of the same type that exposes a value. Cached per type.
    public double? TrySillHeight(FamilySymbol symbol)
    {
        if (symbol is null)
        {
            return null;
        }

        // Keys use the numeric type id, so every placer sharing this run context shares one entry
        // per type.
        string key = "sill:" + ElementIdCompat.Number(symbol.Id);
        if (_context.Cache.TryGetValue(key, out object cached))
        {
            // A cached "none" string is not a double, so a type already known to lack a sill
            // returns null without scanning the instances again.
            return cached is double value ? value : null;
        }

        double? found = ReadSill(symbol);

        // The type parameter has priority; if it is absent or zero, scan the
        // instances of the same type and use the first value found.
        if (found is null || Math.Abs(found.Value) < 1e-12)
        {
            // The collector walks every FamilyInstance in the document; the cache entry written
            // below keeps this scan to once per type.
            IEnumerable<FamilyInstance> instances = new FilteredElementCollector(Doc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>();
            foreach (FamilyInstance instance in instances)
            {
                if (instance.GetTypeId() != symbol.Id)
                {
                    continue;
                }

                // Only null is skipped here, so an instance whose sill is zero still ends the scan
                // and supplies the value.
                double? sillValue = ReadSill(instance);
                if (sillValue is not null)
                {
                    found = sillValue;
                    break;
                }
            }
        }

        // Missing results are stored as "none" rather than null so that a later lookup still finds
        // the entry.
        _context.Cache[key] = found is not null ? (object)found.Value : "none";
        return found;
    }

    // Read sill_height by localized name first, then by
    // deducible BuiltInParameter. Works for both Spanish and English.
    private static double? ReadSill(Element element)
    {
        foreach (string name in SillNames)
        {
            Parameter param = element.LookupParameter(name);
            if (param is not null && param.StorageType == StorageType.Double)
            {
                return param.AsDouble();
            }
        }

        // Built-in ids are tried only when no name matched; ids that do not resolve are skipped.
        string[] bipNames = { "INSTANCE_SILL_HEIGHT_PARAM", "WINDOW_SILL_HEIGHT" };
        foreach (string candidate in bipNames)
        {
            if (!BuiltInParameterNames.TryResolve(candidate, out BuiltInParameter bip))
            {
                continue;
            }

            Parameter param = element.get_Parameter(bip);
            if (param is not null && param.StorageType == StorageType.Double)
            {
                return param.AsDouble();
            }
        }

        return null;
    }

    /// <summary>
    /// Distance from the insertion point down to the bottom of the model bounding box. Example:
    /// insertion Z 3.0 ft and box min Z 2.8 ft give 0.2 ft, which lies between the bounds and is
    /// returned as is; 1.0 ft would be capped at BaseOffsetMax. A null source, a non-point location
    /// or a missing box give 0.
    /// </summary>
    public static double BelowInsertionOffset(FamilyInstance source)
    {
        if (source is null || source.Location is not LocationPoint point || point.Point is null)
        {
            return 0;
        }

        BoundingBoxXYZ bbox = source.get_BoundingBox(null);
        if (bbox is null)
        {
            return 0;
        }

        double offset = point.Point.Z - bbox.Min.Z;
        return offset <= BaseOffsetTolerance ? 0 : (offset > BaseOffsetMax ? BaseOffsetMax : offset);
    }

    /// <summary>
    /// Written by AlignToSillLine from ElevationBaseRules.Note before any move; it keeps the
    /// previous value when that method exits early for lack of boxes.
    /// </summary>
    public string LastBaseNote { get; private set; }

    /// <summary>
    /// Works in two steps: move the full box's left edge to desiredLeft and the visible box's
    /// bottom to the bottom from DesiredBottom, then snap targetY to a visible horizontal line
    /// within a tolerance from PaperRules.Feet(1.0, view.Scale).
    /// </summary>
    public bool AlignToSillLine(Element element, View view, double desiredLeft, double refLevelY, FamilySymbol symbol, FamilyInstance? source = null)
    {
        TelleNor.Core.Geometry.Box2? bbox = LegendGeometry.Bbox(element, view);
        TelleNor.Core.Geometry.Box2? visible = LegendGeometry.VisibleBox(element, view);
        if (bbox is null || visible is null)
        {
            return false;
        }

        double? sill = TrySillHeight(symbol);
        LastBaseNote = TelleNor.Core.Geometry.ElevationBaseRules.Note(sill);
        double targetY = TelleNor.Core.Geometry.ElevationBaseRules.TargetY(refLevelY, sill);
        // The below-insertion offset is used only when a sill was found; a null source also gives
        // 0.
        double belowOffset = sill is null ? 0 : BelowInsertionOffset(source);
        double desiredBottom = TelleNor.Core.Geometry.ElevationBaseRules.DesiredBottom(refLevelY, sill, belowOffset);

        double dx = desiredLeft - bbox.Value.Left;
        double dy = desiredBottom - visible.Value.Bottom;
        // Moves under 0.0001 ft on both axes are skipped, so an element already in place is not
        // touched.
        if (Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001)
        {
            ElementTransformUtils.MoveElement(Doc, element.Id, new XYZ(dx, dy, 0));
            // The regeneration lets VisibleHorizontalLineYs read the moved geometry in the snap
            // step.
            Doc.Regenerate();
        }

        // With a nonzero offset the snap step is skipped, so the position set from DesiredBottom
        // stays as placed.
        if (belowOffset > 0)
        {
            return true; // offset já é posição de desenho
        }

        // Snap returns the vertical shift needed to bring a visible line onto targetY, and a shift
        // of about zero leaves the element where it is.
        double delta = TelleNor.Core.Geometry.ElevationBaseRules.Snap(targetY, VisibleHorizontalLineYs(element, view), TelleNor.Core.Geometry.PaperRules.Feet(1.0, view.Scale));
        if (Math.Abs(delta) > 0.0001)
        {
            ElementTransformUtils.MoveElement(Doc, element.Id, new XYZ(0, delta, 0));
            Doc.Regenerate();
        }
        return true;
    }

    // Y de cada linha visível horizontal (linhas não horizontais ou
    // muito curtas são ignoradas).
    private static IEnumerable<double> VisibleHorizontalLineYs(Element element, View view)
    {
        foreach (Line line in LegendGeometry.VisibleLines(element, view))
        {
            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            // Example: endpoints at Y 1.00005 and 1.0 on a 0.5 ft line count as horizontal and
            // yield 1.00005, the first endpoint's Y.
            if (Math.Abs(p0.Y - p1.Y) <= 0.0001 && line.Length >= 0.01)
            {
                yield return p0.Y;
            }
        }
    }

    /// <summary>
    /// Both edges come from the full Bbox, not the visible box. No regeneration happens here, so
    /// callers reading geometry next must regenerate first.
    /// </summary>
    public bool AlignToLeftBottom(Element element, View view, double desiredLeft, double desiredBottom)
    {
        TelleNor.Core.Geometry.Box2? bbox = LegendGeometry.Bbox(element, view);
        if (bbox is null)
        {
            return false;
        }

        double dx = desiredLeft - bbox.Value.Left;
        double dy = desiredBottom - bbox.Value.Bottom;
        if (Math.Abs(dx) >= 0.0001 || Math.Abs(dy) >= 0.0001)
        {
            ElementTransformUtils.MoveElement(Doc, element.Id, new XYZ(dx, dy, 0));
        }

        return true;
    }

    /// <summary>
    /// Search order is resolvable built-ins, then exact names via LookupParameter, then a scan
    /// matching exact or normalized definition names.
    /// </summary>
    private static Parameter HostLengthParameter(Element component)
    {
        foreach (string bip in HostLengthBips)
        {
            if (BuiltInParameterNames.TryResolve(bip, out BuiltInParameter builtIn))
            {
                Parameter param = component.get_Parameter(builtIn);
                if (param is not null)
                {
                    return param;
                }
            }
        }

        foreach (string name in HostLengthNames)
        {
            Parameter byName = component.LookupParameter(name);
            if (byName is not null)
            {
                return byName;
            }
        }

        // The normalized set lets spellings that differ only in the normalizer's terms still
        // match.
        HashSet<string> names = new(HostLengthNames.Select(ParameterNameNormalizer.Normalize), StringComparer.Ordinal);
        foreach (Parameter param in component.Parameters)
        {
            string name = param.Definition?.Name ?? "";
            if (HostLengthNames.Contains(name) || names.Contains(ParameterNameNormalizer.Normalize(name)))
            {
                return param;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares the category id number with the door and window built-in category values; a type
    /// without a category is neither.
    /// </summary>
    private static bool IsDoorOrWindow(FamilySymbol symbol)
    {
        long? id = symbol.Category is null ? (long?)null : ElementIdCompat.Number(symbol.Category.Id);
        return id == (long)BuiltInCategory.OST_Doors || id == (long)BuiltInCategory.OST_Windows;
    }

    /// <summary>
    /// SelectBaseWidthFeet picks from the type's rough width, the rough width read with the sample
    /// instance (null without a sample), and the nominal width. A null result records the type in
    /// HostLengthProblems.
    /// </summary>
    public double? HostLengthBaseWidth(FamilySymbol symbol, FamilyInstance sample)
    {
        double? width = _hostRule.SelectBaseWidthFeet(
            _sizes.RoughWidth(symbol),
            sample is null ? (double?)null : _sizes.RoughWidth(symbol, sample),
            WidthForHostLength(symbol));
        if (width is null)
        {
            HostLengthProblems.Add(symbol.FamilyName + " : " + symbol.Name);
        }

        return width;
    }

    /// <summary>
    /// Tries _sizes.Width, then resolvable built-in width ids, then localized names; only Double
    /// values above zero are accepted.
    /// </summary>
    private double? WidthForHostLength(FamilySymbol symbol)
    {
        double? bip = _sizes.Width(symbol);
        if (bip is not null)
        {
            return bip;
        }

        foreach (string name in new[] { "FAMILY_WIDTH_PARAM", "DOOR_WIDTH", "WINDOW_WIDTH" })
        {
            if (!BuiltInParameterNames.TryResolve(name, out BuiltInParameter actual))
            {
                continue;
            }

            Parameter param = symbol.get_Parameter(actual);
            if (param is not null && param.StorageType == StorageType.Double && param.AsDouble() > 0)
            {
                return param.AsDouble();
            }
        }

        foreach (string name in new[] { "Width", "Ancho", "Anchura", "Ancho Acabado", "Panel Width", "Largura" })
        {
            Parameter param = symbol.LookupParameter(name);
            if (param is not null && param.StorageType == StorageType.Double && param.AsDouble() > 0)
            {
                return param.AsDouble();
            }
        }

        return null;
    }

    /// <summary>
    /// Two passes: write the standard length from HostLengthRule, regenerate, measure the box
    /// width, then write the corrected length. Non-doors and non-windows, or a missing, read-only
    /// or non-Double parameter, return false with nothing written.
    /// </summary>
    public bool AdjustHostLength(Element component, View view, FamilySymbol symbol, FamilyInstance sample)
    {
        if (!IsDoorOrWindow(symbol))
        {
            return false;
        }

        Parameter param = HostLengthParameter(component);
        if (param is null || param.IsReadOnly || param.StorageType != StorageType.Double)
        {
            return false;
        }

        double? desired = _hostRule.StandardHostLengthFeet(HostLengthBaseWidth(symbol, sample));
        if (desired is null)
        {
            return false;
        }

        param.Set(desired.Value);
        // Regeneration is needed before measuring, or the box would still show the old host
        // length.
        component.Document.Regenerate();

        TelleNor.Core.Geometry.Box2? visible = LegendGeometry.Bbox(component, view);
        if (visible is null)
        {
            // Returning here or at the null correction below leaves the first-pass standard length
            // written.
            return false;
        }

        double? correction = _hostRule.VisibleWidthCorrectionFeet(desired.Value, visible.Value.Width);
        if (correction is null)
        {
            return false;
        }

        // The corrected length replaces the first value; a second regeneration makes later box
        // reads see it.
        param.Set(correction.Value);
        component.Document.Regenerate();
        return true;
    }

    // Insertion point X, or bbox center X for elements without a point location.
    private static double AlignmentX(Element element, View view)
    {
        if (element.Location is LocationPoint point && point.Point is not null)
        {
            return point.Point.X;
        }

        TelleNor.Core.Geometry.Box2? bbox = LegendGeometry.Bbox(element, view);
        return bbox is null ? 0 : bbox.Value.Center.X;
    }

    // Center of the resolved X range (rounded range first, then visible range),
    // falling back to the alignment X.
    private double? RangeCenter(Element element, View view, FamilySymbol symbol, bool planMode)
    {
        // ResolveXRanges takes the box, both widths, the plan or elevation mode and the planar
        // lines; the rounded range is preferred over the visible one.
        TelleNor.Core.Geometry.Box2? bbox = LegendGeometry.Bbox(element, view);
        if (bbox is not null)
        {
            ((double, double)? visible, (double, double)? roundedVisible) = TelleNor.Core.Dimensions.DimensionPlanner.ResolveXRanges(bbox.Value, _sizes.RoughWidth(symbol), _sizes.Width(symbol), planMode, LegendGeometry.PlanarLines(element, view));
            if (roundedVisible is not null)
            {
                return (roundedVisible.Value.Item1 + roundedVisible.Value.Item2) / 2;
            }

            if (visible is not null)
            {
                return (visible.Value.Item1 + visible.Value.Item2) / 2;
            }
        }

        return AlignmentX(element, view);
    }

    /// <summary>
    /// Only the exact strings "Above elevation" and "Below elevation" are accepted; any other
    /// position returns null before anything is copied.
    /// </summary>
    public Element CreateFloorPlanPair(Element primary, View view, FamilySymbol symbol, FamilyInstance sample, double gap, string position, double? referenceLineY)
    {
        if (position != "Above elevation" && position != "Below elevation")
        {
            return null;
        }

        // The copy starts on top of the primary and is only moved into place further down.
        Element copy = Copy(primary, XYZ.Zero);
        if (copy is null)
        {
            return null;
        }

        // When the copy has no component-type parameter, the retype is skipped without error.
        ComponentTypeParameter(copy)?.Set(symbol.Id);

        // The plan direction must persist before the host length is adjusted;
        // otherwise the copy is returned as it is.
        if (SetViewDirection(copy, ViewPlan) != null)
        {
            return copy;
        }

        AdjustHostLength(copy, view, symbol, sample);
        Doc.Regenerate();

        if (position == "Below elevation")
        {
            // Called twice with a regeneration after each, so the second pass measures the boxes
            // after the first move has taken effect.
            AlignBelowReference(primary, copy, view, referenceLineY, gap);
            Doc.Regenerate();
            AlignBelowReference(primary, copy, view, referenceLineY, gap);
            Doc.Regenerate();
        }
        else
        {
            TelleNor.Core.Geometry.Box2? primaryBbox = LegendGeometry.VisibleBox(primary, view);
            TelleNor.Core.Geometry.Box2? copyBbox = LegendGeometry.VisibleBox(copy, view);
            if (primaryBbox is null || copyBbox is null)
            {
                return copy;
            }

            // Horizontal alignment here uses insertion points, while the below branch uses box
            // centres; both are then refined by the range-centre step.
            double dx = AlignmentX(primary, view) - AlignmentX(copy, view);
            // The copy's visible bottom is placed gap feet above the primary's visible top.
            double dy = primaryBbox.Value.Top + gap - copyBbox.Value.Bottom;
            if (Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001)
            {
                ElementTransformUtils.MoveElement(Doc, copy.Id, new XYZ(dx, dy, 0));
            }

            Doc.Regenerate();
        }

        // The primary is measured in elevation mode and the copy in plan mode, and only the
        // horizontal difference is applied.
        double? primaryCenter = RangeCenter(primary, view, symbol, planMode: false);
        double? copyCenter = RangeCenter(copy, view, symbol, planMode: true);
        if (primaryCenter is not null && copyCenter is not null && Math.Abs(primaryCenter.Value - copyCenter.Value) > 0.0001)
        {
            ElementTransformUtils.MoveElement(Doc, copy.Id, new XYZ(primaryCenter.Value - copyCenter.Value, 0, 0));
        }

        Doc.Regenerate();

        // Dimension boxes of both elements are compared only to build LastPlanNote; nothing is
        // moved here.
        TelleNor.Core.Geometry.VisibleBoxRules.Result planSize = LegendGeometry.DimensionBox(copy, view);
        TelleNor.Core.Geometry.VisibleBoxRules.Result elevationSize = LegendGeometry.DimensionBox(primary, view);
        LastPlanNote = (planSize?.Enlarged == true ? "plan " + planSize.LogText() : "") +
                       (elevationSize?.Enlarged == true ? " elevation " + elevationSize.LogText() : "");
        return copy;
    }

    /// <summary>
    /// Moves the plan copy so its visible top is gap below referenceLineY, or below the primary's
    /// visible bottom when no reference is given, with centres aligned. Example: reference 10, gap
    /// 0.5, plan top 12 give dy = -2.5.
    /// </summary>
    private void AlignBelowReference(Element primary, Element plan, View view, double? referenceLineY, double gap)
    {
        TelleNor.Core.Geometry.Box2? primaryBbox = LegendGeometry.VisibleBox(primary, view);
        TelleNor.Core.Geometry.Box2? planBbox = LegendGeometry.VisibleBox(plan, view);
        if (primaryBbox is null || planBbox is null)
        {
            return;
        }

        double targetY = referenceLineY ?? primaryBbox.Value.Bottom;
        double dx = primaryBbox.Value.Center.X - planBbox.Value.Center.X;
        double dy = targetY - gap - planBbox.Value.Top;
        if (Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001)
        {
            ElementTransformUtils.MoveElement(Doc, plan.Id, new XYZ(dx, dy, 0));
        }
    }
}
