/*
 * Imports one .rcp file into a Revit document as a point cloud. Execute reads the two static
 * fields, so they must be set before the event runs. Inside one transaction it creates a point
 * cloud type from the file and then places an instance of it, committing only when that instance
 * exists.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MessageBox = System.Windows.Forms.MessageBox;

namespace TorveNor.Commands
{
    /// <summary>
    /// Loads the processing's result into the document on Revit's thread, since the worker that
    /// downloads it may not change the document.
    /// </summary>
    public class LoadRCP : IExternalEventHandler
    {
        public static string RcpFilenameToLoad = "";
        public static Document DocToUse = null;

        public void Execute(UIApplication app)
        {
            using (Transaction transaction = new Transaction(DocToUse, "Import Point Cloud"))
            {
                var succeeded = false;
                var error = "";
                try
                {
                    transaction.Start();

                    var type = PointCloudType.Create(DocToUse, "rcp", RcpFilenameToLoad);

                    // Transform.Identity places the cloud at the file's own coordinates, with no
                    // shift or rotation.
                    succeeded = PointCloudInstance.Create(DocToUse, type.Id, Transform.Identity) != null;
                }
                catch (Exception ex)
                {
                    error = "\n\n" + ex.Message;
                }
                finally
                {
                    // An exception or a null instance leaves succeeded false. The import is then
                    // rolled back, and the message adds the exception text when there was one.
                    if (succeeded)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        MessageBox.Show("ERROR: unable to import Point Cloud result !" + error);
                        transaction.RollBack();
                    }
                }
            }
        }

        public string GetName()
        {
            return "Load RCP";
        }
    }
}
