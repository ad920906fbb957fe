// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using RX = Autodesk.Revit.Exceptions;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { } }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Nothing here adds to items, so every ElementSet enumerates as empty; Revit's ElementSet can
    /// be filled through Insert.
    /// </summary>
    public class ElementSet : IEnumerable
    {
        readonly List<Element> items = new();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    // Picking reads Console.In: an element id per line (PickObject), "x y" or "x y z" in millimetres (PickPoint).
    public class Selection
    {
        readonly Document doc;
        internal Selection(Document document) { doc = document; }
        public ICollection<ElementId> GetElementIds() => doc.SelectionIds.ToList();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (!string.IsNullOrEmpty(statusPrompt)) Console.Out.WriteLine(statusPrompt);
            while (true)
            {
                var line = Read();
                if (!long.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) continue;
                var e = doc.GetElement(new ElementId(id));
                if (e != null && (selectionFilter == null || selectionFilter.AllowElement(e))) return new Reference(e);
            }
        }
        public XYZ PickPoint(string statusPrompt)
        {
            if (!string.IsNullOrEmpty(statusPrompt)) Console.Out.WriteLine(statusPrompt);
            while (true)
            {
                var parts = Read().Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                var c = new double[3];
                if (parts.Length is < 2 or > 3 || parts.Where((p, i) => !double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out c[i])).Any()) continue;
                return new XYZ(c[0] / 304.8, c[1] / 304.8, c[2] / 304.8);
            }
        }
        static string Read() => Console.In.ReadLine()?.Trim() ?? throw new RX.OperationCanceledException("The user aborted the pick operation.");
    }
}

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

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application ?? throw new RX.ArgumentNullException("application"); }
        public Application Application { get; }
        public UIDocument ActiveUIDocument => Application.ActiveDocument is Document d ? new UIDocument(d) : null;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document ?? throw new RX.ArgumentNullException("document"); Selection = new(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveGraphicalView => Document.ActiveView;
    }

    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, Cancel = 8, Close = 32 }
    public enum TaskDialogResult { Ok = 1, Cancel = 2, Yes = 6, Close = 8 }

    // Writes its text to Console.Out; with more than one button it reads the answer (a button name) from Console.In;
    // at the end of input it answers Cancel.
    public class TaskDialog : IDisposable
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction) => Show(title, mainInstruction, TaskDialogCommonButtons.None);
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public TaskDialogResult Show()
        {
            var buttons = CommonButtons == TaskDialogCommonButtons.None ? TaskDialogCommonButtons.Close : CommonButtons;
            var names = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .Where(b => b != 0 && buttons.HasFlag(b)).Select(b => b.ToString()).ToList();
            var o = Console.Out;
            o.WriteLine("[" + Title + "]");
            foreach (var t in new[] { MainInstruction, MainContent }) if (!string.IsNullOrEmpty(t)) o.WriteLine(t);
            if (names.Count > 0) o.WriteLine(string.Join(" ", names.Select(n => "[" + n + "]")));
            if (names.Count == 1) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), names[0]);
            while (true)
            {
                var a = Console.In.ReadLine()?.Trim();
                if (a == null) return TaskDialogResult.Cancel;
                var b = names.FirstOrDefault(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase));
                if (b != null) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b);
                if (a.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return TaskDialogResult.Cancel;
            }
        }
        public void Dispose() { }
    }

    // Ribbon: records what the add-in adds. A new UIControlledApplication starts a new session with an empty ribbon.
    public class UIControlledApplication
    {
        const string AddIns = "Add-Ins";
        readonly Dictionary<string, List<RibbonPanel>> tabs = new() { [AddIns] = new List<RibbonPanel>() };
        public UIControlledApplication() { Autodesk.Windows.ComponentManager.Ribbon.Tabs.Clear(); }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || tabs.ContainsKey(tabName)) throw new RX.ArgumentException("Bad or existing tab name: " + tabName);
            tabs[tabName] = new List<RibbonPanel>();
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Title = tabName });
        }
        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(AddIns, panelName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var list = Panels(tabName);
            if (string.IsNullOrEmpty(panelName) || list.Any(p => p.Name == panelName)) throw new RX.ArgumentException("Bad or existing panel name: " + panelName);
            var panel = new RibbonPanel(panelName);
            list.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels() => Panels(AddIns).ToList();
        public List<RibbonPanel> GetRibbonPanels(string tabName) => Panels(tabName).ToList();
        List<RibbonPanel> Panels(string tab) => tab != null && tabs.TryGetValue(tab, out var l) ? l : throw new RX.ArgumentException("No tab named " + tab);
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; set; }
        /// <summary>
        /// Unlike Revit's AddItem, which also takes split buttons, text boxes, combo boxes and
        /// other item data, this stub accepts only push and pulldown buttons and throws for the
        /// rest.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null || items.Any(i => i.Name == itemData.Name)) throw new RX.ArgumentException("Item data is null or its name is already used.");
            RibbonItem item = itemData switch
            {
                PushButtonData d => new PushButton(d),
                PulldownButtonData d => new PulldownButton(d),
                _ => throw new RX.ArgumentException("Unsupported item data."),
            };
            items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; set; }
    }
    public abstract class ButtonData : RibbonItemData
    {
        // Images are kept as object so that the ribbon also loads where WPF (PresentationCore) is missing, e.g. Mono.
        internal object large;
        /// <summary>
        /// The text argument is dropped and no Text property exists; in Revit, ButtonData keeps it
        /// as the label shown on the button.
        /// </summary>
        protected ButtonData(string name, string text) : base(name) { }
        public ImageSource LargeImage { get => (ImageSource)large; set => large = value; }
    }
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }
    public class PulldownButtonData : ButtonData { public PulldownButtonData(string name, string text) : base(name, text) { } }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData d) { Name = d.Name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }
    public abstract class RibbonButton : RibbonItem
    {
        object large;
        protected RibbonButton(ButtonData d) : base(d) { large = d.large; }
        public ImageSource LargeImage { get => (ImageSource)large; set => large = value; }
    }
    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData d) : base(d) { AssemblyName = d.AssemblyName; ClassName = d.ClassName; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }
    public class PulldownButton : RibbonButton
    {
        readonly List<PushButton> buttons = new();
        internal PulldownButton(PulldownButtonData d) : base(d) { }
        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (buttonData == null || buttons.Any(b => b.Name == buttonData.Name)) throw new RX.ArgumentException("Button data is null or its name is already used.");
            var b = new PushButton(buttonData);
            buttons.Add(b);
            return b;
        }
    }
    // nothing adds one: the add-in's ribbon has no text box (XUnitUtils names it in helpers)
    public class TextBox { TextBox() { } public object Value { get; set; } }
}

namespace Autodesk.Windows
{
    public static class ComponentManager { public static RibbonControl Ribbon { get; } = new RibbonControl(); }
    public class RibbonControl { public List<RibbonTab> Tabs { get; } = new(); }
    public class RibbonTab { public string Title { get; set; } }
}
