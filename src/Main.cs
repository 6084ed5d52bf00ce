/*
 * Acts as the Revit add-in entry point and keeps the add-in's shared state in static fields. At
 * startup it restores the account email, password and user settings from the Windows credential
 * store. It then shows a modal welcome dialog when no valid settings were read, and builds the
 * ribbon panel. The settings are stored as a small JSON object in the credential's comment, while
 * the password goes in its secret, so LoadFromCredentialManagement and SaveToCredentialManagement
 * must use the same three keys.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json.Nodes;
using System.Text.Json;
using TorveNor.Util;
using TorveNor.UI;
using System.Threading.Tasks;
using System.Threading;

namespace TorveNor
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class Main : IExternalApplication
    {
        public static string UserEmail = "name@domain.tld";
        public static string UserPassword = "******";
        /// <summary>
        /// Defaults to a TorveNor subfolder of the user's Documents folder. A stored "outputFolder"
        /// setting replaces it.
        /// </summary>
        public static string UserOutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TorveNor";
        public static bool UserHasPreload = false;
        /// <summary>
        /// Set only after the stored settings parse as JSON; it is not written back, so the welcome
        /// dialog appears at every startup until a load succeeds.
        /// </summary>
        public static bool UserConfigured = false;
        public static string UserUCLeft = "???";
        public static bool UserDisplayEstimatorUC = true;

        public static string ProcessingStatus = "COMPLETED";
        public static string ProcessingRequestId = "";

        public static Task ProcessingTask = null;

        public static CancellationTokenSource CancellationTokenSource = null;

        public static void LoadFromCredentialManagement()
        {
            (string email, string password, string userSettingStr)? credentials = CredentialManagement.Load();
            if (credentials != null)
            {
                // Email and password are taken before the settings are parsed, so malformed
                // settings JSON keeps them but leaves UserConfigured false.
                UserEmail = credentials.Value.email;
                UserPassword = credentials.Value.password;

                try
                {
                    JsonNode parsedUserSettings = JsonNode.Parse(credentials.Value.userSettingStr);
                    JsonObject parsedUserSettingsObj = parsedUserSettings as JsonObject;
                    // Each key is optional; a missing key keeps the field's current value, for
                    // example the Documents-based default output folder.
                    if (parsedUserSettingsObj.ContainsKey("outputFolder"))
                    {
                        UserOutputFolder = (string)parsedUserSettings["outputFolder"];
                    }
                    if (parsedUserSettingsObj.ContainsKey("hasPreload"))
                    {
                        UserHasPreload = (bool)parsedUserSettings["hasPreload"];
                    }
                    if (parsedUserSettingsObj.ContainsKey("displayEstimatorUC"))
                    {
                        UserDisplayEstimatorUC = (bool)parsedUserSettings["displayEstimatorUC"];
                    }
                    UserConfigured = true;
                }
                catch (JsonException)
                {
                    // Nothing to do
                }
            }
        }

        /// <summary>
        /// Writes the three settings keys as JSON into the credential comment, and UserConfigured
        /// is not written. CredentialManagement.Save throws ArgumentOutOfRangeException when the
        /// password exceeds 512 UTF-16 bytes (256 characters) and InvalidOperationException when
        /// the write fails.
        /// </summary>
        public static void SaveToCredentialManagement()
        {
            JsonNode userSettings = new JsonObject();
            userSettings["hasPreload"] = UserHasPreload;
            userSettings["outputFolder"] = UserOutputFolder;
            userSettings["displayEstimatorUC"] = UserDisplayEstimatorUC;
            string userSettingsStr = userSettings.ToString();
            CredentialManagement.Save(UserEmail, UserPassword, userSettingsStr);
        }

        public Result OnStartup(UIControlledApplication application)
        {
            Trace.WriteLine("Starting Revit....", "RendaZo");

            LoadFromCredentialManagement();

            if (!UserConfigured)
            {
                DialogWelcome dialogWelcome = new DialogWelcome();
                // ShowDialog blocks, so the ribbon panel is only built after the dialog closes.
                dialogWelcome.ShowDialog();
            }

            MenuPanel panel = new MenuPanel(application);
            panel.DrawButtons();

            return Result.Succeeded;
        }

        private void OnDocumentCreated(object sender, Autodesk.Revit.DB.Events.DocumentCreatedEventArgs args)
        {
            Trace.WriteLine("New Revit document opened", "RendaZo");
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            Trace.WriteLine("Autodesk Revit shutting down", "RendaZo");
            application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            return Result.Succeeded;
        }
    }
}
