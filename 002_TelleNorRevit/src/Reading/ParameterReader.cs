/*
 * Reads parameter values from a family type and an optional placed instance as text. Read maps
 * well-known keys (English names, Spanish variants and double-underscore keys) to built-in
 * parameters, falling back to names. Discover combines Read with a walk over every parameter to
 * build the value map each legend row carries. It keys values by name, parameter id, built-in name
 * and GUID, in the same formats ByIdentity parses back.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using TelleNor.Core.Parameters;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class ParameterReader
{
    private readonly RevitRunContext _context;

    public ParameterReader(RevitRunContext context) => _context = context;

    public string Text(Parameter p)
    {
        if (p is null) return "";
        try
        {
            // The order of preference is: a nonempty string value, then Revit's display text, then
            // a raw integer or double, then the referenced element's name. A double is shown raw,
            // in internal units, only when Revit gives no display text.
            if (p.StorageType == StorageType.String && !string.IsNullOrEmpty(p.AsString())) return p.AsString()!.Trim();
            string valueText = p.AsValueString() ?? "";
            if (!string.IsNullOrEmpty(valueText)) return valueText.Trim();
            if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.Double) return p.AsDouble().ToString(CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.ElementId)
            {
                var id = p.AsElementId();
                long number = ElementIdCompat.Number(id);
                // Ids the rules treat as invalid yield empty text before any document lookup.
                if (ParameterFallbackRules.IsInvalidElementId(number)) return "";
                var referenced = _context.Document.GetElement(id);
                return ParameterFallbackRules.ElementIdText(valueText, number, referenced?.Name);
            }
        }
        catch (Exception) { }
        return "";
    }

    public string ByName(Element element, params string[] names)
    {
        if (element is null) return "";
        // Exact LookupParameter matches are tried first, in the order given. Only if all of them
        // are empty are all parameters scanned for a case-insensitive definition name, so "mark"
        // can still find "Mark". The first nonempty value wins.
        foreach (string name in names) { string text = Text(element.LookupParameter(name)); if (text.Length > 0) return text; }
        foreach (Parameter p in element.Parameters)
        {
            if (names.Any(n => string.Equals(p.Definition?.Name, n, StringComparison.OrdinalIgnoreCase)))
            {
                string text = Text(p); if (text.Length > 0) return text;
            }
        }
        return "";
    }

    public string ByBuiltin(Element element, string builtin)
    {
        // A null element or an unknown built-in name gives empty text.
        if (element is null || !BuiltInParameterNames.TryResolve(builtin, out var bip)) return "";
        return Text(element.get_Parameter(bip));
    }

    public string ByIdentity(FamilySymbol symbol, FamilyInstance? instance, string identity)
    {
        // Example: "__PARAMID__:instance:123" gives kind "__PARAMID__:", scope "instance" and
        // value "123". A key with a single colon has an empty scope and reads from the type.
        int colon = identity.IndexOf(':');
        if (colon < 0) return "";
        string kind = identity[..(colon + 1)];
        string rest = identity[(colon + 1)..];
        int scopeEnd = rest.IndexOf(':');
        string scope = scopeEnd < 0 ? "" : rest[..scopeEnd];
        string value = scopeEnd < 0 ? rest : rest[(scopeEnd + 1)..];
        Element? element = scope == "instance" ? instance : symbol;
        // An instance-scoped key with no instance gives empty text.
        if (element is null) return "";
        // Built-in keys read directly. The other kinds scan the element's parameters and return
        // the first match.
        if (kind == "__BIP__:") return ByBuiltin(element, value);
        foreach (Parameter p in element.Parameters)
        {
            if (kind == "__PARAMID__:" && long.TryParse(value, out long id) && ElementIdCompat.Number(p.Id) == id) return Text(p);
            if (kind == "__GUID__:")
            {
                // Reading GUID throws for parameters that are not shared, so those parameters are
                // skipped.
                try { if (string.Equals(p.GUID.ToString(), value, StringComparison.OrdinalIgnoreCase)) return Text(p); }
                catch { }
            }
            // Names are compared after normalizing, matching how Discover builds __PARAMNAME__
            // keys.
            if (kind == "__PARAMNAME__:" && ParameterNameNormalizer.Normalize(p.Definition?.Name) == value) return Text(p);
        }
        return "";
    }

    public string Read(FamilySymbol symbol, FamilyInstance? sample, string key, int count)
    {
        switch (key)
        {
            // Count keys ignore parameters and return the count passed in by the caller.
            case "Quantity": case "Count": case "__COUNT__": return count.ToString(CultureInfo.InvariantCulture);
            case "Family Name": case "__FAMILY__": return symbol.FamilyName ?? "";
            case "__TYPE__": case "Type Name": return symbol.Name ?? "";
            case "__FAMILY_AND_TYPE__": return symbol.FamilyName + " : " + symbol.Name;
            case "Level": case "__LEVEL__": return Level(sample);
            case "From Room": case "__FROM_ROOM__": return Room(sample, true);
            case "__TO_ROOM__": case "To Room": return Room(sample, false);
            // Mark and Comments come from the instance: the built-in first, then English or
            // Spanish names. With a null sample both helpers return empty text, because each
            // checks for null.
            case "__MARK__": case "Mark": return ByBuiltin(sample!, "ALL_MODEL_MARK") is { Length: > 0 } m ? m : ByName(sample!, "Mark", "Marca");
            case "Comments": case "__COMMENTS__": return ByBuiltin(sample!, "ALL_MODEL_INSTANCE_COMMENTS") is { Length: > 0 } c ? c : ByName(sample!, "Comments", "Comentarios");
            // Type-level keys prefer the type's built-in parameter, then the listed names.
            case "Type Mark": case "__TYPE_MARK__": return Prefer(symbol, "ALL_MODEL_TYPE_MARK", "Type Mark", "Marca de tipo");
            case "Type Comments": case "__TYPE_COMMENTS__": return Prefer(symbol, "ALL_MODEL_TYPE_COMMENTS", "Type Comments", "Comentarios de tipo");
            case "Description": return Prefer(symbol, "ALL_MODEL_DESCRIPTION", "Description", "Descripción", "Descripcion");
            case "Assembly Code": return Prefer(symbol, "UNIFORMAT_CODE", "Assembly Code", "Código de montaje", "Codigo de montaje", "Uniformat Code");
            default:
                // Prefixed identity keys go to ByIdentity. Any other key is read by name from both
                // type and instance, and the two values are merged.
                if (key.StartsWith("__BIP__:", StringComparison.Ordinal) || key.StartsWith("__GUID__:", StringComparison.Ordinal) || key.StartsWith("__PARAMID__:", StringComparison.Ordinal) || key.StartsWith("__PARAMNAME__:", StringComparison.Ordinal))
                    return ByIdentity(symbol, sample, key);
                string typeValue = ByName(symbol, key);
                string instanceValue = ByName(sample!, key);
                return LegacyParameterValueJoin.CombineForParameter(key, typeValue, instanceValue);
        }
    }

    public IReadOnlyDictionary<string, string> Discover(FamilySymbol symbol, FamilyInstance? sample, int count)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // These fixed keys are always present in the map, even when empty.
        foreach (string key in new[] { "Mark", "Type Mark", "Level", "Type Name", "Family Name", "Comments", "Type Comments", "Quantity", "From Room", "To Room", "Description", "Assembly Code", "__COUNT__", "__MARK__", "__COMMENTS__", "__LEVEL__", "__FROM_ROOM__", "__TO_ROOM__", "__FAMILY__", "__TYPE__", "__TYPE_MARK__", "__TYPE_COMMENTS__" })
            values[key] = Read(symbol, sample, key, count);
        values["__SYMBOL_ID__"] = ElementIdCompat.Number(symbol.Id).ToString(CultureInfo.InvariantCulture);
        if (sample is not null) values["__INSTANCE_ID__"] = ElementIdCompat.Number(sample.Id).ToString(CultureInfo.InvariantCulture);
        var byType = new Dictionary<string, string>(StringComparer.Ordinal);
        var byInstance = new Dictionary<string, string>(StringComparer.Ordinal);
        // Type parameters are walked before instance ones. Within a scope, name and id keys keep
        // the first value seen, while built-in and GUID keys take the last.
        foreach (var pair in new[] { (element: (Element?)symbol, scope: "type"), (element: (Element?)sample, scope: "instance") })
        {
            if (pair.element is null) continue;
            foreach (Parameter p in pair.element.Parameters)
            {
                string text = Text(p);
                string name = p.Definition?.Name ?? "";
                if (name.Length == 0) continue;
                var sameGroup = pair.scope == "type" ? byType : byInstance;
                // The per-scope maps keep the first value for each exact name, for the merge
                // below.
                if (!sameGroup.ContainsKey(name)) sameGroup.Add(name, text);
                string nameKey = "__PARAMNAME__:" + pair.scope + ":" + ParameterNameNormalizer.Normalize(name);
                if (!values.ContainsKey(nameKey)) values[nameKey] = text;
                string idKey = "__PARAMID__:" + pair.scope + ":" + ElementIdCompat.Number(p.Id).ToString(CultureInfo.InvariantCulture);
                if (!values.ContainsKey(idKey)) values[idKey] = text;
                long raw = ElementIdCompat.Number(p.Id);
                // Built-in parameters have negative ids. Casting the id to the enum gives keys
                // such as "__BIP__:type:ALL_MODEL_MARK"; ids with no enum name are skipped.
                if (raw < 0)
                {
                    string? builtIn = Enum.GetName(typeof(BuiltInParameter), (BuiltInParameter)(long)raw);
                    if (!string.IsNullOrEmpty(builtIn)) values["__BIP__:" + pair.scope + ":" + builtIn] = text;
                }
                try
                {
                    string guid = p.GUID.ToString();
                    string guidKey = "__GUID__:" + pair.scope + ":" + guid;
                    values[guidKey] = text;
                }
                catch { }
            }
        }
        // Plain names not already set get the merged type and instance value. Fixed keys such as
        // "Mark" set above are not overwritten. Example: "Width" present only on the type gives
        // CombineForParameter("Width", value, null).
        foreach (string name in byType.Keys.Concat(byInstance.Keys).Distinct(StringComparer.Ordinal))
        {
            if (!values.ContainsKey(name))
            {
                byType.TryGetValue(name, out string? typeValue); byInstance.TryGetValue(name, out string? instanceValue);
                values[name] = LegacyParameterValueJoin.CombineForParameter(name, typeValue, instanceValue);
            }
        }
        return values;
    }

    public string Level(FamilyInstance? instance)
    {
        if (instance is null) return "";
        // Level tries the rule's built-in parameters in order, then the name of the LevelId
        // element. Only when that element is missing does it fall back to English or Spanish name
        // lookups.
        foreach (string builtin in ParameterFallbackRules.LevelBuiltins) { string text = ByBuiltin(instance, builtin); if (text.Length > 0) return text; }
        var level = _context.Document.GetElement(instance.LevelId);
        string name = level?.Name ?? ByName(instance, "Level", "Reference Level", "Base Level", "Nivel", "Nivel de referencia", "Nivel base");
        return name;
    }

    public string Room(FamilyInstance? instance, bool from)
    {
        if (instance is null) return "";
        // from selects FromRoom, otherwise ToRoom. A missing room gives empty text.
        Autodesk.Revit.DB.Architecture.Room? room = from ? instance.FromRoom : instance.ToRoom;
        if (room is null) return "";
        string number = ByBuiltin(room, "ROOM_NUMBER");
        string specificName = ByBuiltin(room, "ROOM_NAME");
        string elementName;
        // Reading the room name is guarded, so a failure there gives empty text.
        try { elementName = room.Name ?? ""; } catch { elementName = ""; }
        // Number, specific name and element name are combined by the fallback rules.
        return ParameterFallbackRules.Room(number, specificName, elementName);
    }

    private string Prefer(Element element, string bip, params string[] names)
    {
        // Falls back to name lookups only when the built-in parameter is empty or unknown.
        string v = ByBuiltin(element, bip);
        return v.Length > 0 ? v : ByName(element, names);
    }
}
