/*
 * Builds Revit dimension chains for one element in one view. Create gathers rough and nominal
 * sizes and the sill height into a DimensionSource, asks DimensionPlanner for chain requests, and
 * passes each request to CreateChain. A chain that allows anchors is first tried against planar
 * faces of the element's own geometry, with short detail-curve helpers filling positions no face
 * covers; if that gives nothing, every value gets a helper curve. Helper curves and face anchors
 * are cached on the instance across calls. The class creates elements but never starts a
 * transaction, so the caller must have one open.
 */
using Autodesk.Revit.DB;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Geometry;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Components;
using TelleNor.Revit.Context;
using TelleNor.Revit.Reading;

namespace TelleNor.Revit.Dimensions;

/// <summary>Creates the overall/opening/sill dimension chains for one element.</summary>
public sealed class DimensionBuilder
{
    private readonly RevitRunContext _context;
    private readonly LegendComponentPlacer _placer;
    /// <summary>
    /// Maps a symbol's id number to a sample instance, or null; the rough size reads use it.
    /// </summary>
    private readonly Func<long, FamilyInstance?> _sample;
    private readonly RoughSizeReader _sizes = new();

    /// <summary>Helper delimiter curves created in this run, keyed by view, orientation, position and
    /// centre, so repeated placements reuse one.</summary>
    private readonly Dictionary<string, ElementId> _helpers = new(StringComparer.Ordinal);

    /// <summary>Host-face anchors per element: X- and Y-facing planar faces plus the references that
    /// produced them; null when the element has none.</summary>
    private readonly Dictionary<long, (AnchorFaceSet X, AnchorFaceSet Y, List<Reference> References)?> _anchors = new();

    public DimensionBuilder(RevitRunContext context, LegendComponentPlacer placer, Func<long, FamilyInstance?> sample)
    {
        _context = context;
        _placer = placer;
        _sample = sample;
    }

    private Document Doc => _context.Document;

    public DimensionType? Type { get; set; }
    public Action<Dimension, DimensionChainRequest>? ChainCreated { get; set; }
    public Action<string, string>? Log { get; set; }
    /// <summary>Spacing passed to the dimension planner.</summary>
    public DimensionSpacing Spacing { get; set; }

    /// <summary>
    /// Returns the number of dimensions created plus warning codes. It returns "no_bbox" with a
    /// count of 0 when there is no box, and adds "skipped_&lt;kind&gt;" for each chain that could
    /// not be created.
    /// </summary>
    public (int Count, IReadOnlyList<string> Warnings) Create(
        View view, Element element, FamilySymbol symbol, DimensionOptions options, bool frontElevation,
        bool planMode, double? refLevelY)
    {
        // The box may be enlarged to what is visible; this is only logged when that happened.
        var boxResult = LegendGeometry.DimensionBox(element, view);
        var box = boxResult?.Box;
        if (boxResult is not null && boxResult.Enlarged)
            Log?.Invoke("dimensions.visible_box",
                $"element {ElementIdCompat.Number(element.Id)} {symbol.FamilyName} : {symbol.Name} - {boxResult.LogText()}");
        var warnings = new List<string>();
        if (box is null) return (0, new[] { "no_bbox" });

        var sample = _sample(ElementIdCompat.Number(symbol.Id));
        var source = new DimensionSource
        {
            RoughWidth = _sizes.RoughWidth(symbol, sample),
            Width = _sizes.Width(symbol),
            RoughHeight = _sizes.RoughHeight(symbol, sample),
            Height = _sizes.Height(symbol),
            Sill = _placer.SillHeight(symbol)
        };
        var planned = DimensionPlanner.Plan(
            box.Value, source, options, frontElevation, planMode, refLevelY,
            LegendGeometry.PlanarLines(element, view), view.Scale, Spacing);
        // Any notice other than NoRoughWidth is reported as "no_rough_height".
        warnings.AddRange(planned.Notices.Select(n => n == DimensionNotice.NoRoughWidth ? "no_rough_width" : "no_rough_height"));

        int count = 0;
        foreach (var chain in planned.Chains)
        {
            var dimension = CreateChain(view, element, chain);
            if (dimension is not null) { count++; ChainCreated?.Invoke(dimension, chain); }
            else warnings.Add($"skipped_{chain.Kind.ToString().ToLowerInvariant()}");
        }
        return (count, warnings);
    }

    private Dimension? CreateChain(View view, Element element, DimensionChainRequest chain)
    {
        // Values are sorted and collapsed by DimensionPlanner with a 1e-3 tolerance. Fewer than
        // two distinct positions cannot form a dimension.
        var values = DimensionPlanner.UniqueSortedValues(chain.Values.Select(v => (double?)v), 1e-3);
        if (values.Count < 2) return null;

        // The face-anchored attempt comes first; a null result falls through to the helper-only
        // chain.
        if (chain.UseAnchors)
        {
            var anchored = Anchored(view, element, chain, values);
            if (anchored is not null) return anchored;
        }

        // Helper reuses a cached curve for a repeated position, so new curves are only created for
        // new positions.
        var helperCurves = values.Select(v => Helper(view, chain.Horizontal, v, chain.HelperCenter)).ToList();
        // Regenerate so the helper curve references resolve before the dimension is created.
        Doc.Regenerate();
        return NewDimension(view, chain, values.First(), values.Last(), helperCurves.Select(CurveReference).ToList());
    }

    /// <summary>
    /// Skips null references and needs at least two real ones; the dimension line spans first to
    /// last at DimCoord.
    /// </summary>
    private Dimension? NewDimension(
        View view, DimensionChainRequest chain, double first, double last, IReadOnlyList<Reference?> references)
    {
        var refs = new ReferenceArray();
        int appended = 0;
        foreach (var reference in references)
            if (reference is not null) { refs.Append(reference); appended++; }
        if (appended < 2) return null;

        // For example, a horizontal chain with first 0, last 3 and DimCoord -1 gets a line from
        // (0,-1,0) to (3,-1,0).
        var line = chain.Horizontal
            ? Line.CreateBound(new XYZ(first, chain.DimCoord, 0), new XYZ(last, chain.DimCoord, 0))
            : Line.CreateBound(new XYZ(chain.DimCoord, first, 0), new XYZ(chain.DimCoord, last, 0));
        // Revit throws ApplicationException for reference sets it cannot dimension; returning null
        // makes Create record a skipped chain.
        try
        {
            // With no Type set, NewDimension is called without a type argument.
            return Type is not null
                ? Doc.Create.NewDimension(view, line, refs, Type)
                : Doc.Create.NewDimension(view, line, refs);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
    }

    private Dimension? Anchored(View view, Element element, DimensionChainRequest chain, IReadOnlyList<double> values)
    {
        var anchors = AnchorIndex(view, element);
        if (anchors is null) return null;
        // A horizontal chain measures along X, so it uses the faces whose normals point along X.
        var faceSet = chain.Horizontal ? anchors.Value.X : anchors.Value.Y;
        // The mask marks which values may snap to faces given the chain's datums. Plan chooses a
        // shift and face hits, and Resolve turns them into positions with an optional face index.
        var mask = AnchorPlanner.AnchorableMask(values, chain.Datums);
        var plan = AnchorPlanner.Plan(faceSet, values, mask);
        if (plan is null) return null;
        var placed = AnchorPlanner.Resolve(values, mask, plan.Value.Shift, plan.Value.Hits);
        // Fewer than two placed positions cannot make a dimension, so this returns null and
        // CreateChain falls back to helpers.
        if (placed.Count < 2) return null;

        var created = new List<DetailCurve>();
        var references = new List<Reference?>();
        foreach (var (coordinate, index) in placed)
        {
            // The face index points into the References list that Walk filled.
            if (index is int face) references.Add(anchors.Value.References[face]);
            else
            {
                var helper = Helper(view, chain.Horizontal, coordinate, chain.HelperCenter);
                created.Add(helper);
                references.Add(CurveReference(helper));
            }
        }
        // Regenerate so the new helper curves' references resolve before NewDimension.
        Doc.Regenerate();
        var dimension = NewDimension(view, chain, placed.First().Pos, placed.Last().Pos, references);
        // When the dimension fails, the helper curves this attempt used are deleted and their
        // cache keys removed, so later calls do not look up deleted ids.
        if (dimension is null)
            foreach (var helper in created)
            {
                try { Doc.Delete(helper.Id); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                RemoveHelper(helper.Id);
            }
        return dimension;
    }

    private void RemoveHelper(ElementId id)
    {
        // Every key mapping to the id is removed; ToList avoids modifying the dictionary while
        // enumerating it.
        foreach (var key in _helpers.Where(p => p.Value == id).Select(p => p.Key).ToList()) _helpers.Remove(key);
    }

    /// <summary>Planar faces of the element's geometry (recursing into symbol geometry) whose normals align
    /// with X or Y, keyed by coordinate and cached per element.</summary>
    private (AnchorFaceSet X, AnchorFaceSet Y, List<Reference> References)? AnchorIndex(View view, Element element)
    {
        long id = ElementIdCompat.Number(element.Id);
        // The cache is keyed by element id alone and also stores null results, so an element
        // without aligned faces is walked only once.
        if (_anchors.TryGetValue(id, out var cached)) return cached;
        var x = new AnchorFaceSet();
        var y = new AnchorFaceSet();
        var references = new List<Reference>();
        try
        {
            // ComputeReferences is needed so faces carry references that a dimension can use.
            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = view };
            Walk(element.get_Geometry(options), null, 0, x, y, references);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        (AnchorFaceSet, AnchorFaceSet, List<Reference>)? result = x.Count + y.Count == 0 ? null : (x, y, references);
        _anchors[id] = result;
        return result;
    }

    private static void Walk(IEnumerable<GeometryObject>? geometry, Transform? transform, int depth,
        AnchorFaceSet x, AnchorFaceSet y, List<Reference> references)
    {
        // Recursion through nested instances stops below depth 6.
        if (geometry is null || depth > 6) return;
        foreach (var g in geometry)
        {
            if (g is GeometryInstance instance)
            {
                // Composes the parent transform with the instance transform so that symbol-space
                // faces are mapped into the element's coordinates.
                var combined = transform is not null ? transform.Multiply(instance.Transform) : instance.Transform;
                try { Walk(instance.GetSymbolGeometry(), combined, depth + 1, x, y, references); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
            else if (g is Solid solid)
            {
                foreach (var face in solid.Faces)
                {
                    if (face is not PlanarFace planar || planar.Reference is null) continue;
                    var normal = transform is not null ? transform.OfVector(planar.FaceNormal) : planar.FaceNormal;
                    var origin = transform is not null ? transform.OfPoint(planar.Origin) : planar.Origin;
                    // A component above 0.99 keeps only faces whose normals lie within about 8
                    // degrees of the axis.
                    if (Math.Abs(normal.X) > 0.99)
                    {
                        // Stores the index of the just-added reference together with the face
                        // origin's X coordinate.
                        references.Add(planar.Reference); x.Add(references.Count - 1, origin.X);
                    }
                    else if (Math.Abs(normal.Y) > 0.99)
                    {
                        references.Add(planar.Reference); y.Add(references.Count - 1, origin.Y);
                    }
                }
            }
        }
    }

    /// <summary>Transient <c>DetailCurve</c> delimiter, named and cached per (view, orientation,
    /// position, cross-centre) so repeated placements reuse one rather than add a line each element.</summary>
    private DetailCurve Helper(View view, bool horizontalDimension, double position, double center)
    {
        // A horizontal dimension needs vertical delimiter lines, hence "V".
        string kind = horizontalDimension ? "V" : "H";
        // For example, view 123, horizontal, position 1.5 and center 0.25 give the key
        // "123:V:1.500000:0.250000". Invariant culture keeps keys stable across locales.
        string name = $"{ElementIdCompat.Number(view.Id).ToString(System.Globalization.CultureInfo.InvariantCulture)}:{kind}"
                      + $":{position.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}"
                      + $":{center.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}";
        // The cached id is only reused while the document still holds a DetailCurve for it.
        if (_helpers.TryGetValue(name, out var cached) && cached is not null
            && Doc.GetElement(cached) is DetailCurve existing) return existing;

        // The helper length comes from DimensionPlanner.Helper for the view scale and is centred
        // on center.
        double half = DimensionPlanner.Helper(view.Scale) / 2;
        var line = horizontalDimension
            ? Line.CreateBound(new XYZ(position, center - half, 0), new XYZ(position, center + half, 0))
            : Line.CreateBound(new XYZ(center - half, position, 0), new XYZ(center + half, position, 0));
        var curve = Doc.Create.NewDetailCurve(view, line);
        _helpers[name] = curve.Id;
        return curve;
    }

    /// <summary>
    /// Prefers the curve's own reference; otherwise it recomputes geometry with references and
    /// takes the first Line that has one. A null result is skipped by NewDimension.
    /// </summary>
    private static Reference? CurveReference(DetailCurve curve) =>
        curve.GeometryCurve?.Reference
        ?? curve.get_Geometry(new Options { ComputeReferences = true })?.OfType<Autodesk.Revit.DB.Line>()
            .Select(l => l.Reference).FirstOrDefault(r => r is not null);
}
