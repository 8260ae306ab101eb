/*
 * Code-behind for a WPF dialog that lists legend rows in a grid and can show a preview side panel.
 * The view model drives the window through events. It asks the window to close, shows warnings,
 * and wraps each row rebuild in BeforeRowsChanged/AfterRowsChanged so the grid keeps its selection
 * and scroll position. AttachPreview must run before the preview toggle does anything; it builds
 * the panel and controller and subscribes to more property changes. Showing the preview widens the
 * window from a snapshot of its bounds, and hiding it writes that snapshot back.
 */
using System;
using System.Linq; using System.Collections.Generic;
using System.Windows.Controls;
using TelleNor.Core.Selection;
using TelleNor.Core.Preview;
using TelleNor.Addin.Preview;
using TelleNor.Addin.Localization;
using System.Windows;

namespace TelleNor.Addin.Windows.Main;

public partial class MainWindow : Window
{
    /// <summary>
    /// Selection and scroll state written by CaptureGridView and read back by RestoreGridView
    /// around each row rebuild.
    /// </summary>
    private readonly MainViewModel _viewModel;
    private string? _selectedIdentity;
    private int _selectedIndex;
    private double _verticalOffset;
    // 主界面基础宽度;收起预览且无快照时按此宽度还原。
    private const double MainWidth = 760;
    private const double DrawerExtra = 400;   // 展开预览时在基础宽上增加的宽度
    private PreviewController? _preview;
    private bool _previewVisible;
    /// <summary>
    /// Stored supplier, called again on every refresh so the field rows reflect the current
    /// selection.
    /// </summary>
    private Func<IReadOnlyList<(string Key, string Value)>>? _fieldRows;
    /// <summary>
    /// Taken when the preview opens and cleared after it closes, so every open starts from fresh
    /// bounds.
    /// </summary>
    private WindowBounds? _beforePreview;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // Setting DialogResult closes a window shown with ShowDialog.
        viewModel.RequestClose += () => { DialogResult = true; };
        viewModel.ShowMessage += text => MessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        viewModel.BeforeRowsChanged += CaptureGridView;
        viewModel.AfterRowsChanged += RestoreGridView;
        // Runs once here so the headers match the starting sort state before any change
        // notification arrives.
        UpdateColumns();
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MainViewModel.Sort1) or nameof(MainViewModel.Sort2) or nameof(MainViewModel.Sort3)
                or nameof(MainViewModel.TableDisplayLabel))
                UpdateColumns();
        };
    }

    private void UpdateColumns()
    {
        // Returns early while the named column is not yet available.
        if (Then1Column is null) return;
        // "没有继续排序" 的档收起该列
        Then1Column.Visibility = _viewModel.Sort2?.Value == "__NONE__"
            ? Visibility.Collapsed : Visibility.Visible;
        Then2Column.Visibility = _viewModel.Sort3?.Value == "__NONE__"
            ? Visibility.Collapsed : Visibility.Visible;
        // Assumes the grid has at least three columns; the third one's header follows
        // TableDisplayLabel.
        ItemsGrid.Columns[2].Header = _viewModel.TableDisplayLabel;
        Then1Column.Header = _viewModel.Sort2?.Label ?? "";
        Then2Column.Header = _viewModel.Sort3?.Label ?? "";
    }

    private ScrollViewer? GetScroller(DependencyObject parent)
    {
        // Depth-first search that returns the first ScrollViewer, counting the starting element
        // itself; returns null if there is none.
        if (parent is ScrollViewer sv) return sv;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var result = GetScroller(System.Windows.Media.VisualTreeHelper.GetChild(parent, i));
            if (result is not null) return result;
        }
        return null;
    }

    private void CaptureGridView()
    {
        _selectedIdentity = (ItemsGrid.SelectedItem as LegendItemGridRow)?.Identity;
        _selectedIndex = ItemsGrid.SelectedIndex;
        var scroller = GetScroller(ItemsGrid);
        // With no scroller found, an offset of 0 is stored.
        _verticalOffset = scroller?.VerticalOffset ?? 0;
    }

    private void RestoreGridView()
    {
        var rows = _viewModel.Rows;
        if (rows.Count == 0) return;
        // Forces the grid to lay out the new rows before selecting and scrolling.
        ItemsGrid.UpdateLayout();
        // Matches the old selection by identity first; if that fails, it reuses the old index
        // clamped to the new list, e.g. old index 7 with 5 rows gives 4. An old index of -1 leaves
        // nothing selected.
        int idx = rows.ToList().FindIndex(x => x.Identity == _selectedIdentity);
        if (idx < 0 && _selectedIndex >= 0) idx = Math.Min(_selectedIndex, rows.Count - 1);
        if (idx >= 0) ItemsGrid.SelectedItem = rows[idx];
        var scroller = GetScroller(ItemsGrid);
        scroller?.ScrollToVerticalOffset(_verticalOffset);
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Sends the identities of every selected row, not just the current one.
        var identities = ItemsGrid.SelectedItems.Cast<LegendItemGridRow>().Select(x => x.Identity).ToArray();
        _viewModel.RemoveIdentities(identities);
    }

    private void FilterValue_DropDownOpened(object sender, EventArgs e)
    {
        // Refreshes the values of the filter bound to this combo box each time its list opens.
        if (sender is ComboBox { DataContext: FilterConditionViewModel filter })
            _viewModel.RefreshFilterValues(filter);
    }

    private void LegendName_LostFocus(object sender, RoutedEventArgs e)
        => _viewModel.RestoreAutoNameIfEmpty();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    public PreviewController? Preview => _preview;

    // 建预览面板；宿主调本方法把预览挂到侧栏
    public void AttachPreview(PreviewSessionHost host, Func<IReadOnlyList<(string, string)>> fieldRows)
    {
        var panelVm = new PreviewPanelViewModel(false);
        var panel = new PreviewPanel(panelVm);
        PreviewHost.Content = panel;

        _fieldRows = fieldRows;
        // The lambdas read the setup and category when they are called, not when the controller is
        // built.
        _preview = new PreviewController(
            host, panel,
            () => _viewModel.CurrentSetupWithMainState(),
            () => SelectedItem()?.Category);

        // × 只关闭预览
        panelVm.CloseClicked += () => TogglePreview();

        // 选中行/方案改了 → 刷新字段网格；比例/详细程度改了 → 重新生成预览
        _viewModel.PropertyChanged += (_, args) =>
        {
            // A selection or setup change only refreshes the field grid; a scale or detail change
            // regenerates the preview while it is visible.
            if (args.PropertyName is nameof(MainViewModel.SelectedRow) or nameof(MainViewModel.SelectedSetup))
                RefreshPreviewText();
            if (args.PropertyName is nameof(MainViewModel.Scale) or nameof(MainViewModel.Detail))
                if (_previewVisible && _preview is not null) _preview.Generate(true, false);
        };

        // Stops the preview and releases its control when the window closes.
        Closing += (_, _) => { _preview?.Stop(); _preview?.ReleaseControl(false); };
    }

    private LegendItemData? SelectedItem()
    {   // 选中行 ?? 列表首项
        var items = _viewModel.CurrentLegendItems;
        var id = _viewModel.SelectedRow?.Identity;
        // Falls back to the first item when no row matches; an empty list gives null.
        return items.FirstOrDefault(i => i.Identity == id) ?? items.FirstOrDefault();
    }

    private void PreviewToggle_Click(object sender, RoutedEventArgs e) => TogglePreview();

    private WindowBounds CurrentBounds() =>
        new WindowBounds(Left, Top, Width, Height, MinWidth);

    private void TogglePreview()
    {
        if (_preview is null) return;
        _previewVisible = !_previewVisible;
        if (_previewVisible)
        {
            // 展开前做几何快照,收起时按快照还原。
            _beforePreview = CurrentBounds();
            // A maximized or minimized window is not resized, but the snapshot is still taken.
            if (WindowState == WindowState.Normal)
            {
                // The new width and minimum width come from DrawerWindowRules.Opened, given the
                // snapshot and DrawerExtra.
                var opened = DrawerWindowRules.Opened(_beforePreview, DrawerExtra);
                MinWidth = opened.MinWidth;
                Width = opened.Width;
                // Top/Height/Left 不动。
            }
            PreviewHost.Visibility = Visibility.Visible;
            PreviewToggle.Content = Strings.Get("hide_preview");
            RefreshPreviewText();
            _preview.ShowLoading();            // 立即显示加载状态
            _preview.LogStep("preview.window_before", $"{_beforePreview}");
            // 让布局先按展开后的尺寸定,再请求预览
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                (Action)(() => { if (_previewVisible && _preview is not null) _preview.Generate(true, true); }));
        }
        else
        {
            _preview.ReleaseControl(false);
            PreviewHost.Visibility = Visibility.Collapsed;
            PreviewToggle.Content = Strings.Get("show_preview");
            // 收起按快照反向还原。无快照时回退基础宽度。
            var before = _beforePreview ?? new WindowBounds(Left, Top, MainWidth, Height, MainWidth);
            if (WindowState == WindowState.Normal)
            {
                // 先收 MinWidth,再收 Width,再归位 Height/Left/Top。
                MinWidth = before.MinWidth;
                Width = before.Width;
                Height = before.Height;
                Left = before.Left;
                Top = before.Top;
            }
            // Applies the restored size so the bounds read next reflect it.
            UpdateLayout();
            var afterNow = CurrentBounds();
            // The result is only logged as ok or mismatch; a non-Normal window state always counts
            // as ok.
            var sameAsBefore = WindowState != WindowState.Normal
                || DrawerWindowRules.Same(before, afterNow);
            _preview.LogStep("preview.window_after",
                (sameAsBefore ? "ok " : "mismatch ") +
                $"before={before} after={afterNow}");
            _beforePreview = null;
        }
    }

    private void RefreshPreviewText()
    {
        if (_preview is null || !_previewVisible) return;
        var setup = _viewModel.CurrentSetupWithMainState();
        // Info mode applies when info_display_style is set to anything other than "None"; a null
        // value counts as "None".
        var isInfo = ((setup["info_display_style"]?.ToString() ?? "None") != "None");
        _preview.SetMode(isInfo ? "info" : "placement");

        // 仅 info 模式：显示字段行
        var target = _preview.ViewModel.FieldRows;
        // Cleared every time, so placement mode leaves the field grid empty.
        target.Clear();
        if (!isInfo || _fieldRows is null) return;
        foreach (var (key, value) in _fieldRows())
            target.Add(new PreviewFieldRow(key, value));
    }

    /// <summary>需要时恢复预览。</summary>
    public void RestorePreviewIfNeeded() => _preview?.RestoreIfNeeded();
}
