// Stand-in for the Revit API's database side (RevitAPI.dll): the types and members that TorveNor
// calls, over one in-memory document that holds views and point clouds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string PointCloudsRootPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public class ControlledApplication
    {
#pragma warning disable CS0067 // The stand-in opens no other document, so it never raises this.
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
#pragma warning restore CS0067
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentCreatedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet
    {
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }
    }

    public class Element
    {
        internal Element(Document document)
        {
            Document = document;
            Id = document.Add(this);
        }

        public Document Document { get; }

        public ElementId Id { get; }

        public string Name { get; protected set; } = "";

        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
    }

    public class View : Element
    {
        internal View(Document document, string name) : base(document) { Name = name; }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ operator *(double value, XYZ point) => new XYZ(value * point.X, value * point.Y, value * point.Z);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public class Transform
    {
        public static Transform Identity => new Transform();

        public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);

        public double Scale => BasisX.GetLength();
    }

    public class ModelPath
    {
        internal ModelPath(string path) { UserVisiblePath = path; }

        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserVisiblePath;
    }

    public class PointCloudType : Element
    {
        private readonly string path;

        private PointCloudType(Document document, string engineIdentifier, string path) : base(document)
        {
            EngineIdentifier = engineIdentifier;
            this.path = path;
            Name = Path.GetFileName(path);
        }

        public string EngineIdentifier { get; }

        internal IList<string> Scans { get; private set; }

        public ModelPath GetPath() => new ModelPath(path);

        /// <summary>
        /// An .rcs is one scan. An .rcp (a zip) lists its scans as the Path entries of its
        /// metadata.xml; an .rcp that can't be read throws, as Revit refuses it.
        /// </summary>
        public static PointCloudType Create(Document document, string engineIdentifier, string typeIdentifier)
        {
            IList<string> scans = new List<string> { Path.GetFileNameWithoutExtension(typeIdentifier) };
            if (engineIdentifier == "rcp")
            {
                using (var zip = ZipFile.OpenRead(typeIdentifier))
                using (var reader = new StreamReader(zip.GetEntry("metadata.xml").Open()))
                {
                    scans = Regex.Matches(reader.ReadToEnd(), "<Path Value=\"([^\"]*)\"").Cast<Match>()
                        .Select(m => Path.GetFileNameWithoutExtension(m.Groups[1].Value.Replace('\\', '/'))).ToList();
                }
            }
            document.CheckModifiable();
            return new PointCloudType(document, engineIdentifier, typeIdentifier) { Scans = scans };
        }
    }

    public class PointCloudInstance : Element
    {
        private readonly PointCloudType type;
        private readonly Transform transform;

        private PointCloudInstance(Document document, PointCloudType type, Transform transform) : base(document)
        {
            this.type = type;
            this.transform = transform;
            Name = type.Name;
        }

        public IList<string> GetScans() => new List<string>(type.Scans);

        public Transform GetTotalTransform() => transform;

        public override ElementId GetTypeId() => type.Id;

        public static PointCloudInstance Create(Document document, ElementId typeId, Transform transform)
        {
            document.CheckModifiable();
            return new PointCloudInstance(document, (PointCloudType)document.GetElement(typeId), transform);
        }
    }

    public class FailureHandlingOptions
    {
        /// <summary>The stand-in posts no failures, so there is nothing to clear.</summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
    }

    /// <summary>
    /// Elements made between Start and RollBack are removed again; Dispose rolls back a
    /// transaction that was neither committed nor rolled back.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private FailureHandlingOptions failureHandlingOptions = new FailureHandlingOptions();
        private int elementCountAtStart = -1;

        public Transaction(Document document, string name)
        {
            this.document = document;
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Start returns nothing here, unlike Revit, where Start, Commit and RollBack return a
        /// TransactionStatus.
        /// </summary>
        public void Start()
        {
            if (document.OpenTransaction != null)
                throw new InvalidOperationException("A transaction is already open in this document.");
            document.OpenTransaction = this;
            elementCountAtStart = document.Elements.Count;
        }

        public void Commit() => End();

        /// <summary>
        /// Only elements added since Start are taken out again, and changes to elements that
        /// already existed stay. In Revit, rolling back undoes every change made in the
        /// transaction.
        /// </summary>
        public void RollBack()
        {
            if (elementCountAtStart >= 0)
                document.Elements.RemoveRange(elementCountAtStart, document.Elements.Count - elementCountAtStart);
            End();
        }

        private void End()
        {
            if (document.OpenTransaction != this)
                throw new InvalidOperationException("The transaction has not been started.");
            document.OpenTransaction = null;
            elementCountAtStart = -1;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureHandlingOptions = options;

        public void Dispose()
        {
            if (document.OpenTransaction == this)
                RollBack();
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document) { elements = document.Elements.ToList(); }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum IFCVersion { IFC2x3, IFC4, IFC4RV, IFC4DTV }

    public class IFCExportOptions
    {
        public IFCVersion FileVersion { get; set; } = IFCVersion.IFC2x3;

        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;

        internal Dictionary<string, string> Options { get; } = new Dictionary<string, string>();

        public void AddOption(string name, string value) => Options[name] = value;
    }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        internal Transaction OpenTransaction;

        /// <summary>
        /// The constructor is public here, whereas Revit's Document has no public constructor and
        /// documents come from the application.
        /// </summary>
        public Document(string title)
        {
            Title = title;
            ActiveView = new View(this, "{3D}");
        }

        public string Title { get; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; } = new Autodesk.Revit.ApplicationServices.Application();

        public View ActiveView { get; }

        internal ElementId Add(Element element)
        {
            Elements.Add(element);
            return new ElementId(Elements.Count);
        }

        internal void CheckModifiable()
        {
            if (OpenTransaction == null)
                throw new InvalidOperationException("Modifying is forbidden because the document has no open transaction.");
        }

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue);

        /// <summary>
        /// Writes folder + name + ".ifc": a STEP file with the project and one proxy entity per
        /// element of the document, whose GlobalId is made from its element id.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            // FilterViewId and the options added through AddOption are ignored, and the method
            // always returns true. Revit's IFC export uses a filter view to limit the output to
            // what that view shows, and applies the options.
            var ifc = new StringBuilder();
            ifc.AppendLine("ISO-10303-21;");
            ifc.AppendLine("HEADER;");
            ifc.AppendLine($"FILE_NAME('{name}.ifc','',(''),(''),'','Revit stand-in','');");
            ifc.AppendLine($"FILE_SCHEMA(('{(options.FileVersion == IFCVersion.IFC2x3 ? "IFC2X3" : "IFC4")}'));");
            ifc.AppendLine("ENDSEC;");
            ifc.AppendLine("DATA;");
            ifc.AppendLine($"#1=IFCPROJECT('{0:D22}',$,'{Title}',$,$,$,$,$,$);");
            foreach (var element in Elements)
                ifc.AppendLine($"#{element.Id.IntegerValue + 1}=IFCBUILDINGELEMENTPROXY('{element.Id.IntegerValue:D22}',$,'{element.Name}',$,'{element.GetType().Name}',$,$,$,$);");
            ifc.AppendLine("ENDSEC;");
            ifc.AppendLine("END-ISO-10303-21;");
            File.WriteAllText(Path.Combine(folder, name + ".ifc"), ifc.ToString());
            return true;
        }
    }
}
