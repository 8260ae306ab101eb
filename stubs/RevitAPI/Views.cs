// Revit stand-in (stubs/RevitAPI): views, schedules, dimensions, categories and line styles. Revit is
// the host program and is not rebuilt; views keep their own hidden-element list, and a schedule's
// definition is a small JSON record (category, fields, sorts and filters) read from the project file.
using System.Collections;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB;

public class View : Element
{
    internal View(Document d, JsonObject j) : base(d, j) { }

    public ViewType ViewType => Enum.Parse<ViewType>(Text("viewType") ?? "Legend");
    public bool IsTemplate => J["template"]?.GetValue<bool>() ?? false;
    /// <summary>
    /// Fixed here for every view; in Revit the right and up directions follow the view's
    /// orientation.
    /// </summary>
    public XYZ RightDirection => new(1, 0, 0);
    public XYZ UpDirection => new(0, 1, 0);

    public override string Name
    {
        get => base.Name;
        set
        {
            // View names are unique among views of one kind.
            if (Document.All.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.Name == value))
                throw new Exceptions.ApplicationException("The name \"" + value + "\" is already in use.");
            base.Name = value;
        }
    }

    public int Scale
    {
        get => (int)(Num("scale") ?? 100);
        set { Document.EnsureModifiable(); J["scale"] = value; }
    }

    public ViewDetailLevel DetailLevel
    {
        get => Enum.Parse<ViewDetailLevel>(Text("detailLevel") ?? "Coarse");
        set { Document.EnsureModifiable(); J["detailLevel"] = value.ToString(); }
    }

    public DisplayStyle DisplayStyle
    {
        get => Enum.Parse<DisplayStyle>(Text("displayStyle") ?? "HLR");
        set { Document.EnsureModifiable(); J["displayStyle"] = value.ToString(); }
    }

    /// <summary>
    /// This stub ignores the option and allows only legends that are not templates; Revit lets most
    /// graphical views be duplicated, depending on the option.
    /// </summary>
    public bool CanViewBeDuplicated(ViewDuplicateOption option) => ViewType == ViewType.Legend && !IsTemplate;

    /// <summary>A plain duplicate: the view and its settings, without the view's own elements.</summary>
    public ElementId Duplicate(ViewDuplicateOption option)
    {
        Document.EnsureModifiable();
        var copy = (JsonObject)J.DeepClone();
        copy.Remove("hiddenIds");
        var name = Name + " Copy ";
        var n = 1;
        while (Document.All.OfType<View>().Any(v => v.Name == name + n)) n++;
        copy["name"] = name + n;
        return Document.Add(copy).Id;
    }

    /// <summary>
    /// Always false in this stub; Revit reports whether the category is hidden in this view.
    /// </summary>
    public bool GetCategoryHidden(ElementId categoryId) => false;

    public void HideElements(ICollection<ElementId> ids) => SetHidden(ids, true);
    public void UnhideElements(ICollection<ElementId> ids) => SetHidden(ids, false);

    private void SetHidden(ICollection<ElementId> ids, bool hide)
    {
        Document.EnsureModifiable();
        var hidden = HiddenIds();
        foreach (var id in ids)
            if (hide) hidden.Add(id.Value);
            else hidden.Remove(id.Value);
        J["hiddenIds"] = new JsonArray(hidden.OrderBy(i => i).Select(i => (JsonNode)i).ToArray());
    }

    internal HashSet<long> HiddenIds() =>
        new((J["hiddenIds"] as JsonArray ?? new JsonArray()).Select(n => n.GetValue<long>()));

    /// <summary>Model views show the placed model elements (of their level, when they have one).</summary>
    internal bool ShowsModel => ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation
        or ViewType.Section or ViewType.ThreeD or ViewType.Detail;
}

public sealed class ViewSchedule : View
{
    internal ViewSchedule(Document d, JsonObject j) : base(d, j) { }
    public ScheduleDefinition Definition => new(this);
    /// <summary>
    /// Both flags are fixed at false here; Revit reports them from the schedule itself.
    /// </summary>
    public bool IsTitleblockRevisionSchedule => false;
    public bool IsInternalKeynoteSchedule => false;
}

public sealed class ScheduleFieldId
{
    internal ScheduleFieldId(int index) { Index = index; }
    internal int Index { get; }
}

/// <summary>
/// JSON: {"category":"OST_Doors","itemized":true,"fields":[{"name":"Mark","param":"ALL_MODEL_MARK",
/// "type":"Instance","spec":"text"}],"sort":[{"field":0,"order":"Descending"}],
/// "filters":[{"field":1,"type":"Equal","value":"Level 1"}]}. A field's "param" is a built-in name
/// or the name of a project parameter; a filter value is text, {"mm":n}, {"int":n} or {"id":n}.
/// </summary>
public sealed class ScheduleDefinition
{
    private readonly ViewSchedule _schedule;
    internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }

    private JsonObject D => _schedule.J["definition"] as JsonObject ?? new JsonObject();
    private JsonArray List(string name) => D[name] as JsonArray ?? new JsonArray();

    public ElementId CategoryId => new(_schedule.Document.CategoryOf((string)D["category"])?.Id.Value ?? -1);
    public bool IsItemized => D["itemized"]?.GetValue<bool>() ?? true;
    public bool IsKeySchedule => D["keySchedule"]?.GetValue<bool>() ?? false;
    public int GetSortGroupFieldCount() => List("sort").Count;
    public int GetFilterCount() => List("filters").Count;

    public ScheduleSortGroupField GetSortGroupField(int index)
    {
        var s = (JsonObject)List("sort")[index];
        return new ScheduleSortGroupField(new ScheduleFieldId((int)s["field"]),
            Enum.Parse<ScheduleSortOrder>((string)s["order"] ?? "Ascending"));
    }

    public ScheduleFilter GetFilter(int index)
    {
        var f = (JsonObject)List("filters")[index];
        return new ScheduleFilter(new ScheduleFieldId((int)f["field"]), Enum.Parse<ScheduleFilterType>((string)f["type"]), f["value"]);
    }

    public ScheduleField GetField(ScheduleFieldId id)
    {
        if (id.Index < 0 || id.Index >= List("fields").Count) throw new Exceptions.ApplicationException("No such schedule field.");
        return new ScheduleField(_schedule.Document, (JsonObject)List("fields")[id.Index]);
    }
}

public sealed class ScheduleField
{
    private readonly Document _doc;
    private readonly JsonObject _f;
    internal ScheduleField(Document doc, JsonObject f) { _doc = doc; _f = f; }

    public ScheduleFieldType FieldType => Enum.Parse<ScheduleFieldType>((string)_f["type"] ?? "Instance");
    public bool IsCalculatedField => _f["calculated"]?.GetValue<bool>() ?? false;
    public string GetName() => (string)_f["name"] ?? "";
    public ForgeTypeId GetSpecTypeId() => (string)_f["spec"] switch
    {
        "length" => SpecTypeId.Length,
        "int" => SpecTypeId.Int.Integer,
        _ => SpecTypeId.String.Text,
    };

    public ElementId ParameterId
    {
        get
        {
            var param = (string)_f["param"];
            if (string.IsNullOrEmpty(param)) return ElementId.InvalidElementId;
            if (Enum.TryParse<BuiltInParameter>(param, out var bip)) return new ElementId(bip);
            return new ElementId(_doc.All.OfType<ParameterElement>().FirstOrDefault(p => p.Name == param)?.Id.Value ?? -1);
        }
    }
}

public sealed class ScheduleSortGroupField
{
    internal ScheduleSortGroupField(ScheduleFieldId id, ScheduleSortOrder order) { FieldId = id; SortOrder = order; }
    public ScheduleFieldId FieldId { get; }
    public ScheduleSortOrder SortOrder { get; }
}

public sealed class ScheduleFilter
{
    private readonly JsonNode _value;

    internal ScheduleFilter(ScheduleFieldId id, ScheduleFilterType type, JsonNode value)
    {
        FieldId = id;
        FilterType = type;
        _value = value;
    }

    public ScheduleFieldId FieldId { get; }
    public ScheduleFilterType FilterType { get; }
    public bool IsStringValue => _value is JsonValue v && v.TryGetValue<string>(out _);
    public bool IsDoubleValue => _value?["mm"] != null;
    public bool IsIntegerValue => _value?["int"] != null;
    public bool IsElementIdValue => _value?["id"] != null;
    public string GetStringValue() => IsStringValue ? (string)_value : null;
    public double GetDoubleValue() => IsDoubleValue ? (double)_value["mm"] / 304.8 : 0;
    public int GetIntegerValue() => IsIntegerValue ? (int)_value["int"] : 0;
    public ElementId GetElementIdValue() => new(IsElementIdValue ? (long)_value["id"] : -1);
}

/// <summary>
/// A linear dimension between references (detail lines). Its segments are measured each time from the
/// references' current positions along the dimension line.
/// </summary>
public class Dimension : Element
{
    internal Dimension(Document d, JsonObject j) : base(d, j) { }

    public string ValueOverride
    {
        get => Text("valueOverride");
        set { Document.EnsureModifiable(); J["valueOverride"] = value; }
    }

    /// <summary>Null when the dimension has segments, as in Revit.</summary>
    public double? Value => Positions().Count == 2 ? Positions()[1] - Positions()[0] : null;
    public DimensionSegmentArray Segments
    {
        get
        {
            var p = Positions();
            var segments = new DimensionSegmentArray();
            if (p.Count > 2)
                for (var i = 1; i < p.Count; i++) segments.Add(new DimensionSegment(this, i - 1, p[i] - p[i - 1]));
            return segments;
        }
    }

    private (XYZ From, XYZ Direction) Axis()
    {
        var a = Geo.Point((JsonArray)J["from"]);
        var b = Geo.Point((JsonArray)J["to"]);
        var d = b - a;
        return (a, d.Multiply(1 / d.GetLength()));
    }

    internal IEnumerable<XYZ> ReferencePoints() =>
        (J["refs"] as JsonArray ?? new JsonArray()).Select(r => Document.Find((long)r) as CurveElement)
        .Where(c => c != null).Select(c => (c.GeometryCurve.GetEndPoint(0) + c.GeometryCurve.GetEndPoint(1)).Multiply(0.5));

    private List<double> Positions()
    {
        var (from, direction) = Axis();
        return ReferencePoints().Select(p => (p - from).DotProduct(direction)).OrderBy(v => v).ToList();
    }

    internal override BoundingBoxXYZ Box(View view)
    {
        var (from, direction) = Axis();
        var points = new List<XYZ> { Geo.Point((JsonArray)J["from"]), Geo.Point((JsonArray)J["to"]) };
        foreach (var p in ReferencePoints())
        {
            points.Add(p);
            points.Add(from + direction.Multiply((p - from).DotProduct(direction)));
        }
        return Geo.Bounds(points);
    }

    internal void SetSegmentOverride(int index, string text)
    {
        Document.EnsureModifiable();
        var overrides = J["segmentOverrides"] as JsonObject ?? new JsonObject();
        overrides[index.ToString(System.Globalization.CultureInfo.InvariantCulture)] = text;
        J["segmentOverrides"] = overrides;
    }
}

public sealed class DimensionSegment
{
    private readonly Dimension _owner;
    private readonly int _index;
    internal DimensionSegment(Dimension owner, int index, double value) { _owner = owner; _index = index; Value = value; }
    public double? Value { get; }
    public string ValueOverride { set => _owner.SetSegmentOverride(_index, value); }
}

public sealed class DimensionSegmentArray : IEnumerable
{
    private readonly List<DimensionSegment> _items = new();
    internal void Add(DimensionSegment segment) => _items.Add(segment);
    public int Size => _items.Count;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

/// <summary>A category, or a sub-category of lines (its id is then its line style's id).</summary>
public sealed class Category
{
    private readonly Document _doc;
    private readonly GraphicsStyle _style;
    private readonly int? _weight;

    internal Category(Document doc, ElementId id, string name, Category parent, GraphicsStyle style, int? weight)
    {
        _doc = doc; Id = id; Name = name; Parent = parent; _style = style; _weight = weight;
    }

    public ElementId Id { get; }
    public string Name { get; }
    public Category Parent { get; }

    public CategoryNameMap SubCategories => new(_doc.All.OfType<GraphicsStyle>()
        .Where(s => s.Text("parent") == ((BuiltInCategory)Id.Value).ToString()).Select(s => s.GraphicsStyleCategory));

    /// <summary>
    /// The type argument is ignored, so projection and cut give the same style and weight; Revit
    /// keeps them apart.
    /// </summary>
    public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => _style;
    public int? GetLineWeight(GraphicsStyleType type) => _weight;
}

public sealed class CategoryNameMap : IEnumerable
{
    private readonly List<Category> _items;
    internal CategoryNameMap(IEnumerable<Category> items) { _items = items.ToList(); }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public sealed class Categories
{
    private readonly Document _doc;
    internal Categories(Document doc) { _doc = doc; }
    public Category get_Item(BuiltInCategory category) => _doc.CategoryOf(category.ToString());
}

public sealed class Settings
{
    internal Settings(Document doc) { Categories = new Categories(doc); }
    public Categories Categories { get; }
}
