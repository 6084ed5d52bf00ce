/*
 * Signs the user out by deleting the saved credential and clearing Main.UserConfigured, then
 * resets the ribbon to its unconnected look: both Connect labels, the Connect icon, Pre-Upload
 * disabled and Disconnect hidden.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorveNor.UI;
using TorveNor.Util;

namespace TorveNor.Commands
{
    /// <summary>
    /// Forgets the stored credential and brings the ribbon back to how DrawButtons leaves it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Disconnect : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CredentialManagement.Delete();
            Main.UserConfigured = false;

            MenuPanel.DbMenu.ItemText = "Connect";
            MenuPanel.PbConnectProcess.ItemText = "Connect";
            ButtonIcon.Set(MenuPanel.PbConnectProcess, ButtonIcon.GetEmbeddedBitmapSource(MenuPanel.PathIconConnect));
            // Pre-Upload stays disabled until UpdateConnectPushdownButton sets the label back to
            // "Process".
            MenuPanel.PbPreUpload.Enabled = false;
            MenuPanel.PbDisconnect.Visible = false;

            return Result.Succeeded;
        }
    }
}
