using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using TorveNor.UI;
using TorveNor.Util;
using Xunit;

namespace TorveNor.Tests
{
    public class ButtonTests
    {
        [Fact]
        public void OptionsOkSavesEveryFieldForTheNextStart()
        {
            using (var revit = new Revit())
            {
                revit.StoreAccount();
                var host = revit.Start();
                var results = Path.Combine(revit.Folder, "elsewhere");
                // The answer is registered before the Options click that shows the dialog. It
                // fills every field, clears the estimator check box and presses OK.
                revit.Dialogs.Answer<DialogOptions>(dialog =>
                {
                    Dialogs.Find(dialog, "tbEmail").Text = "carl@example.com";
                    Dialogs.Find(dialog, "tbPassword").Text = "n3w";
                    Dialogs.Find(dialog, "tbOutputFolder").Text = results;
                    ((CheckBox)Dialogs.Find(dialog, "cbDisplayEstimatorUC")).Checked = false;
                    Dialogs.Click(dialog, "bOK");
                });

                Assert.Equal(Result.Succeeded, host.Click("Options"));
                // A second Start follows the closed dialog, so the fields checked below are those
                // in force after it, with UserConfigured expected true.
                revit.Start();

                Assert.Equal(("carl@example.com", "n3w", results, false, true),
                    (Main.UserEmail, Main.UserPassword, Main.UserOutputFolder, Main.UserDisplayEstimatorUC, Main.UserConfigured));
            }
        }

        [Fact]
        public void StoredSettingsThatDoNotParseKeepOnlyEmailAndPassword()
        {
            using (var revit = new Revit())
            {
                // The settings string breaks off after its first member, so it is not valid JSON.
                // The false it holds is not taken, and the output folder falls back to a folder
                // under the user's Personal folder.
                CredentialManagement.Save("dora@example.com", "pw", "{\"displayEstimatorUC\": false, oops");
                revit.Start();

                Assert.Equal(("dora@example.com", "pw", true), (Main.UserEmail, Main.UserPassword, Main.UserDisplayEstimatorUC));
                Assert.Equal(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\TorveNor", Main.UserOutputFolder);
                // Not configured, so the welcome dialog asks again.
                Assert.False(Main.UserConfigured);
                Assert.StartsWith("Welcome to TorveNor", revit.Dialogs.Seen.Single());
            }
        }

        [Fact]
        public void AboutShowsNameAndVersion()
        {
            using (var revit = new Revit())
            {
                revit.StoreAccount();
                revit.Start().Click("About");

                Assert.Contains("TorveNor\nVersion 1.0.0.0", revit.Dialogs.Seen.Single());
            }
        }

        [Fact]
        public void ResultsOpensTheOutputFolderCreatingIt()
        {
            using (var revit = new Revit())
            {
                revit.StoreAccount();
                var host = revit.Start();
                var opened = revit.RecordOpened();

                host.Click("Folder");

                Revit.WaitUntil(() => File.Exists(opened));
                // The recorded file holds the opened path: the results folder under the fixture's
                // folder, which must also exist afterwards.
                Assert.Equal(Path.Combine(revit.Folder, "results"), File.ReadAllText(opened));
                Assert.True(Directory.Exists(Main.UserOutputFolder));
            }
        }
    }
}
