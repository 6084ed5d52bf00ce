using Autodesk.Revit.UI;
using TorveNor.UI;

namespace TorveNor.Commands
{
    /// <summary>
    /// Sets the Connect/Process button's label and its matching icon from a worker task. A run
    /// disables Pre-Upload, so it is enabled again when the label is back to "Process".
    /// </summary>
    public class UpdateConnectPushdownButton : IExternalEventHandler
    {
        public static string MsgToDisplay = "Connect";

        public void Execute(UIApplication app)
        {
            var pathIcon = MsgToDisplay == "Connect" ? MenuPanel.PathIconConnect
                : MsgToDisplay == "Cancel" ? MenuPanel.PathIconCancel
                : MenuPanel.PathIconProcess;
            MenuPanel.PbConnectProcess.ItemText = MsgToDisplay;
            ButtonIcon.Set(MenuPanel.PbConnectProcess, ButtonIcon.GetEmbeddedBitmapSource(pathIcon));
            if (MsgToDisplay == "Process")
            {
                MenuPanel.PbPreUpload.Enabled = true;
            }
        }

        public string GetName()
        {
            return "Update connect pushdown button";
        }
    }
}
