/*
 * Measures and moves Revit elements in a legend view, working in plan X/Y. Bounding boxes from
 * Bbox feed Union, Origin and the fallback in DimensionBox. DimensionBox walks the element's
 * geometry twice, once without and once with non-visible objects, tags each part visible or
 * hidden, and hands the parts and the bounding box to VisibleBoxRules.Resolve. VisibleExtents
 * unions those results over many elements and reports which source they came from. Revit API
 * exceptions during geometry reads are caught, so a failing element yields null or a partial list
 * instead of an error, and the Move helpers skip near-zero offsets.
 */
using Autodesk.Revit.DB;
using TelleNor.Core.Dimensions;
using TelleNor.Core.Geometry;
using TelleNor.Revit.Compatibility;

namespace TelleNor.Revit.Components;

public static class LegendGeometry
{
    /// <summary>
    /// Returns the view-specific bounding box reduced to X/Y, or null for a null element, a missing
    /// box or a Revit API exception, so callers can treat all three the same way.
    /// </summary>
    public static Box2? Bbox(Element element, View view)
    {
        if (element is null) return null;
        try
        {
            var box = element.get_BoundingBox(view);
            // A box whose Max lies below its Min on either axis is rejected here rather than
            // turned into a negative-size Box2.
            if (box is null || box.Max.X < box.Min.X || box.Max.Y < box.Min.Y) return null;
            return new Box2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ids are resolved in doc and measured in view, and ids with no element or no box are skipped.
    /// For example, boxes (0,0,2,1) and (1,-1,3,0.5) give (0,-1,3,1); null means no id contributed
    /// a box.
    /// </summary>
    public static Box2? Union(Document doc, View view, IEnumerable<long> ids)
    {
        double? left = null, bottom = null, right = null, top = null;
        foreach (var id in ids)
        {
            var box = Bbox(doc.GetElement(ElementIdCompat.FromNumber(id)), view);
            if (box is null) continue;
            left = left is null ? box.Value.Left : Math.Min(left.Value, box.Value.Left);
            bottom = bottom is null ? box.Value.Bottom : Math.Min(bottom.Value, box.Value.Bottom);
            right = right is null ? box.Value.Right : Math.Max(right.Value, box.Value.Right);
            top = top is null ? box.Value.Top : Math.Max(top.Value, box.Value.Top);
        }
        // The four sides are always assigned together, so whenever left has a value the
        // null-forgiving reads of the other three are sound.
        return left.HasValue ? new Box2(left.Value, bottom!.Value, right!.Value, top!.Value) : null;
    }

    /// <summary>
    /// Prefers the element's location point, which keeps its Z; otherwise it falls back to the
    /// bounding-box centre at Z = 0, and returns null if neither exists.
    /// </summary>
    public static XYZ? Origin(Element element, View view)
    {
        if (element.Location is LocationPoint lp && lp.Point is not null) return lp.Point;
        var box = Bbox(element, view);
        return box is null ? null : new XYZ(box.Value.Center.X, box.Value.Center.Y, 0);
    }

    public static IReadOnlyList<Line> Lines(Element element, View view)
    {
        var lines = new List<Line>();
        try
        {
            // Non-visible objects are included, so lines hidden in the view are returned too; if
            // an exception is thrown, the lines collected up to that point are still returned.
            var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = true, View = view };
            Collect(element.get_Geometry(options), lines);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        return lines;
    }

    /// <summary>
    /// For each instance, both instance geometry (placed in the model) and symbol geometry (in the
    /// family's own coordinates) are read, so one nested line can appear twice, once in each
    /// coordinate system.
    /// </summary>
    private static void Collect(IEnumerable<GeometryObject>? geometry, List<Line> lines)
    {
        if (geometry is null) return;
        foreach (var item in geometry)
        {
            if (item is Line line) lines.Add(line);
            else if (item is GeometryInstance instance)
            {
                try { Collect(instance.GetInstanceGeometry(), lines); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                try { Collect(instance.GetSymbolGeometry(), lines); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
        }
    }

    /// <summary>
    /// Uses the box chosen by DimensionBox; the result is null when the element is null or has no
    /// bounding box.
    /// </summary>
    public static Box2? VisibleBox(Element element, View view) =>
        element is null ? null : DimensionBox(element, view)?.Box;

    /// <summary>Model lines actually rendered in the legend view (non-visible geometry is
    /// excluded), in model coordinates.</summary>
    public static IReadOnlyList<Line> VisibleLines(Element element, View view)
    {
        var lines = new List<Line>();
        try
        {
            var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, View = view };
            CollectVisibleLines(element.Document, view, element.get_Geometry(options), lines, 0);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        return lines;
    }

    /// <summary>
    /// Follows instance geometry only, so the lines stay in model coordinates. Recursion stops
    /// below depth 6, and a failure on one item skips only that item.
    /// </summary>
    private static void CollectVisibleLines(Document doc, View view, IEnumerable<GeometryObject>? geometry, List<Line> lines, int depth)
    {
        if (geometry is null || depth > 6) return;
        foreach (var item in geometry)
        {
            try
            {
                if (item is GeometryInstance instance)
                {
                    CollectVisibleLines(doc, view, instance.GetInstanceGeometry(), lines, depth + 1);
                }
                else if (item is Line line
                    && Visibility(doc, view, item).Visible)
                {
                    lines.Add(line);
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
    }

    /// <summary>
    /// Straight line segments of the element's geometry (instance and symbol geometry),
    /// reduced to plan coordinates with their lengths.
    /// </summary>
    public static IReadOnlyList<GeometryLine> PlanarLines(Element element, View view) =>
        Lines(element, view)
            .Select(line =>
            {
                var a = line.GetEndPoint(0);
                var b = line.GetEndPoint(1);
                // Z is dropped, but the length stays 3D: a line from (0,0,0) to (3,0,4) gets plan
                // endpoints 3 apart and a length of 5.
                return new GeometryLine(a.X, a.Y, b.X, b.Y, line.Length);
            })
            .ToList();

    public static void Move(Document doc, Element element, double dx, double dy)
    {
        // Offsets under 1e-4 on both axes are treated as no move.
        if (Math.Abs(dx) < 1e-4 && Math.Abs(dy) < 1e-4) return;
        ElementTransformUtils.MoveElement(doc, element.Id, new XYZ(dx, dy, 0));
    }

    public static void MoveEach(Document doc, IEnumerable<long> ids, double dx, double dy)
    {
        if (Math.Abs(dx) < 1e-4 && Math.Abs(dy) < 1e-4) return;
        // Distinct keeps an id from being moved twice; missing elements are skipped, and each
        // element is moved with its own call.
        foreach (var id in ids.Distinct())
        {
            var element = doc.GetElement(ElementIdCompat.FromNumber(id));
            if (element is not null) ElementTransformUtils.MoveElement(doc, element.Id, new XYZ(dx, dy, 0));
        }
    }

    public static void MoveGroup(Document doc, IEnumerable<long> ids, double dx, double dy)
    {
        // Uses a far smaller threshold than Move and MoveEach, and moves all found elements
        // together in a single MoveElements call.
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return;
        var elements = new List<ElementId>();
        foreach (var id in ids.Distinct())
        {
            if (doc.GetElement(ElementIdCompat.FromNumber(id)) is not null)
            {
                elements.Add(ElementIdCompat.FromNumber(id));
            }
        }

        if (elements.Count > 0)
        {
            ElementTransformUtils.MoveElements(doc, elements, new XYZ(dx, dy, 0));
        }
    }

    /// <summary>Union of the components' dimension boxes. The method reports whether
    /// visible geometry, bounding boxes or a mix of both were used.</summary>
    public static Box2? VisibleExtents(IEnumerable<Element> elements, View view, out string method)
    {
        var methods = new List<string>();
        double? left = null, bottom = null, right = null, top = null;
        foreach (var element in elements)
        {
            // Both branches below take measured.Box; only the recorded source label differs.
            var measured = DimensionBox(element, view);
            Box2? box = null;
            if (measured is not null && measured.UsedVisibleGeometry)
            {
                box = measured.Box;
                methods.Add("geometry");
            }
            else if (measured is not null)
            {
                box = measured.Box;
                methods.Add("bbox");
            }

            if (box is null)
            {
                continue;
            }
            left = left is null ? box.Value.Left : Math.Min(left.Value, box.Value.Left);
            bottom = bottom is null ? box.Value.Bottom : Math.Min(bottom.Value, box.Value.Bottom);
            right = right is null ? box.Value.Right : Math.Max(right.Value, box.Value.Right);
            top = top is null ? box.Value.Top : Math.Max(top.Value, box.Value.Top);
        }

        // "geometry" requires at least one element, all measured from visible geometry. With no
        // elements measured, the list is empty, All returns true and the result is "bbox"; a list
        // holding both labels gives "mixed".
        method = methods.Count > 0 && methods.All(m => m == "geometry")
            ? "geometry"
            : methods.All(m => m == "bbox") ? "bbox" : "mixed";
        return left.HasValue ? new Box2(left.Value, bottom!.Value, right!.Value, top!.Value) : null;
    }

    /// <summary>
    /// Without a bounding box the element gets no result at all, and the box also serves as the
    /// fallback passed to the rules.
    /// </summary>
    public static VisibleBoxRules.Result? DimensionBox(Element element, View view)
    {
        var fallback = Bbox(element, view);
        if (fallback is null) return null;
        var parts = new List<GeometryPart>();
        try
        {
            var visibleOptions = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                View = view,
            };
            CollectParts(element.Document, view, element.get_Geometry(visibleOptions), parts, 0);
            // Taken before the detailed parts are appended, so only first-pass parts that
            // Visibility judged visible count as matches.
            var visibleBoxes = parts.Where(p => p.Visible).ToList();

            var detailedOptions = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = true,
                View = view,
            };
            var detailedParts = new List<GeometryPart>();
            CollectParts(element.Document, view, element.get_Geometry(detailedOptions), detailedParts, 0);
            foreach (var part in detailedParts)
            {
                // A detailed part with the same box as a visible part (each side within 1e-6) is
                // the same geometry and is not added again. Everything else, including first-pass
                // parts marked hidden, is appended as hidden.
                var matchesVisible = visibleBoxes.Any(v => SameBox(v.Box, part.Box));
                if (!matchesVisible)
                {
                    parts.Add(new GeometryPart(
                        part.Box,
                        false,
                        part.Label.Length > 0 ? part.Label : "(hidden in this view)"));
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // If geometry reading fails part way, the result is just the bounding box, and the
            // parts collected so far are discarded.
            return new VisibleBoxRules.Result { Box = fallback.Value };
        }

        return VisibleBoxRules.Resolve(fallback.Value, parts);
    }

    private static void CollectParts(
        Document doc,
        View view,
        IEnumerable<GeometryObject>? geometry,
        List<GeometryPart> parts,
        int depth)
    {
        // Recursion stops below depth 6; instances are followed through their instance geometry
        // only, so the boxes are in model coordinates.
        if (geometry is null || depth > 6)
        {
            return;
        }

        foreach (var item in geometry)
        {
            try
            {
                if (item is GeometryInstance instance)
                {
                    CollectParts(doc, view, instance.GetInstanceGeometry(), parts, depth + 1);
                    continue;
                }

                // Solids contribute their tessellated edge points, polylines their vertices and
                // curves their tessellation; any other object type gives no points and is skipped.
                var points = new List<XYZ>();
                switch (item)
                {
                    case Solid solid:
                        foreach (Autodesk.Revit.DB.Edge edge in solid.Edges)
                        {
                            points.AddRange(edge.Tessellate());
                        }
                        break;
                    case PolyLine polyline:
                        points.AddRange(polyline.GetCoordinates());
                        break;
                    case Curve curve:
                        points.AddRange(curve.Tessellate());
                        break;
                }

                if (points.Count == 0)
                {
                    continue;
                }

                var (visible, label) = Visibility(doc, view, item);
                parts.Add(new GeometryPart(
                    new Box2(points.Min(p => p.X), points.Min(p => p.Y),
                             points.Max(p => p.X), points.Max(p => p.Y)),
                    visible, label));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Skip unreadable geometry parts silently.
            }
        }
    }

    /// <summary>
    /// Two boxes are equal when all four sides differ by less than 1e-6.
    /// </summary>
    private static bool SameBox(Box2 a, Box2 b)
    {
        const double eps = 1e-6;
        return Math.Abs(a.Left - b.Left) < eps
            && Math.Abs(a.Bottom - b.Bottom) < eps
            && Math.Abs(a.Right - b.Right) < eps
            && Math.Abs(a.Top - b.Top) < eps;
    }

    /// <summary>
    /// Starts from the object's own Visibility flag and forces it hidden when the style category is
    /// Invisible Lines, or when the view hides that category or its parent. A parent "Lines" with a
    /// subcategory "Thin" gives the label "Lines: Thin".
    /// </summary>
    private static (bool Visible, string Label) Visibility(Document doc, View view, GeometryObject obj)
    {
        var visible = obj.Visibility == Autodesk.Revit.DB.Visibility.Visible;
        var label = "";
        if (doc.GetElement(obj.GraphicsStyleId) is GraphicsStyle style)
        {
            var category = style.GraphicsStyleCategory;
            if (category is not null)
            {
                label = (category.Parent is not null ? category.Parent.Name + ": " : "") + category.Name;
                if (ElementIdCompat.Number(category.Id) == (long)BuiltInCategory.OST_InvisibleLines)
                {
                    // Invisible lines never render in the view.
                    visible = false;
                }
                // If the view cannot report a category's hidden state, the exception is ignored
                // and the visibility found so far stands.
                try
                {
                    if (view.GetCategoryHidden(category.Id)
                        || (category.Parent is not null && view.GetCategoryHidden(category.Parent.Id)))
                    {
                        // A hidden parent category hides the subcategory too.
                        visible = false;
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
        }
        // A hidden object with no category label gets the name of its Visibility value in
        // parentheses, so hidden parts always carry some label.
        if (!visible && label.Length == 0)
        {
            label = "(" + obj.Visibility.ToString() + ")";
        }
        return (visible, label);
    }
}
