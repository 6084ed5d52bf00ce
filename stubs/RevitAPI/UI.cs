// Stand-in for the Revit API's UI side (RevitAPIUI.dll): the ribbon, commands, external events and
// the documents that TorveNor calls. The ribbon is a plain model that the host window draws.
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// Raise only queues the event, once however often it is raised before it runs; the host runs
    /// the queue on its UI thread when it is idle.
    /// </summary>
    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>
        /// Raise returns nothing here, whereas Revit's Raise returns an ExternalEventRequest
        /// telling whether the request was accepted.
        /// </summary>
        public void Raise()
        {
            lock (Raised)
            {
                if (!Raised.Contains(this))
                    Raised.Add(this);
            }
        }

        internal static void RunRaised(UIApplication application)
        {
            while (true)
            {
                ExternalEvent next;
                lock (Raised)
                {
                    if (Raised.Count == 0)
                        return;
                    next = Raised[0];
                    Raised.RemoveAt(0);
                }
                next.handler.Execute(application);
            }
        }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class UIApplication
    {
        internal UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }

        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication() { }

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        internal List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; set; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public abstract class RibbonButton : RibbonItem
    {
        protected RibbonButton(RibbonItemData data) : base(data) { }

        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { Data = data; }

        internal PushButtonData Data { get; }
    }

    /// <summary>Items holds the push buttons in order, with null for a separator.</summary>
    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(PulldownButtonData data) : base(data) { }

        internal List<PushButton> Items { get; } = new List<PushButton>();

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            Items.Add(button);
            return button;
        }

        public void AddSeparator() => Items.Add(null);
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        internal List<RibbonItem> Items { get; } = new List<RibbonItem>();

        /// <summary>
        /// Only push and pulldown buttons are made, and any other item data fails the cast. Revit's
        /// AddItem also takes split buttons, combo boxes, text boxes and radio button groups.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData push ? new PushButton(push) : (RibbonItem)new PulldownButton((PulldownButtonData)itemData);
            Items.Add(item);
            return item;
        }
    }
}
