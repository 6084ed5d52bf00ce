using Autodesk.Revit.UI;
using TorveNor.UI;

namespace TorveNor.Commands
{
    /// <summary>
    /// Enables the Viewer button exactly while a viewer URL is set.
    /// </summary>
    public class UpdateViewerPushdownButton : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            MenuPanel.PbViewer.Enabled = Viewer.UrlViewer != "";
        }

        public string GetName()
        {
            return "Update viewer pushdown button";
        }
    }
}
