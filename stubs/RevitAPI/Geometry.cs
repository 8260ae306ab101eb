// Revit stand-in (stubs/RevitAPI): points, lines, transforms and the geometry types the project
// walks. Revit is the host program and is not rebuilt; elements here have no solids or faces, so
// geometry reads give detail lines only and the project falls back to bounding boxes.
using System.Collections;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB;

public sealed class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero { get; } = new(0, 0, 0);
    public XYZ Add(XYZ o) => new(X + o.X, Y + o.Y, Z + o.Z);
    public XYZ Multiply(double v) => new(X * v, Y * v, Z * v);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

public sealed class BoundingBoxXYZ
{
    public BoundingBoxXYZ() { }
    internal BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }
    public XYZ Min { get; set; }
    public XYZ Max { get; set; }
}

/// <summary>A translation: the only kind of transform the project passes or composes.</summary>
public sealed class Transform
{
    private readonly XYZ _origin;
    private Transform(XYZ origin) { _origin = origin; }
    public static Transform Identity => new(XYZ.Zero);
    public Transform Multiply(Transform right) => new(_origin + right._origin);
    public XYZ OfPoint(XYZ p) => p + _origin;
    public XYZ OfVector(XYZ v) => v;
    internal XYZ Origin => _origin;
}

public sealed class Reference
{
    public Reference(Element element) { ElementId = element.Id; }
    public ElementId ElementId { get; }
}

public sealed class ReferenceArray : IEnumerable<Reference>
{
    private readonly List<Reference> _items = new();
    public void Append(Reference reference) => _items.Add(reference);
    public int Size => _items.Count;
    public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Options
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public View View { get; set; }
}

public abstract class GeometryObject
{
    /// <summary>
    /// Every geometry object here is Visible and has no graphics style. In Revit, both can vary
    /// from object to object.
    /// </summary>
    public Visibility Visibility => Visibility.Visible;
    public ElementId GraphicsStyleId => ElementId.InvalidElementId;
}

public sealed class GeometryElement : IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _items;
    internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class GeometryInstance : GeometryObject
{
    private GeometryInstance() { }
    /// <summary>
    /// This gives an identity transform and empty geometry here. In Revit, an instance gives its
    /// placement transform and its family's geometry.
    /// </summary>
    public Transform Transform => Transform.Identity;
    public GeometryElement GetInstanceGeometry() => new(Array.Empty<GeometryObject>());
    public GeometryElement GetSymbolGeometry() => new(Array.Empty<GeometryObject>());
}

public abstract class Curve : GeometryObject
{
    public Reference Reference { get; internal set; }
    public abstract XYZ GetEndPoint(int index);
    public double Length => (GetEndPoint(1) - GetEndPoint(0)).GetLength();
    public IList<XYZ> Tessellate() => new[] { GetEndPoint(0), GetEndPoint(1) };
}

public sealed class Line : Curve
{
    private readonly XYZ _a, _b;
    internal Line(XYZ a, XYZ b) { _a = a; _b = b; }

    /// <summary>
    /// The limit here is a fixed 1e-4 ft and the error is a plain ApplicationException. Revit
    /// checks the length against the application's ShortCurveTolerance and throws
    /// ArgumentsInconsistentException.
    /// </summary>
    public static Line CreateBound(XYZ a, XYZ b)
    {
        // Revit refuses lines shorter than its tolerance.
        if ((b - a).GetLength() < 1e-4) throw new Exceptions.ApplicationException("Curve length is too small.");
        return new Line(a, b);
    }

    public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
}

public sealed class PolyLine : GeometryObject
{
    private PolyLine() { }
    public IList<XYZ> GetCoordinates() => new List<XYZ>();
}

public sealed class Edge
{
    private Edge() { }
    public IList<XYZ> Tessellate() => new List<XYZ>();
}

public class Face
{
    internal Face() { }
    public Reference Reference => null;
}

public sealed class PlanarFace : Face
{
    private PlanarFace() { }
    public XYZ FaceNormal => XYZ.Zero;
    public XYZ Origin => XYZ.Zero;
}

public sealed class EdgeArray : IEnumerable
{
    public IEnumerator GetEnumerator() => Array.Empty<Edge>().GetEnumerator();
}

public sealed class FaceArray : IEnumerable
{
    public IEnumerator GetEnumerator() => Array.Empty<Face>().GetEnumerator();
}

public sealed class Solid : GeometryObject
{
    private Solid() { }
    public EdgeArray Edges => new();
    public FaceArray Faces => new();
}

/// <summary>Helpers for points kept as JSON arrays [x, y, z] in feet.</summary>
internal static class Geo
{
    /// <summary>Half the wall a door or window sits in (100 mm).</summary>
    public const double WallHalf = 100 / 304.8;

    public static XYZ Point(JsonArray a) => new(Number(a[0]) ?? 0, Number(a[1]) ?? 0, a.Count > 2 ? Number(a[2]) ?? 0 : 0);

    /// <summary>Any JSON number, whichever .NET type it was stored from.</summary>
    public static double? Number(JsonNode node) =>
        node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : null;
    public static JsonArray Array(XYZ p) => new(p.X, p.Y, p.Z);

    public static BoundingBoxXYZ Bounds(IEnumerable<XYZ> points)
    {
        var list = points.ToList();
        return new BoundingBoxXYZ(new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
    }
}
