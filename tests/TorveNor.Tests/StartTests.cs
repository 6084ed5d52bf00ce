/*
 * Starts the add-in in a fresh Revit session and checks what first start leaves: the ribbon when
 * an account is already stored, and what the welcome dialog saves when it is confirmed or
 * cancelled. Each test's Revit object gives it its own credential store and folder, and disposing
 * it shuts the host down.
 */
using System.Linq;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;
using TorveNor.UI;
using TorveNor.Util;
using Xunit;

namespace TorveNor.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingTheAddinDrawsTheRibbonReadyToConnect()
        {
            using (var revit = new Revit())
            {
                // The account is stored before Start, so the add-in finds it configured; the empty
                // Seen list below shows that no form was shown.
                CredentialManagement.Save("ann@example.com", "secret", "{}");
                var host = revit.Start();

                var panel = host.Panels.Single();
                Assert.Equal("RENDAZO", panel.Name);
                var menu = (PulldownButton)host.Items(panel).Single();
                Assert.Equal("Connect", menu.ItemText);
                Assert.Equal("Connect", host.Button("ConnectProcess").ItemText);
                Assert.False(host.Button("Pre-Upload").Enabled);
                Assert.False(host.Button("Viewer").Enabled);
                Assert.False(host.Button("Disconnect").Visible);
                // Null items are skipped, and every other item must carry a bitmap image.
                Assert.All(host.Items(menu).Where(b => b != null), b => Assert.IsAssignableFrom<BitmapSource>(b.Image));
                Assert.Empty(revit.Dialogs.Seen);
                Assert.True(Main.UserConfigured);
                Assert.Equal("ann@example.com", Main.UserEmail);
            }
        }

        [Fact]
        public void WelcomeDialogAtFirstStartSavesWhatOkConfirms()
        {
            using (var revit = new Revit())
            {
                // The answer is registered before Start because Dialogs closes any form whose type
                // has no answer.
                revit.Dialogs.Answer<DialogWelcome>(dialog =>
                {
                    Dialogs.Find(dialog, "tbEmail").Text = "bob@example.com";
                    Dialogs.Find(dialog, "tbPassword").Text = "pa55";
                    Dialogs.Click(dialog, "bOK");
                });
                revit.Start();

                Assert.Equal(("bob@example.com", "pa55"), (CredentialManagement.Load().Value.username, CredentialManagement.Load().Value.password));
                Assert.True(Main.UserConfigured);
            }
        }

        [Fact]
        public void WelcomeDialogCancelledStoresNothing()
        {
            using (var revit = new Revit())
            {
                revit.Dialogs.Answer<DialogWelcome>(dialog =>
                {
                    Dialogs.Find(dialog, "tbEmail").Text = "bob@example.com";
                    Dialogs.Click(dialog, "bCancel");
                });
                revit.Start();

                // Only the welcome dialog was shown, with no message box after the cancel.
                Assert.Single(revit.Dialogs.Seen);
                Assert.Null(CredentialManagement.Load());
                // Cancelling keeps the placeholder email rather than the typed one.
                Assert.Equal("name@domain.tld", Main.UserEmail);
                Assert.False(Main.UserConfigured);
            }
        }
    }
}
