using Autodesk.Revit.UI;
using TorveNor.UI;

namespace TorveNor.Commands
{
    /// <summary>
    /// Sets the pulldown's label from a worker task: the worker sets MsgToDisplay (and
    /// ProgressPercent while a transfer runs), then raises MenuPanel.UpdateMenuPulldownButtonEvent.
    /// </summary>
    public class UpdateMenuPulldownButton : IExternalEventHandler
    {
        public static string MsgToDisplay = "";

        /// <summary>
        /// Null while no transfer is running; the label then shows the message alone.
        /// </summary>
        public static int? ProgressPercent = null;

        public static void DisablePercent()
        {
            ProgressPercent = null;
        }

        public void Execute(UIApplication app)
        {
            MenuPanel.DbMenu.ItemText = ProgressPercent.HasValue ? MsgToDisplay + " (" + ProgressPercent.Value + "%)" : MsgToDisplay;
        }

        public string GetName()
        {
            return "Update menu pulldown button";
        }
    }
}
