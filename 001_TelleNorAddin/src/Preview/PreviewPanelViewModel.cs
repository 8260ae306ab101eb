/*
 * Holds the preview panel's bindable state and turns its button commands into plain events. The
 * view binds to the properties and commands. The controller subscribes to StageClicked,
 * GenerateClicked and CloseClicked, and pushes results back through the setters, SetStatus and
 * FieldRows. SetProperty raises a change notification only when a value actually differs.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelleNor.Addin.Preview;

/// <summary>One name/value line of the field grid under the preview.</summary>
public sealed class PreviewFieldRow
{
    public PreviewFieldRow(string key, string value) { Key = key; Value = value; }
    public string Key { get; }
    public string Value { get; }
}

/// <summary>
/// The preview panel's state; its buttons raise the events the PreviewController listens to. An
/// embedded panel (in Modify setup) updates itself after a pause in the edits.
/// </summary>
public sealed class PreviewPanelViewModel : ObservableObject
{
    /// <summary>
    /// Starting values: stage "item", mode "placement", and an empty seed path and status.
    /// </summary>
    private string _seedPath = "", _stage = "item", _mode = "placement", _statusText = "", _statusDetail = "";
    /// <summary>
    /// AutoUpdate starts on; the generating and loading flags start off.
    /// </summary>
    private bool _autoUpdate = true, _isGenerating, _isLoading;

    public PreviewPanelViewModel(bool embedded)
    {
        Embedded = embedded;
        // A null command parameter becomes "item", so StageClicked never carries null.
        StageCommand = new RelayCommand<string>(stage => StageClicked?.Invoke(stage ?? "item"));
        GenerateCommand = new RelayCommand(() => GenerateClicked?.Invoke());
        CloseCommand = new RelayCommand(() => CloseClicked?.Invoke());
    }

    public bool Embedded { get; }
    public string SeedPath { get => _seedPath; set => SetProperty(ref _seedPath, value); }
    public bool AutoUpdate { get => _autoUpdate; set => SetProperty(ref _autoUpdate, value); }
    public bool IsGenerating { get => _isGenerating; set => SetProperty(ref _isGenerating, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public string Stage { get => _stage; set => SetProperty(ref _stage, value); }
    public string Mode { get => _mode; set => SetProperty(ref _mode, value); }
    /// <summary>
    /// The setters are private, so status changes only through SetStatus, which updates text and
    /// detail together.
    /// </summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string StatusDetail { get => _statusDetail; private set => SetProperty(ref _statusDetail, value); }
    public ObservableCollection<PreviewFieldRow> FieldRows { get; } = new();

    public ICommand StageCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand CloseCommand { get; }

    public event Action<string>? StageClicked;
    public event Action? GenerateClicked;
    public event Action? CloseClicked;

    public void SetStatus(string text, string? detail)
    {
        StatusText = text;
        // The detail falls back to the text. For example, SetStatus("Ready", null) leaves both
        // properties as "Ready".
        StatusDetail = detail ?? text;
    }
}
