using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorveNor.Util;

namespace TorveNor.Commands
{
    /// <summary>
    /// Opens the service's page for buying UC in the default browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ReloadUC : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            DesktopShell.Open(Properties.Settings.Default.RendazoHost + "/reload_uc");
            return Result.Succeeded;
        }
    }
}
