/*
 * Defines the ribbon commands for creating a legend, opening help and managing the license. The
 * create command reads the saved setups and legend view names, then shows the main window modally
 * in a loop. Each time the user asks to pick elements, the window closes, a door/window pick runs
 * in the model, and the window reopens with its captured state. After the loop it checks the
 * license and runs legend creation inside one transaction group, so the work undoes as a single
 * step. Exceptions other than OutOfMemoryException become a failed result with a localized
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TelleNor.Addin.CreateLegend;
using TelleNor.Addin.Licensing;
using TelleNor.Addin.Logging;
using TelleNor.Addin.Preview;
using TelleNor.Addin.Settings;
using TelleNor.Addin.Windows.License;
using TelleNor.Addin.Windows.Main;
using TelleNor.Core.CreateLegend;
using TelleNor.Licensing.Policy;
using TelleNor.Revit.CreateLegend;
using TelleNor.Revit.Context;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace TelleNor.Addin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Revit command signature")]
    public sealed class CreateLegendCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Without an open document there is nothing to read or change, so the command cancels
            // before any logging or UI.
            if (data.Application.ActiveUIDocument is null)
            {
                return Result.Cancelled;
            }
            LogSetup diagnostics = new();
            diagnostics.Record("Command.Entered");
            using IDisposable _ = Veltatro.Revit.VeltatroCulture.Apply(data.Application.Application.Language);
            try
            {
                App.ResourceWarmup.EnsureForCommand(data.Application);
                UIDocument uiDocument = data.Application.ActiveUIDocument;
                Document document = uiDocument.Document;
                RevitRunContext context = new(document, uiDocument.ActiveView);
                try
                {
                    // The current Revit selection seeds the context as numeric ids. If reading it
                    // throws, the context keeps its empty default.
                    context.SelectedIds = uiDocument.Selection.GetElementIds()
                        .Select(id => Revit.Compatibility.ElementIdCompat.Number(id)).ToList();
                }
                catch (ApplicationException)
                {
                    // Starting without a selection is fine.
                }
                SetupStore store = new(document,
                    Localization.Strings.Get("default_legend_setup"));
                SetupStoreSnapshot setups = store.Read();
                diagnostics.Record("Setups.Read");
                // Lists the names of legend views, excluding templates, sorted case-insensitively
                // in the current culture for display.
                string[] legendNames = new FilteredElementCollector(document)
                    .OfClass(typeof(View)).Cast<View>()
                    .Where(x => x.ViewType == ViewType.Legend && !x.IsTemplate)
                    .Select(x => x.Name)
                    .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
                CreateLegendRequest? request;
                PreviewSessionHost previewHost = new(data.Application);
                try
                {
                MainViewModel.WindowState? restore = null;
                // Each pass creates a fresh window, because a pick needs the modal window closed.
                // After the first pass setups are read again from the store, since the window may
                // have saved changes, and the captured state is restored into the new view model.
                while (true)
                {
                    MainWindow window = new App.CompositionRoot().CreateMainWindow(context,
                        restore is null ? setups : store.Read(), legendNames, store,
                        previewHost);
                    IntPtr owner = data.Application.MainWindowHandle;
                    if (owner != IntPtr.Zero)
                    {
                        new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
                    }
                    MainViewModel? viewModel = window.DataContext as MainViewModel;
                    if (restore is not null)
                    {
                        viewModel?.RestoreState(restore, true);
                    }
                    window.ShowDialog();
                    request = viewModel?.PendingRequest;
                    // The loop ends when the window closes without asking for a pick; the pending
                    // request may then be null, which means the user cancelled.
                    if (viewModel is null || !viewModel.PickRequested)
                    {
                        break;
                    }
                    restore = viewModel.CaptureState();
                    context.SelectedIds = PickDoorsAndWindows(uiDocument,
                        context.SelectedIds,
                        restore.Setup["category"]?.ToString() ?? "Doors", diagnostics);
                    // The cache is cleared because the selected elements changed, and values read
                    // for the old selection would be stale.
                    context.Cache.Clear();
                }
                }
                finally
                {
                    // The preview host is disposed before any license check or model change, so
                    // preview does not outlive the dialog phase.
                    previewHost?.Dispose();
                }
                if (request is null)
                {
                    return Result.Cancelled;
                }
                LicenseStatus status = LicenseService.Current();
                // A lapsed license gets one immediate renewal attempt. Background renewal starts
                // only when creation is allowed.
                status = LicenseService.RenewNowIfLapsed(status);
                if (status.AllowsCreateLegend)
                {
                    LicenseService.RenewInBackgroundIfDue();
                }
                diagnostics.Record($"License.{status.State}.{status.Reason}");
                if (!status.AllowsCreateLegend)
                {
                    TaskDialog.Show(Localization.Strings.Get("create_title"),
                        Localization.Strings.Get("license_limited") + "\n\n" + Localization.Strings.Format("license_contact_support", "support@vendor.example"));
                    return Result.Cancelled;
                }
                TempStepLog log = new("CreateLegend");
                CreateLegendServices services = App.RevitUiServices.Create(data.Application, log);
                CreateLegendResult result;
                // All of creation's transactions share one group. Assimilate merges them into one
                // undo entry, while any exception rolls back the whole group before being rethrown
                // to the outer handler.
                using (TransactionGroup group = new(document,
                    Localization.Strings.Get("undo_create_legend")))
                {
                    group.Start();
                    try
                    {
                        // A new context is built from the current active view rather than reusing
                        // the picking context and its cached values.
                        result = new CreateLegendOperation(
                            new RevitRunContext(document, uiDocument.ActiveView),
                            services).Run(request, uiDocument.ActiveView);
                    }
                    catch
                    {
                        if (group.HasStarted() && !group.HasEnded())
                        {
                            group.RollBack();
                        }
                        throw;
                    }
                    if (group.HasStarted() && !group.HasEnded())
                    {
                        group.Assimilate();
                    }
                }
                log.Step("create_legend.undo_group", "one undo step");
                string reference = Localization.Strings.Format(
                    "support_diagnostics_hint", "support@vendor.example");
                CreateLegendSummary.Show(request, result, reference);
                // The license is read again here because renewal earlier in the command may have
                // changed its claims.
                UpdateService.ShowOnceIfAvailable(LicenseService.Current().Claims);
                return Result.Succeeded;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                diagnostics.Record("Command.Exception", exception);
                message = Localization.Strings.Get("create_stopped");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Runs a multi-element pick limited to doors, windows or both, preselecting earlier ids
        /// that still exist and still pass the filter. It returns distinct ids. When the user
        /// cancels, or Revit cannot start a pick, it returns the previous selection unchanged,
        /// after showing a message in the second case.
        /// </summary>
        private static IReadOnlyList<long> PickDoorsAndWindows(UIDocument uiDocument,
            IReadOnlyList<long> previous, string category, LogSetup diagnostics)
        {
            try
            {
                IList<Reference> preselected = previous
                    .Select(id => uiDocument.Document.GetElement(Revit.Compatibility.ElementIdCompat.FromNumber(id))).Where(e => e is not null).Select(e => new Reference(e)).ToList();
                var filter = new DoorWindowFilter(category);
                // Earlier ids that no longer pass the filter are dropped, for example doors when
                // the category has since changed to "Windows".
                preselected = preselected.Where(r => filter.AllowElement(uiDocument.Document.GetElement(r.ElementId))).ToList();
                IList<Reference> references = uiDocument.Selection.PickObjects(ObjectType.Element, filter,
                    Localization.Strings.Get(category == "Windows" ? "pick_windows_prompt"
                    : (category == "Doors" ? "pick_doors_prompt" : "pick_doors_windows_prompt")),
                    preselected);
                List<long> result = references.Select(r => Revit.Compatibility.ElementIdCompat.Number(r.ElementId)).Distinct()
                    .ToList();
                diagnostics.Record("Pick." + result.Count);
                return result;
            }
            catch (OperationCanceledException)
            {
                return previous;
            }
            catch (ApplicationException exception)
            {
                diagnostics.Record("Pick.Failed", exception);
                TaskDialog.Show(Localization.Strings.Get("create_title"),
                    Localization.Strings.Get("pick_not_available"));
                return previous;
            }
        }

        /// <summary>
        /// "Windows" allows windows only and "Doors" allows doors only. Any other category value
        /// allows both. Only family instances with a category can pass.
        /// </summary>
        private sealed class DoorWindowFilter : ISelectionFilter
        {
            private readonly bool _doors;
            private readonly bool _windows;
            public DoorWindowFilter(string category)
            {
                _doors = category != "Windows";
                _windows = category != "Doors";
            }
            public bool AllowElement(Element element) => element is FamilyInstance &&
                element.Category is not null &&
                (_doors && Revit.Compatibility.ElementIdCompat.Number(element.Category.Id) == (long)BuiltInCategory.OST_Doors
                || _windows && Revit.Compatibility.ElementIdCompat.Number(element.Category.Id) == (long)BuiltInCategory.OST_Windows);
#pragma warning disable IDE0060 // Revit selection filter requires this member.
            /// <summary>
            /// Returning false limits picking to whole elements and rules out sub-element
            /// references.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
#pragma warning restore IDE0060
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Revit command signature")]
    public sealed class HelpCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            using IDisposable _ = Veltatro.Revit.VeltatroCulture.Apply(data.Application.Application.Language);
            try
            {
                // The help page opens through the shell in the default browser. If that fails, a
                // dialog shows the address and a support contact, and the command fails.
                Process.Start(new ProcessStartInfo("https://vendor.example/tellenor/help")
                {
                    UseShellExecute = true
                });
                return Result.Succeeded;
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                TaskDialog.Show(Localization.Strings.Get("ribbon_help"), Localization.Strings.Format("help_open_failed", "https://vendor.example/tellenor/help", "support@vendor.example"));
                return Result.Failed;
            }
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Revit command signature")]
    public sealed class LicenseCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The culture scope is disposed in the finally block, so Revit's culture is restored
            // even when showing the window throws.
            IDisposable culture = Veltatro.Revit.VeltatroCulture.Apply(data.Application.Application.Language);
            try
            {
                string? login = null;
                // The login stays null when Revit has no signed-in user, and the license view
                // model receives it that way.
                try { login = data.Application.Application.LoginUserId; }
                catch (ApplicationException) { /* not signed in to Autodesk */ }
                Autodesk.Revit.ApplicationServices.Application revit = data.Application.Application;
                // These runtime facts go to the license view model. Language combines Revit's
                // numeric language value with the current UI culture name, separated by " / ".
                RevitFacts runtime = new()
                {
                    Version = revit.VersionNumber,
                    Build = revit.VersionBuild,
                    Language = ((int)revit.Language).ToString(CultureInfo.InvariantCulture) + " / " + CultureInfo.CurrentUICulture.Name
                };
                LicenseWindow window = new(new LicenseViewModel(LicenseService.Manager(), login, runtime));
                if (data.Application.MainWindowHandle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
                }
                window.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                message = Localization.Strings.Get("license_error_server");
                return Result.Failed;
            }
            finally
            {
                culture.Dispose();
            }
        }
    }
}
