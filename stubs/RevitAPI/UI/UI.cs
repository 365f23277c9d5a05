// Stand-in for the Revit API's user interface (RevitAPIUI): commands, applications, the ribbon,
// task dialogs and selection. Dialogs are not shown: they answer as if closed, and picking takes
// the current selection.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>
    /// An event the add-in raises to run code where Revit allows API calls. The stand-in has no
    /// idle loop: a raise runs the handler at once, with the session's UIApplication.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private readonly UIApplication _app;
        /// <summary>Stand-in: the event belongs to the session it was created in.</summary>
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; _app = UIApplication.Current; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            UIApplication app = _app ?? throw new Exceptions.InvalidOperationException("No Revit session is running.");
            _handler.Execute(app);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>
        /// Always false here, since Raise has already run the handler; in Revit a raised event
        /// stays pending until Revit calls the handler.
        /// </summary>
        public bool IsPending => false;
        public void Dispose() { }
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        /// <summary>Stand-in builder: the command data of a Revit session showing the document.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    public class UIApplication
    {
        /// <summary>Stand-in builder: a session with the document active (or none).</summary>
        public UIApplication(Document activeDocument)
        {
            Current = this;
            Application = activeDocument?.Application ?? new ApplicationServices.Application();
            if (activeDocument != null) ActiveUIDocument = new UIDocument(activeDocument);
        }

        /// <summary>Stand-in: the session external events run in (the last one made).</summary>
        internal static UIApplication Current { get; private set; }

        public UIDocument ActiveUIDocument { get; }
        public ApplicationServices.Application Application { get; }
        /// <summary>
        /// Zero in this stub, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        /// <summary>
        /// A fixed 1920 by 1080 rectangle here, whatever the window, unlike Revit, which reports
        /// the main window's real extents.
        /// </summary>
        public Rectangle MainWindowExtents => new Rectangle(0, 0, 1920, 1080);
        /// <summary>
        /// Handlers added here are dropped and never called, unlike Revit, which raises Idling
        /// while it is idle; the same holds for the Idling event of UIControlledApplication.
        /// </summary>
        public event EventHandler<Events.IdlingEventArgs> Idling { add { } remove { } }
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }

        public View ActiveGraphicalView => ActiveView;
        /// <summary>
        /// RefreshActiveView and both ShowElements overloads do nothing here; in Revit they redraw
        /// the view and bring the elements into view.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ElementId id) { }
        public void ShowElements(ICollection<ElementId> ids) { }
        /// <summary>
        /// Always an empty list here, while Revit gives one UIView per open view, so code that
        /// zooms through these views does nothing.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => new List<UIView>();
        /// <summary>
        /// Switches the active view at once, unlike Revit, which queues the request and changes the
        /// view after the current command ends.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
    }

    public class UIView
    {
        public ElementId ViewId { get; internal set; }
        public void ZoomToFit() { }
        public void ZoomAndCenterRectangle(XYZ min, XYZ max) { }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> _panels = new();

        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>The ribbon tabs created so far (stand-in: for the host to list the buttons).</summary>
        public IList<string> Tabs { get; } = new List<string>();

        public IReadOnlyList<RibbonPanel> Panels => _panels;

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab '" + tabName + "' already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName != "Add-Ins" && !Tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab '" + tabName + "' does not exist.");
            if (_panels.Any(p => p.Tab == tabName && p.Name == panelName)) throw new Exceptions.ArgumentException("The panel already exists.");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.Tab == tabName).ToList();
        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels("Add-Ins");

        public event EventHandler<Events.IdlingEventArgs> Idling { add { } remove { } }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public System.Windows.Media.ImageSource ToolTipImage { get; set; }
        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
        internal ContextualHelp ContextualHelp { get; private set; }
    }

    public class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
        public ContextualHelp ContextualHelp { get; private set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; Data = data; }
        public PushButtonData Data { get; }
        public string ClassName => Data.ClassName;
        public string AssemblyName => Data.AssemblyName;
        public System.Windows.Media.ImageSource Image { get => Data.Image; set => Data.Image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => Data.LargeImage; set => Data.LargeImage = value; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (_items.Any(i => i.Name == data.Name)) throw new Exceptions.ArgumentException("An item named '" + data.Name + "' already exists.");
            // Only push buttons are accepted and any other item data throws here, while Revit's
            // AddItem also takes other kinds such as pulldown and split buttons.
            RibbonItem item = data is PushButtonData push ? new PushButton(push) : throw new Exceptions.ArgumentException("Unsupported ribbon item.");
            if (data.ContextualHelp != null) item.SetContextualHelp(data.ContextualHelp);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
        /// <summary>
        /// Does nothing here, unlike Revit, which places a separator on the panel.
        /// </summary>
        public void AddSeparator() { }
    }

    public enum ContextualHelpType { None, ContextId, Url, ChmFile }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string helpPath) { HelpType = type; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
        public void Launch() { }
    }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>
    /// Not shown by the stand-in: Show answers the default button (Close or Cancel when offered, else
    /// the first button), as when the person dismisses the dialog. Answer can be set to choose another.
    /// </summary>
    public class TaskDialog
    {
        private readonly List<(TaskDialogCommandLinkId id, string text)> _links = new();

        public TaskDialog(string title) { Title = title; }

        /// <summary>Stand-in: how every dialog is answered; null answers the default.</summary>
        public static Func<TaskDialog, TaskDialogResult> Answer { get; set; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public bool TitleAutoPrefix { get; set; } = true;
        public IReadOnlyList<(TaskDialogCommandLinkId id, string text)> CommandLinks => _links;

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links.Add((id, text));
        /// <summary>
        /// The supporting text is dropped here, while Revit shows it under the link's text.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string text, string supportingText) => _links.Add((id, text));
        /// <summary>
        /// Always false here, as no dialog is shown; in Revit it reports whether the person ticked
        /// the verification box.
        /// </summary>
        public bool WasVerificationChecked() => false;

        public TaskDialogResult Show()
        {
            if (Answer != null) return Answer(this);
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Close)) return TaskDialogResult.Close;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel)) return TaskDialogResult.Cancel;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.No)) return TaskDialogResult.No;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Ok)) return TaskDialogResult.Ok;
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        public void SetRaiseWithoutDelay() { }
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

    /// <summary>The current selection; picking takes the selected references that the filter allows.</summary>
    public class Selection
    {
        private readonly Document _doc;
        private List<Reference> _references = new();

        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds() => _references.Select(r => r.ElementId).Distinct().ToList();

        public void SetElementIds(ICollection<ElementId> ids) => _references = ids.Select(i => new Reference(i, ElementId.InvalidElementId, -1, 0)).ToList();

        public IList<Reference> GetReferences() => _references.ToList();

        public void SetReferences(IList<Reference> references) => _references = references.ToList();

        public IList<Reference> PickObjects(ObjectType type) => PickObjects(type, null, null);
        public IList<Reference> PickObjects(ObjectType type, string prompt) => PickObjects(type, null, prompt);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter) => PickObjects(type, filter, null);

        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt)
        {
            var picked = _references.Where(r => Allowed(type, filter, r)).ToList();
            // As in Revit when the person cancels a pick, finding no allowed reference ends in
            // OperationCanceledException, so the single-pick overloads never index an empty list.
            if (picked.Count == 0) throw new Exceptions.OperationCanceledException();
            return picked;
        }

        public Reference PickObject(ObjectType type) => PickObjects(type, null, null)[0];
        public Reference PickObject(ObjectType type, string prompt) => PickObjects(type, null, prompt)[0];
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt) => PickObjects(type, filter, prompt)[0];

        public IList<Element> PickElementsByRectangle(ISelectionFilter filter, string prompt) =>
            PickObjects(ObjectType.Element, filter, prompt).Select(r => _doc.GetElement(r.ElementId)).ToList();

        private bool Allowed(ObjectType type, ISelectionFilter filter, Reference r)
        {
            Element element = _doc.GetElement(r.ElementId);
            if (element == null) return false;
            bool linked = r.LinkedElementId != ElementId.InvalidElementId;
            if (type == ObjectType.LinkedElement != linked) return false;
            if (filter == null) return true;
            return filter.AllowElement(element) && (!linked || filter.AllowReference(r, r.GlobalPoint));
        }
    }
}
