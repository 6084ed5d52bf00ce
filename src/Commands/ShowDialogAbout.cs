/*
 * Shows an information box with the add-in assembly's name and version, read by reflection.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TorveNor.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ShowDialogAbout : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // GetExecutingAssembly returns this add-in's DLL, not Revit's, so the version shown is
            // the add-in's.
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            MessageBox.Show(assemblyName.Name + "\nVersion " + assemblyName.Version, "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Result.Succeeded;
        }
    }
}
