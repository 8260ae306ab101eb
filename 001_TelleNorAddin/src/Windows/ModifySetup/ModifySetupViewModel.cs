/*
 * Edits a list of legend setups held as JSON objects, exposing each stored field as a bindable
 * property together with option lists and Can* enablement flags for a settings window. The setups
 * are deep-copied on construction. Choosing a setup name first writes the form back into the
 * previously current object and then loads the new one, with a loading flag that mutes the
 * cross-field reactions while values are copied in. Title-row choices drive the head of the
 * selected parameter list: EnsureTitleRows keeps those parameters first, in row order and barred
 * from removal and moves, and the table parameters follow them. Commands create, copy, rename,
 * delete, export and import setups through SetupStoreRules and SetupTransfer, and property changes
 * raise PreviewInputChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelleNor.Addin.Localization;
using TelleNor.Addin.Licensing;
using TelleNor.Addin.Windows.Main;
using TelleNor.Core.Cards;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Serialization;
using TelleNor.Core.Setups;
using TelleNor.Core.Titles;

namespace TelleNor.Addin.Windows.ModifySetup;

public sealed class ModifySetupViewModel : ObservableObject
{
    /// <summary>
    /// Style names offered in the title, marker and table combos; the constructor copies each group
    /// into its collection in this order.
    /// </summary>
    private static readonly Dictionary<string, string[]> KnownStyles = new()
    {
        ["title"] = ["FL - Title Box - Architectural : Default", "FL - Title Box - Badge Center : Default", "FL - Title Box - Badge Left : Default", "FL - Title Box - Bottom Line : Default", "FL - Title Box - Centered : Default", "FL - Title Box - Corner Tag : Default", "FL - Title Box - Double Bar : Default", "FL - Title Box - Full Bar : Default", "FL - Title Box - Simple : Default", "FL - Title Box - Split Badge : Default", "FL - Title Box - Split Minimal : Default"],
        ["marker"] = ["FL - Marker - Basic : Circle", "FL - Marker - Basic : Oval", "FL - Marker - Basic : Triangle", "FL - Marker - Basic : Diamond", "FL - Marker - Basic : Rectangle", "FL - Marker - Basic : Hexagon"],
        ["table"] = ["FL - Table - Lined : Lined", "FL - Table - Lined : OpenLined", "FL - Table - Lined : Clean"],
    };
    /// <summary>
    /// Working copies of the setups: every edit lands here, and the objects passed to the
    /// constructor are not touched.
    /// </summary>
    private readonly List<JsonObject> _setups;
    private readonly TitleStyleCatalog _titles;
    private readonly IStepLog _log;
    /// <summary>
    /// Full parameter catalogue, used to resolve display names and identities by key, and the
    /// source for the available list and the title-row and marker options.
    /// </summary>
    private readonly List<ParameterOption> _allOptions;
    /// <summary>
    /// Setup the form currently reflects; null when no setup matches the selected name, in which
    /// case saving is skipped.
    /// </summary>
    private JsonObject? _current;
    /// <summary>
    /// True while LoadSetupToUi copies a setup into the properties; setters check it to avoid
    /// saving half-loaded state, reordering parameters, rewriting prefixes or clearing the opposite
    /// title toggle.
    /// </summary>
    private bool _loading;
    public ObservableCollection<string> SetupNames { get; } = [];
    public ObservableCollection<LabelOption> ViewDirections { get; } = [];
    public ObservableCollection<LabelOption> FloorPlanPositions { get; } = [];
    public ObservableCollection<LabelOption> LayoutModes { get; } = [];
    public ObservableCollection<LabelOption> HorizontalPositions { get; } = [];
    public ObservableCollection<LabelOption> VerticalPositions { get; } = [];
    public ObservableCollection<LabelOption> InfoStyles { get; } = [];
    public ObservableCollection<LabelOption> CardLayouts { get; } = [];
    public ObservableCollection<LabelOption> PrefixModes { get; } = [];
    public ObservableCollection<string> TitleStyles { get; } = [];
    public ObservableCollection<string> MarkerStyles { get; } = [];
    public ObservableCollection<string> TableStyles { get; } = [];
    public ObservableCollection<LabelOption> TitleRow1Options { get; } = [];
    public ObservableCollection<LabelOption> TitleRow2Options { get; } = [];
    public ObservableCollection<LabelOption> TitleRow3Options { get; } = [];
        public ObservableCollection<LabelOption> MarkerOptions { get; } = [];
    public ObservableCollection<ParameterOption> AvailableParameters { get; } = [];
    public ObservableCollection<ParameterOption> SelectedParameters { get; } = [];
    /// <summary>
    /// Receives a title string key, a suggested name and, for rename, the current name; a null
    /// result is treated as a cancel by every caller.
    /// </summary>
    public Func<string, string, string?, string?> AskName { get; }
    public Func<string, bool> Confirm { get; }
    public Action<string> Show { get; }
    public ICommand NewCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ImportCommand { get; }
    /// <summary>
    /// Optional path prompts; when unset or returning null, export and import do nothing.
    /// </summary>
    public Func<string?>? AskExportPath { get; set; }
    public Func<string?>? AskImportPath { get; set; }
    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }
    public IReadOnlyList<JsonObject> Setups => _setups;
    public string SelectedId => JsonValues.Text(_current?["id"]);
    /// <summary>
    /// Remembers the prefix and label mode of title parameters that EnsureTitleRows drops, keyed by
    /// canonical form, so picking the same parameter for a title row again restores them; cleared
    /// on every load.
    /// </summary>
    private readonly Dictionary<string, (string Prefix, string Mode)> _prefixMemory = new(StringComparer.Ordinal);
    public ModifySetupViewModel(
        IEnumerable<JsonObject> setups,
        string? selectedId,
        TitleStyleCatalog titles,
        IEnumerable<ParameterOption> available,
        Func<string, string, string?, string?> askName,
        Func<string, bool> confirm,
        Action<string> show,
        IStepLog log)
    {
        // All edits go to these clones, and the caller reads the results back through Setups.
        _setups = [.. setups.Select(s => (JsonObject)s.DeepClone())];
        _titles = titles; _log = log; _allOptions = available.ToList();
        AskName = askName; Confirm = confirm; Show = show;
        // Each pair holds the English value stored in the setup JSON and a string key whose
        // localized text is shown; Find and the Can* flags compare the stored value, not the
        // label.
        Fill(ViewDirections, ("Floor Plan", "view_floor_plan"), ("Front Elevation", "view_front_elevation"), ("Back Elevation", "view_back_elevation"));
        Fill(FloorPlanPositions, ("None", "floor_plan_none"), ("Above elevation", "floor_plan_above"), ("Below elevation", "floor_plan_below"));
        Fill(LayoutModes, ("Horizontal / one row", "layout_horizontal"), ("Vertical / one column", "layout_vertical"), ("Grid - max per row", "layout_grid_row"), ("Grid - max per column", "layout_grid_column"));
        Fill(HorizontalPositions, ("Above", "above"), ("Below", "below"));
        Fill(VerticalPositions, ("Left", "left"), ("Right", "right"));
        Fill(InfoStyles, ("None", "info_none"), ("Card", "info_card"), ("Marker", "info_marker"));
        Fill(CardLayouts, ("vertical", "card_layout_vertical"), ("table_right", "card_layout_table_right"));
        Fill(PrefixModes, ("Show original prefix", "show_original_prefix"), ("Show custom prefix", "show_custom_prefix"), ("Show value only", "show_value_only"));
        // Copies each KnownStyles group into its combo: title, marker, then table.
        foreach (var (group, target) in new (string Key, ObservableCollection<string> Styles)[] { ("title", TitleStyles), ("marker", MarkerStyles), ("table", TableStyles) })
            foreach (var name in KnownStyles[group]) target.Add(name);
        NewCommand = new RelayCommand(New); DuplicateCommand = new RelayCommand(Duplicate); RenameCommand = new RelayCommand(Rename); DeleteCommand = new RelayCommand(Delete); ExportCommand = new RelayCommand(Export); ImportCommand = new RelayCommand(Import);
        // Up and Down share MoveParameter with a delta of -1 or +1.
        AddCommand = new RelayCommand(Add); RemoveCommand = new RelayCommand(Remove); UpCommand = new RelayCommand(() => MoveParameter(-1)); DownCommand = new RelayCommand(() => MoveParameter(1));
        // Each parameter that enters the selected list is watched for prefix edits and unhooked
        // when it leaves, so ParameterEdited only hears from current entries; any list change also
        // notifies preview listeners.
        SelectedParameters.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (ParameterOption p in e.NewItems) p.PropertyChanged += ParameterEdited;
            if (e.OldItems != null) foreach (ParameterOption p in e.OldItems) p.PropertyChanged -= ParameterEdited;
            NotifyParametersChanged();
        };
        RefreshSetupNames();
        // Names are filled first so the combo has items; the initial choice is the setup whose id
        // equals selectedId, falling back to the first name when no id matches.
        SelectedSetupName = _setups.FirstOrDefault(s => JsonValues.Text(s["id"]) == selectedId)?["name"]?.ToString() ?? SetupNames.FirstOrDefault();
    }
    /// <summary>
    /// Builds items whose Value is the stored text and whose label comes from Strings.Get on the
    /// key.
    /// </summary>
    private static void Fill(ObservableCollection<LabelOption> target, params (string Value, string Key)[] items)
{
    foreach (var item in items)
        target.Add(new LabelOption(item.Value, Strings.Get(item.Key)));
}
    /// <summary>
    /// Returns the item whose Value equals the stored text, or the first item when nothing matches,
    /// so an unknown stored value shows as the list's first entry; the list must not be empty.
    /// </summary>
    private static LabelOption Find(IEnumerable<LabelOption> list, string value) => list.FirstOrDefault(x => x.Value == value) ?? list.FirstOrDefault()!;
    private string? _selectedName;

    private int _selectedTab;
    public int SelectedTab { get => _selectedTab; set => SetProperty(ref _selectedTab, value); }

    /// <summary>
    /// Switching setups writes the form into the old setup, then looks the new one up by name and
    /// loads it. If no setup has that name, _current becomes null and the form keeps its previous
    /// values without being tied to any setup.
    /// </summary>
    public string? SelectedSetupName
    {
        get => _selectedName;
        set
        {
            // Selecting the same name again would otherwise save and reload; Select clears the
            // backing field to get past this check.
            if (value == _selectedName) return;
            SaveUiToCurrent();
            SetProperty(ref _selectedName, value);
            _current = _setups.FirstOrDefault(s => JsonValues.Text(s["name"]) == value);
            if (_current != null) LoadSetupToUi(_current);
            OnPropertyChanged(nameof(CanRenameOrDelete));
        }
    }
    /// <summary>
    /// The default setup can be neither renamed nor deleted; Rename and Delete repeat this check
    /// themselves.
    /// </summary>
    public bool CanRenameOrDelete => _current != null && !SetupStoreRules.IsDefault(_current);

    private LabelOption? _viewDirection, _floorPlan, _layoutMode, _hpos, _vpos, _infoStyle, _cardLayout, _prefixMode;
    private LabelOption? _titleRow1, _titleRow2, _titleRow3, _markerParam;
    private bool _createDims, _anchored, _roughWidth, _width, _roughHeight, _height, _frame, _titleTop, _titleBottom, _row3Original, _marker, _table;
    /// <summary>
    /// Numeric fields are held as text so half-typed input survives; Number parses them only when
    /// saving and validating.
    /// </summary>
    private string? _planGap = "", _startX = "", _startY = "", _layoutCount = "", _spacing = "", _rowSpacing = "", _titleStyle, _markerStyle, _tableStyle;
    private string? _search = "";
    private string _tableRightWidth = "", _tableRightGap = "", _tableRightTopGap = "";
    /// <summary>
    /// Labels read from the card and written back unchanged; nothing in this class edits them.
    /// </summary>
    private string[] _titleRowLabels = ["", "", ""];

    /// <summary>
    /// Setters that affect enablement call RaiseStates only after a real change, so the dependent
    /// Can* flags refresh.
    /// </summary>
    public LabelOption? ViewDirection { get => _viewDirection; set { if (SetProperty(ref _viewDirection, value)) RaiseStates(); } }
    public LabelOption? FloorPlanPosition { get => _floorPlan; set { if (SetProperty(ref _floorPlan, value)) RaiseStates(); } }
    public string? PlanGap { get => _planGap; set => SetProperty(ref _planGap, value); }
    public bool CreateDimensions { get => _createDims; set { if (SetProperty(ref _createDims, value)) RaiseStates(); } }
    public bool Anchored { get => _anchored; set => SetProperty(ref _anchored, value); }
    public bool RoughWidth { get => _roughWidth; set => SetProperty(ref _roughWidth, value); }
    public bool Width { get => _width; set => SetProperty(ref _width, value); }
    public bool RoughHeight { get => _roughHeight; set => SetProperty(ref _roughHeight, value); }
    public bool Height { get => _height; set => SetProperty(ref _height, value); }
    public LabelOption? HorizontalPosition { get => _hpos; set => SetProperty(ref _hpos, value); }
    public LabelOption? VerticalPosition { get => _vpos; set => SetProperty(ref _vpos, value); }
    public string? StartX { get => _startX; set => SetProperty(ref _startX, value); }
    public string? StartY { get => _startY; set => SetProperty(ref _startY, value); }
    public LabelOption? LayoutMode { get => _layoutMode; set { if (SetProperty(ref _layoutMode, value)) RaiseStates(); } }
    public string? LayoutCount { get => _layoutCount; set => SetProperty(ref _layoutCount, value); }
    public string? Spacing { get => _spacing; set => SetProperty(ref _spacing, value); }
    public string? RowSpacing { get => _rowSpacing; set => SetProperty(ref _rowSpacing, value); }
    /// <summary>
    /// Any value other than "Floor Plan", including no selection at all, counts as an elevation.
    /// </summary>
    private bool IsElevation => ViewDirection?.Value != "Floor Plan";
    public bool CanFloorPlan => IsElevation;
    public bool CanPlanGap => IsElevation && FloorPlanPosition?.Value != "None";
    public bool CanDimensionDetails => CreateDimensions;
    public bool CanVerticalDimensions => CreateDimensions && IsElevation;
    /// <summary>
    /// Example: "Grid - max per row" enables the count and both spacings, "Horizontal / one row"
    /// enables only Spacing, and "Vertical / one column" enables only RowSpacing.
    /// </summary>
    public bool CanLayoutCount => LayoutMode?.Value is "Grid - max per row" or "Grid - max per column";
    public bool CanRowSpacing => LayoutMode?.Value != "Horizontal / one row";
    public bool CanSpacing => LayoutMode?.Value != "Vertical / one column";
    /// <summary>
    /// Switching to the marker-only style forces the marker on through the backing field, which
    /// raises Marker's notification without running its setter. The title rows are then rechecked,
    /// because card mode may have turned on or off.
    /// </summary>
    public LabelOption? InfoStyle { get => _infoStyle; set { if (!SetProperty(ref _infoStyle, value)) return; if (MarkerOnlyOn && !_marker) { _marker = true; OnPropertyChanged(nameof(Marker)); } RaiseStates(); EnsureTitleRows(); } }
    public LabelOption? CardLayout { get => _cardLayout; set { if (SetProperty(ref _cardLayout, value)) { RaiseStates(); EnsureTitleRows(); } } }
    public bool Frame { get => _frame; set => SetProperty(ref _frame, value); }
    /// <summary>
    /// Outside loading, turning one title toggle on turns the other off, so at most one stays on.
    /// During load the stored values are applied as given, and LoadSetupToUi itself clears bottom
    /// when top is set.
    /// </summary>
    public bool TitleTop { get => _titleTop; set { if (!SetProperty(ref _titleTop, value)) return; if (value && !_loading && _titleBottom) { _titleBottom = false; OnPropertyChanged(nameof(TitleBottom)); } RaiseStates(); EnsureTitleRows(); } }
    public bool TitleBottom { get => _titleBottom; set { if (!SetProperty(ref _titleBottom, value)) return; if (value && !_loading && _titleTop) { _titleTop = false; OnPropertyChanged(nameof(TitleTop)); } RaiseStates(); EnsureTitleRows(); } }
    /// <summary>
    /// The title style decides which of the three rows exist, so row enablement, locations and
    /// title parameters are all recomputed.
    /// </summary>
    public string? TitleStyle { get => _titleStyle; set { if (SetProperty(ref _titleStyle, value)) { RaiseStates(); UpdateLocations(); EnsureTitleRows(); } } }
    public LabelOption? TitleRow1 { get => _titleRow1; set { if (SetProperty(ref _titleRow1, value)) { UpdateLocations(); EnsureTitleRows(); } } }
    public LabelOption? TitleRow2 { get => _titleRow2; set { if (SetProperty(ref _titleRow2, value)) { UpdateLocations(); EnsureTitleRows(); } } }
    public LabelOption? TitleRow3 { get => _titleRow3; set { if (SetProperty(ref _titleRow3, value)) { UpdateLocations(); EnsureTitleRows(); } } }
    public bool Row3Original { get => _row3Original; set => SetProperty(ref _row3Original, value); }
    public LabelOption? MarkerParam { get => _markerParam; set => SetProperty(ref _markerParam, value); }

    public bool Marker { get => _marker; set { if (SetProperty(ref _marker, value)) RaiseStates(); } }
    public string? MarkerStyle { get => _markerStyle; set => SetProperty(ref _markerStyle, value); }
    public bool Table { get => _table; set { if (SetProperty(ref _table, value)) RaiseStates(); } }
    public string? TableStyle { get => _tableStyle; set => SetProperty(ref _tableStyle, value); }
    public string TableRightWidth { get => _tableRightWidth; set => SetProperty(ref _tableRightWidth, value); }
    public string TableRightGap { get => _tableRightGap; set => SetProperty(ref _tableRightGap, value); }
    public string TableRightTopGap { get => _tableRightTopGap; set => SetProperty(ref _tableRightTopGap, value); }
    /// <summary>
    /// Outside loading, a real mode change rewrites every selected parameter's prefix;
    /// CanEditPrefix is raised on every assignment, changed or not.
    /// </summary>
    public LabelOption? PrefixMode { get => _prefixMode; set { if (SetProperty(ref _prefixMode, value) && !_loading) ApplyPrefixMode(); OnPropertyChanged(nameof(CanEditPrefix)); } }
    /// <summary>
    /// The available list is filtered again after each search edit.
    /// </summary>
    public string? Search { get => _search; set { if (SetProperty(ref _search, value)) RefreshAvailable(); } }
    private ParameterOption? _selectedAvailable, _selectedParameter;
    public ParameterOption? SelectedAvailable { get => _selectedAvailable; set => SetProperty(ref _selectedAvailable, value); }
    public ParameterOption? SelectedParameter { get => _selectedParameter; set => SetProperty(ref _selectedParameter, value); }
    /// <summary>
    /// These compare the stored English values from Fill, not the localized labels.
    /// </summary>
    private bool CardOn => InfoStyle?.Value == "Card";
    private bool MarkerOnlyOn => InfoStyle?.Value == "Marker";
    private bool TableRight => CardLayout?.Value == "table_right";
    /// <summary>
    /// The bottom title does not count with the table_right layout; for example, TitleBottom on
    /// with table_right means no title.
    /// </summary>
    private bool TitleOn => TitleTop || (TitleBottom && !TableRight);
    /// <summary>
    /// Capabilities of the chosen title style; an unset style is looked up under an empty name.
    /// </summary>
    private TitleStyleCapabilities Caps => _titles.Capabilities(TitleStyle ?? "");
    public bool CanCardOptions => CardOn || MarkerOnlyOn;
    public bool CanCardOnly => CardOn;
    public bool CanMarkerToggle => CardOn;
    public bool CanTitleBottom => CardOn && !TableRight;
    public bool CanTitleStyle => CardOn && TitleOn;
    public bool CanTitleRow1 => CardOn && TitleOn && Caps.SupportsRow1;
    public bool CanTitleRow2 => CardOn && TitleOn && Caps.SupportsRow2;
    public bool CanTitleRow3 => CardOn && TitleOn && Caps.SupportsRow3;
    public bool CanRow3Original => CanTitleRow3 && Caps.Row3HasVisibleLabel;
    /// <summary>
    /// Marker options apply when the card shows its marker, or always in the marker-only style.
    /// </summary>
    public bool CanMarkerOptions => (CardOn && Marker) || MarkerOnlyOn;
    public bool CanTableStyle => CardOn && Table;
    public bool CanTableRight => CardOn && TableRight;
    public bool CanParameters => CardOn;
    public bool CanEditPrefix => PrefixMode?.Value == "Show custom prefix";
    /// <summary>
    /// Raises every Can* flag at once, since one input can change several of them; CanEditPrefix is
    /// raised separately by PrefixMode.
    /// </summary>
    private void RaiseStates()
    {
        foreach (var name in new[] { nameof(CanFloorPlan), nameof(CanPlanGap), nameof(CanDimensionDetails), nameof(CanVerticalDimensions), nameof(CanLayoutCount), nameof(CanRowSpacing), nameof(CanSpacing), nameof(CanCardOptions), nameof(CanTitleBottom), nameof(CanTitleStyle), nameof(CanTitleRow1), nameof(CanTitleRow2), nameof(CanTitleRow3), nameof(CanRow3Original), nameof(CanMarkerOptions), nameof(CanTableStyle), nameof(CanTableRight), nameof(CanParameters), nameof(CanCardOnly), nameof(CanMarkerToggle) })
            OnPropertyChanged(name);
    }

    // ---- load / save -------------------------------------------------------
    private static string M(JsonNode? node, double fallback) => JsonValues.Number(node, fallback).ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds the combo item for a stored reference. Null gives the "none" item with an empty
    /// value. Otherwise the item uses the key, and its display text is the catalogue name, then the
    /// stored label, then the key itself.
    /// </summary>
    private LabelOption RefOption(JsonNode? reference)
    {
        if (reference is null) return new(string.Empty, Strings.Get("card_param_none"));
        var key = JsonValues.Text(reference["key"]);
        var resolved = _allOptions.FirstOrDefault(o => o.Key == key);
        return new(key, resolved?.Name ?? JsonValues.Text(reference["label"], key));
    }
    /// <summary>
    /// Refills a title-row or marker combo with the catalogue parameters the rules accept for that
    /// spot: rows 0–2 select a title row and a negative row selects the marker. Parameters the
    /// rules judge the same appear once, with the first one kept, and allowNone puts an
    /// empty-valued "none" item first.
    /// </summary>
    private void FillRefOptions(ObservableCollection<LabelOption> target, int row, bool allowNone)
    {
        var rules = new CardTitleParameterRules();
        target.Clear();
        if (allowNone) target.Add(new(string.Empty, Strings.Get("card_param_none")));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in _allOptions)
        {
            var node = new JsonObject { ["key"] = o.Key, ["identity"] = o.Identity?.DeepClone() };
            var accept = row < 0 ? rules.AllowedInMarker(node) : rules.AllowedInRow(node, row);
            if (accept && seen.Add(rules.Same(node)))
                target.Add(new(o.Key, o.Name));
        }
    }
    /// <summary>
    /// Copies a setup into the properties with _loading set, then runs the steps that were muted
    /// during the copy.
    /// </summary>
    private void LoadSetupToUi(JsonObject setup)
    {
        _loading = true;
        try
        {
            // Missing fields fall back to defaults, so an absent spacing shows as "1.5" and an
            // absent count as "5". M formats numbers invariantly with at most three decimals, so
            // 1.23456 shows as "1.235" and 2 as "2".
            ViewDirection = Find(ViewDirections, JsonValues.Text(setup["view_direction"], "Back Elevation"));
            FloorPlanPosition = Find(FloorPlanPositions, JsonValues.Text(setup["floor_plan_position"], "Above elevation"));
            PlanGap = M(setup["plan_elevation_gap_m"], 1d);
            StartX = M(setup["start_x_m"], 0d);
            StartY = M(setup["start_y_m"], 0d);
            Spacing = M(setup["horizontal_spacing_m"], 1.5);
            RowSpacing = M(setup["vertical_row_spacing_m"], 2d);
            LayoutMode = Find(LayoutModes, JsonValues.Text(setup["layout_mode"], "Horizontal / one row"));
            LayoutCount = JsonValues.Integer(setup["items_per_row_column"], 5).ToString(CultureInfo.InvariantCulture);
            CreateDimensions = JsonValues.Boolean(setup["create_dimensions"], true);
            Anchored = JsonValues.Boolean(setup["dimension_anchored"], true); RoughWidth = JsonValues.Boolean(setup["dimension_rough_width"], true); Width = JsonValues.Boolean(setup["dimension_width"], true); RoughHeight = JsonValues.Boolean(setup["dimension_rough_height"], true); Height = JsonValues.Boolean(setup["dimension_height"], true);
            HorizontalPosition = Find(HorizontalPositions, JsonValues.Text(setup["horizontal_dimension_position"], "Above"));
            VerticalPosition = Find(VerticalPositions, JsonValues.Text(setup["vertical_dimension_position"], "Left"));
            // InfoStyle is set before the card fields, so the marker it may force on is
            // overwritten by the stored marker flag further down.
            InfoStyle = Find(InfoStyles, InfoDisplayStyles.Of(JsonValues.Text(setup["info_display_style"], "None")));
            var card = new CardTableRules().Normalize(setup["card"]);
            // TitleBottom is loaded as false whenever TitleTop is true, because the setters'
            // mutual exclusion is off during loading.
            CardLayout = Find(CardLayouts, JsonValues.Text(card["layout"], "vertical")); Frame = JsonValues.Boolean(card["frame_visible"], true); TitleTop = JsonValues.Boolean(card["title_top_visible"], true); TitleBottom = JsonValues.Boolean(card["title_bottom_visible"], false) && !TitleTop; TitleStyle = JsonValues.Text(card["title_style"]); MarkerStyle = JsonValues.Text(card["marker_style"]); TableStyle = JsonValues.Text(card["table_style"]); Marker = JsonValues.Boolean(card["marker_visible"], true); Table = JsonValues.Boolean(card["table_visible"], true); Row3Original = JsonValues.Boolean(card["title_row_3_original"], true);

            // The option lists are rebuilt before Pick runs, because Pick searches them and may
            // append a fallback item to them.
            FillRefOptions(TitleRow1Options, 0, true);
            FillRefOptions(TitleRow2Options, 1, true);
            FillRefOptions(TitleRow3Options, 2, true);
            FillRefOptions(MarkerOptions, -1, false);
            // Missing rows are passed to Pick as null references. Title rows then pick the empty
            // "none" item, while the marker list, which has no "none" item, gets one appended by
            // Pick.
            var rows = card["title_rows"] as JsonArray ?? [];
            TitleRow1 = Pick(TitleRow1Options, rows.Count > 0 ? rows[0] : null);
            TitleRow2 = Pick(TitleRow2Options, rows.Count > 1 ? rows[1] : null);
            TitleRow3 = Pick(TitleRow3Options, rows.Count > 2 ? rows[2] : null);
            MarkerParam = Pick(MarkerOptions, card["marker_param"]);
            var labels = card["title_row_labels"] as JsonArray ?? [];
            // Always three labels, padded with empty strings when the stored array is shorter.
            _titleRowLabels = Enumerable.Range(0, 3).Select(i => i < labels.Count ? JsonValues.Text(labels[i]) : string.Empty).ToArray();

            var paper = card["paper_mm"] as JsonObject ?? [];
            TableRightWidth = M(paper["table_right_width"], 40); TableRightGap = M(paper["table_right_gap"], 4); TableRightTopGap = M(paper["table_right_top_gap"], 4);
            // PrefixMode is set while _loading is true, so ApplyPrefixMode does not overwrite the
            // stored prefixes.
            PrefixMode = Find(PrefixModes, JsonValues.Text(setup["prefix_mode"], "Show original prefix"));
            // Clearing and re-adding fires CollectionChanged for each item, which hooks every new
            // entry. Names come from the catalogue when the key is known, and otherwise from the
            // stored data.
            SelectedParameters.Clear();
            foreach (var option in CreateLegendRequestBuilder.TableOptions(setup))
            {
                var resolved = _allOptions.FirstOrDefault(o => o.Key == option.Key);
                SelectedParameters.Add(new ParameterOption(option.Key, resolved?.Name ?? option.Name,
                    option.Identity, option.Source)
                { CustomPrefix = option.CustomPrefix, LabelMode = option.LabelMode });
            }
        }
        finally { _loading = false; }
        // Memory of dropped title parameters belongs to the previous setup, so it is discarded
        // before the title rows are reconciled.
        _prefixMemory.Clear();
        EnsureTitleRows();
        RefreshAvailable();
        UpdateLocations();
        RaiseStates();
    }

    /// <summary>
    /// Canonical form of a parameter reference under CardTitleParameterRules, used as the matching
    /// key for title rows and for prefix memory.
    /// </summary>
    private static string Canonical(string key, JsonObject? identity) =>
        new CardTitleParameterRules().Canonical(new JsonObject { ["key"] = key, ["identity"] = identity?.DeepClone() });
    /// <summary>
    /// Lists the title rows that take part: none unless card mode is on and a title is visible, and
    /// then only rows the style supports that hold a non-empty choice. For example, a style with
    /// rows 1 and 2 and row 2 set to "none" yields only row 0.
    /// </summary>
    private List<(int Row, LabelOption Option)> UsedTitleRows()
    {
        var list = new List<(int, LabelOption)>();
        if (!CardOn || !TitleOn) return list;
        var caps = Caps;
        for (var r = 0; r < 3; r++)
        {
            var option = (r == 0 ? TitleRow1 : r == 1 ? TitleRow2 : TitleRow3);
            var active = r == 0 ? caps.SupportsRow1 : r == 1 ? caps.SupportsRow2 : caps.SupportsRow3;
            if (active && option is not null && option.Value.Length > 0) list.Add((r, option));
        }
        return list;
    }
    /// <summary>
    /// Reconciles SelectedParameters with the title rows, so the list starts with one entry per
    /// used title parameter in row order, followed by the table parameters. Title entries no longer
    /// wanted are removed, and their prefix and mode are remembered. A wanted parameter is moved up
    /// if already present, even as a table entry; otherwise it is created from the catalogue, or
    /// from the combo item if the key is unknown. Example: rows A and B with list [X, B] gives [A,
    /// X, B] after the insert, then [A, B, X] after the move.
    /// </summary>
    private void EnsureTitleRows()
    {
        // Loading calls this once at its end instead.
        if (_loading) return;
        var caps = Caps;
        var used = UsedTitleRows();
        // Row choices carry only a key, so they are canonicalized without identity, while list
        // entries use their own identity.
        var wanted = new HashSet<string>(used.Select(t => Canonical(t.Option.Value, null)), StringComparer.Ordinal);
        foreach (var p in SelectedParameters.ToList())
        {
            if (!p.IsTitle) continue;
            if (wanted.Contains(Canonical(p.Key, p.Identity))) continue;
            // The removed entry's prefix and mode are stored under its canonical key for later
            // restoring.
            _prefixMemory[Canonical(p.Key, p.Identity)] = (p.CustomPrefix, p.LabelMode);
            SelectedParameters.Remove(p);
        }
        var index = 0;
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (row, option) in used)
        {
            var key = Canonical(option.Value, null);
            // A parameter picked in two rows is placed once, at its first row.
            if (!added.Add(key)) continue;
            var selected = SelectedParameters.FirstOrDefault(p => Canonical(p.Key, p.Identity) == key);
            if (selected is null)
            {
                var resolved = _allOptions.FirstOrDefault(o => Canonical(o.Key, o.Identity) == key);
                selected = resolved is not null
                    ? new ParameterOption(resolved.Key, resolved.Name, resolved.Identity, resolved.Source)
                    : new ParameterOption(option.Value, option.Label, null, null);
                // A remembered prefix wins; otherwise the value-only mode starts the entry with no
                // prefix, and other modes keep the new entry's defaults.
                if (_prefixMemory.TryGetValue(key, out var memory))
                {
                    selected.CustomPrefix = memory.Prefix; selected.LabelMode = memory.Mode;
                }
                else if (PrefixMode?.Value == "Show value only")
                { selected.CustomPrefix = ""; selected.LabelMode = "none"; }
                // Min keeps the insert position inside the list's bounds.
                SelectedParameters.Insert(Math.Min(index, SelectedParameters.Count), selected);
            }
            else
            {
                var current = SelectedParameters.IndexOf(selected);
                if (current != index) SelectedParameters.Move(current, Math.Min(index, SelectedParameters.Count - 1));
            }
            selected.IsTitle = true;
            // For rows whose style shows no visible label, the entry's prefix is locked.
            selected.PrefixLocked = !caps.HasVisibleLabel(row);
            index++;
        }
        // Entries after the title block lose any title flags left from an earlier pass.
        foreach (var p in SelectedParameters.Skip(index)) { p.IsTitle = false; p.PrefixLocked = false; }
        RefreshAvailable();
        UpdateLocations();
    }
    /// <summary>
    /// Counts the leading flagged entries, which is the title block EnsureTitleRows builds at the
    /// head of the list.
    /// </summary>
    private int TitleCount => SelectedParameters.TakeWhile(p => p.IsTitle).Count();

    // Resolves the reference a title row holds to one of the combo items. A
    // match on the visible key is taken first; otherwise the comparison goes
    // through the same contract the title rows use.
    private LabelOption Pick(ObservableCollection<LabelOption> options, JsonNode? reference)
    {
        // A null reference searches for the empty key, which matches the "none" item in lists
        // built with allowNone.
        var key = reference is null ? string.Empty : JsonValues.Text(reference["key"]);
        var exact = options.FirstOrDefault(o => o.Value == key);
        if (exact is not null) return exact;
        if (reference is not null)
        {
            var rules = new CardTitleParameterRules();
            var same = rules.Same(reference);
            var equivalent = options.FirstOrDefault(o =>
                o.Value.Length > 0 && rules.Same(OptionReference(o.Value)!) == same);
            if (equivalent is not null) return equivalent;
        }
        // When neither match works, the stored reference is appended to the options so the combo
        // can still show it.
        var fallback = RefOption(reference);
        options.Add(fallback);
        return fallback;
    }
    /// <summary>
    /// Builds the reference node for a combo key, copying the identity from the catalogue when the
    /// key is known.
    /// </summary>
    private JsonObject? OptionReference(string key)
    {
        var option = _allOptions.FirstOrDefault(o => o.Key == key);
        return new JsonObject { ["key"] = key, ["identity"] = option?.Identity?.DeepClone() };
    }
    /// <summary>
    /// Accepts comma or dot decimals in invariant form, so " 1,5 " gives 1.5; null, empty or
    /// unparsable text gives null.
    /// </summary>
    private static double? Number(string? text) => double.TryParse((text ?? "").Replace(',', '.').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Stored reference for a combo choice: null for no choice or the "none" item, otherwise the
    /// key plus the catalogue identity when one exists.
    /// </summary>
    private static JsonObject? Reference(LabelOption? option, IEnumerable<ParameterOption> all)
    {
        if (option is null || option.Value.Length == 0) return null;
        var selected = all.FirstOrDefault(o => o.Key == option.Value);
        var result = new JsonObject { ["key"] = option.Value };
        if (selected?.Identity is not null) result["identity"] = selected.Identity.DeepClone();
        return result;
    }
    /// <summary>
    /// Writes the form into the current setup unless no setup is current or a load is running.
    /// </summary>
    private void SaveUiToCurrent() { if (_current is not null && !_loading) WriteUi(_current); }

    /// <summary>
    /// Returns a copy of the current setup with the form's unsaved values applied, leaving the
    /// setup itself unchanged; with no current setup, returns an empty object.
    /// </summary>
    public JsonObject PreviewValues()
    {
        var setup = (JsonObject?)_current?.DeepClone() ?? new JsonObject();
        if (_current is not null && !_loading) WriteUi(setup);
        return setup;
    }

    /// <summary>
    /// Property names whose changes are reported to preview listeners with false.
    /// </summary>
    private static readonly HashSet<string> PreviewInputs = new(StringComparer.Ordinal)
    {
        nameof(ViewDirection), nameof(FloorPlanPosition), nameof(HorizontalPosition),
        nameof(VerticalPosition), nameof(InfoStyle), nameof(PrefixMode),
        nameof(CreateDimensions), nameof(Anchored), nameof(RoughWidth), nameof(Width),
        nameof(RoughHeight), nameof(Height), nameof(PlanGap), nameof(CardLayout),
        nameof(Frame), nameof(TitleTop), nameof(TitleBottom), nameof(TitleStyle),
        nameof(TitleRow1), nameof(TitleRow2), nameof(TitleRow3), nameof(Row3Original),
        nameof(MarkerParam), nameof(Marker), nameof(MarkerStyle), nameof(Table),
        nameof(TableStyle), nameof(TableRightWidth), nameof(TableRightGap),
        nameof(TableRightTopGap), nameof(SelectedSetupName),
    };

    /// <summary>
    /// Layout property names, reported with true except while loading, when they are reported with
    /// false.
    /// </summary>
    private static readonly HashSet<string> LayoutInputs = new(StringComparer.Ordinal)
    {
        nameof(LayoutMode), nameof(LayoutCount), nameof(Spacing), nameof(RowSpacing),
        nameof(StartX), nameof(StartY),
    };

    public event Action<bool>? PreviewInputChanged;

    /// <summary>
    /// Every notification raised through the base class passes through here, so setters need no
    /// extra calls to reach preview listeners; layout inputs are checked first and return early.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        var name = e.PropertyName ?? "";
        if (LayoutInputs.Contains(name))
        {
            PreviewInputChanged?.Invoke(!_loading);
            return;
        }
        if (PreviewInputs.Contains(name))
        {
            PreviewInputChanged?.Invoke(false);
        }
    }
    /// <summary>
    /// Also raised by list changes and prefix edits, with the same false argument that non-layout
    /// inputs use.
    /// </summary>
    public void NotifyParametersChanged()
    {
        PreviewInputChanged?.Invoke(false);
    }

    /// <summary>
    /// Writes the form into a setup object. Numeric text that fails to parse leaves the stored
    /// number as it was instead of erasing it, and option fields fall back to their defaults when
    /// nothing is chosen.
    /// </summary>
    private void WriteUi(JsonObject s)
    {
        s["view_direction"] = ViewDirection?.Value ?? "Back Elevation";
        s["floor_plan_position"] = FloorPlanPosition?.Value ?? "None";
        if (Number(PlanGap) is { } v1) s["plan_elevation_gap_m"] = v1; if (Number(StartX) is { } v2) s["start_x_m"] = v2; if (Number(StartY) is { } v3) s["start_y_m"] = v3; if (Number(Spacing) is { } v4) s["horizontal_spacing_m"] = v4; if (Number(RowSpacing) is { } v5) s["vertical_row_spacing_m"] = v5;
        if (int.TryParse(LayoutCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)) s["items_per_row_column"] = count;
        s["layout_mode"] = LayoutMode?.Value ?? "Horizontal / one row";
        s["create_dimensions"] = CreateDimensions; s["dimension_anchored"] = Anchored; s["dimension_rough_width"] = RoughWidth; s["dimension_width"] = Width; s["dimension_rough_height"] = RoughHeight; s["dimension_height"] = Height;
        s["horizontal_dimension_position"] = HorizontalPosition?.Value ?? "Above"; s["vertical_dimension_position"] = VerticalPosition?.Value ?? "Left"; s["info_display_style"] = InfoStyle?.Value ?? "None";
        // The card is normalized before and after editing, so the edits start from a normalized
        // card and the result passes the same rules.
        var card = new CardTableRules().Normalize(s["card"]);
        card["layout"] = CardLayout?.Value ?? "vertical"; card["frame_visible"] = Frame; card["title_top_visible"] = TitleTop; card["title_bottom_visible"] = TitleBottom; card["marker_visible"] = Marker; card["table_visible"] = Table;
        card["title_style"] = TitleStyle; card["marker_style"] = MarkerStyle; card["table_style"] = TableStyle;
        // Always three entries, with JSON null for empty rows, so each entry's position matches
        // its row.
        card["title_rows"] = new JsonArray(Reference(TitleRow1, _allOptions), Reference(TitleRow2, _allOptions), Reference(TitleRow3, _allOptions));
        card["marker_param"] = Reference(MarkerParam, _allOptions);
        card["title_row_labels"] = new JsonArray(_titleRowLabels.Select(l => (JsonNode?)l).ToArray());
        card["title_row_3_original"] = Row3Original;
        // A missing or non-object paper_mm is replaced by a new object, which is then attached to
        // the card.
        var paper = card["paper_mm"] as JsonObject ?? [];
        if (Number(TableRightWidth) is { } v6) paper["table_right_width"] = v6; if (Number(TableRightGap) is { } v7) paper["table_right_gap"] = v7; if (Number(TableRightTopGap) is { } v8) paper["table_right_top_gap"] = v8; card["paper_mm"] = paper;
        s["card"] = new CardTableRules().Normalize(card);
        // These four arrays run in parallel: index i in each describes the i-th selected
        // parameter, in list order.
        s["selected_info_parameter_names"] = new JsonArray(SelectedParameters.Select(p => p.NameEntry()).ToArray());
        s["selected_info_parameter_labels"] = new JsonArray(SelectedParameters.Select(p => (JsonNode?)p.Name).ToArray());
        s["custom_prefixes"] = new JsonArray(SelectedParameters.Select(p => (JsonNode?)p.CustomPrefix).ToArray());
        s["selected_info_label_modes"] = new JsonArray(SelectedParameters.Select(p => (JsonNode?)p.LabelMode).ToArray());
        s["prefix_mode"] = PrefixMode?.Value ?? "Show original prefix";
    }
    /// <summary>
    /// Rebuilds the available list from every catalogue parameter whose key is not selected and
    /// whose name contains the trimmed search text, compared in lower case; an empty search shows
    /// all unselected parameters.
    /// </summary>
    private void RefreshAvailable()
    {
        AvailableParameters.Clear();
        var query = (Search ?? "").Trim().ToLowerInvariant();
        foreach (var option in _allOptions)
        {
            if (SelectedParameters.Any(s => s.Key == option.Key)) continue;
            if (query.Length == 0 || option.Name.ToLowerInvariant().Contains(query)) AvailableParameters.Add(option);
        }
    }
    /// <summary>
    /// Labels each selected parameter with where it appears. A parameter that matches a row's
    /// choice by canonical form gets that title row's number (1–3), with the first matching row
    /// winning. Otherwise it gets a running table number counted only among the non-title entries,
    /// so [A on row 1, X, Y] gives title 1, table 1, table 2.
    /// </summary>
    private void UpdateLocations()
    {
        var rules = new CardTitleParameterRules();
        LabelOption?[] rows = [TitleRow1, TitleRow2, TitleRow3];
        var tableIndex = 0;
        foreach (var parameter in SelectedParameters)
        {
            var row = Array.FindIndex(rows, t => t is not null && t.Value.Length > 0
                && rules.Canonical(new JsonObject { ["key"] = t.Value }) == rules.Canonical(new JsonObject { ["key"] = parameter.Key, ["identity"] = parameter.Identity?.DeepClone() }));
            parameter.Location = row >= 0 ? Strings.Format("location_title", row + 1) : Strings.Format("location_table", ++tableIndex);
        }
    }
    private bool _applyingPrefixMode;
    /// <summary>
    /// Rewrites every selected entry for the mode, title entries included. Original copies the name
    /// as the prefix, value-only clears it, and custom keeps an existing prefix or seeds it with
    /// the name. The flag stops ParameterEdited from recomputing LabelMode from these writes.
    /// </summary>
    private void ApplyPrefixMode()
    {
        _applyingPrefixMode = true;
        try
        {
            foreach (var option in SelectedParameters)
            {
                if (PrefixMode?.Value == "Show original prefix") { option.CustomPrefix = option.Name; option.LabelMode = "original"; }
                else if (PrefixMode?.Value == "Show value only") { option.CustomPrefix = ""; option.LabelMode = "none"; }
                else { if (option.CustomPrefix.Length == 0) option.CustomPrefix = option.Name; option.LabelMode = "custom"; }
            }
        }
        finally
        {
            _applyingPrefixMode = false;
        }
    }
    /// <summary>
    /// Reacts only to CustomPrefix changes outside loading. A user edit derives the label mode from
    /// the new text, the name and the current mode, while edits made by ApplyPrefixMode keep the
    /// mode that method set.
    /// </summary>
    private void ParameterEdited(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ParameterOption.CustomPrefix) || sender is not ParameterOption option || _loading) return;
        if (!_applyingPrefixMode)
        {
            option.LabelMode = CardRowLabelRules.ModeAfterEdit(
                option.CustomPrefix, option.Name, PrefixMode?.Value);
        }
        NotifyParametersChanged();
    }
    /// <summary>
    /// Adds a copy of the chosen available parameter, so the catalogue instance is not changed.
    /// Duplicate keys are refused, and table entries (titles not counted) are capped at 10, with a
    /// message shown at the cap.
    /// </summary>
    private void Add()
    {
        var option = SelectedAvailable;
        if (option is null || SelectedParameters.Any(s => s.Key == option.Key)) return;
        if (SelectedParameters.Count - TitleCount >= 10) { Show(Strings.Get("selected_parameters")); return; }
        var copy = new ParameterOption(option.Key, option.Name, option.Identity, option.Source);
        // New entries follow the current mode; in custom mode only the label mode is set, and the
        // prefix is left as created.
        if (PrefixMode?.Value == "Show value only") { copy.CustomPrefix = ""; copy.LabelMode = "none"; }
        else if (PrefixMode?.Value == "Show custom prefix") copy.LabelMode = "custom";
        SelectedParameters.Add(copy); RefreshAvailable(); UpdateLocations();
    }
    private void Remove()
    {
        // Title entries follow the title rows and cannot be removed here.
        if (SelectedParameter is null || SelectedParameter.IsTitle) return;
        SelectedParameters.Remove(SelectedParameter);
        RefreshAvailable(); UpdateLocations();
    }
    private void MoveParameter(int delta)
    {
        if (SelectedParameter is null || SelectedParameter.IsTitle) return;
        var index = SelectedParameters.IndexOf(SelectedParameter); var target = index + delta;
        // The target must stay inside the list and below the title block. With two titles, moving
        // the entry at index 2 up gives target 1, which is refused.
        if (index < 0 || target < TitleCount || target >= SelectedParameters.Count) return;
        SelectedParameters.Move(index, target);
        UpdateLocations();
    }
    private void RefreshSetupNames() { SetupNames.Clear(); foreach (var item in _setups) SetupNames.Add(JsonValues.Text(item["name"])); }
    /// <summary>
    /// Clearing the backing field makes the setter treat the name as new, so the setup is reloaded
    /// even when its name equals the current one; the setter still saves the form into _current
    /// first.
    /// </summary>
    private void Select(JsonObject setup) { RefreshSetupNames(); _selectedName = null; SelectedSetupName = JsonValues.Text(setup["name"]); }
    private void New()
    {
        SaveUiToCurrent();
        // The suggested name comes from SetupStoreRules, based on the existing setups; a null
        // answer cancels before anything is logged or created.
        var defaultName = SetupStoreRules.NumberedName(_setups, Strings.Get("setup_default_new_name"));
        var name = AskName("new_legend_setup_title", defaultName, null);
        if (name is null) return; _log.Step("modify_setup.new");
        Select(SetupStoreRules.New(_setups, name, Strings.Get("default_legend_setup")));
    }
    private void Duplicate()
    {
        // The form is saved first, so the copy includes unsaved edits.
        SaveUiToCurrent(); if (_current is null) return;
        var source = JsonValues.Text(_current["name"], "Setup");
        var reservedName = SetupStoreRules.CopyName(_setups, source);
        var name = AskName("duplicate_legend_setup_title", reservedName, null); if (name is null) return;
        _log.Step("modify_setup.duplicate"); Select(SetupStoreRules.Duplicate(_setups, _current, name));
    }
    private void Rename()
    {
        if (_current is null) return;
        // Same check as CanRenameOrDelete, but with a message shown instead of doing nothing.
        if (SetupStoreRules.IsDefault(_current))
        {
            Show(Strings.Get("cannot_rename_default_setup"));
            return;
        }
        var current = JsonValues.Text(_current["name"]);
        var name = AskName("rename_legend_setup_title", current, current); if (name is null) return;
        // Saving happens only after the prompt succeeds; Select then reloads the setup under its
        // new name.
        SaveUiToCurrent(); SetupStoreRules.Rename(_current, name); _log.Step("modify_setup.rename"); Select(_current);
    }
    private void Delete()
    {
        if (_current is null) return;
        // Deleting the last remaining setup is refused first, then deleting the default setup.
        var reason = _setups.Count <= 1 ? "cannot_delete_last_setup" : SetupStoreRules.IsDefault(_current) ? "cannot_delete_default_setup" : null;
        if (reason is not null) { Show(Strings.Get(reason)); return; }
        if (!Confirm(Strings.Get("confirm_delete_setup"))) return;
        // _current is cleared before Select, so the setter's save step does not write into the
        // removed object. At least one setup remains, because a single-setup list was refused
        // above.
        SetupStoreRules.Delete(_setups, _current); _log.Step("modify_setup.delete"); _current = null; Select(_setups[0]);
    }
    private void Export()
    {
        // Unsaved edits are written first, so the file matches the form.
        SaveUiToCurrent();
        var path = AskExportPath?.Invoke();
        if (path is null) return;
        try
        {
            var json = SetupTransfer.Export(_setups, LicenseService.ProductVersion, DateTimeOffset.Now);
            // Writes UTF-8 without a byte-order mark. Only file-system, permission and security
            // errors are caught and reported; other exceptions propagate.
            File.WriteAllText(path, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _log.Step("modify_setup.export", $"{_setups.Count} setups");
            Show(Strings.Format("setup_export_done", _setups.Count, Path.GetFileName(path)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _log.Error("modify_setup.export", e);
            Show(Strings.Get("setup_export_failed"));
        }
    }

    private void Import()
    {
        // A null path is treated as a cancel.
        var path = AskImportPath?.Invoke();
        if (path is null) return;
        string text;
        try
        {
            // A settings file is a few kilobytes; cap the read so a wrong file a
            // user picks by mistake cannot be pulled into memory whole.
            if (new FileInfo(path).Length > 4 * 1024 * 1024)
            { Show(Strings.Get("setup_import_too_large")); return; }
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Read failures are reported with the same message as a file that is not JSON.
            _log.Error("modify_setup.import", e);
            Show(Strings.Get("setup_import_not_json"));
            return;
        }
        // Problem holds a string key, which is localized for display.
        var parsed = SetupTransfer.Parse(text, Strings.Get("default_legend_setup"));
        if (parsed.Problem is not null) { Show(Strings.Get(parsed.Problem)); return; }

        // The form is saved before the new setups are added and one is selected, so edits to the
        // current setup are kept.
        SaveUiToCurrent();
        var added = SetupTransfer.Import(_setups, parsed.Setups);
        _log.Step("modify_setup.import", $"{added.Count} setups");
        // The first imported setup becomes current; the count message is shown even when nothing
        // was added.
        if (added.Count > 0) Select(added[0]);
        Show(Strings.Format("setup_import_done", added.Count));
    }
    /// <summary>
    /// Returns the string key of the first failing check, or null when the form is valid; the
    /// checks run in a fixed order, so only one key is returned. Start offsets only need to parse
    /// and may be negative, the gap and spacings must be zero or more, and the count must be at
    /// least 1. Dimensions need at least one size kind, and anchoring does not count as one.
    /// Table_right sizes must be positive and are checked only in card mode.
    /// </summary>
    public string? Validate()
    {
        if (Number(StartX) is null || Number(StartY) is null) return "req_StartInvalid";
        // The pattern `is not >= 0` fails on unparsable text (null) as well as on negative values.
        if (Number(PlanGap) is not >= 0) return "req_PlanGapInvalid";
        if (Number(Spacing) is not >= 0) return "req_SpacingInvalid";
        if (Number(RowSpacing) is not >= 0) return "req_RowSpacingInvalid";
        if (!int.TryParse(LayoutCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count < 1) return "req_LayoutCountInvalid";
        if (CreateDimensions && !RoughWidth && !Width && !RoughHeight && !Height) return "req_DimensionsWithoutKinds";
        if (CardOn)
        {
            foreach (var text in new[] { TableRightWidth, TableRightGap, TableRightTopGap })
                if (Number(text) is not > 0) return "card_table_right_invalid";
        }
        return null;
    }
    /// <summary>
    /// Writes the form into the current setup, under the same guard as every other save.
    /// </summary>
    public void Commit() => SaveUiToCurrent();
}
