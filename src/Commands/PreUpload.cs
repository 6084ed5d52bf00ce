using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TorveNor.Commands
{
    /// <summary>
    /// Uploads the point clouds that the service does not hold yet, without starting a processing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PreUpload : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return ConnectProcess.ProcessOrUploadOnly(commandData, performProcess: false);
        }
    }
}
