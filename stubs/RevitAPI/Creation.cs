// Revit stand-in (stubs/RevitAPI): Document.Create, the element factory. Revit is the host program and
// is not rebuilt; detail lines, dimensions between detail lines and detail items are made here.
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public sealed class Document
{
    private readonly DB.Document _doc;
    internal Document(DB.Document doc) { _doc = doc; }

    /// <summary>
    /// Any view is accepted here, while Revit throws when the view does not support detail lines,
    /// such as a 3D view.
    /// </summary>
    public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
    {
        _doc.EnsureModifiable();
        return (DetailCurve)_doc.Add(new JsonObject
        {
            ["class"] = "DetailCurve", ["category"] = "OST_Lines", ["owner"] = view.Id.Value,
            ["from"] = Geo.Array(geometryCurve.GetEndPoint(0)), ["to"] = Geo.Array(geometryCurve.GetEndPoint(1)),
        });
    }

    public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

    /// <summary>Needs at least two detail-line references at different places along the line.</summary>
    public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
    {
        _doc.EnsureModifiable();
        var a = line.GetEndPoint(0);
        var direction = (line.GetEndPoint(1) - a).Multiply(1 / line.Length);
        // Only references to curve elements count here, each measured at its midpoint, while Revit
        // also dimensions references to faces, edges and other geometry.
        var refs = references.Select(r => _doc.GetElement(r.ElementId)).OfType<CurveElement>().ToList();
        var places = refs.Select(c => Math.Round((c.GeometryCurve.GetEndPoint(0) + c.GeometryCurve.GetEndPoint(1)).Multiply(0.5).Add(a.Multiply(-1)).DotProduct(direction), 6)).Distinct().Count();
        if (places < 2) throw new Exceptions.ApplicationException("The references are not geometrically aligned or too few.");
        return (Dimension)_doc.Add(new JsonObject
        {
            ["class"] = "Dimension", ["category"] = "OST_Dimensions", ["owner"] = view.Id.Value,
            ["from"] = Geo.Array(a), ["to"] = Geo.Array(line.GetEndPoint(1)), ["type"] = dimensionType?.Id.Value ?? -1,
            ["refs"] = new JsonArray(refs.Select(r => (JsonNode)r.Id.Value).ToArray()),
        });
    }

    /// <summary>A view-specific detail item with its family's instance parameters.</summary>
    public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
    {
        _doc.EnsureModifiable();
        if (!symbol.IsActive) throw new Exceptions.ApplicationException("The symbol is not active.");
        var records = (JsonArray)(symbol.Family?.J["instanceParams"]?.DeepClone() ?? new JsonArray());
        foreach (var record in records.OfType<JsonObject>()) record.Remove("familyType");
        return (FamilyInstance)_doc.Add(new JsonObject
        {
            ["class"] = "FamilyInstance", ["category"] = symbol.J["category"]?.DeepClone(), ["type"] = symbol.Id.Value,
            ["owner"] = specView.Id.Value, ["location"] = Geo.Array(origin), ["params"] = records,
        });
    }
}
