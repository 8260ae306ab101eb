/*
 * Reads Revit door and window schedules for selection. List collects every schedule of a category
 * that passes Usable and hands each one, with a text signature of its settings and shown elements,
 * to ScheduleListRules.Distinct. Read turns one schedule into a Reading. It gathers the family
 * instances the schedule view shows and splits its filters two ways: those that
 * ScheduleSettingsMap can express as rules go to the caller, and the rest are applied here through
 * Matches. It then reads one sort value per readable sort field for each instance and lets
 * ScheduleRowOrder order the rows. Revit ApplicationExceptions are caught per schedule, filter or
 * sort field, so a bad entry is dropped instead of stopping the whole read.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using TelleNor.Core.Selection;
using TelleNor.Revit.Compatibility;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Revit.Reading;

public static class ScheduleSource
{
    /// <summary>
    /// Only "Doors" and "Windows" map to a category number. Any other string gives null, which
    /// makes List return an empty list and Usable return false.
    /// </summary>
    private static long? CategoryOf(string category) => category switch
    {
        "Doors" => -2000023,
        "Windows" => -2000014,
        _ => null,
    };

    /// <summary>
    /// Usable is checked before Add, and Signature runs after Add. If Signature throws, the
    /// schedule stays in the list but has no signature entry.
    /// </summary>
    public static IReadOnlyList<Info> List(Document doc, string category)
    {
        var builtIn = CategoryOf(category);
        if (builtIn is null)
            return Array.Empty<Info>();
        var schedules = new List<Info>();
        // Keyed by UniqueId with ordinal comparison, so ids must match exactly.
        var signatures = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var schedule in new FilteredElementCollector(doc)
                     .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
        {
            try
            {
                if (!Usable(doc, schedule, category))
                    continue;
                schedules.Add(new Info(schedule.UniqueId, schedule.Name));
                signatures[schedule.UniqueId] = Signature(doc, schedule);
            }
            catch (ApplicationException)
            {
            }
        }

        // The empty-string fallback covers schedules whose Signature threw after they were added.
        // The tuples that Distinct returns are mapped back to Info in the order it yields them.
        return ScheduleListRules.Distinct(
                schedules.Select(i => (i.UniqueId, i.Name, Signature: signatures.TryGetValue(i.UniqueId, out var signature) ? signature : "")))
            .Select(i => new Info(i.Id, i.Name))
            .ToList();
    }

    /// <summary>
    /// Rejects templates, title block revision schedules, internal keynote schedules, key
    /// schedules, schedules without a definition and schedules of another category. It also rejects
    /// views that FilteredElementCollector cannot iterate, which Signature and Read depend on. A
    /// Revit exception counts as not usable.
    /// </summary>
    private static bool Usable(Document doc, ViewSchedule schedule, string category)
    {
        var builtIn = CategoryOf(category);
        if (builtIn is null)
            return false;
        try
        {
            if (schedule.IsTemplate || schedule.IsTitleblockRevisionSchedule || schedule.IsInternalKeynoteSchedule)
                return false;
            var definition = schedule.Definition;
            return definition is not null
                && !definition.IsKeySchedule
                && ElementIdCompat.Number(definition.CategoryId) == builtIn.Value
                && FilteredElementCollector.IsViewValidForElementIteration(doc, schedule.Id);
        }
        catch (ApplicationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one text from the schedule's settings and contents: an itemized (I) or grouped (G)
    /// flag, the category number, each sort/group field, each filter with its value, and the shown
    /// instance ids. For example, an itemized schedule with no sorts or filters showing instances 9
    /// and 5 gives "I|&lt;category&gt;|e:5,9". This method catches no exceptions, so its caller
    /// does.
    /// </summary>
    private static string Signature(Document doc, ViewSchedule schedule)
    {
        var definition = schedule.Definition;
        var result = new System.Text.StringBuilder();
        result.Append(definition.IsItemized ? "I|" : "G|")
            .Append(ElementIdCompat.Number(definition.CategoryId)).Append('|');
        for (var i = 0; i < definition.GetSortGroupFieldCount(); i++)
        {
            var order = definition.GetSortGroupField(i);
            var field = definition.GetField(order.FieldId);
            result.Append("s:").Append(field.FieldType).Append(':')
                .Append(field.ParameterId is null ? -1 : ElementIdCompat.Number(field.ParameterId)).Append(':')
                .Append(field.GetName()).Append(':').Append(order.SortOrder).Append('|');
        }
        for (var i = 0; i < definition.GetFilterCount(); i++)
        {
            var filter = definition.GetFilter(i);
            var field = definition.GetField(filter.FieldId);
            // Values are written in invariant culture, and doubles use "R" round-trip format.
            // Equal settings therefore give equal text whatever the user's locale. A filter with
            // none of the four value kinds contributes an empty value.
            string value = filter.IsStringValue ? filter.GetStringValue() ?? ""
                : filter.IsDoubleValue ? filter.GetDoubleValue().ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                : filter.IsIntegerValue ? filter.GetIntegerValue().ToString(System.Globalization.CultureInfo.InvariantCulture)
                : filter.IsElementIdValue ? ElementIdCompat.Number(filter.GetElementIdValue()).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "";
            result.Append("f:").Append(field.GetName()).Append(':')
                .Append(filter.FilterType).Append(':').Append(value).Append('|');
        }
        // Ids are sorted ascending so the collector's return order cannot change the signature.
        var ids = new FilteredElementCollector(doc, schedule.Id)
            .OfClass(typeof(FamilyInstance)).ToElementIds()
            .Select(ElementIdCompat.Number)
            .OrderBy(n => n);
        result.Append("e:").Append(string.Join(",", ids));
        return result.ToString();
    }

    /// <summary>
    /// Returns null whenever Read returns null.
    /// </summary>
    public static ItemScope? Scope(Document doc, string uniqueId, string category, Action<string>? note = null)
        => Read(doc, uniqueId, category, note)?.Scope;

    /// <summary>
    /// Returns null when uniqueId does not resolve to a ViewSchedule or the schedule fails Usable
    /// for the category. The note callback, if given, receives keys such as
    /// "schedule.filter_skipped" or "schedule.sort_field_skipped" followed by a field name.
    /// </summary>
    public static Reading? Read(Document doc, string uniqueId, string category, Action<string>? note = null)
    {
        if (doc.GetElement(uniqueId) is not ViewSchedule schedule)
            return null;
        if (!Usable(doc, schedule, category))
            return null;
        var definition = schedule.Definition;
        // These are the instances the view shows before the locally evaluated filters below narrow
        // them.
        var instances = new FilteredElementCollector(doc, schedule.Id)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        var ruleFilters = new List<ScheduleFilterRule>();
        var ownFilters = new List<ScheduleFilter>();
        // A filter whose rule gets a non-null Operator from ScheduleSettingsMap is passed out in
        // Reading.Filters and not applied here. Any other filter is applied locally. A filter
        // whose reading throws lands in neither list and is ignored.
        for (var i = 0; i < definition.GetFilterCount(); i++)
        {
            try
            {
                var filter = definition.GetFilter(i);
                var field = definition.GetField(filter.FieldId);
                var rules = Rule(doc, field, filter);
                if (ScheduleSettingsMap.Operator(rules) is not null)
                    ruleFilters.Add(rules);
                else
                    ownFilters.Add(filter);
            }
            catch (ApplicationException)
            {
            }
        }
        // An instance stays only if every local filter matches. Matches returns true for filters
        // it cannot evaluate, so those filters keep rows rather than removing them.
        if (ownFilters.Count > 0)
            instances = instances.Where(instance => ownFilters.All(f => Matches(doc, definition, instance, f, note))).ToList();

        var fields = new List<(ScheduleField Field, bool Descending, bool Readable)>();
        var sortRules = new List<ScheduleSortField>();
        // Every sort field goes into sortRules for mapping, even when it cannot be read. Only
        // readable fields supply row values: non-calculated, instance or type fields with a
        // parameter id other than -1.
        for (var i = 0; i < definition.GetSortGroupFieldCount(); i++)
        {
            try
            {
                var order = definition.GetSortGroupField(i);
                var field = definition.GetField(order.FieldId);
                var descending = order.SortOrder == ScheduleSortOrder.Descending;
                sortRules.Add(new ScheduleSortField(
                    BuiltInName(field.ParameterId), field.FieldType.ToString(), descending,
                    ParameterKey(doc, field), field.GetName()));
                var isReadable = !field.IsCalculatedField
                    && (field.FieldType == ScheduleFieldType.Instance || field.FieldType == ScheduleFieldType.ElementType)
                    && field.ParameterId is not null
                    && ElementIdCompat.Number(field.ParameterId) != -1;
                fields.Add((field, descending, isReadable));
                if (!isReadable)
                    note?.Invoke("schedule.sort_field_skipped " + field.GetName());
            }
            catch (ApplicationException)
            {
            }
        }
        // The inverse of sorts.AllMapped is passed to ItemScope.Schedule as its last argument.
        var sorts = ScheduleSettingsMap.Sorts(sortRules);
        var readable = fields.Where(f => f.Readable).ToList();
        // Each row is the instance's numeric id plus one sort value per readable field, in
        // definition order. Type fields are read from the instance's type element. A type that
        // does not resolve gives an empty value through Find.
        var rows = instances.Select(instance =>
        {
            var type = doc.GetElement(instance.GetTypeId());
            return (ElementIdCompat.Number(instance.Id), (IReadOnlyList<ScheduleSortValue>)readable.Select(f =>
                Value(f.Field.FieldType == ScheduleFieldType.ElementType ? type : instance, f.Field.ParameterId)).ToList());
        }).ToList();
        // The descending flags line up index for index with each row's value list.
        var ordered = ScheduleRowOrder.Order(rows, readable.Select(f => f.Descending).ToList());
        var scope = ItemScope.Schedule(uniqueId, ordered, definition.IsItemized, !sorts.AllMapped);
        return new Reading(scope, sorts, definition.IsItemized, ruleFilters);
    }

    /// <summary>
    /// Only negative numbers are cast to BuiltInParameter and named. A null id, a non-negative id
    /// or a number with no enum name gives "".
    /// </summary>
    private static string BuiltInName(ElementId? parameterId)
    {
        if (parameterId is null)
            return "";
        var value = ElementIdCompat.Number(parameterId);
        return value < 0 ? Enum.GetName(typeof(BuiltInParameter), (BuiltInParameter)(int)value) ?? "" : "";
    }

    /// <summary>
    /// Builds a key only for instance and type fields.
    /// </summary>
    private static string ParameterKey(Document doc, ScheduleField field)
    {
        if (field.FieldType != ScheduleFieldType.Instance && field.FieldType != ScheduleFieldType.ElementType)
            return "";
        var kind = field.FieldType == ScheduleFieldType.ElementType ? "type" : "instance";
        var id = field.ParameterId is null ? -1 : ElementIdCompat.Number(field.ParameterId);
        // An id below -1 gives a "__BIP__" key with the enum name, or a "__PARAMID__" key when no
        // name exists. A positive id gives "__GUID__:kind:guid" for a shared parameter, for
        // example "__GUID__:type:<guid>" on a type field, and "__PARAMID__" otherwise. The ids -1
        // and 0 give "".
        if (id < -1)
        {
            var name = BuiltInName(field.ParameterId);
            return name.Length == 0 ? "__PARAMID__:" + kind + ":" + id : "__BIP__:" + kind + ":" + name;
        }
        if (id > 0)
            return doc.GetElement(field.ParameterId!) is SharedParameterElement shared
                ? "__GUID__:" + kind + ":" + shared.GuidValue
                : "__PARAMID__:" + kind + ":" + id;
        return "";
    }

    /// <summary>
    /// String filters keep their raw value. Every other value type is rendered as display text by
    /// ValueText.
    /// </summary>
    private static ScheduleFilterRule Rule(Document doc, ScheduleField field, ScheduleFilter filter)
    {
        var rule = filter.IsStringValue ? filter.GetStringValue() : ValueText(doc, field, filter);
        return new ScheduleFilterRule(ParameterKey(doc, field), field.GetName(), field.FieldType.ToString(),
            filter.FilterType.ToString(), filter.IsStringValue, rule);
    }

    /// <summary>
    /// Returns "" for filter types containing "Associated" and for integers whose field spec is not
    /// a plain integer. Doubles are formatted with the document's units when the spec is
    /// measurable, otherwise in the current culture. Element id values become the referenced
    /// element's name. Any Revit exception also returns "".
    /// </summary>
    private static string ValueText(Document doc, ScheduleField field, ScheduleFilter filter)
    {
        try
        {
            var type = filter.FilterType.ToString();
            if (type.IndexOf("Associated", StringComparison.Ordinal) >= 0)
                return "";
            if (filter.IsDoubleValue)
            {
                var spec = field.GetSpecTypeId();
                return UnitUtils.IsMeasurableSpec(spec)
                    ? UnitFormatUtils.Format(doc.GetUnits(), spec, filter.GetDoubleValue(), false)
                    : filter.GetDoubleValue().ToString(CultureInfo.CurrentCulture);
            }
            if (filter.IsIntegerValue)
            {
                return field.GetSpecTypeId() == SpecTypeId.Int.Integer
                    ? filter.GetIntegerValue().ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "";
            }
            if (filter.IsElementIdValue)
            {
                var id = filter.GetElementIdValue();
                return id is not null && ElementIdCompat.Number(id) != -1 ? doc.GetElement(id)?.Name ?? "" : "";
            }
        }
        catch (ApplicationException)
        {
        }
        return "";
    }

    /// <summary>
    /// Returns true for anything it cannot evaluate: an unreadable field, calculated or
    /// non-parameter fields, mismatched storage types and unknown filter types. Most of these cases
    /// also send a "schedule.filter_skipped" note.
    /// </summary>
    private static bool Matches(Document doc, ScheduleDefinition definition, FamilyInstance instance,
        ScheduleFilter filter, Action<string>? note)
    {
        ScheduleField field;
        try { field = definition.GetField(filter.FieldId); }
        catch (ApplicationException) { return true; }
        if (field.IsCalculatedField || (field.FieldType != ScheduleFieldType.Instance && field.FieldType != ScheduleFieldType.ElementType))
        {
            note?.Invoke("schedule.filter_skipped " + field.GetName());
            return true;
        }
        var element = field.FieldType == ScheduleFieldType.ElementType ? doc.GetElement(instance.GetTypeId()) : instance;
        var parameter = Find(element, field.ParameterId);
        var type = filter.FilterType.ToString();
        // String parameters are compared by their raw text and all others by their formatted value
        // string. A missing parameter reads as "".
        var text = parameter is null
            ? ""
            : (parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? "";

        // HasParameter is tested before the null check, because it is the only test that is
        // decided by whether the parameter exists.
        if (type == "HasParameter") return parameter is not null;
        // The parameter must be linked to a global parameter. If the filter carries an element id
        // other than -1, that id must also equal the linked one. For example, with a parameter
        // linked to global 42 and a filter value of 7, IsAssociated is false and IsNotAssociated
        // is true.
        if (type == "IsAssociatedWithGlobalParameter" || type == "IsNotAssociatedWithGlobalParameter")
        {
            var global = parameter is null ? -1 : ElementIdCompat.Number(parameter.GetAssociatedGlobalParameter());
            var matchesGlobal = global != -1
                && (!filter.IsElementIdValue
                    || ElementIdCompat.Number(filter.GetElementIdValue()) == -1
                    || ElementIdCompat.Number(filter.GetElementIdValue()) == global);
            return type == "IsAssociatedWithGlobalParameter" ? matchesGlobal : !matchesGlobal;
        }
        // Text that is empty or only whitespace counts as no value in both HasValue and
        // HasNoValue.
        if (type == "HasValue") return parameter is not null && parameter.HasValue && text.Trim().Length > 0;
        if (type == "HasNoValue") return parameter is null || !parameter.HasValue || text.Trim().Length == 0;
        // Every remaining comparison fails when the instance lacks the parameter.
        if (parameter is null)
            return false;

        int comparison;
        // Substring, prefix and suffix tests return directly. The ordering types fall through to a
        // culture-aware, case-insensitive compare. Element id values give 0 on a match and 1
        // otherwise.
        if (filter.IsStringValue)
        {
            var value = filter.GetStringValue() ?? "";
            switch (type)
            {
                case "Contains": return text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case "NotContains": return text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) < 0;
                case "BeginsWith": return text.StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
                case "NotBeginsWith": return !text.StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
                case "EndsWith": return text.EndsWith(value, StringComparison.CurrentCultureIgnoreCase);
                case "NotEndsWith": return !text.EndsWith(value, StringComparison.CurrentCultureIgnoreCase);
            }
            comparison = string.Compare(text, value, StringComparison.CurrentCultureIgnoreCase);
        }
        else if (filter.IsDoubleValue && parameter.StorageType == StorageType.Double)
        {
            // Differences under 1e-6 count as equal. For example, a parameter value of 3.0000004
            // against a filter of 3.0 gives a delta of 4e-7, so the comparison is 0.
            var delta = parameter.AsDouble() - filter.GetDoubleValue();
            comparison = Math.Abs(delta) < 0.000001 ? 0 : Math.Sign(delta);
        }
        else if (filter.IsIntegerValue && parameter.StorageType == StorageType.Integer)
            comparison = parameter.AsInteger().CompareTo(filter.GetIntegerValue());
        else if (filter.IsElementIdValue && parameter.StorageType == StorageType.ElementId)
            comparison = ElementIdCompat.Number(parameter.AsElementId()) == ElementIdCompat.Number(filter.GetElementIdValue()) ? 0 : 1;
        else
        {
            // Reached when the filter's value kind does not match the parameter's storage type.
            note?.Invoke("schedule.filter_skipped " + field.GetName());
            return true;
        }

        // Maps the sign of comparison onto the ordering filter types. Any other type is noted
        // together with its name and passes.
        switch (type)
        {
            case "Equal": return comparison == 0;
            case "NotEqual": return comparison != 0;
            case "GreaterThan": return comparison > 0;
            case "GreaterThanOrEqual": return comparison >= 0;
            case "LessThan": return comparison < 0;
            case "LessThanOrEqual": return comparison <= 0;
        }
        note?.Invoke("schedule.filter_skipped " + field.GetName() + " " + type);
        return true;
    }

    /// <summary>
    /// Does a linear search over the element's parameters, comparing ids by number. A null element
    /// or a null id gives null.
    /// </summary>
    private static Parameter? Find(Element? element, ElementId? parameterId)
    {
        if (element is null || parameterId is null)
            return null;
        var id = ElementIdCompat.Number(parameterId);
        foreach (Parameter parameter in element.Parameters)
            if (parameter?.Id is not null && ElementIdCompat.Number(parameter.Id) == id)
                return parameter;
        return null;
    }

    /// <summary>
    /// A missing or valueless parameter gives an empty sort value. Doubles and integers carry their
    /// number along with the display text, while strings carry only text.
    /// </summary>
    private static ScheduleSortValue Value(Element element, ElementId? parameterId)
    {
        var parameter = Find(element, parameterId);
        if (parameter is null || !parameter.HasValue)
            return new ScheduleSortValue("");
        return parameter.StorageType switch
        {
            StorageType.Double => new ScheduleSortValue(parameter.AsValueString() ?? "", parameter.AsDouble()),
            StorageType.Integer => new ScheduleSortValue(parameter.AsValueString() ?? "", parameter.AsInteger()),
            StorageType.String => new ScheduleSortValue(parameter.AsString() ?? ""),
            _ => new ScheduleSortValue(parameter.AsValueString() ?? ""),
        };
    }

    /// <summary>
    /// Holds the identity and display name of one listed schedule.
    /// </summary>
    public sealed class Info
    {
        public Info(string uniqueId, string name) { UniqueId = uniqueId; Name = name; }
        public string UniqueId { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Holds the result of Read: the ordered item scope, the mapped sort settings, the itemized
    /// flag and the filters passed to the caller as rules.
    /// </summary>
    public sealed class Reading
    {
        public Reading(ItemScope scope, ScheduleSettingsMap.SortResult sorts,
            bool itemized, IReadOnlyList<ScheduleFilterRule> filters)
        {
            Scope = scope;
            Sorts = sorts;
            Itemized = itemized;
            Filters = filters;
        }
        public ItemScope Scope { get; }
        public ScheduleSettingsMap.SortResult Sorts { get; }
        public bool Itemized { get; }
        public IReadOnlyList<ScheduleFilterRule> Filters { get; }
    }
}
