using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorveNor.UI;

namespace TorveNor.Commands
{
    /// <summary>
    /// Shows the Options dialog; its OK saves the values to the credential store.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ShowDialogOptions : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var dialog = new DialogOptions();
            dialog.ShowDialog();
            return Result.Succeeded;
        }
    }
}
