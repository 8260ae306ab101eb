using Autodesk.Revit.UI;
using TelleNor.Addin.App;
using TelleNor.Addin.Localization;
using TelleNor.Addin.Logging;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Resources;
using TelleNor.Revit.Preview;

namespace TelleNor.Addin.Preview;

/// <summary>
/// The preview's seed session for one command: opened on first use on a temporary copy of the
/// shipped seed, reopened when it was closed, shared by every window of the command.
/// </summary>
public sealed class PreviewSessionHost : IDisposable
{
    private readonly UIApplication _ui;
    private readonly ProductResourceLayout _resources;
    private PreviewSession? _session;

    public PreviewSessionHost(UIApplication ui)
    {
        _ui = ui;
        _resources = RevitUiServices.Resources(ui.Application.VersionNumber);
        SeedPath = _resources.Resolve(ProductResourceLayout.SeedRelative);
    }

    public string SeedPath { get; }
    public IStepLog Log { get; } = new TempStepLog("Preview");
    private object? _owner;

    /// <summary>The controller whose live control shows the session's view.</summary>
    public PreviewController? Owner { get => _owner as PreviewController; set => _owner = value; }

    public SeedPreviewEngine Engine()
    {
        if (_session is { IsOpen: true }) return _session.Engine;
        _session?.Dispose();
        _session = PreviewSession.Open(_ui.Application, SeedPath, RevitUiServices.QuietDialogs(_ui), Texts(), RevitUiServices.Titles(),
            key => RevitUiServices.CardLabel(key) ?? key, Log,
            _resources.Resolve(ProductResourceLayout.MarkerFamilyRelative));
        return _session.Engine;
    }

    private static PreviewTexts Texts() => new()
    {
        ResourceIncomplete = what => Strings.Format("preview_resource_incomplete", what),
        HostedInstance = (name, mark) => Strings.Format("preview_hosted_instance", name, mark),
        CategoryLabel = category => Strings.Get("category_" + category.ToLowerInvariant()),
        Problem = Strings.Get,
        DimensionLabel = Strings.Get,
    };

    public void Dispose()
    {
        if (_owner is not null) ReleaseOwner();
        _session?.Dispose();
        _session = null;
    }

    // Kept apart so a host without a live control never loads the WPF controller.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ReleaseOwner() => Owner?.ReleaseControl(false);
}
