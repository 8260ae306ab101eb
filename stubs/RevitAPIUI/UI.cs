// Revit stand-in (stubs/RevitAPIUI): the user-interface half of Revit. Revit is the host program and is
// not rebuilt; here the ribbon only records its tabs, panels and buttons, TaskDialog writes its texts
// to standard output and answers with its default button, a pick answers with the elements the host
// sets as the user's choice, and PreviewControl is an empty WPF control (WPF does not run here).
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Failed = -1, Succeeded = 0 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public sealed class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// Always zero here, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
#pragma warning disable CS0067 // Revit raises it for its own dialogs; the stand-in shows none.
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
#pragma warning restore CS0067

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }
    }

    public sealed class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
            ActiveView = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.ViewType != ViewType.Schedule);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get; set; }
        /// <summary>
        /// The change takes effect at once here; Revit makes it only after the running command
        /// ends.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
    }

    public enum RibbonItemType { PushButton }

    /// <summary>Records what an add-in puts on the ribbon.</summary>
    public sealed class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public ControlledApplication ControlledApplication { get; }
        public IReadOnlyDictionary<string, List<RibbonPanel>> Tabs => _tabs;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new ArgumentException("A tab named " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new ArgumentException("No tab named " + tabName + ".");

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = _tabs.TryGetValue(tabName, out var list) ? list : throw new ArgumentException("No tab named " + tabName + ".");
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("A panel named " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public sealed class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new();

        public RibbonItem AddItem(RibbonItemData data)
        {
            // Only push buttons are supported, and other item data fails the cast; Revit also
            // accepts pulldown, split and other buttons.
            var item = new PushButton((PushButtonData)data);
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public sealed class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource LargeImage { get; set; }
    }

    public abstract class RibbonItem
    {
        public abstract string Name { get; }
        public abstract string ItemText { get; }
    }

    public sealed class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) { Data = data; }
        public PushButtonData Data { get; }
        public override string Name => Data.Name;
        public override string ItemText => Data.Text;
        public string ClassName => Data.ClassName;
        public string AssemblyName => Data.AssemblyName;
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    /// <summary>Writes its texts to standard output; answers DefaultButton, else its first button.</summary>
    public sealed class TaskDialog
    {
        private readonly List<string> _links = new();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, null);

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) =>
            _links.Add("[" + id + "] " + mainContent + (supportingContent == null ? "" : " - " + supportingContent));

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title);
            foreach (var text in new[] { MainInstruction, MainContent, ExpandedContent, FooterText }.Concat(_links))
                if (!string.IsNullOrEmpty(text)) Console.WriteLine("  " + text.Replace("\n", "\n  "));
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            // With no default button, the answer is Ok when Ok is among the buttons and Close
            // otherwise, whatever other buttons are set; in Revit the user chooses.
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();
    }

    public enum ScrollbarVisibility { Hidden, Visible }

    /// <summary>Revit's live view of a document; here an empty WPF control.</summary>
    public class PreviewControl : UserControl, IDisposable
    {
        public PreviewControl(Document document, ElementId viewId)
        {
            UIView = new UIView(document.GetElement(viewId) as View);
        }

        public UIView UIView { get; }
        public ScrollbarVisibility ScrollbarVisibility { get; set; }
        public void Dispose() { }
    }

    public sealed class UIView
    {
        private readonly View _view;
        private IList<XYZ> _corners = new[] { new XYZ(-10, -10, 0), new XYZ(10, 10, 0) };

        internal UIView(View view) { _view = view; }
        public IList<XYZ> GetZoomCorners() => _corners;
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => _corners = new[] { viewCorner1, viewCorner2 };
        /// <summary>
        /// Does nothing here; Revit fits the view's contents to the window.
        /// </summary>
        public void ZoomToFit() { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public sealed class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs() { }
        public bool OverrideResult(int resultCode) => true;
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public sealed class Selection
    {
        private readonly Document _document;
        private List<ElementId> _selected = new();

        internal Selection(Document document) { _document = document; }

        /// <summary>The elements the user will click in the next pick; null makes the pick a cancel (Esc).</summary>
        public IList<ElementId> PickAnswer { get; set; }

        public ICollection<ElementId> GetElementIds() => _selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _selected = ids.ToList();

        /// <summary>
        /// The object type and the preselection are ignored, and the host's PickAnswer stands in
        /// for the user's clicks; the filter only drops elements, so the answer can be empty.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt,
            IList<Reference> preSelected)
        {
            Console.WriteLine("[Pick] " + statusPrompt);
            if (PickAnswer == null) throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
            return PickAnswer.Select(id => _document.GetElement(id)).Where(e => e != null && selectionFilter.AllowElement(e))
                .Select(e => new Reference(e)).ToList();
        }
    }
}
