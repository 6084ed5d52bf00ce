/*
 * Implements the Revit external command behind one ribbon button that connects, starts processing
 * or cancels, depending on the button text and on whether a background task is still running.
 * Connect checks the stored credentials through the HTTP SDK and switches the ribbon to its
 * connected state. ProcessOrUploadOnly gathers the .rcs files behind the document's point clouds,
 * hashes their headers and exports an IFC. It then starts a worker task that uploads only the
 * files the server does not report as known, starts a "bimaq" job, polls it, and downloads and
 * extracts the result before asking for the resulting .rcp to be loaded. The worker,
 * CancelProcessing and Execute share state through static members of Main (token source, task,
 * status string, request id) and through message fields and events on the UI helper classes. The
 * worker reports progress only by setting those fields and raising the MenuPanel events.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TorveNor.UI;
using TorveNor.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;
using File = System.IO.File;
using MessageBox = System.Windows.Forms.MessageBox;

namespace TorveNor.Commands
{
    /// <summary>
    /// Manual transaction mode lets the command open its own Transactions, as generateIFC does
    /// around the IFC export.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ConnectProcess : IExternalCommand
    {
        /// <summary>
        /// Revit lengths are in feet; this converts origins, basis vectors and scale to meters for
        /// the job description, e.g. an origin of (10, 0, 0) ft becomes (3.048, 0, 0).
        /// </summary>
        const double FOOT_TO_METER = 0.3048;
        /// <summary>
        /// Number of leading bytes of each .rcs file read into the buffer that GetHashSHA256 hashes
        /// to identify that file to the server.
        /// </summary>
        const int RCS_HEADER_SIZE = 301;
		/// <summary>
		/// Number of leading bytes of the exported IFC that are hashed to identify it to the
		/// server.
		/// </summary>
		const int IFC_HEADER_SIZE = 10240;
        /// <summary>
        /// Delay between job status polls, turned into milliseconds for WaitOne, so 10 gives 10000
        /// ms unless the token is signalled first.
        /// </summary>
        const int POLLING_SLEEP_SECONDS = 10;

        /// <summary>
        /// Modal error box with a single OK button; the caption defaults to empty.
        /// </summary>
        public static void DisplayErrorMessageBox(string msg, string caption="")
        {
            MessageBoxButtons messageBoxButtons = MessageBoxButtons.OK;
            MessageBoxIcon messageBoxIcon = MessageBoxIcon.Error;
            MessageBox.Show(msg, caption, messageBoxButtons, messageBoxIcon);
        }

        /// <summary>
        /// Called by the worker at each of its exits. It refreshes the UC count on the menu, puts
        /// the connect button back to "Process" through its event, and shows msg only when it is
        /// non-empty, so a call with no message just restores the idle menu.
        /// </summary>
        private static void ReinitializeMenuDisplayErrorMsg(CancellationToken ct, string msg="", string caption = "")
        {
            // Reinit GUI
            UpdatePulldownButton(ct, is_thread:true);

            UpdateConnectPushdownButton.MsgToDisplay = "Process";
            MenuPanel.UpdateConnectPushdownButtonEvent.Raise();

            if (msg != "")
            {
                DisplayErrorMessageBox(msg, caption);
            }
        }

        /// <summary>
        /// Checks the stored credentials with the server. contacted is true only when the reply is
        /// a JSON object whose result is "OK". ready also needs a UC_left key, whose integer value
        /// becomes uc; otherwise uc stays 0. For example, {"result":"OK"} yields (true, false, 0),
        /// and a non-object reply yields (false, false, 0).
        /// </summary>
        private static (bool contacted, bool ready, int uc) GetUCLeft(CancellationToken ct)
        {
            var ready = false;
            var uc = 0;
            var request = new NORM3DSDK_HTTPRequest();
            request.SetAuth(Main.UserEmail, Main.UserPassword);
            var response = request.CheckAuth(ct);
            var response_json = response as JsonObject;
            var contacted = response_json != null && response_json.ContainsKey("result") && (string)response_json["result"] == "OK";
            if (contacted && response_json.ContainsKey("UC_left")) {
                ready = true;
                uc = (int)response_json["UC_left"];
            }
            return (contacted, ready, uc);
        }

        /// <summary>
        /// Rebuilds the pulldown text from a fresh server check. Main.UserUCLeft is overwritten
        /// only when a count came back. Without one, the text is plain "Connected" and the stored
        /// count is kept. The percentage display is turned off before the event is raised, so the
        /// new text is not mixed with old progress.
        /// </summary>
        private static void UpdatePulldownButton(CancellationToken ct, bool is_thread = true)
        {
            var (contacted, ready, uc) = GetUCLeft(ct);
            if (contacted) {
                if (ready) {
                    Main.UserUCLeft = uc.ToString();
                }
            }
            var to_show = "Connected";
            if (ready)
            {
                to_show = "Connected" + "\nUC left: " + Main.UserUCLeft;
            }
            UpdateMenuPulldownButton.DisablePercent();
            UpdateMenuPulldownButton.MsgToDisplay = to_show;
            MenuPanel.UpdateMenuPulldownButtonEvent.Raise();
        }

        /// <summary>
        /// Reads at most szToRead bytes from the start of the file into a buffer of that size and
        /// hashes the whole buffer, so the result identifies a file by its header alone. The same
        /// value is later sent to CheckFile, used as the upload key and listed in the job
        /// description.
        /// </summary>
        private static string GetHashSHA256(string filename, int szToRead)
        {

            var buffer = new byte[szToRead];
            using (var fstream = new FileStream(
                filename,
                FileMode.Open,
                FileAccess.Read))
            {
                fstream.Read(buffer, 0, szToRead);

                return Hash.ComputeSha256Hex(buffer);
            }
        }

        /// <summary>
        /// Return a list of tuple :
        ///     (absolute_path_to_rcs_file, transform_to_apply, hash_rcs_header)
        /// </summary>
        private static List<(string, Transform, string)> GetRcsPathTransformHash(Document doc)
        {
            // Collects one entry per .rcs file; an .rcp contributes one entry per scan, all
            // sharing that instance's transform.
            var pathRcsTransformHash = new List<(string, Transform, string)>();

            // Every PointCloudInstance in the document is visited. Any instance that is skipped
            // below shows its own message box, if any, and the loop goes on with the rest.
            var collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(PointCloudInstance));

            foreach (var cloud in collector)
            {

                
                var point_cloud_instance = cloud as PointCloudInstance;
                var rcs_names = point_cloud_instance.GetScans();
                // Instances without scans are skipped here, which also keeps the rcs_names[0] used
                // in the error messages below in range.
                if (rcs_names.Count == 0)
                {
                    continue;
                }

                // The total transform places the cloud in project coordinates; it is later
                // converted to meters and sent with the hash.
                var transform = point_cloud_instance.GetTotalTransform();
                var elementTypeId = point_cloud_instance.GetTypeId();

                if (elementTypeId == ElementId.InvalidElementId)
                {
                    DisplayErrorMessageBox("ERROR: invalid element fetched after GetTypeId() on a PointCloudInstance instance for point cloud : " + rcs_names[0]);
                    continue;
                }
                
                var cloudType = doc.GetElement(elementTypeId) as PointCloudType;
                if (cloudType == null)
                {
                    DisplayErrorMessageBox("ERROR: unable to fetch PointCloudType instance for point cloud : " + rcs_names[0]);
                    continue;
                }
                
                // Only the "rcs" and "rcp" engines are accepted; any other engine shows a format
                // error and is skipped.
                if (cloudType.EngineIdentifier != "rcs" && cloudType.EngineIdentifier != "rcp")
                {
                    DisplayErrorMessageBox("ERROR: unsupported point cloud format type. Please make sure to use either RCP or RCS file format !", "Unsupported file format");
                    continue;
                }

                // A relative path is resolved against the application's point cloud root path with
                // a backslash between them, e.g. "scans\a.rcs" under root "D:\PC" becomes
                // "D:\PC\scans\a.rcs".
                var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(cloudType.GetPath());
                string full_path;
                if (Path.IsPathRooted(path))
                {
                    full_path = path;
                }
                else
                {
                    full_path = doc.Application.PointCloudsRootPath + "\\" + path;
                }

                var filenames = new List<string>();
                // An .rcs is used as is. An .rcp is expanded into its scans, which are looked up
                // in the "<name> Support" folder beside it.
                if(cloudType.EngineIdentifier == "rcs") {
                    filenames.Add(full_path);
                } else {
                    // RCP that come from BIMAQ processing are not containing .rcs input point cloud files, so we don't need to extract rcs list
                    if(IsRCPComeFromBIMAQ(full_path)) {
                        continue;
                    }

                    // The last four characters are dropped as the extension, e.g. "site.rcp" gives
                    // "site". A scan named "s1" then maps to "<parent>\site Support\s1.rcs".
                    var filename = Path.GetFileName(full_path);
                    // Removing root path to .rcp
                    var filename_prefix = filename.Substring(0, filename.Length - ".rcp".Length);
                    var standardised_folder = Directory.GetParent(full_path)?.ToString() + "\\" + filename_prefix + " Support\\";
                    for (int i_filename = 0; i_filename < rcs_names.Count; i_filename++)
                    {
                        var filename_abs = standardised_folder + rcs_names[i_filename] + ".rcs";
                        
                        filenames.Add(filename_abs);
                    }
                }

                // Hashing opens each file, so a missing .rcs throws FileNotFoundException out of
                // this method; ProcessOrUploadOnly catches it and names the file.
                for(int i_filename = 0;i_filename < filenames.Count;i_filename++) {
                    var filename_abs = filenames[i_filename];
                    var hash = GetHashSHA256(filename_abs, RCS_HEADER_SIZE);
                    pathRcsTransformHash.Add((filename_abs, transform, hash));
                }

            }
            return pathRcsTransformHash;
        }

        public void TryOpeningRCS(Document doc)
        {
            using (Transaction transaction = new Transaction(doc, "Import Point Cloud"))
            {
                var succeeded = false;
                try
                {
                    transaction.Start();

                     var path = @"C:\Users\user\Documents\data\coin_bimaq.rcs";

                    var type = PointCloudType.Create(doc, "rcs", path);

                    succeeded = PointCloudInstance.Create(doc, type.Id, Transform.Identity) != null;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (succeeded)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        MessageBox.Show("ERROR: unable to import Point Cloud result !");
                        transaction.RollBack();
                    }
                }
            }

        }

        // RCP that come from BIMAQ processing are not containing .rcs input point cloud files
        public static bool IsRCPComeFromBIMAQ(string rcpFullPath)
        {
            // Opens the .rcp as a zip archive and searches its metadata.xml text for a fixed path
            // marker. It returns false when the archive has no metadata.xml entry.
            var isBIMAQ = false;
            using(ZipArchive zip = System.IO.Compression.ZipFile.Open(rcpFullPath, ZipArchiveMode.Read)) {
                var entry = zip.GetEntry("metadata.xml");
                if(entry != null) {
                    var sr = new StreamReader(entry.Open());
                    isBIMAQ = sr.ReadToEnd().Contains("<Path Value=\"RENDAZO_BIMAQ:\\\\");
                    sr.Close();
                }
            }
            return isBIMAQ;
        }

        /// <summary>
        /// Runs from Execute when the button reads "Connect". If the options dialog is cancelled,
        /// UserConfigured stays false and the method returns Succeeded without contacting the
        /// server. Otherwise an authentication failure shows the server's msg, when present, and
        /// returns Failed. A reply without UC_left is also treated as Failed. On success the ribbon
        /// items are set directly here, whereas the worker thread goes through events.
        /// </summary>
        private Result Connect(ExternalCommandData commandData)
        {
            
            if (!Main.UserConfigured)
            {
                // Display GUI to set credential
                var dialog = new DialogOptions();
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    Main.UserConfigured = true;
                }
            }

            if (Main.UserConfigured) {

                var request = new NORM3DSDK_HTTPRequest();
                request.SetAuth(Main.UserEmail, Main.UserPassword);

                var response = request.CheckAuth(CancellationToken.None);
                var response_json = response as JsonObject;
                if(response_json == null || !response_json.ContainsKey("result") || (string)response_json["result"] != "OK") {

                    var err_msg = "ERROR: unable to authenticate to RENDAZO plateform.";
                    if(response_json != null && response_json.ContainsKey("msg")) {
                        err_msg += "\n" + response_json["msg"]?.ToString();
                    }
                    DisplayErrorMessageBox(err_msg, "Authentication error");
                    return Result.Failed;
                }
                

                if (!response_json.ContainsKey("UC_left")) {
                    MessageBox.Show("ERROR: Unexpected data received. Please make sure you have installed last version of the plugin.", "Malformed data");
                    return Result.Failed;
                }
                // The reply's UC count is stored as a string in Main, which the menu text is built
                // from here and in UpdatePulldownButton.
                var uc_left = (int)response_json["UC_left"];


                Main.UserUCLeft = uc_left.ToString();

                // Update gui
                MenuPanel.DbMenu.ItemText = "Connected" + "\nUC left: " + Main.UserUCLeft;
                MenuPanel.PbConnectProcess.ItemText = "Process";

                // The button becomes "Process", so the next click goes through Execute's
                // processing branch instead of Connect.
                ButtonIcon.Set(MenuPanel.PbConnectProcess, ButtonIcon.GetEmbeddedBitmapSource(MenuPanel.PathIconProcess));

                // The disconnect button is shown and pre-upload is enabled only after a successful
                // authentication.
                MenuPanel.PbDisconnect.Visible = true;

                MenuPanel.PbPreUpload.Enabled = true;

            }
            return Result.Succeeded;
        }

        private static void DisplayErrorMessageNeedUC()
        {
            DisplayErrorMessageBox("ERROR: No UC available to your account. Please reload UC by subscribe to a new plan.", "Reload UC need");
        }

        /// <summary>
        /// With performProcess false, no IFC is exported, no estimate is shown and no job is
        /// started; only the point cloud upload runs. The status starts as "UPLOADING".
        /// CancelProcessing asks for confirmation and cancels on the server only once the worker
        /// sets "IN_PROCESSING". Each early exit below shows a message, if any, and still returns
        /// Result.Succeeded.
        /// </summary>
        public static Result ProcessOrUploadOnly(ExternalCommandData commandData, bool performProcess = true)
        {

            Main.ProcessingStatus = "UPLOADING";

            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            // With no active document there is nothing to export or upload.
            if (uiDoc == null)
            {
                return Result.Succeeded;
            }

            var document = uiDoc.Document;

            var (contacted, ready, uc_left) = GetUCLeft(CancellationToken.None);

            if (!contacted) {
                DisplayErrorMessageBox("ERROR: unable to authenticate to RENDAZO plateform.", "Authentication error");
                return Result.Succeeded;
            }

            if (!ready) {
                DisplayErrorMessageBox("ERROR: Unexpected data received. Please make sure you have installed last version of the plugin.", "Malformed data");
                return Result.Succeeded;
            }

            // Zero or negative UC stops the run before any file is read or exported.
            if (uc_left <= 0)
            {
                DisplayErrorMessageNeedUC();
                return Result.Succeeded;
            }


            // Get filenames / transformations / hash of each point cloud of the current project
            
            List<(string, Transform, string)> pathRcsTransformHash;
            try
            {
                // Reading and hashing the linked files happens here, on the calling thread, before
                // the worker starts, so errors are reported before the menu switches to "Cancel".
                pathRcsTransformHash = GetRcsPathTransformHash(document);
            }
            catch (FileNotFoundException ex)
            {
                DisplayErrorMessageBox("Unable to find file '" + ex.FileName + "'.\n\nPlease check inputs of the Manage Links.","Input Point Cloud errors");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                DisplayErrorMessageBox("ERROR: Unable to list input point clouds.\n\n" + ex.ToString(), "Input Point Cloud errors");
                return Result.Succeeded;
            }

            if (pathRcsTransformHash.Count == 0)
            {
                DisplayErrorMessageBox("ERROR: no point cloud inserted. Please insert a point cloud into your project first, then launch BIMAQ.", "No Point Cloud found");
                return Result.Succeeded;
            }



            // Export IFC of the current project
            string ifcFullPath = "";
            // The IFC is exported only when processing; generateIFC signals failure with an empty
            // path.
            if (performProcess) {
                ifcFullPath = generateIFC(document);
                if (ifcFullPath == "")
                {
                    DisplayErrorMessageBox("ERROR: unable to export .IFC !", "Export IFC");
                    return Result.Succeeded;
                }
            }



            // Start processing in a new thread
            Main.CancellationTokenSource = new CancellationTokenSource();
			// A fresh token source per run is kept in Main so CancelProcessing can signal it.
			// Passing ct to Task.Run means the body never starts if the token is already
			// cancelled.
			var ct = Main.CancellationTokenSource.Token;
            Main.ProcessingTask = Task.Run(() =>
            {
                
                // Hide URL viewer menu
                Viewer.UrlViewer = "";
                // The viewer URL is cleared so the viewer button does not point at a previous
                // result while this run is in progress.
                MenuPanel.UpdateViewerPushdownButtonEvent.Raise();

                // Start SDK session
                var sdk = new NORM3DSDK_HTTPRequest();
                sdk.SetAuth(Main.UserEmail, Main.UserPassword);



                // Estimate UC if asked to do it
                if(performProcess && Main.UserDisplayEstimatorUC) {

                    UpdateMenuPulldownButton.MsgToDisplay = "Estimate UC\n...";
                    MenuPanel.UpdateMenuPulldownButtonEvent.Raise();

                    var response_uc = sdk.EstimateUC(ifcFullPath, ct);
                    ct.ThrowIfCancellationRequested();

                    var response_uc_json = response_uc as JsonObject;
                    var uc_cost = (new DialogCost(
                        response_uc_json != null && response_uc_json.ContainsKey("result") && (string)response_uc_json["result"] == "OK" && response_uc_json.ContainsKey("UC") ?
                            "The processing will cost you " + response_uc_json["UC"]?.ToString() + " UC."
                            : "Unable to compute the amount of UC."
                    ));
                    uc_cost.ShowDialog();

                    // The dialog's display choice is saved only when it differs from the current
                    // option, avoiding a needless write to credential storage.
                    if(uc_cost.GetDisplayEstimateUC() != Main.UserDisplayEstimatorUC) {
                        Main.UserDisplayEstimatorUC = uc_cost.GetDisplayEstimateUC();
                        Main.SaveToCredentialManagement();
                    }

                    // Declining the cost resets the menu and ends the worker before anything is
                    // uploaded.
                    if(!uc_cost.GetAcceptToContinue()) {
                        ReinitializeMenuDisplayErrorMsg(ct);
                        return;
                    }


                }


                // Check which input PC are themselves input of a processing already done (through their hashes though), so we can skip upload for them
                UpdateMenuPulldownButton.MsgToDisplay = "Checking inputs\n...";
                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();

                ct.ThrowIfCancellationRequested();

                // Holds indexes into pathRcsTransformHash of clouds the server did not confirm.
                // Any non-OK, missing or malformed CheckFile reply counts as unknown, so the file
                // is uploaded.
                var pcToUpload = new List<int>();
                for(int i = 0;i < pathRcsTransformHash.Count;i++) {
                    var hash = pathRcsTransformHash[i].Item3;
                    var response_file = sdk.CheckFile(hash, ct);
                    var response_file_json = response_file as JsonObject;
                    if(response_file_json == null || !response_file_json.ContainsKey("result") || (string)response_file_json["result"] != "OK") {
                        pcToUpload.Add(i);
                    }

                    ct.ThrowIfCancellationRequested();
                }

                // The IFC is counted as one more file when processing, so the counter always
                // includes it. The IFC is shown as file 1, so three clouds to upload give labels 1
                // / 4 through 4 / 4.
                var count_files_to_upload = pcToUpload.Count;
                if(performProcess) {
                    count_files_to_upload += 1;
                }




                string ifc_hash = "";
                // When processing, the count is at least 1, so the IFC is always hashed and
                // uploaded. In upload-only mode with every cloud already known, this whole block
                // is skipped.
                if(count_files_to_upload > 0) {


                    // Upload CP
                    UpdateMenuPulldownButton.MsgToDisplay = "Uploading" + "\n" + 1.ToString() + " / " + count_files_to_upload.ToString();
                    MenuPanel.UpdateMenuPulldownButtonEvent.Raise();

                    if(performProcess) {

                        // IFC hash
                        try
                        {
                            ifc_hash = GetHashSHA256(ifcFullPath, IFC_HEADER_SIZE);
                        } catch(Exception ex) {
                            var toDisplayErr = "ERROR: unable to compute hash of the digital model.\n\n" + ex.ToString();
                            ReinitializeMenuDisplayErrorMsg(ct, toDisplayErr, "Unable to get hash of the digital model");
                            return;
                        }

                        // Progress is 100 * sent / total rounded, e.g. 512 of 2048 bytes gives 25.
                        // The event is raised only when the percentage changes, so a large file
                        // triggers at most about a hundred menu refreshes.
                        var response_upload_file_ifc = sdk.UploadFile(ifc_hash, ifcFullPath, ct, (long nbBytesSent, long nbBytesToUpload) => {
                            var progressionPercent = Convert.ToInt32(100.0 * Convert.ToDouble(nbBytesSent) / Convert.ToDouble(nbBytesToUpload));
                            if(progressionPercent != UpdateMenuPulldownButton.ProgressPercent) {
                                UpdateMenuPulldownButton.ProgressPercent = progressionPercent;
                                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();
                            }
                        });

                        ct.ThrowIfCancellationRequested();
                        // After the transfer the percentage is turned off so the next status text
                        // shows without a stale value.
                        UpdateMenuPulldownButton.DisablePercent();

                        var response_upload_file_ifc_json = response_upload_file_ifc as JsonObject;
                        if(response_upload_file_ifc_json == null || !response_upload_file_ifc_json.ContainsKey("result") || (string)response_upload_file_ifc_json["result"] != "OK") {
                            var toDisplayErr = "ERROR: something wrong during uploading of the digital model.";
                            if(response_upload_file_ifc_json != null && response_upload_file_ifc_json.ContainsKey("msg")) {
                                toDisplayErr += "\n" + (string)response_upload_file_ifc_json["msg"];
                            }
                            ReinitializeMenuDisplayErrorMsg(ct, toDisplayErr, "Unable to upload");
                            return;
                        }
                    }

                    ct.ThrowIfCancellationRequested();

                    // Upload point cloud scanset files
                    var has_error_during_uploading = false;
                    string last_err_msg = "";
                    long totalUploadedBytes = 0;
                    // Uploads stop at the first failed file; its path and the server's msg, if
                    // any, are shown once after the loop.
                    for (int i = 0; i < pcToUpload.Count; i++)
                    {
                        var pc_index = pcToUpload[i];
                        // Cloud labels start after the IFC's slot when processing, e.g. the first
                        // cloud is 2 / n, and at 1 / n in upload-only mode.
                        var rcs_index = performProcess ? 2 + i : 1 + i;
                        UpdateMenuPulldownButton.MsgToDisplay = "Uploading" + "\n" + rcs_index.ToString() + " / " + count_files_to_upload.ToString();
                        MenuPanel.UpdateMenuPulldownButtonEvent.Raise();

                        (string absolutePath, Transform transform, string hash) = pathRcsTransformHash[pc_index];

                        var response_upload_file = sdk.UploadFile(hash, absolutePath, ct, (long nbBytesSent, long nbBytesToUpload) => {
                            var progressionPercent = Convert.ToInt32(100.0 * Convert.ToDouble(nbBytesSent) / Convert.ToDouble(nbBytesToUpload));
                            if (progressionPercent != UpdateMenuPulldownButton.ProgressPercent)
                            {
                                UpdateMenuPulldownButton.ProgressPercent = progressionPercent;
                                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();
                            }
                        });
                        ct.ThrowIfCancellationRequested();
                        UpdateMenuPulldownButton.DisablePercent();

                        var response_upload_file_json = response_upload_file as JsonObject;
                        if(response_upload_file_json == null || !response_upload_file_json.ContainsKey("result") || (string)response_upload_file_json["result"] != "OK") {
                            last_err_msg = "ERROR: something wrong happened during uploading of `" + absolutePath + "`";
                            if(response_upload_file_json != null && response_upload_file_json.ContainsKey("msg")) {
                                last_err_msg += "\n" + (string)response_upload_file_json["msg"];
                            }
                            has_error_during_uploading = true;
                            break;
                        }

                        totalUploadedBytes += new FileInfo(absolutePath).Length;
                    }
                    if(has_error_during_uploading) {
                        ReinitializeMenuDisplayErrorMsg(ct, last_err_msg, "Unable to upload");
                        return;
                    }
                }
				
				// Upload-only runs end here with the menu reset and no message.
				if(!performProcess)
                {
                    ReinitializeMenuDisplayErrorMsg(ct);
                    return;
                }

                // START PROCESSING
                UpdateMenuPulldownButton.MsgToDisplay = "Processing" + "\n" + "..." ;
                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();
                // Every cloud is described, including those skipped from upload, since the server
                // is expected to hold them under their hashes. hashArray lists the cloud hashes in
                // order and the IFC hash last.
                var hashArray = new JsonArray();
                var rcsSupportArray = new JsonArray();
                for (int i = 0; i < pathRcsTransformHash.Count; i++)
                {
                    (string absolutePath, Transform transform, string hash) = pathRcsTransformHash[i];
                    var filename = Path.GetFileName(absolutePath);

                    // The whole Revit transform, including its scale, is multiplied by the
                    // feet-to-meter factor before being written as origin, X/Y/Z basis arrays and
                    // scale.
                    var origin = FOOT_TO_METER * transform.Origin;
                    var basisX = FOOT_TO_METER * transform.BasisX;
                    var basisY = FOOT_TO_METER * transform.BasisY;
                    var basisZ = FOOT_TO_METER * transform.BasisZ;
                    var scale = FOOT_TO_METER * transform.Scale;

                    var obj = new JsonObject();
                    obj["filename"] = filename;
                    obj["transform"] = new JsonObject {
                        ["origin"] = new JsonArray { origin.X, origin.Y, origin.Z },
                        ["basis"] = new JsonObject {
                            ["X"] = new JsonArray { basisX.X, basisX.Y, basisX.Z },
                            ["Y"] = new JsonArray { basisY.X, basisY.Y, basisY.Z },
                            ["Z"] = new JsonArray { basisZ.X, basisZ.Y, basisZ.Z }
                        },
                        ["scale"] = scale
                    };
                    obj["hash"] = hash;
                    rcsSupportArray.Add(obj);
                    hashArray.Add(hash);
                }
                hashArray.Add(ifc_hash);

                var argument = new JsonObject() {
                    ["input_rcs"] = rcsSupportArray,
                    ["input_ifc"] = new JsonObject() {
                        ["hash"] = ifc_hash
                    }
                };

                var cfg = new JsonObject() {
                    ["hashes"] = hashArray,
                    ["args"] = argument,
                    ["service"] = "bimaq"
                };
                // The request id is cleared before the job request and set only from a valid
                // reply.
                Main.ProcessingRequestId = "";
                var response_start_job = sdk.Process(cfg, ct);
                ct.ThrowIfCancellationRequested();

                var response_start_job_json = response_start_job as JsonObject;
                // A start counts only with result "OK" and a non-empty processing_request_id. The
                // menu is reset first, then "NO_MORE_UC" gets the UC reload message and any other
                // reply is shown as raw JSON.
                if(response_start_job_json == null || !response_start_job_json.ContainsKey("result") || (string)response_start_job_json["result"] != "OK" || !(response_start_job_json.ContainsKey("processing_request_id") && ((string)response_start_job_json["processing_request_id"]).Length > 0)) {
                    ReinitializeMenuDisplayErrorMsg(ct);
                    if (response_start_job_json != null && response_start_job_json.ContainsKey("result") && (string)response_start_job_json["result"] == "NO_MORE_UC")
                    {
                        DisplayErrorMessageNeedUC();
                        return;
                    }
                    DisplayErrorMessageBox("ERROR: something wrong happened during the starting of the processing. Please contact RENDAZO team support at support@vendor.example.\n\nData related to the error:\n" + response_start_job?.ToJsonString(), "Unable to start processing");
                    return;
                }
                Main.ProcessingRequestId = (string)response_start_job_json["processing_request_id"];



                // From here on a cancel asks for confirmation and also cancels the job on the
                // server.
                Main.ProcessingStatus = "IN_PROCESSING";

                // Wait end of job
                ct.ThrowIfCancellationRequested();
                var resultPCURL = "";
                var status = "";
                var viewerURL = "";
                // Each poll keeps the latest url_viewer and url_result_pc from any reply, even a
                // non-OK one. The loop ends only on one of the four terminal statuses; other
                // statuses and failed or malformed replies just lead to another poll.
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    var response_check_job = sdk.CheckResult(Main.ProcessingRequestId, ct);
                    ct.ThrowIfCancellationRequested();

                    var response_check_job_json = response_check_job as JsonObject;

                    if (response_check_job_json != null && response_check_job_json.ContainsKey("url_viewer"))
                    {
                        viewerURL = (string)response_check_job_json["url_viewer"];
                    }
                    if (response_check_job_json != null && response_check_job_json.ContainsKey("url_result_pc"))
                    {
                        resultPCURL = (string)response_check_job_json["url_result_pc"];
                    }

                    if (response_check_job_json != null && response_check_job_json.ContainsKey("result") && (string)response_check_job_json["result"] == "OK" && response_check_job_json.ContainsKey("status")) {
                        status = (string)response_check_job_json["status"];
                        if (status == "NOT_FOUND" || status == "CANCELED" || status == "FAILED" || status == "COMPLETED")
                        {
                            break;
                        }
                    }

                    // A step such as "3/7" is shown as "Processing\n3 / 7"; any step without
                    // exactly one slash is ignored.
                    if (response_check_job_json != null && response_check_job_json.ContainsKey("step") && ((string)response_check_job_json["step"]) != "")
                    {
                        var parts = ((string)response_check_job_json["step"]).Split('/');
                        if(parts.Length == 2) {
                            var to_display = parts[0] + " / " + parts[1];
                            if (MenuPanel.DbMenu.ItemText != to_display)
                            {
                                UpdateMenuPulldownButton.MsgToDisplay = "Processing" + "\n" + to_display;
                                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();
                            }
                        }
                    }


                    ct.WaitHandle.WaitOne(POLLING_SLEEP_SECONDS * 1000);  // Attend que CancellationToken signalé ou délai expiré
                }
                // A cancel during the wait makes WaitOne return early, and this throw ends the
                // worker before any result is handled.
                ct.ThrowIfCancellationRequested();

                // A server-side cancellation ends the worker without a message or menu reset.
                if(status == "CANCELED") {
                    return;
                }

                if(status == "FAILED") {
                    var err_msg = "The processing has ended with failure. Please contact RENDAZO team support at support@vendor.example.\n\nProcessing request id is " + Main.ProcessingRequestId;
                    ReinitializeMenuDisplayErrorMsg(ct, err_msg, "End of processing");
                    return;
                }

                if(status == "NOT_FOUND") {
                    var err_msg = "ERROR: something wrong happened and the processing has not be found. Please contact RENDAZO team support at support@vendor.example.\n\nProcessing request id is " + Main.ProcessingRequestId;
                    ReinitializeMenuDisplayErrorMsg(ct, err_msg, "Unable to find processing");
                    return;
                }

                // COMPLETED without a result URL is reported like an unknown status, with the
                // request id, URL and status in the message.
                if(status != "COMPLETED" || resultPCURL == "") {
                    var err_msg = "ERROR: something wrong happened with processing. Please contact RENDAZO team support at support@vendor.example.\n\nProcessing request id is " + Main.ProcessingRequestId + "\nurl_result_pc:" + resultPCURL + "\nStatus:" + status;
                    ReinitializeMenuDisplayErrorMsg(ct, err_msg, "Unable to find processing");
                    return;
                }

                Main.ProcessingStatus = "COMPLETED";


                // Set viewer URL
                Viewer.UrlViewer = viewerURL;
                MenuPanel.UpdateViewerPushdownButtonEvent.Raise();


                // Download result
                UpdateMenuPulldownButton.MsgToDisplay = "Downloading\nResult";
                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();

                // Create output folder if not exists
                var out_rcp_folder = Main.UserOutputFolder;
                // The configured output folder is created if needed, and each run gets its own
                // subfolder named from the current local time.
                if (!Directory.Exists(out_rcp_folder))
                {
                    Directory.CreateDirectory(out_rcp_folder);
                }
                
                // Add or not trailing separator
                var full_extracted_rcp_folder = out_rcp_folder;
                if (!full_extracted_rcp_folder.EndsWith("\\"))
                {
                    full_extracted_rcp_folder += "\\";
                }

                // Create output directory
                var now = DateTime.Now;
                full_extracted_rcp_folder += now.ToString("yyyy_MM_dd__HH_mm_ss");
                // If that name is taken, suffixes _0, _1 and so on are tried; with "<time>" and
                // "<time>_0" present, "<time>_1" is used.
                if (Directory.Exists(full_extracted_rcp_folder))
                {
                    var cnt = 0;
                    while(true)
                    {
                        var _full_extracted_rcp_folder = full_extracted_rcp_folder + "_" + cnt.ToString();
                        if(!Directory.Exists(_full_extracted_rcp_folder))
                        {
                            full_extracted_rcp_folder = _full_extracted_rcp_folder;
                            break;
                        }
                        cnt++;
                    }
                }
                Directory.CreateDirectory(full_extracted_rcp_folder);

                // The archive is downloaded into the new run folder, extracted beside itself, then
                // deleted, so only the extracted result remains.
                var zipFullPath = full_extracted_rcp_folder + "\\" + "out.zip";

                var response_download = sdk.DownloadFile(resultPCURL, zipFullPath, ct, (long nbBytesSent, long nbBytesToDownload) => {
                    var progressionPercent = Convert.ToInt32(100.0 * Convert.ToDouble(nbBytesSent) / Convert.ToDouble(nbBytesToDownload));
                    if (progressionPercent != UpdateMenuPulldownButton.ProgressPercent)
                    {
                        UpdateMenuPulldownButton.ProgressPercent = progressionPercent;
                        MenuPanel.UpdateMenuPulldownButtonEvent.Raise();
                    }
                });
                ct.ThrowIfCancellationRequested();
                UpdateMenuPulldownButton.DisablePercent();

                var response_download_json = response_download as JsonObject;
                if(response_download_json == null || !response_download_json.ContainsKey("result") || (string)response_download_json["result"] != "OK") {
                    var toDisplayErr = "ERROR: something wrong happened during the download of result.";
                    if (response_download_json.ContainsKey("msg"))
                    {
                        toDisplayErr += "\n" + (string)response_download_json["msg"];
                    }
                    ReinitializeMenuDisplayErrorMsg(ct, toDisplayErr, "Unable to download");
                    return;
                }



                // Extract to folder
                ct.ThrowIfCancellationRequested();

                UpdateMenuPulldownButton.MsgToDisplay = "Loading\nResult";
                MenuPanel.UpdateMenuPulldownButtonEvent.Raise();

                System.IO.Compression.ZipFile.ExtractToDirectory(zipFullPath, full_extracted_rcp_folder);
                File.Delete(zipFullPath);



                // Load RCP
                ct.ThrowIfCancellationRequested();

                // All subfolders are searched; when several .rcp files exist, only the first one
                // enumerated is loaded.
                var toRcp = Directory.EnumerateFiles(full_extracted_rcp_folder, "*.rcp", SearchOption.AllDirectories);
                if(toRcp.Count() == 0) {
                    // If there is no rcp in that folder, it means there was not point cloud inside the provided point clouds
                    var err_msg = "ERROR: unable to load .rcp to load from the result. Please contact RENDAZO team support at support@vendor.example.\n\nProcessing request id is " + Main.ProcessingRequestId;
                    ReinitializeMenuDisplayErrorMsg(ct, err_msg, "Unable to download");
                    return;
                }


                // Loading happens in the LoadRCPEvent handler, not on this worker thread, so the
                // file name and document are stored in LoadRCP before the event is raised.
                LoadRCP.RcpFilenameToLoad = toRcp.First();
                LoadRCP.DocToUse = document;
                MenuPanel.LoadRCPEvent.Raise();

                ct.ThrowIfCancellationRequested();

                // A successful run ends by restoring the idle menu with a fresh UC count.
                ReinitializeMenuDisplayErrorMsg(ct);

            }, ct);
            // An exception inside the worker would end it silently, with the menu left on its
            // progress: it is shown and the menu reset.
            Main.ProcessingTask.ContinueWith(task => ReinitializeMenuDisplayErrorMsg(ct, "ERROR: something wrong happened during the processing.\n\n" + task.Exception.InnerException.ToString(), "Processing error"), TaskContinuationOptions.OnlyOnFaulted);


            // With the task started, the button turns to "Cancel"; Execute sees the running task
            // and routes the next click to CancelProcessing.
            MenuPanel.PbConnectProcess.ItemText = "Cancel";
            ButtonIcon.Set(MenuPanel.PbConnectProcess, ButtonIcon.GetEmbeddedBitmapSource(MenuPanel.PathIconCancel));
            MenuPanel.PbPreUpload.Enabled = false;

            return Result.Succeeded;
        }

        /// <summary>
        /// Exports the document to an IFC4 Reference View file in the system temp folder, filtered
        /// on the active view. The transaction is always rolled back in finally, so the export
        /// leaves the document unchanged. An empty string is returned when the export reports false
        /// or throws.
        /// </summary>
        private static string generateIFC(Document document)
        {
            var fullPathFile = "";
            using (Transaction transaction = new Transaction(document, "Export IFC"))
            {
                try
                {
                    transaction.Start();
                    FailureHandlingOptions failOpt = transaction.GetFailureHandlingOptions();
                    failOpt.SetClearAfterRollback(false);
                    transaction.SetFailureHandlingOptions(failOpt);

                    var folderpath = Path.GetTempPath();
                    var subdir = "out";

                    var exportIfcOptions = new IFCExportOptions();
                    exportIfcOptions.FileVersion = IFCVersion.IFC4RV;
                    exportIfcOptions.FilterViewId = document.ActiveView.Id;
                    // Configure the IFC export options
                    exportIfcOptions.AddOption("UseActiveViewGeometry", "true");  // Include 3D geometry
                    exportIfcOptions.AddOption("ExportLinkedFiles", "false"); // Do not export linked Revit models
                    exportIfcOptions.AddOption("ExportSolidModelRep", "true"); // Export solid model representation
                    exportIfcOptions.AddOption("IncludeSiteElevation", "true"); // Export site, north position
                    exportIfcOptions.AddOption("StoreIFCGUID", "true"); // Export element GUID
                    exportIfcOptions.AddOption("VisibleElementsOfCurrentView", "false"); // Do not restrict export to visible elements
                    exportIfcOptions.AddOption("ExportRoomsInView", "false"); // Do not export rooms in view
                    exportIfcOptions.AddOption("SitePlacement", "3"); // Export all local placements in the most detailed way
                    
                    if (!document.Export(folderpath, subdir, exportIfcOptions))
                    {
                        MessageBox.Show("ERROR: unable to export .ifc !");
                        return "";
                    }
                    // Path.GetTempPath ends with a separator, so the result is "<temp>\out.ifc";
                    // every run writes this same file.
                    fullPathFile = folderpath + subdir + ".ifc";

                }
                catch(Exception)
                {
                    fullPathFile = "";
                }
                finally
                {
                    transaction.RollBack();
                }
            }
            return fullPathFile;
        }


        /// <summary>
        /// With no token source there is no run to cancel. During server processing, the user may
        /// choose to keep going, in which case nothing changes.
        /// </summary>
        public static Result CancelProcessing(ExternalCommandData commandData)
        {
            if (Main.CancellationTokenSource == null)
            {
                return Result.Succeeded;
            }

            if (Main.ProcessingStatus == "IN_PROCESSING")
            {
                // Ask confirmation to user
                var dialog_confirmation_cancel = new DialogCancelProcessing();
                dialog_confirmation_cancel.ShowDialog();
                if(dialog_confirmation_cancel.getWantToContinueProcessing())
                {
                    return Result.Succeeded;
                }
            }

            MenuPanel.DbMenu.ItemText = "Cancelling" + "\n" + "...";
            ButtonIcon.Set(MenuPanel.PbConnectProcess, ButtonIcon.GetEmbeddedBitmapSource(MenuPanel.PathIconProcess));

            // The token is signalled first so the worker stops at its next check, whatever stage
            // it is in.
            Main.CancellationTokenSource.Cancel();

            // If already in processing, cancel processing on the SDK side too
            if (Main.ProcessingStatus == "IN_PROCESSING")
            {
                var sdk = new NORM3DSDK_HTTPRequest();
                sdk.SetAuth(Main.UserEmail, Main.UserPassword);

                // CancellationToken.None is used because the run's token is already cancelled and
                // would abort this request too. If the server does not confirm, an error is shown
                // and the method returns before the cleanup task and the menu reset below.
                var response_cancel = sdk.CancelProcessing(Main.ProcessingRequestId, CancellationToken.None);
                var response_cancel_json = response_cancel as JsonObject;
                
                if (response_cancel_json == null || !response_cancel_json.ContainsKey("result") || (string)response_cancel_json["result"] != "OK") {
					var err = "Something happened during the cancelling of the processing.";
					if (response_cancel_json != null && response_cancel_json.ContainsKey("msg"))
					{
						err += "\n" + response_cancel_json["msg"]?.ToString();
					}
					DisplayErrorMessageBox(err, "Canncelling of the Processing");
					return Result.Succeeded;
                }

            }

            // Wait that all your cancellations are over
            Task.Run(async () =>
            {
                try
                {
                    // Await job canceling in case processing is still in process
                    await Main.ProcessingTask;
                }
                catch (OperationCanceledException)
                {
                    // Ignore cancelling error
                }
                finally
                {
                    // Your cleaning
                    if (Main.CancellationTokenSource != null)
                    {
                        Main.CancellationTokenSource.Dispose();
                    }
                    Main.CancellationTokenSource = null;
                }
            });


            // The status is set at once, without waiting for the worker to finish.
            Main.ProcessingStatus = "COMPLETED";


            // Hide URL viewer menu
            Viewer.UrlViewer = "";
            MenuPanel.UpdateViewerPushdownButtonEvent.Raise();

            UpdateConnectPushdownButton.MsgToDisplay = "Process";
            MenuPanel.UpdateConnectPushdownButtonEvent.Raise();
            // The UC count is refreshed synchronously on the calling thread before returning.
            UpdatePulldownButton(CancellationToken.None, is_thread:false);



            return Result.Succeeded;
        }

        /// <summary>
        /// Routes on the button text: "Connect" authenticates. Any other text starts processing
        /// when no earlier task exists or it has completed, and cancels otherwise.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            

            if (MenuPanel.PbConnectProcess.ItemText == "Connect")
            {
                return Connect(commandData);
            } else
            {
                // Process only if any previous processing/upload_after are not running
                if(!(Main.ProcessingTask != null && !Main.ProcessingTask.IsCompleted)) {
                    return ProcessOrUploadOnly(commandData, performProcess:true);
                } else {
                    return CancelProcessing(commandData);
                }
            }

        }

    }
}
