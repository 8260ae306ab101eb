/*
 * Wires the add-in into Revit and supplies the services its commands use. At startup it builds the
 * ribbon inside the Revit-language culture scope, then starts background update and license work.
 * A command's main window gets its view model events connected to the setup store, the preview
 * host and the Modify Setup dialog. On a command's first run, the shipped resources are upgraded
 * into a per-user cache for the running Revit release. RevitUiServices resolves those resources
 * and builds the callbacks that legend creation uses for views, selection, labels and dialog
 * suppression.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows;
using TelleNor.Addin.Licensing;
using TelleNor.Addin.Logging;
using TelleNor.Addin.Preview;
using TelleNor.Addin.Settings;
using TelleNor.Addin.Windows.Main;
using TelleNor.Addin.Windows.ModifySetup;
using TelleNor.Core.CreateLegend;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Resources;
using TelleNor.Core.Serialization;
using TelleNor.Core.Selection;
using TelleNor.Core.Titles;
using TelleNor.Revit.Cards;
using TelleNor.Revit.CreateLegend;
using TelleNor.Revit.Context;
using TelleNor.Revit.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Addin.App
{
    public sealed class CompositionRoot
    {
        /// <summary>
        /// Builds the main window and connects its view model events: saving goes straight to the
        /// store, and Modify Setup opens a modal dialog owned by this window. Preview is attached
        /// only when a host is given, and its rows are computed again on each request from the view
        /// model's current state.
        /// </summary>
        public MainWindow CreateMainWindow(RevitRunContext context,
            SetupStoreSnapshot setups, IEnumerable<string> legendNames, SetupStore store,
            PreviewSessionHost? previewHost = null)
        {
            var viewModel = new MainViewModel(context, setups, legendNames);
            viewModel.SaveSetupRequested += (id, setup) =>
                store.SaveSetup(id, setup);
            var window = new MainWindow(viewModel);
            if (previewHost is not null)
            {
                // The lambda captures the context and view model, so every preview refresh reads
                // the selection and setup as they are at that moment.
                window.AttachPreview(previewHost, () => FieldRows(context, viewModel));
            }
            viewModel.ModifySetupRequested += () => ModifySetupLauncher.Open(window,
                viewModel, store, context, previewHost);
            return window;
        }

        /// <summary>
        /// Reads the card field rows for one legend item so they can be previewed. It uses the item
        /// whose Identity matches the selected row, or the first item when nothing is selected or
        /// nothing matches. It returns an empty list when there are no legend items, when the
        /// stored symbol id is not an integer, or when that id no longer names a FamilySymbol.
        /// </summary>
        internal static IReadOnlyList<(string Name, string Value)> FieldRows(
            RevitRunContext context, MainViewModel viewModel)
        {
            IReadOnlyList<LegendItemData> legend = viewModel.CurrentLegendItems;
            string? identity = viewModel.SelectedRow?.Identity;
            // If SelectedRow is null, identity is null; the first FirstOrDefault then matches only
            // an item whose Identity is null, and otherwise falls back to the first item.
            LegendItemData? item = legend.FirstOrDefault(i => i.Identity == identity)
                ?? legend.FirstOrDefault();
            if (item is null)
            {
                return Array.Empty<(string, string)>();
            }
            // The setup merges the saved setup with the window's unsaved state, so the preview
            // reflects edits that have not yet been stored.
            JsonObject setup = viewModel.CurrentSetupWithMainState();
            // Ids are stored as text and parsed with the invariant culture. For example, "12345"
            // becomes 12345, while an empty or non-numeric value ends the preview with no rows.
            if (!long.TryParse(item.Get("__SYMBOL_ID__"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long symbolId))
            {
                return Array.Empty<(string, string)>();
            }
            FamilySymbol? symbol = context.Document.GetElement(
                Revit.Compatibility.ElementIdCompat.FromNumber(symbolId)) as FamilySymbol;
            if (symbol is null)
            {
                return Array.Empty<(string, string)>();
            }
            // Only instance rows resolve an instance. For type rows, or when the instance id does
            // not parse, instance stays null and the reader works from the symbol alone.
            FamilyInstance? instance = null;
            if (item.IsInstanceRow && long.TryParse(item.Get("__INSTANCE_ID__"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long instanceId))
            {
                instance = context.Document.GetElement(
                    Revit.Compatibility.ElementIdCompat.FromNumber(instanceId)) as FamilyInstance;
            }
            var reader = new CardValueReader(context.Document,
                new TelleNor.Revit.Reading.ParameterReader(context), RevitUiServices.CardLabel);
            // Prefix mode falls back to "Show original prefix" when the setup lacks the key. The
            // count is formatted with the invariant culture so the digits do not depend on the UI
            // locale.
            return reader.TableRows(CreateLegendRequestBuilder.TableOptions(setup),
                JsonValues.Text(setup["prefix_mode"], "Show original prefix"), symbol,
                symbol, instance, item.Count.ToString(CultureInfo.InvariantCulture),
                null);
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Revit command signature")]
    public sealed class TelleNorApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            // Only ribbon creation runs inside the culture scope, so button labels follow Revit's
            // language. The scope is disposed before the background work starts.
            using (Veltatro.Revit.VeltatroCulture.Apply(application.ControlledApplication.Language))
            {
                new Ribbon().Create(application);
            }
            UpdateService.StartBackgroundCheck();
            LicenseService.CompletePendingInBackground();
            LicenseService.RenewInBackgroundIfDue();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }

    public static class ModifySetupLauncher
    {
        /// <summary>
        /// Shows Modify Setup modally over the main window and passes the first legend item, or
        /// null when there are none. Preview is restored whether or not the dialog was confirmed.
        /// The main view model reloads setups only when the dialog returns a snapshot, and selects
        /// the returned id.
        /// </summary>
        public static void Open(Window owner, MainViewModel main, SetupStore store,
            RevitRunContext context, PreviewSessionHost? previewHost = null)
        {
            (SetupStoreSnapshot Snapshot, string SelectedId)? result =
                ModifySetupWindow.Show(owner, store, main.CurrentSetupWithMainState(),
                    context, main.CurrentLegendItems.Count > 0 ? main.CurrentLegendItems[0] : null,
                    previewHost);
            (owner as MainWindow)?.RestorePreviewIfNeeded();
            if (result is not null)
            {
                main.ReloadSetups(result.Value.Snapshot, result.Value.SelectedId);
            }
        }
    }

    /// <summary>
    /// Upgrades the shipped resources for the running Revit release once per session,
    /// on the first command. A failure here only means the existing runtime check does
    /// the work itself — never a lost command.
    /// </summary>
    internal static class ResourceWarmup
    {
        /// <summary>
        /// Set before the warm-up runs, so a failed or thrown attempt is not retried later in the
        /// same session.
        /// </summary>
        private static bool _checked;

        /// <summary>Runs the warm-up at most once per session.</summary>
        public static void EnsureForCommand(Autodesk.Revit.UI.UIApplication ui)
        {
            if (_checked)
            {
                return;
            }
            _checked = true;
            try
            {
                // Any exception except OutOfMemoryException is logged and swallowed, so the
                // command that triggered the warm-up still goes ahead.
                Run(ui);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // If the upgrade ever breaks, the per-command check still does the real work.
                new TempStepLog("ResourceWarmup").Error("warmup", exception);
            }
        }

        /// <summary>
        /// For each shipped resource that does not already resolve for this release, upgrades the
        /// original file into the user cache. Work is skipped for Revit 2024 itself, for resources
        /// that already resolve, when no cache path exists, and when the original file is missing.
        /// A failed upgrade is logged, and the loop moves on to the next resource.
        /// </summary>
        private static void Run(Autodesk.Revit.UI.UIApplication ui)
        {
            string current = ui.Application.VersionNumber;
            if (current == "2024")
            {
                return; // nothing to munge: the originals are already 2024
            }
            ProductResourceLayout layout = RevitUiServices.Resources(current);
            // The log is created lazily, so a run that needs no upgrades writes no log at all.
            TempStepLog? log = null;
            foreach (string relative in new[]
            {
                ProductResourceLayout.SeedRelative,
                ProductResourceLayout.CardFamilyRelative,
                ProductResourceLayout.MarkerFamilyRelative,
            })
            {
                if (layout.Locate(relative).WasResolved)
                {
                    continue;
                }
                string original = layout.Original(relative);
                string? cache = layout.UserCachePath(relative);
                if (cache is null || !File.Exists(original))
                {
                    continue;
                }
                log ??= new TempStepLog("ResourceWarmup");
                log.Step("warmup.start", relative + " R" + current);
                // The extension is repeated so the upgrader still sees a normal file type: a cache
                // path ending "card.rfa" gets the temp path "card.rfa.tmp.rfa".
                string temp = cache + ".tmp" + Path.GetExtension(cache);
                Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                var result = ResourceUpgrader.Upgrade(
                    ui.Application, original, new List<string> { temp },
                    RevitUiServices.QuietDialogs(ui));
                // The cache is replaced only after a successful upgrade has produced the temp
                // file, so a failure leaves any earlier cache in place.
                if (result.Error is not null || !File.Exists(temp))
                {
                    log.Step("warmup.failed", relative + " | " + (result.Error ?? "no file"));
                    continue;
                }
                // The existing cache is deleted first because File.Move without overwrite throws
                // when the target exists.
                if (File.Exists(cache))
                {
                    File.Delete(cache);
                }
                File.Move(temp, cache);
                try
                {
                    File.Delete(temp + ".source-sha256");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A stale sidecar only costs one re-save; the model itself is fine.
                }
                // A sidecar next to the cache records the SHA-256 of the original it was made
                // from, followed by a newline.
                File.WriteAllText(cache + ".source-sha256",
                    ProductResourceLayout.Sha256(original) + "\n");
                log.Step("warmup.saved", relative + " R" + current);
            }
        }
    }

    public static class RevitUiServices
    {
        /// <summary>The Revit release the production resources ship as.</summary>
        public const string RevitYear = "2024";

        /// <summary>
        /// Where a munged copy of a resource goes for this user, so it is made once.
        /// <para>This is never the installed Resources folder: that one can be read-only
        /// (Program Files), it is per machine user rather than per Revit user, and a
        /// modified .rfa in it would be picked up as the next 2024 run's original.</para>
        /// </summary>
        public static string UserResourceCache => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelleNor", "Resources");

        /// <summary>The shipped resources as the running Revit release uses them.</summary>
        public static ProductResourceLayout Resources(string revitYear)
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            // Falls back to the app base directory when the assembly location has no directory
            // part.
            string? root = Path.GetDirectoryName(assemblyPath) ?? AppContext.BaseDirectory;
            return new ProductResourceLayout(root, revitYear, UserResourceCache);
        }

        /// <summary>
        /// Loads the title style catalog from the embedded JSON resource. A missing resource yields
        /// a catalog built from an empty JSON object rather than an exception.
        /// </summary>
        public static TitleStyleCatalog Titles()
        {
            using Stream? stream = typeof(RevitUiServices).Assembly
                .GetManifestResourceStream("TelleNor.Product.card_title_styles.json");
            if (stream is null)
            {
                return new TitleStyleCatalog("{}");
            }
            using var reader = new StreamReader(stream);
            return new TitleStyleCatalog(reader.ReadToEnd());
        }

        /// <summary>
        /// Maps the synthetic field keys to localized labels. Any other key returns null, which
        /// leaves the caller to label the field itself.
        /// </summary>
        public static string? CardLabel(string key) => key switch
        {
            "__LEVEL__" => Localization.Strings.Get("synthetic_level"),
            "__FROM_ROOM__" => Localization.Strings.Get("synthetic_from_room"),
            "__TO_ROOM__" => Localization.Strings.Get("synthetic_to_room"),
            "__COUNT__" => Localization.Strings.Get("synthetic_count"),
            "__DIMENSIONS__" => Localization.Strings.Get("dimensions"),
            "__ROUGH_DIMENSIONS__" => Localization.Strings.Get("rough_dimensions"),
            "__FAMILY_AND_TYPE__" => Localization.Strings.Get("family_and_type"),
            "__MARK__" => Localization.Strings.Get("synthetic_mark"),
            "__TYPE_MARK__" => Localization.Strings.Get("synthetic_type_mark"),
            "__COMMENTS__" => Localization.Strings.Get("synthetic_comments"),
            "__TYPE_COMMENTS__" => Localization.Strings.Get("synthetic_type_comments"),
            "__FAMILY__" => Localization.Strings.Get("synthetic_family"),
            "__TYPE__" => Localization.Strings.Get("synthetic_type"),
            _ => null,
        };

        /// <summary>
        /// Returns a factory, not a scope. Each call of the factory subscribes a new handler, which
        /// stays active until that object is disposed.
        /// </summary>
        public static Func<IDisposable> QuietDialogs(UIApplication app) =>
            () => new DialogSuppression(app);

        /// <summary>
        /// Collects the resource paths, title catalog and Revit UI callbacks that one legend
        /// creation run needs. The UIDocument is captured once, so the callbacks act on the
        /// document that was active when the services were built.
        /// </summary>
        public static CreateLegendServices Create(UIApplication app, IStepLog log)
        {
            ProductResourceLayout layout = Resources(app.Application.VersionNumber);
            UIDocument uiDocument = app.ActiveUIDocument;
            return new CreateLegendServices
            {
                SeedPath = layout.Resolve(ProductResourceLayout.SeedRelative),
                CardFamilyPath = layout.Resolve(ProductResourceLayout.CardFamilyRelative),
                MarkerFamilyPath = layout.Resolve(ProductResourceLayout.MarkerFamilyRelative),
                Titles = Titles(),
                QuietDialogs = () => new DialogSuppression(app),
                ActivateView = (view) =>
                {
                    try
                    {
                        // Views are switched only when needed. If Revit refuses a direct switch,
                        // RequestViewChange asks for it to happen later instead of failing the
                        // run.
                        if (uiDocument.ActiveView.Id != view.Id)
                        {
                            uiDocument.ActiveView = view;
                        }
                    }
                    catch (ApplicationException)
                    {
                        uiDocument.RequestViewChange(view);
                    }
                },
                Select = (ids) =>
                {
                    try
                    {
                        uiDocument.Selection.SetElementIds(ids);
                    }
                    catch (ApplicationException)
                    {
                        // Selection is convenience; output must survive document context changes.
                    }
                },
                LocalizedLabel = CardLabel,
                Log = log
            };
        }

        /// <summary>
        /// While alive, answers every Revit dialog that opens with OK. Dispose removes the handler,
        /// so callers must dispose it to bring normal dialogs back.
        /// </summary>
        private sealed class DialogSuppression : IDisposable
        {
            private readonly UIApplication _app;
            public DialogSuppression(UIApplication app)
            {
                _app = app;
                _app.DialogBoxShowing += OnDialog;
            }
            /// <summary>
            /// The handler is static, so the same delegate is removed in Dispose even across
            /// several instances.
            /// </summary>
            private static void OnDialog(object? sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs args)
            {
                try
                {
                    args.OverrideResult((int)TaskDialogResult.Ok);
                }
                catch (ApplicationException)
                {
                    // The dialog is already closing; nothing to override.
                }
            }
            public void Dispose() => _app.DialogBoxShowing -= OnDialog;
        }
    }
}
