// Revit stand-in (stubs/RevitAPI): elements and parameters. Revit is the host program and is not
// rebuilt; this is a plain in-memory model that lets the project's code run. Every element keeps its
// whole state in one JSON object (J), so transactions can undo by restoring copies of it and a
// document file is just the list of these objects (see Document.cs for the file format).
using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public sealed class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInParameter id) { Value = (long)id; }
    public ElementId(BuiltInCategory id) { Value = (long)id; }
    public long Value { get; }
    public static ElementId InvalidElementId { get; } = new(-1);
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => obj is ElementId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public class Element
{
    internal Element(Document document, JsonObject data) { Document = document; J = data; }

    /// <summary>The element's whole state; replaced by a copy when a transaction rolls back.</summary>
    internal JsonObject J { get; set; }
    internal bool Deleted { get; set; }

    public Document Document { get; }
    public ElementId Id => new(Num("id") ?? -1);
    public string UniqueId => Text("uid");
    public bool IsValidObject => !Deleted && Document.IsValidObject;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public ElementId OwnerViewId => new(Num("owner") ?? -1);

    public virtual string Name
    {
        get => Text("name") ?? "";
        set { Document.EnsureModifiable(); J["name"] = value; }
    }

    public Category Category => Document.CategoryOf(Text("category"));
    public ElementId GetTypeId() => new(Num("type") ?? -1);
    /// <summary>
    /// Only point locations exist here: an element with a "location" array gets a LocationPoint,
    /// and any other element gets null. In Revit, a wall's Location is a LocationCurve.
    /// </summary>
    public virtual Location Location => J["location"] is JsonArray a ? new LocationPoint(Geo.Point(a)) : null;

    public ParameterSet Parameters
    {
        get
        {
            var set = new ParameterSet();
            for (var i = 0; i < Params.Count; i++) set.Add(new Parameter(this, i));
            return set;
        }
    }

    /// <summary>The first parameter with that name, as Revit does.</summary>
    public Parameter LookupParameter(string name)
    {
        for (var i = 0; i < Params.Count; i++)
            if ((string)Params[i]["name"] == name) return new Parameter(this, i);
        return null;
    }

    public Parameter get_Parameter(BuiltInParameter parameter)
    {
        var name = parameter.ToString();
        for (var i = 0; i < Params.Count; i++)
            if ((string)Params[i]["bip"] == name) return new Parameter(this, i);
        return null;
    }

    /// <summary>
    /// Elements without a Box override, walls among them, give null here whatever the view. Revit
    /// gives a wall its box.
    /// </summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => Box(view);
    /// <summary>
    /// The options are ignored here, so the geometry is the same for every view and reference
    /// setting. Revit's geometry follows the options' view and settings.
    /// </summary>
    public GeometryElement get_Geometry(Options options) => new(Geometry());

    public bool IsHidden(View view) => view.HiddenIds().Contains(Id.Value);
    public bool CanBeHidden(View view) => !IsHidden(view) && Id != view.Id;

    public Entity GetEntity(Schema schema)
    {
        var data = (J["entities"] as JsonObject)?[schema.GUID.ToString()] as JsonObject;
        return new Entity(schema, data);
    }

    public void SetEntity(Entity entity)
    {
        Document.EnsureModifiable();
        var entities = J["entities"] as JsonObject ?? new JsonObject();
        entities[entity.Schema.GUID.ToString()] = entity.Data.DeepClone();
        J["entities"] = entities;
    }

    internal JsonArray Params => J["params"] as JsonArray ?? (JsonArray)(J["params"] = new JsonArray());
    internal string Text(string field) => J[field] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    internal long? Num(string field) => Geo.Number(J[field]) is double d ? (long)d : null;
    internal Element Ref(string field) => Num(field) is long id ? Document.Find(id) : null;
    internal virtual BoundingBoxXYZ Box(View view) => null;
    internal virtual IEnumerable<GeometryObject> Geometry() => Array.Empty<GeometryObject>();

    /// <summary>The first positive length among the named parameters (built-in ones carry their label).</summary>
    internal double? Length(params string[] names)
    {
        foreach (var name in names)
            if (LookupParameter(name) is { StorageType: StorageType.Double } p && p.AsDouble() > 0) return p.AsDouble();
        return null;
    }
}

public abstract class Location { }

public sealed class LocationPoint : Location
{
    internal LocationPoint(XYZ point) { Point = point; }
    public XYZ Point { get; }
}

public class ElementType : Element
{
    internal ElementType(Document d, JsonObject j) : base(d, j) { }
    public virtual string FamilyName => Text("familyName") ?? "";
}

public sealed class Family : Element
{
    internal Family(Document d, JsonObject j) : base(d, j) { }

    /// <summary>The family types a family-type parameter of its instances may take.</summary>
    public ISet<ElementId> GetFamilyTypeParameterValues(ElementId parameterId)
    {
        var result = new HashSet<ElementId>();
        foreach (var template in (J["instanceParams"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (Document.ParameterId(template) != parameterId.Value) continue;
            foreach (var label in (template["familyType"] as JsonArray ?? new JsonArray()))
                if (Document.FindByName((string)label) is FamilySymbol symbol) result.Add(symbol.Id);
        }
        return result;
    }
}

public sealed class FamilySymbol : ElementType
{
    internal FamilySymbol(Document d, JsonObject j) : base(d, j) { }
    public Family Family => Ref("family") as Family;
    public override string FamilyName => Family?.Name ?? "";
    public bool IsActive => J["active"]?.GetValue<bool>() ?? false;

    public void Activate()
    {
        Document.EnsureModifiable();
        J["active"] = true;
    }

    internal double OpeningWidth => Length("Rough Width", "Width") ?? 0;
    internal double OpeningHeight => Length("Rough Height", "Height") ?? 0;
    internal double Sill => Length("Sill Height", "Default Sill Height") ?? 0;
}

public sealed class DimensionType : ElementType
{
    internal DimensionType(Document d, JsonObject j) : base(d, j) { }
    public DimensionStyleType StyleType => Enum.Parse<DimensionStyleType>(Text("styleType") ?? "Linear");
}

/// <summary>A placed family: a hosted door or window of the model, or a view-specific detail item.</summary>
public class FamilyInstance : Element
{
    internal FamilyInstance(Document d, JsonObject j) : base(d, j) { }
    public FamilySymbol Symbol => Ref("type") as FamilySymbol;
    public Element Host => Ref("host");
    public ElementId LevelId => new(Num("level") ?? -1);
    public Architecture.Room FromRoom => Ref("fromRoom") as Architecture.Room;
    public Architecture.Room ToRoom => Ref("toRoom") as Architecture.Room;
    /// <summary>
    /// This is always an empty list here. Revit lists the ids of nested shared components.
    /// </summary>
    public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>();

    /// <summary>
    /// The view argument is ignored, so the box is the same in every view. In Revit, a box asked
    /// for with a view can depend on that view.
    /// </summary>
    internal override BoundingBoxXYZ Box(View view)
    {
        var p = ((LocationPoint)Location)?.Point ?? XYZ.Zero;
        var box = Symbol?.Family?.J["box"] as JsonObject;
        if (box != null)
        {
            // A detail item is as large as the parameters its family names, centred on its point.
            var w = (LookupParameter((string)box["width"])?.AsDouble() ?? 1) / 2;
            var h = (LookupParameter((string)box["height"])?.AsDouble() ?? 1) / 2;
            return new BoundingBoxXYZ(new XYZ(p.X - w, p.Y - h, 0), new XYZ(p.X + w, p.Y + h, 0));
        }
        var half = (Symbol?.OpeningWidth ?? 0) / 2;
        return new BoundingBoxXYZ(new XYZ(p.X - half, p.Y - Geo.WallHalf, p.Z),
            new XYZ(p.X + half, p.Y + Geo.WallHalf, p.Z + (Symbol?.OpeningHeight ?? 0)));
    }
}

/// <summary>
/// A legend component (in Revit a plain Element). Its box follows its type's width and height, its
/// view direction (-8 plan, -7/-6 elevations) and its host length: the host length, when set, is the
/// drawn width; elevations stand on the point plus the type's sill; plans show the wall and, for
/// doors, the swing.
/// </summary>
internal sealed class LegendComponent : Element
{
    internal LegendComponent(Document d, JsonObject j) : base(d, j) { }

    internal override BoundingBoxXYZ Box(View view)
    {
        var p = ((LocationPoint)Location).Point;
        var symbol = Document.Find(get_Parameter(BuiltInParameter.LEGEND_COMPONENT)?.AsElementId().Value ?? -1) as FamilySymbol;
        if (symbol == null) return null;
        var host = get_Parameter(BuiltInParameter.LEGEND_COMPONENT_LENGTH)?.AsDouble() ?? 0;
        var half = (host > 0 ? host : symbol.OpeningWidth) / 2;
        if (get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW)?.AsInteger() == -8)
        {
            var swing = symbol.Category?.Id.Value == (long)BuiltInCategory.OST_Doors ? symbol.OpeningWidth : 0;
            return new BoundingBoxXYZ(new XYZ(p.X - half, p.Y - Geo.WallHalf, 0), new XYZ(p.X + half, p.Y + Geo.WallHalf + swing, 0));
        }
        return new BoundingBoxXYZ(new XYZ(p.X - half, p.Y + symbol.Sill, 0),
            new XYZ(p.X + half, p.Y + symbol.Sill + symbol.OpeningHeight, 0));
    }
}

public class CurveElement : Element
{
    internal CurveElement(Document d, JsonObject j) : base(d, j) { }
    public Curve GeometryCurve => new Line(Geo.Point((JsonArray)J["from"]), Geo.Point((JsonArray)J["to"])) { Reference = new Reference(this) };

    public Element LineStyle
    {
        get => Ref("style");
        set { Document.EnsureModifiable(); J["style"] = value?.Id.Value; }
    }

    internal override BoundingBoxXYZ Box(View view) => Geo.Bounds(new[] { Geo.Point((JsonArray)J["from"]), Geo.Point((JsonArray)J["to"]) });
    internal override IEnumerable<GeometryObject> Geometry() => new GeometryObject[] { GeometryCurve };
}

public sealed class DetailCurve : CurveElement
{
    internal DetailCurve(Document d, JsonObject j) : base(d, j) { }
}

public sealed class GraphicsStyle : Element
{
    internal GraphicsStyle(Document d, JsonObject j) : base(d, j) { }
    /// <summary>The line sub-category this style draws (parent and name are kept on the style).</summary>
    public Category GraphicsStyleCategory => new(Document, Id, Name, Document.CategoryOf(Text("parent")), this, (int?)Num("weight"));
}

public sealed class Level : Element
{
    internal Level(Document d, JsonObject j) : base(d, j) { }
}

public sealed class Wall : Element
{
    internal Wall(Document d, JsonObject j) : base(d, j) { }
}

public class ParameterElement : Element
{
    internal ParameterElement(Document d, JsonObject j) : base(d, j) { }
    public InternalDefinition GetDefinition() => new(Name);
}

public sealed class SharedParameterElement : ParameterElement
{
    internal SharedParameterElement(Document d, JsonObject j) : base(d, j) { }
    public Guid GuidValue => Guid.Parse(Text("guid"));

    public static SharedParameterElement Lookup(Document document, Guid guid) =>
        document.All.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
}

public sealed class ProjectInfo : Element
{
    internal ProjectInfo(Document d, JsonObject j) : base(d, j) { }
}

public class Definition
{
    internal Definition(string name) { Name = name; }
    public string Name { get; }
}

public sealed class InternalDefinition : Definition
{
    internal InternalDefinition(string name) : base(name) { }
}

public sealed class ParameterSet : List<Parameter> { }

/// <summary>A handle on one parameter record of an element: name, built-in id or definition, storage, value.</summary>
public sealed class Parameter
{
    private readonly Element _owner;
    private readonly int _index;

    internal Parameter(Element owner, int index) { _owner = owner; _index = index; }

    private JsonObject R => (JsonObject)_owner.Params[_index];
    private JsonNode V => R["value"];

    public Definition Definition => new InternalDefinition((string)R["name"]);
    public ElementId Id => new(_owner.Document.ParameterId(R));
    public StorageType StorageType => Enum.Parse<StorageType>((string)R["storage"]);
    public bool IsReadOnly => R["ro"]?.GetValue<bool>() ?? false;
    public bool HasValue => V != null && !(StorageType == StorageType.String && (string)V == "");

    /// <summary>Only shared parameters have a GUID; asking any other one throws, as in Revit.</summary>
    public Guid GUID => _owner.Document.Find(Id.Value) is SharedParameterElement shared
        ? shared.GuidValue : throw new InvalidOperationException("The parameter is not a shared parameter.");

    public string AsString() => StorageType == StorageType.String ? (string)V : null;
    public int AsInteger() => StorageType == StorageType.Integer ? (int)(Geo.Number(V) ?? 0) : 0;
    public double AsDouble() => StorageType == StorageType.Double ? Geo.Number(V) ?? 0 : 0;
    public ElementId AsElementId() => new(StorageType == StorageType.ElementId ? (long)(Geo.Number(V) ?? -1) : -1);
    /// <summary>
    /// This is always InvalidElementId here. Revit gives the id of the global parameter the
    /// parameter is associated with, if there is one.
    /// </summary>
    public ElementId GetAssociatedGlobalParameter() => ElementId.InvalidElementId;

    /// <summary>The value as Revit shows it: lengths in millimetres, ids as the element's name.</summary>
    public string AsValueString() => StorageType switch
    {
        StorageType.Double when (string)R["spec"] == "length" => UnitFormatUtils.Format(null, SpecTypeId.Length, AsDouble(), false),
        StorageType.Double => AsDouble().ToString(CultureInfo.CurrentCulture),
        StorageType.Integer => AsInteger().ToString(CultureInfo.InvariantCulture),
        StorageType.ElementId => _owner.Document.Find(AsElementId().Value)?.Name ?? "",
        _ => AsString(),
    };

    public bool Set(string value) => Write(StorageType.String, value);
    public bool Set(int value) => Write(StorageType.Integer, value);
    public bool Set(double value) => Write(StorageType.Double, value);
    public bool Set(ElementId value) => Write(StorageType.ElementId, value?.Value ?? -1);

    private bool Write(StorageType storage, JsonNode value)
    {
        _owner.Document.EnsureModifiable();
        if (IsReadOnly || storage != StorageType) return false;
        R["value"] = value;
        return true;
    }
}
