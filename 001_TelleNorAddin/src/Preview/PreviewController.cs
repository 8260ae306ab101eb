using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TelleNor.Addin.Localization;
using TelleNor.Core.Preview;
using TelleNor.Revit.Preview;
namespace TelleNor.Addin.Preview;
public sealed class PreviewController
{
    private readonly PreviewSessionHost _host;
    private readonly PreviewPanel _panel;
    private readonly Func<JsonObject> _values;
    private readonly Func<string> _referenceCategory;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _zoomTimer;
    private PreviewControl _control;
    private PreviewControl _pending; // new view, hidden while it zooms to fit
    private bool _frozen;
    private NativeDoubleClick _doubleClick;
    private View _panView;        // view the control displays, for panning
    private System.Windows.Point? _pan; // middle-drag anchor in control coordinates
    private bool _needsRestore;   // control was released and should be re-created on show
    public PreviewPanelViewModel ViewModel { get; }
    public bool Dirty { get; private set; }
    public PreviewController(
        PreviewSessionHost host,
        PreviewPanel panel,
        Func<JsonObject> values,
        Func<string> referenceCategory)
    {
        _host = host;
        _panel = panel;
        _values = values;
        _referenceCategory = referenceCategory;
        ViewModel = (PreviewPanelViewModel)panel.DataContext;
        ViewModel.SeedPath = host.SeedPath;
        // Changing tabs regenerates only when the stage actually differs.
        ViewModel.StageClicked += stage =>
        {
            SetStage(stage, update: true);
        };
        ViewModel.GenerateClicked += () =>
        {
            Generate(false, false);
        };
        if (ViewModel.Embedded)
        {
            // The debounce timer exists only for embedded sessions; elsewhere _timer is null and
            // RequestUpdate only marks the view dirty.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                // A debounce tick never starts a second generation while one is in flight.
                if (!ViewModel.IsGenerating)
                {
                    Generate(true, false);
                }
            };
        }
        _zoomTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _zoomTimer.Tick += (_, _) =>
        {
            _zoomTimer.Stop();
            RevealPending();
        };
        try
        {
            // A failed hook only disables double-click framing on the native path; the control's
            // own double-click handling below still frames.
            _doubleClick = new NativeDoubleClick(() => _control, ZoomToFit);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            host.Log.Error("preview.double_click", ex);
        }
    }
    // Input changed: reflect that the shared preview no longer matches them.
    public void RequestUpdate()
    {
        Dirty = true;
        ShowLoading();
        if (_timer != null && ViewModel.AutoUpdate)
        {
            _timer.Stop();
            _timer.Start();
        }
    }
    public void SetStage(string stage, bool update)
    {
        // Unknown stage names fall back to item.
        if (!PreviewConstants.Stages.Contains(stage))
        {
            stage = "item";
        }
        string previous = ViewModel.Stage;
        ViewModel.Stage = stage;
        if (update && stage != previous)
        {
            RequestUpdateNow();
        }
    }
    // An explicit stage tab is a user action: embedded sessions go through the
    // auto-update path, all others generate the new stage at once.
    private void RequestUpdateNow()
    {
        if (ViewModel.Embedded)
        {
            RequestUpdate();
            return;
        }
        Generate(true, false);
    }

    public bool SetMode(string mode)
    {
        if (mode != "info")
        {
            mode = "placement";
        }
        bool changed = mode != ViewModel.Mode;
        ViewModel.Mode = mode;
        if (changed)
        {
            // New legends open on their main view: the type picture for placement,
            // the full card for information. The stage tabs themselves persist.
            SetStage(mode == "info" ? "card" : "item", update: false);
        }
        return changed;
    }
    public void Stop()
    {
        _timer?.Stop();
        _zoomTimer.Stop();
        _doubleClick?.Dispose();
        _doubleClick = null;
    }
    // Shows the loading indicator while no live or pending PreviewControl exists.
    public void ShowLoading()
    {
        if (_control == null && _pending == null)
        {
            ViewModel.IsLoading = true;
        }
    }
    public void LogStep(string name, string detail) => _host.Log.Step(name, detail);
    public PreviewReport Generate(bool silent, bool force)
    {
        ViewModel.IsGenerating = true;
        var total = Stopwatch.StartNew();
        try
        {
            PreviewState state = PreviewState.FromValues(_values(), ViewModel.Stage, _referenceCategory());
            SeedPreviewEngine engine = _host.Engine();
            // Freezing only a settled live control keeps a stale snapshot from covering a pending
            // one.
            if (_control != null && _pending == null && !_frozen)
            {
                _frozen = _panel.Freeze(_control);
            }
            PreviewReport report = engine.Render(state);
            // A new control is built when forced, when the render reports a change, or when
            // nothing is shown yet; otherwise the snapshot is dropped and the old control
            // reappears.
            if (force || report.Changed || _control == null && _pending == null)
            {
                // The new control covers the screen while it frames itself and
                // is revealed once zoomed.
                ShowLiveView(engine);
            }
            else
            {
                Unfreeze();
            }
            Dirty = false;
            string status = Strings.Format("preview_live_updated", (report.Seconds.ToString("0.00", CultureInfo.CurrentCulture)));
            if (report.Warnings.Count > 0)
            {
                ViewModel.SetStatus(status + " (" + report.Warnings.Count + ")", string.Join("\n", report.Warnings.Select(CreateLegend.CreateLegendSummary.Line)));
            }
            else
            {
                ViewModel.SetStatus(status, report.Steps.Count > 0 ? string.Join(", ", report.Steps) : status);
            }
            _host.Log.Step("preview.generate", "stage=" + state.Stage + " steps=" + report.Steps.Count + " warnings=" + report.Warnings.Count + " render=" + report.Seconds.ToString("0.000", CultureInfo.InvariantCulture) + " s total=" + total.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + " s");
            return report;
        }
        catch (PreviewModelException ex)
        {
            // Not a crash: the model was rejected and rolled back. The preview
            // stays stale but usable; the legend itself is untouched.
            _host.Log.Error("preview.generate", ex);
            Unfreeze();
            if (ex.Transaction != null)
            {
                _host.Log.Step("preview.rolled_back", ex.Transaction);
            }
            string message = ex.Transaction != null ? Strings.Format("preview_model_rejected", ex.Message) : ex.Message;
            ViewModel.IsLoading = false;
            ViewModel.SetStatus(Strings.Get("preview_unavailable"), message);
            if (!silent)
            {
                TaskDialog.Show(Strings.Get("preview"), message);
            }
            return null;
        }
        catch (Exception ex) when (
            !(ex is OutOfMemoryException)
            && !(ex is PreviewModelException))
        {
            // The shown text never names an internal type; the details go to the log.
            _host.Log.Error("preview.generate", ex);
            Unfreeze();
            string message = Strings.Format("support_diagnostics_hint", "support@vendor.example");
            ViewModel.IsLoading = false;
            ViewModel.SetStatus(Strings.Get("preview_error"), message);
            if (!silent)
            {
                TaskDialog.Show(Strings.Get("preview_error"), Strings.Get("preview_error") + "\n" + message);
            }
            return null;
        }
        finally
        {
            // Cleared on every path so the debounce tick can start later generations.
            ViewModel.IsGenerating = false;
        }
    }
    private void ShowLiveView(SeedPreviewEngine engine)
    {
        PreviewController owner = _host.Owner;
        // Only one controller owns a control on the shared host; the previous owner releases its
        // control and is marked to restore it later.
        if (owner != null && owner != this)
        {
            owner.ReleaseControl(markRestore: true);
        }
        // A pending control from an earlier, unfinished generation is disposed before a new one is
        // created.
        DiscardPending();
        PreviewControl control;
        try
        {
            control = new PreviewControl(engine.Document, engine.View.Id);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            Unfreeze();
            ViewModel.IsLoading = false;
            ViewModel.SetStatus(Strings.Format("preview_control_unavailable", e.Message), null);
            _host.Log.Error("preview.control", e);
            return;
        }
        try
        {
            // Don't hide the scrollbars: the view can be bigger than the control
            // and there would be no way to reach a part of it.
            control.ScrollbarVisibility = ScrollbarVisibility.Visible;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // this Revit version does not support scrollbars
        }
        control.PreviewMouseDown += OnMouseDown;
        control.PreviewMouseMove += OnMouseMove;
        control.PreviewMouseUp += OnMouseUp;
        _panView = engine.View;
        _pan = null;

        // The control is hidden while it zooms to fit; the frozen snapshot
        // stays on screen in between.
        _pending = control;
        // A control is being shown again, so no later restore is owed.
        _needsRestore = false;
        _host.Owner = this;
        _panel.AddPending(control);
        // Frame the control now; the zoom timer frames it again once it has settled.
        ZoomToFit(control);
        _zoomTimer.Stop();
        _zoomTimer.Start();
    }
    // The settle pass has come: frame once more, then hand the stage to the
    // new control.
    private void RevealPending()
    {
        var control = _pending;
        if (control == null)
        {
            return;
        }
        // Framing before and after Reveal covers a size change caused by becoming visible.
        ZoomToFit(control);
        _pending = null;
        var previous = _control;
        _panel.Reveal(control);
        ZoomToFit(control);
        // Null because the new control was already made visible by Reveal.
        _panel.Unfreeze(null);
        _frozen = false;
        _control = control;
        ViewModel.IsLoading = false;
        if (previous != null)
        {
            // The old control is disposed only after the new one is on screen, so the panel is
            // never empty in between.
            DisposeControl(previous);
        }
    }
    // Drops the frozen snapshot and shows the current control again.
    private void Unfreeze()
    {
        if (!_frozen)
        {
            return;
        }
        _frozen = false;
        _panel.Unfreeze(_control);
    }
    private void DiscardPending()
    {
        var pending = _pending;
        _pending = null;
        if (pending == null)
        {
            return;
        }
        _panel.Remove(pending);
        DisposeControl(pending);
    }
    // Detaches the mouse handlers and disposes the control, ignoring failures
    // of a control that is already torn down.
    private void DisposeControl(PreviewControl control)
    {
        control.PreviewMouseDown -= OnMouseDown;
        control.PreviewMouseMove -= OnMouseMove;
        control.PreviewMouseUp -= OnMouseUp;
        try
        {
            control.Dispose();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
    // Tears the control down; the next show recreates it. markRestore=false
    // means the control is not re-created on show.
    public void ReleaseControl(bool markRestore)
    {
        // The zoom timer stops first so RevealPending cannot promote a control that is about to be
        // disposed.
        _zoomTimer.Stop();
        DiscardPending();
        _panel.Unfreeze(null);
        _frozen = false;
        ViewModel.IsLoading = false;
        var control = _control;
        _control = null;
        if (control != null)
        {
            _pan = null;
            control.PreviewMouseDown -= OnMouseDown;
            control.PreviewMouseMove -= OnMouseMove;
            control.PreviewMouseUp -= OnMouseUp;
            _panel.SetPreviewControl(null);
            try
            {
                control.Dispose();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            if (markRestore)
            {
                _needsRestore = true;
            }
        }
        // Ownership is cleared only when it still points here, so releasing never clears another
        // controller's claim.
        if (ReferenceEquals(_host.Owner, this))
        {
            _host.Owner = null;
        }
    }
    // Regenerates the preview when its control was released while visible.
    public void RestoreIfNeeded()
    {
        if (!_needsRestore || !_panel.IsVisible)
        {
            return;
        }
        // Forced so a new control is built even when the render reports no change.
        Generate(true, true);
    }
    // Frames the live control's picture without touching the model.
    private void ZoomToFit()
    {
        ZoomToFit(_control);
    }

    private static void ZoomToFit(PreviewControl control)
    {
        try
        {
            control?.UIView?.ZoomToFit();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // the control was already disposed
        }
        catch (InvalidOperationException)
        {
        }
    }
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2)
        {
            ZoomToFit();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Middle && _control != null)
        {
            // The anchor is in control coordinates; capture keeps move and up events arriving when
            // the pointer leaves the control.
            _pan = e.GetPosition(_control);
            _control.CaptureMouse();
            e.Handled = true;
        }
    }
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Only while the middle button is held: plain mouse-over does nothing.
        if (_pan == null || _control == null)
        {
            return;
        }
        var position = e.GetPosition(_control);
        double dx = position.X - _pan.Value.X;
        double dy = position.Y - _pan.Value.Y;
        // Moves under one pixel are ignored so the anchor does not drift and no tiny zoom calls
        // are made.
        if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1)
        {
            return;
        }
        // Keep the old anchor when the pan had to be rejected, so the drag
        // resumes from there.
        if (PanByPixels(dx, dy))
        {
            _pan = position;
        }
        e.Handled = true;
    }
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_pan == null || e.ChangedButton != MouseButton.Middle)
        {
            return;
        }
        _pan = null;
        _control?.ReleaseMouseCapture();
        e.Handled = true;
    }
    // Shifts the visible rectangle by the dragged distance.
    private bool PanByPixels(double dx, double dy)
    {
        if (_control == null || _panView == null)
        {
            return false;
        }
        try
        {
            var ui = _control.UIView;
            var corners = ui.GetZoomCorners();
            var lower = corners[0];
            var upper = corners[1];
            double width = _control.ActualWidth;
            double height = _control.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            var right = _panView.RightDirection;
            var up = _panView.UpDirection;
            var span = upper - lower;
            // One control unit, in model units.
            double unit = Math.Max(Math.Abs(span.DotProduct(right)) / width, Math.Abs(span.DotProduct(up)) / height);
            // Screen Y grows downward and dragging moves the content, so X is negated while Y is
            // not.
            var shift = right.Multiply(-dx * unit).Add(up.Multiply(dy * unit));
            ui.ZoomAndCenterRectangle(lower.Add(shift), upper.Add(shift));
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // control released mid-drag
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
