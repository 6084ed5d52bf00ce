using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorveNor.Util;

namespace TorveNor.Commands
{
    /// <summary>
    /// Opens the last processing's result in the service's viewer, in the default browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Viewer : IExternalCommand
    {
        /// <summary>
        /// Empty while there is no result to view; the Viewer button is enabled only when set.
        /// </summary>
        public static string UrlViewer = "";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            DesktopShell.Open(UrlViewer);
            return Result.Succeeded;
        }
    }
}
