using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorveNor.Commands;
using TorveNor.UI;
using TorveNor.Util;
using Xunit;

namespace TorveNor.Tests
{
    public class ProcessingTests
    {
        /// <summary>
        /// Hashes only the first 301 bytes of a scan file, the value the service's requests and
        /// uploads are compared with; a shorter file leaves the rest of the buffer as zeros.
        /// </summary>
        private static string Hash(string file)
        {
            var header = new byte[301];
            using (var stream = File.OpenRead(file))
                stream.Read(header, 0, header.Length);
            return TorveNor.Util.Hash.ComputeSha256Hex(header);
        }

        /// <summary>
        /// The single panel holds one item, a pulldown button, whose ItemText is the status line
        /// the assertions read, such as Connected followed by the UC left.
        /// </summary>
        private static string Label(RevitStandIn.Host host) => ((PulldownButton)host.Items(host.Panels.Single()).Single()).ItemText;

        [Fact]
        public void ConnectShowsTheUCLeftAndOffersProcessing()
        {
            using (var revit = new Revit())
            {
                // Seven UC credited before connecting must appear on the pulldown label, and the
                // same button then turns from Connect to Process.
                revit.StartService().CreditUC(Revit.Email, 7);
                revit.StoreAccount();
                var host = revit.Start();

                Assert.Equal(Result.Succeeded, host.Click("ConnectProcess"));

                Assert.Equal("Connected\nUC left: 7", Label(host));
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);
                Assert.True(host.Button("Disconnect").Visible);
                Assert.True(host.Button("Pre-Upload").Enabled);
            }
        }

        [Fact]
        public void ConnectWithAWrongPasswordShowsTheServiceMessage()
        {
            using (var revit = new Revit())
            {
                revit.StartService();
                // Stores the known email with a password the service rejects and empty settings,
                // so connecting returns Result.Failed and the button keeps its Connect text.
                CredentialManagement.Save(Revit.Email, "wrong", "{}");
                var host = revit.Start();

                Assert.Equal(Result.Failed, host.Click("ConnectProcess"));

                Assert.Contains("Wrong email or password.", revit.Dialogs.Seen.Single());
                Assert.Equal("Connect", host.Button("ConnectProcess").ItemText);
            }
        }

        [Fact]
        public void DisconnectForgetsTheAccountAndResetsTheRibbon()
        {
            using (var revit = new Revit())
            {
                revit.StartService();
                revit.StoreAccount();
                var host = revit.Start();
                host.Click("ConnectProcess");

                // Disconnect comes after a successful connect and must remove the stored
                // credentials as well as restore the unconnected ribbon.
                host.Click("Disconnect");

                Assert.Null(CredentialManagement.Load());
                Assert.False(Main.UserConfigured);
                Assert.Equal(("Connect", "Connect"), (Label(host), host.Button("ConnectProcess").ItemText));
                Assert.False(host.Button("Pre-Upload").Enabled);
                Assert.False(host.Button("Disconnect").Visible);
            }
        }

        [Fact]
        public void ProcessUploadsPollsDownloadsAndLoadsTheResult()
        {
            using (var revit = new Revit())
            {
                var service = revit.StartService(steps: 1);
                service.CreditUC(Revit.Email, 50);
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds());
                host.PointClouds.First().GetTotalTransform().Origin = new XYZ(10, 0, 0);
                revit.Dialogs.Answer<DialogCost>(dialog => Dialogs.Click(dialog, "bContinue"));
                host.Click("ConnectProcess");

                host.Click("ConnectProcess");
                // The click returns while the work runs in the background, so the button already
                // reads Cancel here; WaitForTask then waits for the work.
                Assert.Equal("Cancel", host.Button("ConnectProcess").ItemText);
                revit.WaitForTask();

                // Six entities in the IFC: the project, the view, two point cloud types and instances.
                Assert.Contains("The processing will cost you 6 UC.", revit.Dialogs.Seen.Single());
                var request = service.ProcessRequests.Single();
                var scans = request["args"]["input_rcs"].AsArray();
                Assert.Equal(new[] { Hash(Path.Combine(revit.Folder, "scan_a.rcs")), Hash(Path.Combine(revit.Folder, "site Support/s1.rcs")), Hash(Path.Combine(revit.Folder, "site Support/s2.rcs")) },
                    scans.Select(s => (string)s["hash"]));
                // The request's hashes are the scan hashes in order followed by the IFC's hash:
                // four entries for these three scans.
                Assert.Equal(scans.Select(s => (string)s["hash"]).Append((string)request["args"]["input_ifc"]["hash"]), request["hashes"].AsArray().Select(h => (string)h));
                var transform = scans[0]["transform"];
                // Lengths go from Revit's feet to metres by 0.3048. The origin 10 becomes 3.048,
                // and each unit basis X component and the scale become 0.3048.
                Assert.Equal(new[] { 3.048, 0, 0, 0.3048, 0, 0, 0.3048 }, new[] { transform["origin"][0], transform["origin"][1], transform["origin"][2],
                    transform["basis"]["X"][0], transform["basis"]["Y"][0], transform["basis"]["Z"][0], transform["scale"] }.Select(v => (double)v));

                var result = Directory.GetFiles(Path.Combine(revit.Folder, "results"), "*.rcp", SearchOption.AllDirectories).Single();
                var loaded = host.PointClouds.Last();
                Assert.Equal(result, ModelPathUtils.ConvertModelPathToUserVisiblePath(((PointCloudType)host.Document.GetElement(loaded.GetTypeId())).GetPath()).Replace('\\', '/'));
                // The loaded result lists the three input scans, each with a _bimaq suffix.
                Assert.Equal(new[] { "scan_a_bimaq", "s1_bimaq", "s2_bimaq" }, loaded.GetScans());
                // The 50 credited, less the 6 UC of the estimate, leaves 44.
                Assert.Equal(("Connected\nUC left: 44", "Process"), (Label(host), host.Button("ConnectProcess").ItemText));
                Assert.True(host.Button("Viewer").Enabled);

                var opened = revit.RecordOpened();
                host.Click("Viewer");
                Revit.WaitUntil(() => File.Exists(opened));
                Assert.Equal(Viewer.UrlViewer, File.ReadAllText(opened));
                Assert.StartsWith(Properties.Settings.Default.RendazoHost + "/viewer/", Viewer.UrlViewer);

                // The loaded result is no input of the next processing.
                host.Click("ConnectProcess");
                revit.WaitForTask();
                // Three scans as before, not the six that adding the result's own three scans
                // would give.
                Assert.Equal(3, service.ProcessRequests[1]["args"]["input_rcs"].AsArray().Count);
            }
        }

        [Fact]
        public void DecliningTheEstimateUploadsNothingAndKeepsTheCheckBoxChoice()
        {
            using (var revit = new Revit())
            {
                var service = revit.StartService();
                service.CreditUC(Revit.Email, 50);
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds());
                revit.Dialogs.Answer<DialogCost>(dialog =>
                {
                    ((System.Windows.Forms.CheckBox)Dialogs.Find(dialog, "cbDisplayEstimatorUC")).Checked = false;
                    Dialogs.Click(dialog, "bCancel");
                });
                host.Click("ConnectProcess");

                host.Click("ConnectProcess");
                revit.WaitForTask();

                // Nothing reaches the service, yet the cleared check box is kept: after a new
                // Start, UserDisplayEstimatorUC reads false.
                Assert.Empty(service.UploadedHashes);
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);
                revit.Start();
                Assert.False(Main.UserDisplayEstimatorUC);
            }
        }

        [Fact]
        public void AResultThatCannotBeLoadedIsReportedAndLeavesTheDocument()
        {
            using (var revit = new Revit())
            {
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds());
                var notAZip = Path.Combine(revit.Folder, "scan_a.rcs");

                LoadRCP.RcpFilenameToLoad = notAZip;
                LoadRCP.DocToUse = host.Document;
                MenuPanel.LoadRCPEvent.Raise();
                host.Idle();

                Assert.Contains("unable to import Point Cloud result", revit.Dialogs.Seen.Single());
                Assert.Equal(2, host.PointClouds.Count());
            }
        }

        [Fact]
        public void ProcessStopsAtTheUCMessageWithoutEnoughUC()
        {
            using (var revit = new Revit())
            {
                var service = revit.StartService();
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds());
                revit.Dialogs.Answer<DialogCost>(dialog => Dialogs.Click(dialog, "bContinue"));
                host.Click("ConnectProcess");

                // No UC at all: stopped before anything is exported.
                host.Click("ConnectProcess");
                // A null ProcessingTask shows the check stopped the click itself and no background
                // task was started.
                Assert.Null(Main.ProcessingTask);
                Assert.Contains("No UC available", revit.Dialogs.Seen.Single());

                // Fewer UC than the estimate: the service refuses to start.
                service.CreditUC(Revit.Email, 1);
                host.Click("ConnectProcess");
                revit.WaitForTask();
                Assert.Contains("No UC available", revit.Dialogs.Seen.Last());
                // No process request reached the service, and the single UC credited is still
                // shown.
                Assert.Empty(service.ProcessRequests);
                Assert.Equal(("Connected\nUC left: 1", "Process"), (Label(host), host.Button("ConnectProcess").ItemText));
            }
        }

        [Fact]
        public void FailedProcessingShowsItsMessageAndResetsTheMenu()
        {
            using (var revit = new Revit())
            {
                revit.StartService().CreditUC(Revit.Email, 50);
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds(scanLength: 0));
                revit.Dialogs.Answer<DialogCost>(dialog => Dialogs.Click(dialog, "bContinue"));
                host.Click("ConnectProcess");

                host.Click("ConnectProcess");
                revit.WaitForTask();

                // Zero-length scans end the processing in failure. The menu returns to Process
                // with Pre-Upload enabled and Viewer still disabled, as no result was loaded.
                Assert.Contains("The processing has ended with failure", revit.Dialogs.Seen.Last());
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);
                Assert.True(host.Button("Pre-Upload").Enabled);
                Assert.False(host.Button("Viewer").Enabled);
            }
        }

        [Fact]
        public void AFaultInTheWorkerIsShownAndResetsTheMenu()
        {
            using (var revit = new Revit())
            {
                revit.StartService().CreditUC(Revit.Email, 50);
                revit.StoreAccount();
                // The output folder can't be made: a file holds its name.
                File.WriteAllText(Path.Combine(revit.Folder, "results"), "");
                var host = revit.Start(revit.MakePointClouds());
                revit.Dialogs.Answer<DialogCost>(dialog => Dialogs.Click(dialog, "bContinue"));
                host.Click("ConnectProcess");

                host.Click("ConnectProcess");
                // The two dialogs are the answered cost question and the error report. Idle then
                // runs the raised external events before the ribbon is checked.
                Revit.WaitUntil(() => revit.Dialogs.Seen.Count == 2);
                host.Idle();

                Assert.Contains("IOException", revit.Dialogs.Seen.Last());
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);
                Assert.True(host.Button("Pre-Upload").Enabled);
            }
        }

        [Fact]
        public void RepliesThatAreNoJsonObjectStopTheUploadOrArePolledAgain()
        {
            using (var revit = new Revit())
            {
                revit.StartService().CreditUC(Revit.Email, 50);
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds());
                revit.Dialogs.Answer<DialogCost>(dialog => Dialogs.Click(dialog, "bContinue"));
                host.Click("ConnectProcess");

                // The IFC is the first upload of a processing.
                revit.GarbleNext("/upload");
                host.Click("ConnectProcess");
                revit.WaitForTask();
                // The garbled reply to the IFC upload stops the processing with the digital-model
                // message and puts the button back to Process.
                Assert.Contains("something wrong during uploading of the digital model", revit.Dialogs.Seen.Last());
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);

                revit.GarbleNext("/upload");
                // Pre-Upload uploads scans, so the next garbled upload reply gives the per-file
                // upload message and leaves Pre-Upload enabled.
                host.Click("Pre-Upload");
                revit.WaitForTask();
                Assert.Contains("something wrong happened during uploading of `", revit.Dialogs.Seen.Last());
                Assert.True(host.Button("Pre-Upload").Enabled);

                revit.GarbleNext("/check_result");
                host.Click("ConnectProcess");
                revit.WaitForTask();
                // A garbled /check_result reply is polled again rather than ending the processing.
                // The result is loaded: 2 linked clouds plus 1 gives 3.
                Assert.Equal(3, host.PointClouds.Count());
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);
            }
        }

        [Fact]
        public void PreUploadSendsOnlyWhatTheServiceLacksAndStartsNothing()
        {
            using (var revit = new Revit())
            {
                var service = revit.StartService();
                service.CreditUC(Revit.Email, 1);
                revit.StoreAccount();
                var clouds = revit.MakePointClouds();
                var host = revit.Start(clouds);
                var sdk = new NORM3DSDK_HTTPRequest();
                sdk.SetAuth(Revit.Email, Revit.Password);
                // Uploads the first scan directly under its header hash, so the service already
                // has it before Pre-Upload runs.
                sdk.UploadFile(Hash(clouds[0]), clouds[0], CancellationToken.None);
                host.Click("ConnectProcess");

                host.Click("Pre-Upload");
                // Pre-Upload is disabled while its background task runs and enabled again
                // afterwards.
                Assert.False(host.Button("Pre-Upload").Enabled);
                revit.WaitForTask();

                // The first hash appears once, from the direct upload, so Pre-Upload sent only the
                // other two scans.
                Assert.Equal(new[] { Hash(clouds[0]), Hash(Path.Combine(revit.Folder, "site Support/s1.rcs")), Hash(Path.Combine(revit.Folder, "site Support/s2.rcs")) }, service.UploadedHashes);
                Assert.Empty(service.ProcessRequests);
                Assert.Empty(revit.Dialogs.Seen);
                Assert.Equal("Process", host.Button("ConnectProcess").ItemText);
                Assert.True(host.Button("Pre-Upload").Enabled);
            }
        }

        [Fact]
        public void CancelWhileProcessingCancelsOnTheServiceOnceConfirmed()
        {
            using (var revit = new Revit())
            {
                revit.StartService(steps: 10).CreditUC(Revit.Email, 50);
                revit.StoreAccount();
                var host = revit.Start(revit.MakePointClouds());
                revit.Dialogs.Answer<DialogCost>(dialog => Dialogs.Click(dialog, "bContinue"));
                // Both dialogs are answered up front: Continue for the cost, and Yes for the
                // confirmation that the third click shows.
                revit.Dialogs.Answer<DialogCancelProcessing>(dialog => Dialogs.Click(dialog, "bYes"));
                host.Click("ConnectProcess");
                host.Click("ConnectProcess");
                // Waits for the status IN_PROCESSING, so that the cancel click hits a running
                // processing.
                Revit.WaitUntil(() => Main.ProcessingStatus == "IN_PROCESSING");

                host.Click("ConnectProcess");
                // Waits until Main.CancellationTokenSource is null, then Idle runs the raised
                // events before the checks.
                Revit.WaitUntil(() => Main.CancellationTokenSource == null);
                host.Idle();

                Assert.True(Main.ProcessingTask.IsCanceled);
                Assert.StartsWith("Cancel Processing", revit.Dialogs.Seen.Last());
                // The 6 UC charged at the start come back, less 1 for the computing.
                Assert.Equal(("Connected\nUC left: 49", "Process"), (Label(host), host.Button("ConnectProcess").ItemText));
                Assert.False(host.Button("Viewer").Enabled);
            }
        }

        [Fact]
        public void BuyUCOpensTheServicePage()
        {
            using (var revit = new Revit())
            {
                revit.StartService();
                revit.StoreAccount();
                var host = revit.Start();
                var opened = revit.RecordOpened();

                host.Click("Buy UC");

                Revit.WaitUntil(() => File.Exists(opened));
                // Buy UC opens the service's reload_uc page, recorded the same way as the Folder
                // button's path.
                Assert.Equal(Properties.Settings.Default.RendazoHost + "/reload_uc", File.ReadAllText(opened));
            }
        }

        [Fact]
        public void ReadChunksReadsEachLengthPrefixedChunkAndRejectsAShortHeader()
        {
            using (var revit = new Revit())
            {
                var chunks = Path.Combine(revit.Folder, "chunks");
                // Each chunk is a 4-byte little-endian length followed by that many bytes: 3,0,0,0
                // gives abc, and 1,0,0,0 gives d.
                File.WriteAllBytes(chunks, new byte[] { 3, 0, 0, 0, (byte)'a', (byte)'b', (byte)'c', 1, 0, 0, 0, (byte)'d' });
                Assert.Equal(new[] { "abc", "d" }, NORM3DSDK_HTTPRequest.ReadChunks(chunks).Select(System.Text.Encoding.ASCII.GetString));

                // Two bytes are too few for a length, so reading fails with Invalid header.
                File.WriteAllBytes(chunks, new byte[] { 3, 0 });
                // ToList makes the sequence be read inside the lambda, where Assert.Throws sees
                // the exception, even if ReadChunks yields lazily.
                Assert.Equal("Invalid header", Assert.Throws<System.InvalidOperationException>(() => NORM3DSDK_HTTPRequest.ReadChunks(chunks).ToList()).Message);
            }
        }

        [Fact]
        public void DownloadFileAnsweredWithAnErrorStatusFails()
        {
            using (var revit = new Revit())
            {
                revit.StartService();

                // The service does not know this result file, so the download gets an error status
                // and the reply's result is FAIL.
                var reply = new NORM3DSDK_HTTPRequest().DownloadFile(Properties.Settings.Default.RendazoHost + "/result/unknown.zip", Path.Combine(revit.Folder, "out.zip"), CancellationToken.None);

                Assert.Equal("FAIL", (string)reply["result"]);
            }
        }
    }
}
