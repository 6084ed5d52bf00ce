// Stand-in for the Revit host program's core: one open document with the given point clouds, the
// add-ins of a .addin manifest started and shut down, ribbon buttons run as Revit runs them, and
// raised external events run when the host is idle. The window in stubs/Revit draws it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitStandIn
{
    public class Host
    {
        private readonly List<IExternalApplication> applications = new List<IExternalApplication>();
        private readonly UIApplication uiApplication;

        /// <summary>Links each point cloud file, .rcs or .rcp by its extension, at the origin.</summary>
        public Host(IEnumerable<string> pointCloudFiles)
        {
            Document = new Document("Project1");
            using (var transaction = new Transaction(Document, "Link point clouds"))
            {
                transaction.Start();
                foreach (var file in pointCloudFiles)
                {
                    var type = PointCloudType.Create(Document, Path.GetExtension(file).TrimStart('.').ToLowerInvariant(), Path.GetFullPath(file));
                    PointCloudInstance.Create(Document, type.Id, Transform.Identity);
                }
                transaction.Commit();
            }
            uiApplication = new UIApplication(new UIDocument(Document));
        }

        public Document Document { get; }

        public UIControlledApplication UIControlledApplication { get; } = new UIControlledApplication();

        public IEnumerable<RibbonPanel> Panels => UIControlledApplication.Panels;

        public IEnumerable<PointCloudInstance> PointClouds =>
            new FilteredElementCollector(Document).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>();

        /// <summary>
        /// Creates each application of the manifest (an Assembly path is relative to the manifest)
        /// and calls its OnStartup. As Revit does, assemblies that can't be found otherwise are
        /// looked for in the manifest's folder.
        /// </summary>
        public void LoadAddins(string manifestPath)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var file = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            foreach (var addin in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                var assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addin.Element("Assembly")));
                var application = (IExternalApplication)assembly.CreateInstance((string)addin.Element("FullClassName"));
                applications.Add(application);
                application.OnStartup(UIControlledApplication);
            }
        }

        public void Shutdown()
        {
            foreach (var application in applications)
                application.OnShutdown(UIControlledApplication);
            applications.Clear();
        }

        public IEnumerable<RibbonItem> Items(RibbonPanel panel) => panel.Items;

        public IEnumerable<PushButton> Items(PulldownButton pulldown) => pulldown.Items;

        public PushButton Button(string name) =>
            Panels.SelectMany(p => p.Items).OfType<PulldownButton>().SelectMany(p => p.Items).First(b => b != null && b.Name == name);

        /// <summary>Creates a new instance of the button's command class and executes it.</summary>
        public Result Click(PushButton button)
        {
            var command = (IExternalCommand)Assembly.LoadFrom(button.Data.AssemblyName).CreateInstance(button.Data.ClassName);
            var message = "";
            return command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
        }

        public Result Click(string buttonName) => Click(Button(buttonName));

        /// <summary>Runs the raised external events, on the calling (UI) thread.</summary>
        public void Idle() => ExternalEvent.RunRaised(uiApplication);
    }
}
