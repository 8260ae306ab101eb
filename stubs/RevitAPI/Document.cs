// Revit stand-in (stubs/RevitAPI): the document, its file format and its transactions. Revit is the
// host program and is not rebuilt; a document is a store of elements with ids.
//
// File format (the file keeps its .rvt/.rfa name; the format is this stand-in's own), a JSON text:
//   {"format":"tellenor-standin/1","kind":"project","families":[<family>...],"elements":[<element>...]}
//   {"format":"tellenor-standin/1","kind":"family", <family>}
// An element is {"class":"FamilyInstance","id":12,"name":"...","category":"OST_Doors", ...fields}.
// Classes and their fields: Level; Wall; Room; Family ("instanceParams","box"); FamilySymbol
// ("family"); FamilyInstance ("type","host","level","location":[x,y,z],"fromRoom","toRoom","owner");
// LegendComponent ("owner","location"); View ("viewType","scale","detailLevel","template");
// ViewSchedule (+ "definition", see ScheduleDefinition); DetailCurve ("owner","from","to","style");
// Dimension ("owner","from","to","refs"); DimensionType ("styleType"); GraphicsStyle ("parent",
// "weight"); ParameterElement / SharedParameterElement ("guid"); ProjectInfo.
// Lengths are in feet. A reference field holds an element id, or, in a hand-written file, a name
// ("Family : Type" for a family type). "params" is either the saved list of parameter records or, by
// hand, an object {name: value} whose value is text, {"mm":n}, {"ft":n}, {"num":n}, {"int":n},
// {"id":n} or {"ref":"name"}, with optional "ro":true, "guid":"..." and, in a family's instance
// parameters, "familyType":["Family : Type", ...]. A built-in parameter is written under its
// BuiltInParameter name and takes Revit's label as its name.
// A family file, or an entry of "families", is {"name","category","box":{"width","height"},
// "instanceParams":{...},"types":[{"name","params"}],"nested":[{"name","category","types":[names]}]}:
// loading it makes the Family, its types and the nested families' types.
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public sealed class Document
{
    private readonly Dictionary<long, Element> _elements = new();
    private long _nextId = 1000;
    private JsonObject _familyFile;
    internal Transaction OpenTransaction;
    private bool _closed;

    internal Document(Application application, string path)
    {
        Application = application;
        PathName = path;
        Create = new Creation.Document(this);
        Settings = new Settings(this);
    }

    public Application Application { get; }
    public Creation.Document Create { get; }
    public Settings Settings { get; }
    public string PathName { get; private set; }
    public string Title => Path.GetFileNameWithoutExtension(PathName);
    public bool IsValidObject => !_closed;
    public bool IsFamilyDocument => _familyFile != null;
    public ProjectInfo ProjectInformation => All.OfType<ProjectInfo>().FirstOrDefault();

    internal IEnumerable<Element> All => _elements.Values.OrderBy(e => e.Id.Value).ToList();
    internal Element Find(long id) => _elements.TryGetValue(id, out var e) ? e : null;

    public Element GetElement(ElementId id) => id is null ? null : Find(id.Value);
    public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
    /// <summary>
    /// Does nothing in this stub, unlike Revit, which regenerates the model here.
    /// </summary>
    public void Regenerate() { }
    /// <summary>
    /// Gives a new Units object on each call, with whatever defaults its constructor sets, not the
    /// document's stored units as Revit does.
    /// </summary>
    public Units GetUnits() => new();

    /// <summary>
    /// saveModified is ignored and nothing is written to disk, while Revit saves a modified
    /// document when it is true.
    /// </summary>
    public bool Close(bool saveModified)
    {
        _closed = true;
        return true;
    }

    internal void EnsureModifiable()
    {
        if (_closed) throw new Exceptions.ApplicationException("The document is closed.");
        if (OpenTransaction == null)
            throw new Exceptions.ApplicationException("Modifying is forbidden because the document has no open transaction.");
    }

    // ------------------------------------------------------------------ elements

    internal Element Add(JsonObject data)
    {
        var id = _nextId++;
        data["id"] = id;
        data["uid"] = Guid.NewGuid() + "-" + id.ToString("x8");
        return Insert(data);
    }

    private Element Insert(JsonObject data)
    {
        var element = Make(data);
        _elements[(long)data["id"]] = element;
        _nextId = Math.Max(_nextId, (long)data["id"] + 1);
        return element;
    }

    private Element Make(JsonObject j) => (string)j["class"] switch
    {
        "Level" => new Level(this, j),
        "Wall" => new Wall(this, j),
        "Room" => new Architecture.Room(this, j),
        "Family" => new Family(this, j),
        "FamilySymbol" => new FamilySymbol(this, j),
        "FamilyInstance" => new FamilyInstance(this, j),
        "LegendComponent" => new LegendComponent(this, j),
        "View" => new View(this, j),
        "ViewSchedule" => new ViewSchedule(this, j),
        "DetailCurve" => new DetailCurve(this, j),
        "Dimension" => new Dimension(this, j),
        "DimensionType" => new DimensionType(this, j),
        "GraphicsStyle" => new GraphicsStyle(this, j),
        "ParameterElement" => new ParameterElement(this, j),
        "SharedParameterElement" => new SharedParameterElement(this, j),
        "ProjectInfo" => new ProjectInfo(this, j),
        var other => throw new InvalidDataException("Unknown element class: " + other),
    };

    public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

    /// <summary>Deletes the elements and what depends on them: a view's own elements, a family's types,
    /// a type's instances and the dimensions that measure a deleted line.</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        EnsureModifiable();
        var doomed = new HashSet<long>(ids.Select(i => i.Value).Where(_elements.ContainsKey));
        if (doomed.Count < ids.Select(i => i.Value).Distinct().Count()) throw new Exceptions.ApplicationException("An element to delete does not exist.");
        for (var grown = true; grown;)
        {
            grown = false;
            foreach (var e in _elements.Values)
            {
                if (doomed.Contains(e.Id.Value)) continue;
                var depends = doomed.Contains(e.Num("owner") ?? -1) || doomed.Contains(e.Num("family") ?? -1)
                    || (e is FamilyInstance && doomed.Contains(e.Num("type") ?? -1))
                    || (e is Dimension && (e.J["refs"] as JsonArray ?? new JsonArray()).Any(r => doomed.Contains((long)r)));
                if (depends) grown |= doomed.Add(e.Id.Value);
            }
        }
        foreach (var id in doomed)
        {
            _elements[id].Deleted = true;
            _elements.Remove(id);
        }
        return doomed.Select(i => new ElementId(i)).ToList();
    }

    // ------------------------------------------------------------------ transactions

    internal Dictionary<long, (Element Element, JsonObject Data)> Snapshot() =>
        _elements.ToDictionary(p => p.Key, p => (p.Value, (JsonObject)p.Value.J.DeepClone()));

    internal void Restore(Dictionary<long, (Element Element, JsonObject Data)> snapshot)
    {
        foreach (var e in _elements.Values.Where(e => !snapshot.ContainsKey(e.Id.Value)).ToList())
        {
            e.Deleted = true;
            _elements.Remove(e.Id.Value);
        }
        foreach (var (id, (element, data)) in snapshot)
        {
            element.J = (JsonObject)data.DeepClone();
            element.Deleted = false;
            _elements[id] = element;
        }
    }

    // ------------------------------------------------------------------ categories and parameters

    private static readonly Dictionary<string, string> CategoryNames = new()
    {
        ["OST_Doors"] = "Doors", ["OST_Windows"] = "Windows", ["OST_Walls"] = "Walls", ["OST_Rooms"] = "Rooms",
        ["OST_Levels"] = "Levels", ["OST_Lines"] = "Lines", ["OST_InvisibleLines"] = "<Invisible lines>",
        ["OST_Dimensions"] = "Dimensions", ["OST_DetailComponents"] = "Detail Items",
        ["OST_LegendComponents"] = "Legend Components", ["OST_TextNotes"] = "Text Notes",
        ["OST_GenericAnnotation"] = "Generic Annotations", ["OST_Views"] = "Views", ["OST_Schedules"] = "Schedules",
    };

    internal Category CategoryOf(string builtIn)
    {
        if (builtIn == null || !Enum.TryParse<BuiltInCategory>(builtIn, out var category)) return null;
        return new Category(this, new ElementId(category), CategoryNames.GetValueOrDefault(builtIn, builtIn), null, null, null);
    }

    /// <summary>The parameter id of a record: its built-in id, else its project definition.</summary>
    internal long ParameterId(JsonObject record)
    {
        if (record["bip"] is JsonValue bip) return (long)Enum.Parse<BuiltInParameter>((string)bip);
        return record["def"] is JsonValue def ? (long)def : -1;
    }

    /// <summary>The project's definition element of a named parameter, made on first use.</summary>
    internal long Definition(string name, string guid)
    {
        var existing = _elements.Values.OfType<ParameterElement>()
            .FirstOrDefault(p => p.Name == name && p.Text("guid") == guid);
        if (existing != null) return existing.Id.Value;
        var data = new JsonObject { ["class"] = guid == null ? "ParameterElement" : "SharedParameterElement", ["name"] = name };
        if (guid != null) data["guid"] = guid;
        return Add(data).Id.Value;
    }

    /// <summary>Turns the hand-written {name: value} form into parameter records (see the file header).</summary>
    internal JsonArray Records(JsonNode node, Dictionary<string, long> names)
    {
        if (node is JsonArray saved) return (JsonArray)saved.DeepClone();
        var records = new JsonArray();
        foreach (var (key, value) in node as JsonObject ?? new JsonObject())
        {
            var record = new JsonObject();
            if (Enum.TryParse<BuiltInParameter>(key, out var bip) && key.Contains('_'))
            {
                record["name"] = LabelUtils.GetLabelFor(bip);
                record["bip"] = key;
            }
            else record["name"] = key;
            var o = value as JsonObject;
            (string storage, JsonNode v, string spec) = o switch
            {
                null => ("String", value?.DeepClone(), null),
                _ when o["mm"] != null => ("Double", (JsonNode)((double)o["mm"] / 304.8), "length"),
                _ when o["ft"] != null => ("Double", o["ft"].DeepClone(), "length"),
                _ when o["num"] != null => ("Double", o["num"].DeepClone(), null),
                _ when o["int"] != null => ("Integer", o["int"].DeepClone(), null),
                _ when o["id"] != null => ("ElementId", o["id"].DeepClone(), null),
                _ when o["ref"] != null => ("ElementId", (JsonNode)(names.TryGetValue((string)o["ref"], out var r) ? r : -1), null),
                _ when o["familyType"] != null => ("ElementId", (JsonNode)(-1L), null),
                _ => ("String", o["text"]?.DeepClone() ?? "", null),
            };
            record["storage"] = storage;
            record["value"] = v;
            if (spec != null) record["spec"] = spec;
            if (o?["ro"] != null) record["ro"] = o["ro"].DeepClone();
            if (o?["familyType"] != null) record["familyType"] = o["familyType"].DeepClone();
            if (record["bip"] == null) record["def"] = Definition(key, (string)o?["guid"]);
            records.Add(record);
        }
        return records;
    }

    /// <summary>A family type by "Family : Type", else any element by name.</summary>
    internal Element FindByName(string name)
    {
        foreach (var e in _elements.Values.OrderBy(e => e.Id.Value))
            if (e is FamilySymbol s ? s.FamilyName + " : " + s.Name == name : e.Name == name) return e;
        return null;
    }

    // ------------------------------------------------------------------ families

    public bool LoadFamily(string filename, IFamilyLoadOptions options, out Family family)
    {
        EnsureModifiable();
        family = null;
        if (!File.Exists(filename)) return false;
        var definition = ReadJson(filename);
        if ((string)definition["kind"] != "family") throw new Exceptions.ApplicationException("Not a family file: " + filename);
        var existing = _elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == (string)definition["name"]);
        // OnFamilyFound is always told the family is in use, whether or not it has instances, and
        // the overwriteParameterValues it returns is ignored, while Revit passes the real in-use
        // state and honours that flag.
        if (existing != null && !options.OnFamilyFound(true, out _)) return false;
        family = DefineFamily(definition);
        return true;
    }

    /// <summary>Makes (or updates) a family with its types and its nested families' types.</summary>
    internal Family DefineFamily(JsonObject definition)
    {
        foreach (var nested in (definition["nested"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            DefineFamily(new JsonObject
            {
                ["name"] = nested["name"]?.DeepClone(), ["category"] = nested["category"]?.DeepClone() ?? definition["category"]?.DeepClone(),
                ["types"] = new JsonArray((nested["types"] as JsonArray ?? new JsonArray()).Select(t => (JsonNode)new JsonObject { ["name"] = t?.DeepClone() }).ToArray()),
            });
        var name = (string)definition["name"];
        var family = _elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == name)
            ?? (Family)Add(new JsonObject { ["class"] = "Family", ["name"] = name });
        family.J["category"] = definition["category"]?.DeepClone();
        family.J["box"] = definition["box"]?.DeepClone();
        family.J["instanceParams"] = Records(definition["instanceParams"], new Dictionary<string, long>());
        foreach (var type in (definition["types"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var typeName = (string)type["name"];
            if (_elements.Values.OfType<FamilySymbol>().Any(s => s.Num("family") == family.Id.Value && s.Name == typeName)) continue;
            var records = Records(type["params"], new Dictionary<string, long>());
            records.Add(ReadOnly("SYMBOL_NAME_PARAM", typeName));
            records.Add(ReadOnly("SYMBOL_FAMILY_NAME_PARAM", name));
            Add(new JsonObject
            {
                ["class"] = "FamilySymbol", ["name"] = typeName, ["family"] = family.Id.Value,
                ["category"] = definition["category"]?.DeepClone(), ["params"] = records,
            });
        }
        return family;
    }

    internal static JsonObject ReadOnly(string bip, string value) => new()
    {
        ["name"] = LabelUtils.GetLabelFor(Enum.Parse<BuiltInParameter>(bip)), ["bip"] = bip,
        ["storage"] = "String", ["value"] = value, ["ro"] = true,
    };

    // ------------------------------------------------------------------ files

    internal static JsonObject ReadJson(string path) =>
        JsonNode.Parse(File.ReadAllText(path)) as JsonObject
        ?? throw new Exceptions.ApplicationException("The file is not a document: " + path);

    private static readonly string[] RefFields = { "type", "family", "host", "level", "owner", "fromRoom", "toRoom", "style" };

    internal static Document Open(Application application, string path)
    {
        if (!File.Exists(path)) throw new Exceptions.ApplicationException("File not found: " + path);
        var root = ReadJson(path);
        var document = new Document(application, path);
        if ((string)root["kind"] == "family")
        {
            document._familyFile = root;
            return document;
        }
        var elements = (root["elements"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        document._nextId = Math.Max(document._nextId, elements.Select(e => (long?)e["id"] ?? 0).DefaultIfEmpty().Max() + 1);
        var loaded = new List<JsonObject>();
        foreach (var data in elements)
        {
            var copy = (JsonObject)data.DeepClone();
            if (copy["id"] == null) copy["id"] = document._nextId;
            copy["uid"] ??= "tn-" + ((long)copy["id"]).ToString("x8");
            document.Insert(copy);
            loaded.Add(copy);
        }
        foreach (var definition in (root["families"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            document.DefineFamily(definition);
        // Hand-written references name their element; they become ids once every element exists.
        var names = new Dictionary<string, long>();
        foreach (var e in document._elements.Values.OrderByDescending(e => e.Id.Value))
            names[e is FamilySymbol s ? s.FamilyName + " : " + s.Name : e.Name] = e.Id.Value;
        foreach (var data in loaded)
        {
            foreach (var field in RefFields)
                if (data[field] is JsonValue v && v.TryGetValue<string>(out var name))
                    data[field] = names.TryGetValue(name, out var id) ? id : -1;
            if (data["refs"] is JsonArray refs)
                data["refs"] = new JsonArray(refs.Select(r => (JsonNode)(r is JsonValue rv && rv.TryGetValue<string>(out var n) ? names.GetValueOrDefault(n, -1) : (long)r)).ToArray());
            data["params"] = document.Records(data["params"], names);
        }
        foreach (var e in document._elements.Values.ToList()) Completed(e);
        return document;
    }

    /// <summary>The built-in parameters Revit always gives a legend component.</summary>
    internal static void Completed(Element e)
    {
        if (e is not LegendComponent) return;
        foreach (var (bip, storage, spec) in new[] { ("LEGEND_COMPONENT", "ElementId", null), ("LEGEND_COMPONENT_VIEW", "Integer", null), ("LEGEND_COMPONENT_LENGTH", "Double", "length") })
        {
            if (e.get_Parameter(Enum.Parse<BuiltInParameter>(bip)) != null) continue;
            var record = new JsonObject { ["name"] = LabelUtils.GetLabelFor(Enum.Parse<BuiltInParameter>(bip)), ["bip"] = bip, ["storage"] = storage };
            record["value"] = storage == "Integer" ? -7 : storage == "ElementId" ? -1L : 0.0;
            if (spec != null) record["spec"] = spec;
            e.Params.Add(record);
        }
    }

    /// <summary>
    /// MaximumBackups and Compact are ignored and no backup copies are kept, unlike Revit.
    /// </summary>
    public void SaveAs(string path, SaveAsOptions options)
    {
        if (File.Exists(path) && options?.OverwriteExistingFile != true)
            throw new Exceptions.ApplicationException("The file already exists: " + path);
        JsonObject root;
        if (_familyFile != null) root = (JsonObject)_familyFile.DeepClone();
        else root = new JsonObject
        {
            ["format"] = "tellenor-standin/1", ["kind"] = "project",
            ["elements"] = new JsonArray(All.Select(e => (JsonNode)e.J.DeepClone()).ToArray()),
        };
        root["release"] = Application.VersionNumber;
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        PathName = path;
    }

    /// <summary>
    /// Each view is written as a PNG of element boxes only, while Revit renders the view and
    /// honours the other image options such as the file type.
    /// </summary>
    public void ExportImage(ImageExportOptions options)
    {
        foreach (var id in options.Views)
            if (GetElement(id) is View view)
                PngWriter.Write(options.FilePath + " - " + view.ViewType + " - " + view.Name + ".png", options.PixelSize,
                    new FilteredElementCollector(this, id).ToElements().Select(e => e.Box(view)).Where(b => b != null).ToList());
    }
}

public sealed class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
    public int MaximumBackups { get; set; }
    public bool Compact { get; set; }
}

/// <summary>Undoable changes: rolling back restores every element as it was at Start.</summary>
public sealed class Transaction : IDisposable
{
    private readonly Document _doc;
    private Dictionary<long, (Element, System.Text.Json.Nodes.JsonObject)> _snapshot;
    private FailureHandlingOptions _options = new();
    private bool _started, _ended;

    public Transaction(Document document, string name) { _doc = document; Name = name; }
    public string Name { get; }
    public bool HasStarted() => _started;
    public bool HasEnded() => _ended;

    public TransactionStatus Start()
    {
        if (_doc.OpenTransaction != null) throw new Exceptions.ApplicationException("Another transaction is already open.");
        if (!_doc.IsValidObject) throw new Exceptions.ApplicationException("The document is closed.");
        _snapshot = _doc.Snapshot();
        _doc.OpenTransaction = this;
        _started = true;
        return TransactionStatus.Started;
    }

    /// <summary>
    /// Committing here only closes the transaction: no regeneration or failure processing runs, and
    /// the options kept in _options are never read, while Revit's Commit does both.
    /// </summary>
    public TransactionStatus Commit()
    {
        End();
        return TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        End();
        _doc.Restore(_snapshot);
        return TransactionStatus.RolledBack;
    }

    private void End()
    {
        if (!_started || _ended) throw new Exceptions.ApplicationException("The transaction is not open.");
        _ended = true;
        _doc.OpenTransaction = null;
    }

    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

    public void Dispose()
    {
        if (_started && !_ended) RollBack();
    }
}

/// <summary>Several transactions as one undo step: Assimilate keeps them, RollBack undoes them all.</summary>
public sealed class TransactionGroup : IDisposable
{
    private readonly Document _doc;
    private Dictionary<long, (Element, System.Text.Json.Nodes.JsonObject)> _snapshot;
    private bool _started, _ended;

    /// <summary>
    /// The name is dropped, while Revit's TransactionGroup keeps it.
    /// </summary>
    public TransactionGroup(Document document, string name) { _doc = document; }
    public bool HasStarted() => _started;
    public bool HasEnded() => _ended;

    public TransactionStatus Start()
    {
        _snapshot = _doc.Snapshot();
        _started = true;
        return TransactionStatus.Started;
    }

    public TransactionStatus Assimilate()
    {
        _ended = true;
        return TransactionStatus.Committed;
    }

    public TransactionStatus Commit() => Assimilate();

    public TransactionStatus RollBack()
    {
        if (_doc.OpenTransaction != null) throw new Exceptions.ApplicationException("A transaction in the group is still open.");
        _ended = true;
        _doc.Restore(_snapshot);
        return TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_started && !_ended) RollBack();
    }
}

/// <summary>Filters by class (subclasses too), category, element type and view; a schedule gives its rows.</summary>
public sealed class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _items;

    /// <summary>
    /// Iterating without any filter is allowed here, while Revit throws when a collector is read
    /// before a filter is applied.
    /// </summary>
    public FilteredElementCollector(Document document) { _items = document.All; }

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        var view = document.GetElement(viewId) as View
            ?? throw new Exceptions.ApplicationException("The view is not valid for element iteration.");
        var hidden = view.HiddenIds();
        if (view is ViewSchedule schedule)
        {
            var category = schedule.Definition.CategoryId.Value;
            _items = document.All.Where(e => e is FamilyInstance && e.Category?.Id.Value == category && !e.ViewSpecific);
            return;
        }
        _items = document.All.Where(e => !hidden.Contains(e.Id.Value) && (e.OwnerViewId == viewId
            || (view.ShowsModel && e is FamilyInstance && !e.ViewSpecific && (view.Num("level") is not long level || e.Num("level") == level))));
    }

    public static bool IsViewValidForElementIteration(Document document, ElementId viewId) =>
        document.GetElement(viewId) is View view && !view.IsTemplate;

    public FilteredElementCollector OfClass(Type type)
    {
        _items = _items.Where(type.IsInstanceOfType).ToList();
        return this;
    }

    public FilteredElementCollector OfCategory(BuiltInCategory category)
    {
        _items = _items.Where(e => e.Category?.Id.Value == (long)category).ToList();
        return this;
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        _items = _items.Where(e => e is not ElementType).ToList();
        return this;
    }

    public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
    public IList<Element> ToElements() => _items.ToList();
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
