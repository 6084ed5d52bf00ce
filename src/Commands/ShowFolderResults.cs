using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorveNor.Util;

namespace TorveNor.Commands
{
    /// <summary>
    /// Opens the output folder, where processings extract their results, in the file browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ShowFolderResults : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Created as the processing does, so the folder can be opened before any result.
            if (!Directory.Exists(Main.UserOutputFolder))
            {
                Directory.CreateDirectory(Main.UserOutputFolder);
            }
            DesktopShell.Open(Main.UserOutputFolder);
            return Result.Succeeded;
        }
    }
}
