namespace TorveNor.UI
{
#pragma warning disable CS1591
    using System.Reflection;

    using Autodesk.Revit.UI;

    using TorveNor.Commands;

    /// <summary>   Ribbon menu panel.  </summary>
    internal class MenuPanel
    {
        /// <summary>   Initializes a new instance of the <see cref="MenuPanel"/> class. </summary>
        /// <param name="app">  The application interface. </param>
        public MenuPanel(UIControlledApplication app)
        {
            // Kept so DrawButtons can create the ribbon panel later.
            this.application = app;
        }
        /// <summary>   Draw buttons. </summary>
        public void DrawButtons()
        {
            // Revit loads each command by assembly path plus full class name, so every command
            // class named below must live in this assembly.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Revit throws when a panel with this name already exists, so DrawButtons should run
            // only once per session.
            RibbonPanel ribbonPanel = this.application.CreateRibbonPanel("RENDAZO");
            // "Menu" is the internal name and must be unique in the panel. "Connect" is the text
            // the user sees.
            var pullDownButtonData = new PulldownButtonData("Menu", "Connect");

            // Kept in a static field so the pulldown can still be reached after this method
            // returns.
            DbMenu = ribbonPanel.AddItem(pullDownButtonData) as PulldownButton;
            ButtonIcon.Set(DbMenu, ButtonIcon.GetEmbeddedBitmapSource(PathIconDropDown));

            // The first argument is an internal name and must be unique within the pulldown. The
            // second is the visible label.
            var processButtonData = new PushButtonData("ConnectProcess", "Connect", assemblyPath, ConnectProcessCommand);
            PbConnectProcess = DbMenu.AddPushButton(processButtonData);
            ButtonIcon.Set(PbConnectProcess, ButtonIcon.GetEmbeddedBitmapSource(PathIconConnect));

            var preUploadButtonData = new PushButtonData("Pre-Upload", "Pre-Upload", assemblyPath, PreUploadCommand);
            PbPreUpload = DbMenu.AddPushButton(preUploadButtonData);
            // Pre-Upload starts disabled. Its static reference lets its state be changed after
            // drawing.
            PbPreUpload.Enabled = false;
            ButtonIcon.Set(PbPreUpload, ButtonIcon.GetEmbeddedBitmapSource(PathIconPreUpload));

            DbMenu.AddSeparator();

            var viewerButtonData = new PushButtonData("Viewer", "Viewer", assemblyPath, ViewerCommand);
            PbViewer = DbMenu.AddPushButton(viewerButtonData);
            // Viewer also starts disabled and is kept for the same reason.
            PbViewer.Enabled = false;
            ButtonIcon.Set(PbViewer, ButtonIcon.GetEmbeddedBitmapSource(PathIconViewer));

            var folderButtonData = new PushButtonData("Folder", "Results", assemblyPath, FolderCommand);
            // Results, Options and About keep no reference, so their state cannot be changed after
            // this method.
            ButtonIcon.Set(DbMenu.AddPushButton(folderButtonData), ButtonIcon.GetEmbeddedBitmapSource(PathIconFolder));

            var settingsButtonData = new PushButtonData("Options", "Options", assemblyPath, OptionsDialogCommand);
            ButtonIcon.Set(DbMenu.AddPushButton(settingsButtonData), ButtonIcon.GetEmbeddedBitmapSource(PathIconSettings));

            var aboutButtonData = new PushButtonData("About", "About", assemblyPath, AboutDialogCommand);
            ButtonIcon.Set(DbMenu.AddPushButton(aboutButtonData), ButtonIcon.GetEmbeddedBitmapSource(PathIconAbout));

            DbMenu.AddSeparator();

            // Label and internal name are both "Buy UC". The button is kept in PbReloadUC.
            var reloadUCButtonData = new PushButtonData("Buy UC", "Buy UC", assemblyPath, ReloadUCCommand);
            PbReloadUC = DbMenu.AddPushButton(reloadUCButtonData);
            ButtonIcon.Set(PbReloadUC, ButtonIcon.GetEmbeddedBitmapSource(PathIconReloadUC));

            var disconnectButtonData = new PushButtonData("Disconnect", "Disconnect", assemblyPath, DisconnectCommand);
            PbDisconnect = DbMenu.AddPushButton(disconnectButtonData);
            ButtonIcon.Set(PbDisconnect, ButtonIcon.GetEmbeddedBitmapSource(PathIconDisconnect));
            // Disconnect is added hidden. PbDisconnect keeps it reachable so it can be shown
            // later.
            PbDisconnect.Visible = false;

            // ExternalEvent.Create must run inside a valid Revit API context. The events let code
            // outside that context ask Revit to run these handlers when it is ready. Raising one
            // before DrawButtons has run meets a null field.
            MenuPanel.UpdateMenuPulldownButtonEvent = ExternalEvent.Create(new UpdateMenuPulldownButton());
            MenuPanel.UpdateConnectPushdownButtonEvent = ExternalEvent.Create(new UpdateConnectPushdownButton());
            MenuPanel.UpdateViewerPushdownButtonEvent = ExternalEvent.Create(new UpdateViewerPushdownButton());
            MenuPanel.LoadRCPEvent = ExternalEvent.Create(new LoadRCP());
        }

        #region Constants
        private const string DisconnectAvailabilityCommand = "TorveNor.Commands.DisconnectAvailability";

        /// <summary>   The connect process command. </summary>
        private const string ConnectProcessCommand = "TorveNor.Commands.ConnectProcess";

        /// <summary>   The pre upload command. </summary>
        private const string PreUploadCommand = "TorveNor.Commands.PreUpload";

        /// <summary>   The reload uc command. </summary>
        private const string ReloadUCCommand = "TorveNor.Commands.ReloadUC";

        /// <summary>   The viewer command. </summary>
        private const string ViewerCommand = "TorveNor.Commands.Viewer";

        /// <summary>   The disconnect command. </summary>
        private const string DisconnectCommand = "TorveNor.Commands.Disconnect";

        /// <summary>   The folder command. </summary>
        private const string FolderCommand = "TorveNor.Commands.ShowFolderResults";

        /// <summary>   The address dialog command. </summary>
        private const string AddressDialogCommand = "TorveNor.Commands.ShowDialogAddress";

        /// <summary>   The about dialog command. </summary>
        private const string AboutDialogCommand = "TorveNor.Commands.ShowDialogAbout";

        /// <summary>   The options dialog command. </summary>
        private const string OptionsDialogCommand = "TorveNor.Commands.ShowDialogOptions";

        /// <summary>   The path icon email. </summary>
        private const string PathIconEmail = "TorveNor.Images.icon_email_16x16.png";

        /// <summary>   The path icon password. </summary>
        private const string PathIconPassword = "TorveNor.Images.icon_password_16x16.png";

        /// <summary>   The path icon about. </summary>
        private const string PathIconAbout = "TorveNor.Images.icon_about_16x16.png";

        /// <summary>   The path icon folder. </summary>
        private const string PathIconFolder = "TorveNor.Images.icon_folder_16x16.png";

        /// <summary>   The path icon connect. </summary>
        public const string PathIconConnect = "TorveNor.Images.icon_connect.png";
        
        /// <summary>   The path icon preupload. </summary>
        public const string PathIconPreUpload = "TorveNor.Images.icon_pre_upload.png";

        /// <summary>   The path icon cancel. </summary>
        public const string PathIconCancel = "TorveNor.Images.icon_cancel.png";

        /// <summary>   The path icon disconnect. </summary>
        private const string PathIconDisconnect = "TorveNor.Images.icon_disconnect.png";

        /// <summary>   The path icon drop down. </summary>
        public const string PathIconDropDown = "TorveNor.Images.logo.png";

        /// <summary>   The path icon download all. </summary>
        private const string PathIconDownloadAll = "TorveNor.Images.icon_download_all.png";

        /// <summary>   The path icon process. </summary>
        public const string PathIconProcess = "TorveNor.Images.logo.png";

        /// <summary>   The path icon reload uc. </summary>
        private const string PathIconReloadUC = "TorveNor.Images.coin.png";

        /// <summary>   The path icon settings. </summary>
        private const string PathIconSettings = "TorveNor.Images.icon_settings_16x16.png";

        /// <summary>   The path icon viewer. </summary>
        private const string PathIconViewer = "TorveNor.Images.icon_viewer_16x16.png";
        #endregion

        /// <summary>   The connect process. </summary>
        public static PushButton PbConnectProcess;

        /// <summary>   The pre upload. </summary>
        public static PushButton PbPreUpload;

        /// <summary>   The reload uc. </summary>
        public static PushButton PbReloadUC;

        /// <summary>   The project viewer. </summary>
        public static PushButton PbViewer;

        /// <summary>   The drop down. </summary>
        public static PulldownButton DbMenu;

        /// <summary>   The disconnect. </summary>
        public static PushButton PbDisconnect;

        /// <summary>   The update menu pulldown button event. </summary>
        public static ExternalEvent UpdateMenuPulldownButtonEvent;

        /// <summary>   The update connect pushdown button event. </summary>
        public static ExternalEvent UpdateConnectPushdownButtonEvent;

        /// <summary>   The update viewer pushdown button event. </summary>
        public static ExternalEvent UpdateViewerPushdownButtonEvent;

        /// <summary>   The load RCP event. </summary>
        public static ExternalEvent LoadRCPEvent;

        /// <summary>   The application. </summary>
        private readonly UIControlledApplication application;
    }
}
#pragma warning restore CS1591
