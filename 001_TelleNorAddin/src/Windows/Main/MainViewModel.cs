/*
 * Backs a window that chooses a saved legend setup, edits its category, type source, search scope,
 * up to four sort levels, scale, detail level and filter groups, and lists the legend items that
 * result as grid rows. Choosing a setup runs ApplySetup, which fills every control from the
 * setup's JSON while _loading holds back Recollect, then ends with one Recollect that queries the
 * items and rebuilds Rows, the filter parameter list and the count text. Most later property
 * changes call Recollect again, and _updatingSort stops the sort setters from re-entering during
 * list rebuilds. Create writes the current state back into setup JSON, builds a
 * CreateLegendRequest, and on success raises SaveSetupRequested and then RequestClose, so the host
 * reads PendingRequest after the window closes. CaptureState and RestoreState carry the full
 * window state across a close and reopen, such as the one PickInModelCommand triggers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelleNor.Addin.App;
using TelleNor.Addin.CreateLegend;
using TelleNor.Addin.Localization;
using TelleNor.Addin.Settings;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Parameters;
using TelleNor.Core.Selection;
using TelleNor.Core.Setups;
using TelleNor.Core.Styles;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;
using TelleNor.Revit.Reading;
using LegendItemQuery = TelleNor.Revit.Reading.LegendItemQuery;

namespace TelleNor.Addin.Windows.Main;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Snapshot that the host keeps while the window is closed. Setup holds the JSON from
    /// CurrentSetupWithMainState, and Excluded holds the identities the user removed. RestoreState
    /// replays all of it.
    /// </summary>
    public sealed class WindowState
    {
        public string SetupId { get; set; }
        public JsonObject Setup { get; set; } = new();
        public bool UseExisting { get; set; }
        public string ExistingLegend { get; set; }
        public string LegendName { get; set; } = "";
        public bool AutoLegendName { get; set; } = true;
        public IReadOnlyCollection<string> Excluded { get; set; } = Array.Empty<string>();
    }

    private readonly RevitRunContext _context;
    private readonly LegendItemReader _reader;
    private readonly FilterValueCatalog _valueCatalog;
    private readonly LegendItemQuery _itemQuery;
    /// <summary>
    /// Holds the excluded identities and any manual row order. Recollect hands it to the item
    /// query, and Recollect(true) clears it.
    /// </summary>
    private readonly LegendItemSelection _selection = new();
    /// <summary>
    /// True while the legend name comes from the category. The LegendName setter turns it off when
    /// the user types a non-blank name, and back on when the user clears the name.
    /// </summary>
    private bool _autoLegendName = true;
    private string _manualLegendName = "";
    /// <summary>
    /// The sort method and label the table displays while Sort1 is "Manual". They are taken from
    /// the Sort1 value that was active before switching to manual order.
    /// </summary>
    private string _manualDisplayMethod = "Type Mark";
    private string _manualDisplayLabel = "Type Mark";
    private readonly ManualSortPresentationRule _sortPresentation = new();
    /// <summary>
    /// _loading makes Recollect and ApplyAutoLegendName return at once during bulk updates.
    /// _imperial is set once in the constructor from the document's length units and selects both
    /// the scale list and the ListScale mapping.
    /// </summary>
    private bool _loading, _imperial;
    private string _legendName = "", _countText = "", _referenceText = "", _statusText = "";
    /// <summary>
    /// Set while code, not the user, writes LegendName, so the setter leaves the auto-name flags
    /// alone.
    /// </summary>
    private bool _settingLegendName;
    private string _selectedExistingLegend;
    /// <summary>
    /// Items from the last query, in display order. Rows are built from it, Create passes it to the
    /// request builder, and manual ordering is captured from it.
    /// </summary>
    private IReadOnlyList<LegendItemData> _current = Array.Empty<LegendItemData>();
    public IReadOnlyList<LegendItemData> CurrentLegendItems => _current;

    public string SelectedExistingLegend
    {
        get => _selectedExistingLegend;
        set
        {
            // Only while UseExisting is on does picking a legend copy its name into LegendName.
            // SetLegendName is used so the copy does not count as a user edit.
            if (SetProperty(ref _selectedExistingLegend, value) && UseExisting && value != null) SetLegendName(value);
        }
    }

    public string LegendNameLabel => Strings.Get(UseExisting ? "existing_legend" : "legend_name");

    public ObservableCollection<LegendSetupChoice> Setups { get; } = new();
    public ObservableCollection<LabelOption> Categories { get; } = new();
    public ObservableCollection<LabelOption> Sources { get; } = new();
    public ObservableCollection<LabelOption> Scopes { get; } = new();
    public ObservableCollection<LabelOption> SortOptions { get; } = new();
    public ObservableCollection<LabelOption> ThenOptions1 { get; } = new();
    public ObservableCollection<LabelOption> ThenOptions2 { get; } = new();
    public ObservableCollection<LabelOption> ThenOptions3 { get; } = new();
    public ObservableCollection<LabelOption> Scales { get; } = new();
    public ObservableCollection<LabelOption> Details { get; } = new();
    public ObservableCollection<LabelOption> Operators { get; } = new();
    public ObservableCollection<LabelOption> FilterParameters { get; } = new();
    public ObservableCollection<FilterGroupViewModel> FilterGroups { get; } = new();
    public ObservableCollection<LegendItemGridRow> Rows { get; } = new();
    public ObservableCollection<string> ExistingLegends { get; } = new();
    /// <summary>
    /// Schedule readings keyed by "schedule:&lt;uniqueId&gt;|&lt;category&gt;", so each schedule is
    /// read once per schedule and category pair. Entries are only ever added.
    /// </summary>
    private readonly Dictionary<string, ScheduleSource.Reading> _scheduleReadings =
        new(StringComparer.Ordinal);

    public ICommand AddFilterGroupCommand { get; }
    public ICommand AddAlternativeCommand { get; }
    public ICommand RemoveConditionCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand ModifySetupCommand { get; }

    public event Action RequestClose;
    public event Action<string> ShowMessage;
    public event Action ModifySetupRequested;
    public event Action BeforeRowsChanged;
    public event Action AfterRowsChanged;
    public event Action<string, JsonObject> SaveSetupRequested;
    public ICommand PickInModelCommand { get; }
    public bool PickRequested { get; private set; }
    public CreateLegendRequest PendingRequest { get; private set; }

    public MainViewModel(RevitRunContext context, SetupStoreSnapshot store, IEnumerable<string> existingLegends)
    {
        _context = context;
        _reader = new LegendItemReader(context);
        _valueCatalog = new FilterValueCatalog(context);
        _itemQuery = new LegendItemQuery(context);
        AddFilterGroupCommand = new RelayCommand(AddFilterGroup);
        // A null command parameter does nothing.
        AddAlternativeCommand = new RelayCommand<FilterGroupViewModel>(g => { if (g != null) AddAlternative(g); });
        RemoveConditionCommand = new RelayCommand<FilterConditionViewModel>(c =>
        {
            if (c != null)
            {
                // The command receives only the condition, so the owning group is found by
                // scanning every group.
                var group = FilterGroups.FirstOrDefault(g => g.Conditions.Contains(c));
                if (group != null) DeleteCondition(group, c);
            }
        });
        // With no selected row, an empty list is removed, which still triggers a Recollect.
        RemoveCommand = new RelayCommand(() => RemoveIdentities(SelectedRow == null ? Array.Empty<string>() : new[] { SelectedRow.Identity }));
        RestoreCommand = new RelayCommand(Restore);
        MoveUpCommand = new RelayCommand(() => Move(-1));
        MoveDownCommand = new RelayCommand(() => Move(1));
        CreateCommand = new RelayCommand(Create);
        ModifySetupCommand = new RelayCommand(() => ModifySetupRequested?.Invoke());
        // Closes the window with PickRequested set. The host checks this flag after the close.
        PickInModelCommand = new RelayCommand(() => { PickRequested = true; RequestClose?.Invoke(); });
        // Keeps every assignment made during construction from collecting items. The single real
        // load happens when SelectedSetup is assigned after _loading is cleared.
        _loading = true;
        Categories.Add(new LabelOption("Doors", Strings.Get("category_doors")));
        Categories.Add(new LabelOption("Windows", Strings.Get("category_windows")));
        Categories.Add(new LabelOption("Doors + Windows", Strings.Get("category_both")));
        Sources.Add(new LabelOption("Placed types only", Strings.Get("types_source_placed")));
        Sources.Add(new LabelOption("All family types", Strings.Get("types_source_all")));
        RebuildScopes();
        // The localization key comes from the value, for example "Type Mark" gives
        // "order_type_mark". "Manual" is a Sort1 choice but UpdateSortOptions keeps it out of
        // every "then" list.
        foreach (var key in new[] { "Mark", "Type Mark", "Level", "Type Name", "Family Name", "Comments",
            "Type Comments", "Quantity", "From Room", "To Room", "Description", "Assembly Code", "Manual" })
            SortOptions.Add(new LabelOption(key, Strings.Get("order_" + key.ToLowerInvariant().Replace(" ", "_"))));
        // Reads the unit type id of the document's length format. It counts as imperial when the
        // lowercased id contains "feet" or "inch". Any failure leaves the metric default in place.
        bool imperial = false;
        try
        {
            var id = _context.Document.GetUnits().GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length)
                .GetUnitTypeId().TypeId.ToLowerInvariant();
            imperial = id.Contains("feet") || id.Contains("inch");
        }
        catch { }
        _imperial = imperial;
        // Imperial options pair ImperialScales[i] with ImperialLabels[i] by index, so the two
        // lists must line up. Metric labels are "1:" plus the scale, for example 50 gives "1:50".
        if (imperial)
            for (int i = 0; i < TelleNorStyles.ImperialScales.Count; i++)
                Scales.Add(new LabelOption(TelleNorStyles.ImperialScales[i]
                    .ToString(CultureInfo.InvariantCulture), TelleNorStyles.ImperialLabels[i]));
        else foreach (var s in TelleNorStyles.MetricScales)
            Scales.Add(new LabelOption(s.ToString(CultureInfo.InvariantCulture), "1:" + s));
        foreach (var d in new[] { "Coarse", "Medium", "Fine" })
            Details.Add(new LabelOption(d, Strings.Get("detail_" + d.ToLowerInvariant())));
        // Spaces in an operator name become underscores in its localization key.
        foreach (var op in TypeFilter.Operators)
            Operators.Add(new LabelOption(op, Strings.Get("operator_" + op.Replace(" ", "_"))));
        foreach (var item in existingLegends) ExistingLegends.Add(item);
        // Preselects the first existing legend so that turning on UseExisting already has a
        // target.
        if (ExistingLegends.Count > 0) SelectedExistingLegend = ExistingLegends[0];
        foreach (var setup in store.Setups) Setups.Add(new LegendSetupChoice(setup));
        // Fills the three "then" lists before any setup is applied.
        UpdateSortOptions();
        _loading = false;
        // Assigning SelectedSetup runs ApplySetup. The stored selection wins, the first setup is
        // the fallback, and with no setups nothing is loaded.
        SelectedSetup = Setups.FirstOrDefault(x => x.Id == store.SelectedId) ?? Setups.FirstOrDefault();
        if (store.HadReadError) StatusText = Strings.Get("phase2_setup_read_error");
    }

    /// <summary>
    /// Matches on Value and otherwise falls back to the first choice, so an unknown saved value
    /// quietly selects the first entry. An empty list yields null.
    /// </summary>
    private LabelOption Find(IEnumerable<LabelOption> choices, string value) =>
        choices.FirstOrDefault(x => x.Value == value) ?? choices.FirstOrDefault();

    /// <summary>
    /// Loads a setup's JSON into every control while _loading is set, then runs one Recollect(true)
    /// that also clears exclusions. Missing keys fall back to Doors, placed types only, model
    /// scope, Type Mark sorting, scale 50 and Coarse detail.
    /// </summary>
    private void ApplySetup(JsonObject data)
    {
        _loading = true;
        // Resets the manual display column so a manual order captured under the previous setup
        // does not carry over.
        _manualDisplayMethod = "Type Mark";
        _manualDisplayLabel = SortOptions.FirstOrDefault(x => x.Value == "Type Mark")?.Label ?? "Type Mark";
        Category = Find(Categories, data["category"]?.ToString() ?? "Doors");
        Source = Find(Sources, data["type_source"]?.ToString() ?? "Placed types only");
        Scope = Find(Scopes, data["search_scope"]?.ToString() ?? "model");
        // The backing field is written directly, with manual change notifications. Only a value
        // that parses as true turns itemizing on; a missing or unparsable value means false.
        _itemize = bool.TryParse(data["itemize_every_instance"]?.ToString(), out var itemize) && itemize;
        OnPropertyChanged(nameof(Itemize)); OnPropertyChanged(nameof(CanItemize));
        // Null array entries become "__NONE__". A missing array defaults to Type Mark followed by
        // two "none" levels.
        var savedSorts = (data["sort_methods"] as JsonArray)?.Select(x => x?.ToString() ?? "__NONE__")
            .ToArray() ?? new[] { "Type Mark", "__NONE__", "__NONE__" };
        // Parameter-based sort keys (those starting with "__") must be present in SortOptions
        // before Find can match them. Otherwise Find would fall back to the first option.
        foreach (var m in savedSorts)
            EnsureSortOption(m);
        // The levels are set in order, with UpdateSortOptions between them, because each "then"
        // list excludes the choices above it and must be rebuilt before the next level is matched.
        Sort1 = Find(SortOptions, savedSorts.ElementAtOrDefault(0) ?? "Type Mark");
        UpdateSortOptions();
        Sort2 = Find(ThenOptions1, savedSorts.ElementAtOrDefault(1) ?? "__NONE__");
        UpdateSortOptions();
        Sort3 = Find(ThenOptions2, savedSorts.ElementAtOrDefault(2) ?? "__NONE__");
        UpdateSortOptions();
        Sort4 = Find(ThenOptions3, savedSorts.ElementAtOrDefault(3) ?? "__NONE__");
        // legend_scale defaults to 50 when missing or not an integer. The number goes through
        // ListScale for the current unit system before it is matched against the Scales values.
        Scale = Find(Scales, TelleNorStyles.ListScale(int.TryParse(data["legend_scale"]?.ToString(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out int scale) ? scale : 50,
            _imperial).ToString(CultureInfo.InvariantCulture));
        Detail = Find(Details, data["detail_level"]?.ToString() ?? "Coarse");
        ApplyAutoLegendName();
        // Uses the same parse rule as itemize: only a stored true enables filtering.
        _filterEnabled = bool.TryParse(data["filter_enabled"]?.ToString(), out bool filterEnabled) && filterEnabled;
        OnPropertyChanged(nameof(FilterEnabled));
        FilterGroups.Clear();
        // Conditions that are not JSON objects are skipped. A group with no valid conditions is
        // still added, but empty.
        if (data["filter_groups"] is JsonArray groups)
            foreach (var item in groups)
            {
                var group = new FilterGroupViewModel();
                if (item is JsonObject g && g["conditions"] is JsonArray conditions)
                    foreach (var rawC in conditions)
                        if (rawC is JsonObject c)
                        {
                            var condition = NewFilter(group);
                            condition.Value = c["value"]?.ToString() ?? "";
                            condition.Operator = Find(Operators, c["operator"]?.ToString() ?? "contains");
                            string key = c["param_key"]?.ToString() ?? "";
                            string label = c["param_label"]?.ToString() ?? key;
                            // A saved parameter that the current collection has not reported is
                            // added with its saved label, so the condition can show it before any
                            // Recollect. An empty key leaves Parameter null.
                            var option = FilterParameters.FirstOrDefault(x => x.Value == key);
                            if (option == null && key.Length > 0)
                            {
                                option = new LabelOption(key, label);
                                FilterParameters.Add(option);
                            }
                            condition.Parameter = option;
                            group.Conditions.Add(condition);
                        }
                FilterGroups.Add(group);
            }
        // Guarantees at least one editable group, even when the setup stored none.
        if (FilterGroups.Count == 0) AddFilterGroup();
        RefreshFilterJoinLabels();
        _loading = false;
        // Called again here because the call made while _loading was set returned without doing
        // anything.
        ApplyAutoLegendName();
        Recollect(true);
    }

    /// <summary>
    /// Rebuilds the three "then" lists. ThenOptions1 holds "none" plus every option except Manual
    /// and Sort1. ThenOptions2 is filled only when Sort2 is set, and ThenOptions3 only when Sort2
    /// and Sort3 are both set. Earlier picks are kept if still offered, otherwise they drop to
    /// "none". For example, if Sort1 becomes Level while Sort2 was Level, Sort2 falls to "none",
    /// ThenOptions2 then holds only "none", and Sort3 falls to "none" too.
    /// </summary>
    private void UpdateSortOptions()
    {
        // Guards against re-entry. Backing fields are written directly so the Sort2–Sort4 setters
        // do not run Recollect on each change.
        if (_updatingSort) return;
        _updatingSort = true;
        try
        {
            string previous1 = Sort2?.Value ?? "__NONE__";
            string previous2 = Sort3?.Value ?? "__NONE__";
            string previous3 = Sort4?.Value ?? "__NONE__";
            ThenOptions1.Clear();
            ThenOptions1.Add(new LabelOption("__NONE__", Strings.Get("sort_none")));
            foreach (var option in SortOptions)
                if (option.Value != "Manual" && option.Value != Sort1?.Value) ThenOptions1.Add(option);
            if (!ThenOptions1.Any(x => x.Value == previous1)) previous1 = "__NONE__";
            _sort2 = Find(ThenOptions1, previous1); OnPropertyChanged(nameof(Sort2));
            ThenOptions2.Clear(); ThenOptions2.Add(new LabelOption("__NONE__", Strings.Get("sort_none")));
            if (_sort2?.Value != "__NONE__")
                foreach (var option in SortOptions)
                    if (option.Value != "Manual" && option.Value != Sort1?.Value && option.Value != _sort2?.Value)
                        ThenOptions2.Add(option);
            // Needs no explicit check like previous1 does: Find falls back to the first entry,
            // which is always "__NONE__".
            _sort3 = Find(ThenOptions2, previous2); OnPropertyChanged(nameof(Sort3));
            ThenOptions3.Clear(); ThenOptions3.Add(new LabelOption("__NONE__", Strings.Get("sort_none")));
            if (_sort2?.Value != "__NONE__" && _sort3?.Value != "__NONE__")
                foreach (var option in SortOptions)
                    if (option.Value != "Manual" && option.Value != Sort1?.Value && option.Value != _sort2?.Value && option.Value != _sort3?.Value)
                        ThenOptions3.Add(option);
            _sort4 = Find(ThenOptions3, previous3); OnPropertyChanged(nameof(Sort4));
        }
        finally { _updatingSort = false; OnPropertyChanged(nameof(CanUseThen3)); OnPropertyChanged(nameof(CanUseThen4)); }
    }

    /// <summary>
    /// Each condition's Changed callback recollects while keeping exclusions. It does nothing while
    /// _loading is set.
    /// </summary>
    private FilterConditionViewModel NewFilter(FilterGroupViewModel group)
    {
        var condition = new FilterConditionViewModel(FilterParameters, Operators) { Changed = () => Recollect(false) };
        return condition;
    }

    /// <summary>
    /// Adds a group holding one empty condition.
    /// </summary>
    public void AddFilterGroup()
    {
        var group = new FilterGroupViewModel();
        group.Conditions.Add(NewFilter(group));
        FilterGroups.Add(group);
        RefreshFilterJoinLabels();
        Recollect(false);
    }

    public void AddAlternative(FilterGroupViewModel group)
    {
        group.Conditions.Add(NewFilter(group));
        RefreshFilterJoinLabels();
        Recollect(false);
    }

    /// <summary>
    /// Removing the last condition in a group also removes the group. This can leave no groups at
    /// all.
    /// </summary>
    public void DeleteCondition(FilterGroupViewModel group, FilterConditionViewModel condition)
    {
        group.Conditions.Remove(condition);
        if (group.Conditions.Count == 0) FilterGroups.Remove(group);
        RefreshFilterJoinLabels();
        Recollect(false);
    }

    /// <summary>
    /// The first group gets no "and" separator, and the first condition in each group gets no "or"
    /// label.
    /// </summary>
    private void RefreshFilterJoinLabels()
    {
        for (int g = 0; g < FilterGroups.Count; g++)
        {
            var group = FilterGroups[g];
            group.ShowAndSeparator = g > 0;
            var c = group.Conditions;
            for (int i = 0; i < c.Count; i++) c[i].JoinLabel = i > 0 ? Strings.Get("filter_or") : "";
        }
    }

    /// <summary>
    /// Writes the name without it being treated as a user edit. The finally block clears the flag
    /// even if a change handler throws.
    /// </summary>
    private void SetLegendName(string text)
    {
        _settingLegendName = true;
        try { LegendName = text; }
        finally { _settingLegendName = false; }
    }

    public string LegendName
    {
        get => _legendName;
        set
        {
            // Only user edits made while not using an existing legend update the auto flags. A
            // blank value turns auto naming back on; any other value is remembered as the manual
            // name.
            if (SetProperty(ref _legendName, value) && !_settingLegendName && !UseExisting)
            {
                _autoLegendName = string.IsNullOrWhiteSpace(value);
                _manualLegendName = _autoLegendName ? "" : value;
            }
        }
    }

    /// <summary>
    /// Builds "&lt;prefix&gt; - &lt;basis&gt;". For "Doors + Windows" the basis is the doors and
    /// windows labels joined by the localized joiner, not the combined category label.
    /// </summary>
    private void ApplyAutoLegendName()
    {
        if (_loading || UseExisting || !_autoLegendName || Category == null) return;
        string basis = Category.Value == "Doors + Windows"
            ? $"{Strings.Get("category_doors")}{Strings.Get("legend_name_joiner")}{Strings.Get("category_windows")}" : Category.Label;
        SetLegendName($"{Strings.Get("legend_name_prefix")} - {basis}");
    }

    /// <summary>
    /// Turns a blank name back into the generated one and re-enables auto naming.
    /// </summary>
    public void RestoreAutoNameIfEmpty()
    {
        if (!UseExisting && string.IsNullOrWhiteSpace(LegendName))
        {
            _autoLegendName = true;
            ApplyAutoLegendName();
        }
    }

    /// <summary>
    /// Clears the value suggestions, then fills them from the catalog for the current category,
    /// source and parameter key. Read errors are swallowed, so the list may stay empty or partly
    /// filled.
    /// </summary>
    public void RefreshFilterValues(FilterConditionViewModel condition)
    {
        string key = condition.Parameter?.Value;
        condition.ValueOptions.Clear();
        if (string.IsNullOrEmpty(key) || Category == null || Source == null) return;
        try
        {
            foreach (var value in _valueCatalog.Read(Category.Value, Source.Value, key))
                condition.ValueOptions.Add(value);
        }
        catch (Exception) { }
    }

    public string CountText { get => _countText; private set => SetProperty(ref _countText, value); }
    public string ReferenceText { get => _referenceText; private set => SetProperty(ref _referenceText, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool ActiveViewAvailable => _reader.ActiveViewAvailable;

    private LegendItemGridRow _selectedRow;
    public LegendItemGridRow SelectedRow
    {
        get => _selectedRow;
        // Shows the selected row's family type, or "-" when nothing is selected.
        set { if (SetProperty(ref _selectedRow, value)) ReferenceText = Strings.Get("reference_item") + ": " + (value?.FamilyType ?? "-"); }
    }

    /// <summary>
    /// The backing field is cleared first so that assigning SelectedSetup always counts as a change
    /// and reapplies the setup.
    /// </summary>
    public void ReloadSetups(SetupStoreSnapshot store, string selectedId)
    {
        Setups.Clear();
        foreach (var item in store.Setups) Setups.Add(new LegendSetupChoice(item));
        _selectedSetup = null;
        SelectedSetup = Setups.FirstOrDefault(x => x.Id == selectedId) ?? Setups.FirstOrDefault();
    }

    /// <summary>
    /// Starts from the stored setup JSON, so keys this window does not edit survive, and overwrites
    /// the fields the window controls. The first three sort levels are always written; the fourth
    /// only when it is set.
    /// </summary>
    public JsonObject CurrentSetupWithMainState()
    {
        var data = SelectedSetup?.Setup.ToJsonObject() ?? new JsonObject();
        data["category"] = Category?.Value ?? "Doors";
        data["type_source"] = Source?.Value ?? "Placed types only";
        data["search_scope"] = Scope?.Value ?? "model";
        var sorts = new JsonArray(Sort1?.Value ?? "Type Mark", Sort2?.Value ?? "__NONE__", Sort3?.Value ?? "__NONE__");
        if (Sort4 != null && Sort4.Value != "__NONE__") sorts.Add(Sort4.Value);
        data["sort_methods"] = sorts;
        data["itemize_every_instance"] = Itemize;
        data["filter_enabled"] = FilterEnabled;
        // Each param_identity from the stored conditions is kept under its param_key, and the
        // first one seen for a key wins. Rewritten conditions copy it back by key, and keys not
        // seen before get null.
        var keptIdentities = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        if (data["filter_groups"] is JsonArray oldGroups)
            foreach (var oldGroup in oldGroups.OfType<JsonObject>())
                if (oldGroup["conditions"] is JsonArray conditions)
                    foreach (var cond in conditions.OfType<JsonObject>())
                        {
                            string key = cond["param_key"]?.ToString() ?? "";
                            if (key.Length > 0 && !keptIdentities.ContainsKey(key))
                                keptIdentities[key] = cond["param_identity"]?.DeepClone();
                        }

        var groups = new JsonArray();
        foreach (var group in FilterGroups)
        {
            var conditions = new JsonArray();
            foreach (var condition in group.Conditions)
            {
                var value = new JsonObject
                {
                    ["param_key"] = condition.Parameter?.Value ?? "",
                    ["param_identity"] = keptIdentities.TryGetValue(condition.Parameter?.Value ?? "", out var identity)
                        ? identity?.DeepClone() : null,
                    ["param_label"] = condition.Parameter?.Label ?? "",
                    ["operator"] = condition.Operator?.Value ?? "contains",
                    ["value"] = condition.Value ?? ""
                };
                conditions.Add(value);
            }
            // Groups with no conditions are not saved.
            if (conditions.Count > 0) groups.Add(new JsonObject { ["conditions"] = conditions });
        }
        data["filter_groups"] = groups;
        // legend_scale is written only when the selected scale parses as an integer; otherwise the
        // stored value stays.
        if (int.TryParse(Scale?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int selectedScale))
            data["legend_scale"] = selectedScale;
        data["detail_level"] = Detail?.Value ?? "Coarse";
        data["schema_version"] = 2;
        return data;
    }

    /// <summary>
    /// When the scope is an ordered schedule, the sort levels are replaced by the schedule-order
    /// marker, and itemizing follows the schedule when it says so. If the builder reports problems,
    /// only the first is shown, with the grouping columns translated to sort labels, and nothing is
    /// saved or closed. Otherwise the setup is saved, PendingRequest is set, and the window is
    /// closed, in that order.
    /// </summary>
    private void Create()
    {
        if (SelectedSetup == null) return;
        var setupData = CurrentSetupWithMainState();
        var sorts = CurrentSorts();
        bool itemize = Itemize;
        var requestScope = CurrentItemScope();
        if (requestScope.Ordered)
        {
            sorts = new[] { "__SCOPE_ORDER__", "__NONE__", "__NONE__", "__NONE__" };
            if (requestScope.Itemized.HasValue) itemize = requestScope.Itemized.Value;
        }
        int? scale = int.TryParse(Scale?.Value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int selectedScale) ? selectedScale : null;
        var result = CreateLegendRequestBuilder.Build(setupData, _current, UseExisting,
            SelectedExistingLegend, LegendName, scale, Detail?.Value, sorts, itemize,
            key => RevitUiServices.CardLabel(key) ?? key);
        if (result.Problems.Count > 0)
        {
            string[] columns = CreateLegendRequestBuilder.GroupingMethods(sorts, itemize)
                .Select(m => SortOptions.FirstOrDefault(o => o.Value == m)?.Label ?? m).ToArray();
            ShowMessage?.Invoke(CreateLegendSummary.Problem(result.Problems[0], string.Join(", ", columns)));
            return;
        }
        SaveSetupRequested?.Invoke(SelectedSetup.Id, setupData);
        PendingRequest = result.Request;
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Both keep the remaining exclusions, because they recollect with resetExcluded false.
    /// </summary>
    public void RemoveIdentities(IEnumerable<string> identities) { _selection.Remove(identities); Recollect(false); }
    public void Restore() { _selection.Restore(); Recollect(false); }

    /// <summary>
    /// Moving a row implies manual order. If Sort1 is not Manual yet, the current method and label
    /// are kept as the table's display column, the current order is captured, and _sort1 is set
    /// directly, which skips the setter's own capture and recollect. Otherwise the manual order is
    /// made sure to exist. The row then moves by delta: -1 is up, +1 is down.
    /// </summary>
    private void Move(int delta)
    {
        if (SelectedRow == null) return;
        if (Sort1?.Value != "Manual")
        {
            _manualDisplayMethod = Sort1?.Value ?? "Type Mark";
            _manualDisplayLabel = Sort1?.Label ?? _manualDisplayMethod;
            _selection.CaptureManualOrder(_current);
            _sort1 = Find(SortOptions, "Manual");
            OnPropertyChanged(nameof(Sort1));
            OnPropertyChanged(nameof(TableDisplayMethod));
            OnPropertyChanged(nameof(TableDisplayLabel));
            UpdateSortOptions();
        }
        else _selection.EnsureManualOrder(_current);
        _selection.Move(SelectedRow.Identity, delta);
        Recollect(false);
    }

    /// <summary>
    /// Returns no groups when filtering is off. Conditions whose Rule() is null are dropped, and
    /// groups left empty are dropped too.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<FilterRule>> CurrentFilters()
    {
        if (!FilterEnabled) return Array.Empty<IReadOnlyList<FilterRule>>();
        return FilterGroups.Select(group => group.Conditions.Select(x => x.Rule()).Where(x => x != null)
            .Cast<FilterRule>().ToArray()).Where(group => group.Length > 0).ToArray();
    }

    public WindowState CaptureState() => new()
    {
        Setup = CurrentSetupWithMainState(), SetupId = SelectedSetup?.Id, UseExisting = UseExisting,
        ExistingLegend = SelectedExistingLegend, LegendName = LegendName,
        AutoLegendName = _autoLegendName, Excluded = _selection.ExcludedIdentities
    };

    /// <summary>
    /// The setup is selected first, which applies its stored JSON, and then the captured JSON is
    /// applied on top. The clone keeps the forced "selection" scope out of the caller's state.
    /// Exclusions are reapplied after ApplySetup, because its Recollect(true) clears them.
    /// </summary>
    public void RestoreState(WindowState state, bool selectPicked)
    {
        if (state.SetupId != null)
        {
            var item = Setups.FirstOrDefault(x => x.Id == state.SetupId);
            if (item != null && item != SelectedSetup) SelectedSetup = item;
        }
        var setup = (JsonObject)state.Setup.DeepClone();
        if (selectPicked) setup["search_scope"] = "selection";
        ApplySetup(setup);
        if (state.Excluded.Count > 0) { _selection.Remove(state.Excluded); Recollect(false); }
        UseExisting = state.UseExisting;
        if (state.ExistingLegend != null && ExistingLegends.Contains(state.ExistingLegend))
            SelectedExistingLegend = state.ExistingLegend;
        // A manual legend name is restored only when one was typed and no existing legend was in
        // use.
        if (!state.UseExisting && !state.AutoLegendName && state.LegendName.Length > 0)
            LegendName = state.LegendName;
    }

    private bool _updatingSort;
    private LegendSetupChoice _selectedSetup;
    private LabelOption _category, _source, _scope, _sort1, _sort2, _sort3, _sort4, _scale, _detail;
    private bool _itemize, _filterEnabled;
    private bool _useExisting;
    /// <summary>
    /// Turning it on selects the first existing legend if none is selected and shows its name.
    /// Turning it off restores the manual name if one was typed, and otherwise regenerates the auto
    /// name.
    /// </summary>
    public bool UseExisting
    {
        get => _useExisting;
        set
        {
            if (SetProperty(ref _useExisting, value))
            {
                if (value)
                {
                    if (SelectedExistingLegend == null && ExistingLegends.Count > 0) SelectedExistingLegend = ExistingLegends[0];
                    if (SelectedExistingLegend != null) SetLegendName(SelectedExistingLegend);
                }
                else if (_autoLegendName || _manualLegendName.Length == 0) ApplyAutoLegendName();
                else SetLegendName(_manualLegendName);
                OnPropertyChanged(nameof(CanEditLegendAppearance));
                OnPropertyChanged(nameof(LegendNameLabel));
            }
        }
    }
    public bool CanEditLegendAppearance => !UseExisting;
    public bool HasExistingLegends => ExistingLegends.Count > 0;
    /// <summary>
    /// Assigning null keeps the current control values.
    /// </summary>
    public LegendSetupChoice SelectedSetup
    {
        get => _selectedSetup;
        set { if (SetProperty(ref _selectedSetup, value) && value != null) ApplySetup(value.Setup.ToJsonObject()); }
    }
    /// <summary>
    /// The schedule scopes and the selection count both depend on the category, so scopes are
    /// rebuilt. Exclusions are cleared because the item set changes.
    /// </summary>
    public LabelOption Category
    {
        get => _category;
        set
        {
            if (SetProperty(ref _category, value))
            {
                ApplyAutoLegendName(); RebuildScopes(); Recollect(true);
            }
        }
    }
    /// <summary>
    /// "All family types" turns itemizing off; the Itemize setter recollects once, and then this
    /// setter recollects again with exclusions cleared.
    /// </summary>
    public LabelOption Source
    {
        get => _source;
        set
        {
            if (SetProperty(ref _source, value))
            {
                if (value?.Value == "All family types") Itemize = false;
                OnPropertyChanged(nameof(CanItemize));
                Recollect(true);
            }
        }
    }
    /// <summary>
    /// Outside loading, a schedule scope applies the schedule's settings. ApplySchedule has already
    /// recollected when it returns true; if the schedule cannot be read, this setter falls through
    /// to a plain recollect.
    /// </summary>
    public LabelOption Scope
    {
        get => _scope;
        set
        {
            if (!SetProperty(ref _scope, value)) return;
            if (!_loading && value != null && value.Value.StartsWith("schedule:", StringComparison.Ordinal) && ApplySchedule())
                return;
            Recollect(false);
        }
    }
    public string TableDisplayMethod =>
        _sortPresentation.ResolveMethod(Sort1?.Value, _manualDisplayMethod);

    public string TableDisplayLabel =>
        _sortPresentation.ResolveLabel(Sort1?.Value, Sort1?.Label, _manualDisplayMethod, _manualDisplayLabel);

    /// <summary>
    /// The previous value and label are read before SetProperty overwrites them. Switching to
    /// Manual outside loading keeps the previous method as the display column and captures the
    /// current order. Any other value becomes the display method directly.
    /// </summary>
    public LabelOption Sort1
    {
        get => _sort1;
        set
        {
            string previous = _sort1?.Value ?? "Type Mark";
            string previousLabel = _sort1?.Label ?? _manualDisplayLabel;
            if (!SetProperty(ref _sort1, value)) return;
            if (value?.Value == "Manual")
            {
                if (previous != "Manual" && !_loading)
                {
                    _manualDisplayMethod = previous;
                    _manualDisplayLabel = previousLabel;
                    _selection.CaptureManualOrder(_current);
                }
            }
            else if (value != null)
            {
                _manualDisplayMethod = value.Value;
                _manualDisplayLabel = value.Label;
            }
            OnPropertyChanged(nameof(TableDisplayMethod));
            OnPropertyChanged(nameof(TableDisplayLabel));
            UpdateSortOptions(); Recollect(false);
        }
    }
    public LabelOption Sort2
    {
        get => _sort2;
        // Changes made inside UpdateSortOptions are ignored, so they do not rebuild or recollect.
        set { if (SetProperty(ref _sort2, value) && !_updatingSort) { UpdateSortOptions(); Recollect(false); } }
    }
    public LabelOption Sort3
    {
        get => _sort3;
        set { if (SetProperty(ref _sort3, value) && !_updatingSort) { UpdateSortOptions(); Recollect(false); } }
    }
    public LabelOption Sort4 { get => _sort4; set { if (SetProperty(ref _sort4, value) && !_updatingSort) Recollect(false); } }
    public bool CanUseThen3 => Sort2 != null && Sort2.Value != "__NONE__";
    public bool CanUseThen4 => CanUseThen3 && Sort3 != null && Sort3.Value != "__NONE__";

    /// <summary>
    /// Always four entries, with nulls replaced by the defaults.
    /// </summary>
    private string[] CurrentSorts() => new[] { Sort1?.Value ?? "Type Mark",
        Sort2?.Value ?? "__NONE__", Sort3?.Value ?? "__NONE__", Sort4?.Value ?? "__NONE__" };

    /// <summary>
    /// Adds only keys that start with "__", are not "__NONE__", and are not yet present. The label
    /// comes from the given label first, then the matching filter parameter, then the document's
    /// parameter name with a type or instance suffix.
    /// </summary>
    private void EnsureSortOption(string value, string label = null)
    {
        if (!value.StartsWith("__", StringComparison.Ordinal) || value == "__NONE__"
            || SortOptions.Any(o => o.Value == value)) return;
        string labelText = label;
        if (string.IsNullOrWhiteSpace(labelText))
            labelText = FilterParameters.FirstOrDefault(o => o.Value == value)?.Label;
        if (string.IsNullOrWhiteSpace(labelText))
        {
            var displayLabel = ParameterKeyLabel.Of(_context.Document, value);
            labelText = displayLabel.Source.Length > 0
                ? displayLabel.Name + " (" + Strings.Get(displayLabel.Source == "type" ? "param_source_type" : "param_source_instance") + ")"
                : displayLabel.Name;
        }
        SortOptions.Add(new LabelOption(value, labelText));
    }
    public LabelOption Scale { get => _scale; set => SetProperty(ref _scale, value); }
    public LabelOption Detail { get => _detail; set => SetProperty(ref _detail, value); }
    public bool Itemize { get => _itemize; set { if (SetProperty(ref _itemize, value)) Recollect(false); } }
    public bool CanItemize => Source?.Value != "All family types";
    public bool FilterEnabled { get => _filterEnabled; set { if (SetProperty(ref _filterEnabled, value)) Recollect(false); } }

    /// <summary>
    /// Keeps the current scope if it is still offered, otherwise selects the first one ("model").
    /// While _loading is set, a Scope assignment caused by clearing the list neither applies a
    /// schedule nor recollects. The previous _loading value is restored afterwards.
    /// </summary>
    private void RebuildScopes()
    {
        string current = _scope?.Value;
        bool wasLoading = _loading;
        _loading = true;
        try
        {
            Scopes.Clear();
            Scopes.Add(new LabelOption("model", Strings.Get("search_scope_model")));
            if (ActiveViewAvailable)
                Scopes.Add(new LabelOption("active_view", Strings.Get("search_scope_active_view")));
            // The selection option's label includes how many selected doors or windows match the
            // category.
            Scopes.Add(new LabelOption("selection", Strings.Format("search_scope_selection", SelectedDoorsAndWindows())));
            foreach (var schedule in ScheduleSource.List(_context.Document, Category?.Value ?? ""))
                Scopes.Add(new LabelOption("schedule:" + schedule.UniqueId, Strings.Format("search_scope_schedule", schedule.Name)));
            _scope = Scopes.FirstOrDefault(x => x.Value == current) ?? Scopes.FirstOrDefault();
            OnPropertyChanged(nameof(Scope));
        }
        finally { _loading = wasLoading; }
    }

    /// <summary>
    /// Counts selected family instances in the door or window categories. With Doors it counts
    /// doors, with Windows it counts windows, and with "Doors + Windows" it counts both. A null
    /// Category counts as Doors.
    /// </summary>
    private int SelectedDoorsAndWindows()
    {
        int count = 0;
        foreach (long id in _context.SelectedIds)
        {
            if (_context.Document.GetElement(ElementIdCompat.FromNumber(id)) is Autodesk.Revit.DB.FamilyInstance instance
                && instance.Category != null)
            {
                long categoryId = ElementIdCompat.Number(instance.Category.Id);
                string category = Category?.Value ?? "Doors";
                if (category != "Windows" && categoryId == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Doors
                    || category != "Doors" && categoryId == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                    count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns null for scopes that are not schedules. Successful readings are cached per schedule
    /// and category; a null reading is not cached, so it is retried next time.
    /// </summary>
    private ScheduleSource.Reading CurrentSchedule()
    {
        string value = Scope?.Value ?? "";
        if (!value.StartsWith("schedule:", StringComparison.Ordinal)) return null;
        string key = value + "|" + Category?.Value;
        if (_scheduleReadings.TryGetValue(key, out var cached)) return cached;
        var reading = ScheduleSource.Read(_context.Document,
            value.Substring("schedule:".Length),
            Category?.Value ?? "", note => Log.Step("main.schedule", note));
        if (reading != null) _scheduleReadings[key] = reading;
        return reading;
    }

    /// <summary>
    /// Returns false when the schedule cannot be read, so the caller falls back to a normal
    /// recollect. It expects the reading to hold at least three sort entries; the fourth is
    /// optional. The source is forced to placed types only.
    /// </summary>
    private bool ApplySchedule()
    {
        var reading = CurrentSchedule();
        if (reading == null) return false;
        _loading = true;
        try
        {
            Source = Find(Sources, "Placed types only");
            OnPropertyChanged(nameof(CanItemize));
            for (int i = 0; i < reading.Sorts.Sorts.Count; i++)
                EnsureSortOption(reading.Sorts.Sorts[i],
                    i < reading.Sorts.Labels.Count ? reading.Sorts.Labels[i] : null);
            Sort1 = Find(SortOptions, reading.Sorts.Sorts[0]);
            UpdateSortOptions();
            Sort2 = Find(ThenOptions1, reading.Sorts.Sorts[1]);
            UpdateSortOptions();
            Sort3 = Find(ThenOptions2, reading.Sorts.Sorts[2]);
            UpdateSortOptions();
            Sort4 = Find(ThenOptions3, reading.Sorts.Sorts.ElementAtOrDefault(3) ?? "__NONE__");
            _itemize = reading.Itemized && CanItemize;
            OnPropertyChanged(nameof(Itemize));
            FilterGroups.Clear();
            int applied = 0;
            // Each schedule filter becomes a group with a single condition. Rules whose operator
            // does not map are skipped, and operators that need no value get an empty value.
            foreach (var rule in reading.Filters)
            {
                string op = ScheduleSettingsMap.Operator(rule);
                if (op == null) continue;
                var group = new FilterGroupViewModel();
                var condition = NewFilter(group);
                condition.Value = TypeFilter.NeedsNoValue(op) ? "" : rule.Value;
                condition.Operator = Find(Operators, op);
                var option = FilterParameters.FirstOrDefault(x => x.Value == rule.ParameterKey);
                if (option == null)
                {
                    option = new LabelOption(rule.ParameterKey, rule.Label);
                    FilterParameters.Add(option);
                }
                condition.Parameter = option;
                group.Conditions.Add(condition);
                FilterGroups.Add(group);
                applied++;
            }
            if (FilterGroups.Count == 0)
            {
                var group = new FilterGroupViewModel();
                group.Conditions.Add(NewFilter(group));
                FilterGroups.Add(group);
            }
            // Filtering is enabled only when at least one schedule filter was applied.
            _filterEnabled = applied > 0;
            OnPropertyChanged(nameof(FilterEnabled));
            RefreshFilterJoinLabels();
            Log.Step("main.schedule", "applied sorts=" + string.Join("/", reading.Sorts.Sorts)
                + " row_order=" + reading.Scope.Ordered + " window_filters=" + applied
                + " itemize=" + reading.Itemized);
        }
        finally { _loading = false; }
        Recollect(true);
        return true;
    }

    private Logging.TempStepLog _log;
    private Logging.TempStepLog Log => _log ??= new Logging.TempStepLog("MainWindow");

    /// <summary>
    /// Maps the scope value to an ItemScope. A schedule that cannot be read falls back to the whole
    /// model.
    /// </summary>
    private ItemScope CurrentItemScope()
    {
        string value = Scope?.Value ?? "model";
        if (value == "active_view") return ItemScope.ActiveView;
        if (value == "selection")
            return ItemScope.Selection(_context.SelectedIds);
        if (value.StartsWith("schedule:", StringComparison.Ordinal))
            return CurrentSchedule()?.Scope ?? ItemScope.Model;
        return ItemScope.Model;
    }

    /// <summary>
    /// Does nothing while loading or while category, source, scope or Sort1 is null. In that case
    /// the before and after events are not raised either. Otherwise AfterRowsChanged always follows
    /// BeforeRowsChanged, even when the query fails.
    /// </summary>
    private void Recollect(bool resetExcluded)
    {
        if (_loading || Category == null || Source == null || Scope == null || Sort1 == null) return;
        BeforeRowsChanged?.Invoke();
        try
        {
            if (resetExcluded) _selection.Clear();
            var sorts = CurrentSorts();
            var result = _itemQuery.Execute(Category.Value, Source.Value, CurrentItemScope(),
                Itemize, FilterEnabled, CurrentFilters(), sorts, _selection, _manualDisplayMethod);
            bool itemized = result.IsItemized;
            var parameters = result.Parameters;
            // Parameter keys used by current conditions are passed to the retain rule. The list is
            // walked backwards so RemoveAt does not skip entries.
            var retained = new HashSet<string>(FilterGroups.SelectMany(g => g.Conditions)
                .Where(c => c.Parameter != null).Select(c => c.Parameter.Value), StringComparer.Ordinal);
            string[] available = parameters.Select(candidate => candidate.Key).ToArray();
            for (int i = FilterParameters.Count - 1; i >= 0; i--)
                if (!FilterCatalogUpdateRules.Retain(FilterParameters[i].Value, available, retained))
                    FilterParameters.RemoveAt(i);
            // Synthetic keys get a localized label made from the key with its underscores trimmed
            // and lowercased, for example "__Level__" gives "synthetic_level". Other keys show
            // their name with a type or instance suffix.
            foreach (var option in parameters)
                if (!FilterParameters.Any(x => x.Value == option.Key))
                    FilterParameters.Add(new LabelOption(option.Key, option.Source == "synthetic" ? Strings.Get("synthetic_" + option.Key.Trim('_').ToLowerInvariant()) :
                        option.Name + " (" + Strings.Get(option.Source == "type" ? "param_source_type" : "param_source_instance") + ")"));
            _current = result.Items;
            Log.Step("main.collect", "scope=" + Scope?.Value + " category=" + Category.Value +
                " items=" + _current.Count + " itemized=" + itemized);
            StatusText = "";
            string tableMethod = TableDisplayMethod;
            Rows.Clear();
            // Rows are numbered from 1 in query order.
            for (int i = 0; i < _current.Count; i++)
                Rows.Add(new LegendItemGridRow(_current[i], i + 1, tableMethod, Sort2?.Value ?? "__NONE__", Sort3?.Value ?? "__NONE__"));
            // The "found" figure adds the removed items back in. For example, 12 rows with 3
            // removed shows found 15, legend items 12, removed 3.
            CountText = Strings.Get(itemized ? "elements_found" : "types_found") + ": " + (Rows.Count + _selection.ExcludedCount) +
                " | " + Strings.Get("legend_items") + ": " + Rows.Count + " | " + Strings.Get("removed") + ": " + _selection.ExcludedCount;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Log.Error("main.collect", ex); StatusText = Strings.Get("phase2_read_failed") + ": " + ex.Message; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Error("main.collect", ex); StatusText = Strings.Get("phase2_read_failed") + ": " + ex.GetType().Name; }
        finally { AfterRowsChanged?.Invoke(); }
    }
}
