/*
 * Options dialog that edits the user settings held in static fields on Main. The constructor
 * copies those fields into the controls. OK writes the control values back, marks the user as
 * configured, calls Main.SaveToCredentialManagement and closes. Cancel closes without writing
 * anything back. The folder button opens a folder browser for the output path.
 */
using System;
using System.Windows.Forms;

namespace TorveNor.UI
{
    /// <summary>
    /// Options dialog form
    /// </summary>
    public class DialogOptions : Form
    {
        #region Generate code with Windows Forms Designer
        private System.ComponentModel.IContainer components;
        private Button bOK;
        private Label lbEmail;
        private TextBox tbEmail;
        private Label lbOutputFolder;        
        private Button bCancel;
        private TextBox tbOutputFolder;
        private Button bOutputFolder;
        private TextBox tbPassword;
        private Label lbPassword;
        private Label lbTitle;
        private CheckBox cbDisplayEstimatorUC;
        private Label lbSeparator;




              


        /// <summary>
        /// Constructor
        /// </summary>
        public DialogOptions()
        {
            // Must run first: it creates the controls and fills them with placeholder text, which
            // the lines below overwrite with Main's current values.
            InitializeComponent();

            // Controls
            tbEmail.Text = Main.UserEmail;
            tbPassword.Text = Main.UserPassword;
            tbOutputFolder.Text = Main.UserOutputFolder;
            cbDisplayEstimatorUC.Checked = Main.UserDisplayEstimatorUC;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                bOK_Click(sender, e);

            if (e.KeyCode == Keys.Escape)
                bCancel_Click(sender, e);
        }        

        private void bCancel_Click(object sender, EventArgs e)
        {
            // Exit            
            this.Close();
        }

        private void bOK_Click(object sender, EventArgs e)
        {
            // Save Information
            Main.UserEmail = tbEmail.Text;
            Main.UserPassword = tbPassword.Text;
            Main.UserOutputFolder = tbOutputFolder.Text;
            Main.UserDisplayEstimatorUC = cbDisplayEstimatorUC.Checked;
            // Set whatever the fields contain, even if empty; nothing here checks the entered
            // values.
            Main.UserConfigured = true;

            #region Credential Management
            // Placed after the assignments so Main already holds the new values when it is called.
            Main.SaveToCredentialManagement();
            #endregion Credential Management

            // Exit            
            this.Close();
        }

        private void bOutputFolder_Click(object sender, EventArgs e)
        {
            // Browse Folder
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                // Actual Path
                string path = tbOutputFolder.Text;
                // The browser starts at the current folder only if the path is non-empty and
                // exists; otherwise it opens at its own default.
                if (path.Length > 0 && System.IO.Directory.Exists(path))
                {
                    fbd.SelectedPath = path;
                }

                // If the browser is cancelled or returns a blank path, the text box keeps its
                // previous value.
                if (fbd.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    tbOutputFolder.Text = fbd.SelectedPath;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so this branch runs only if it is set
            // elsewhere.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DialogOptions));
            bOK = new Button();
            lbEmail = new Label();
            tbEmail = new TextBox();
            lbOutputFolder = new Label();
            bCancel = new Button();
            tbOutputFolder = new TextBox();
            bOutputFolder = new Button();
            tbPassword = new TextBox();
            lbPassword = new Label();
            lbTitle = new Label();
            cbDisplayEstimatorUC = new CheckBox();
            lbSeparator = new Label();
            SuspendLayout();
            // 
            // bOK
            // 
            bOK.BackColor = System.Drawing.SystemColors.Highlight;
            bOK.FlatStyle = FlatStyle.Flat;
            bOK.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            bOK.Location = new System.Drawing.Point(151, 246);
            bOK.Name = "bOK";
            bOK.Size = new System.Drawing.Size(75, 23);
            bOK.TabIndex = 0;
            bOK.Text = "OK";
            bOK.UseVisualStyleBackColor = false;
            bOK.Click += bOK_Click;
            // 
            // lbEmail
            // 
            lbEmail.AutoSize = true;
            lbEmail.Location = new System.Drawing.Point(31, 24);
            lbEmail.Name = "lbEmail";
            lbEmail.Size = new System.Drawing.Size(54, 15);
            lbEmail.TabIndex = 0;
            lbEmail.Text = "Email      ";
            // 
            // tbEmail
            // 
            tbEmail.Location = new System.Drawing.Point(31, 48);
            tbEmail.Multiline = true;
            tbEmail.Name = "tbEmail";
            tbEmail.Size = new System.Drawing.Size(250, 23);
            tbEmail.TabIndex = 1;
            tbEmail.Text = "name@domain.tld";
            // 
            // lbOutputFolder
            // 
            lbOutputFolder.AutoSize = true;
            lbOutputFolder.Location = new System.Drawing.Point(31, 155);
            lbOutputFolder.Name = "lbOutputFolder";
            lbOutputFolder.Size = new System.Drawing.Size(81, 15);
            lbOutputFolder.TabIndex = 5;
            lbOutputFolder.Text = "Output Folder";
            // 
            // bCancel
            // 
            bCancel.BackColor = System.Drawing.Color.SlateGray;
            bCancel.FlatAppearance.BorderColor = System.Drawing.Color.White;
            bCancel.FlatStyle = FlatStyle.Flat;
            bCancel.ForeColor = System.Drawing.SystemColors.Control;
            bCancel.Location = new System.Drawing.Point(247, 246);
            bCancel.Name = "bCancel";
            bCancel.Size = new System.Drawing.Size(75, 23);
            bCancel.TabIndex = 0;
            bCancel.Text = "Cancel";
            bCancel.UseVisualStyleBackColor = false;
            bCancel.Click += bCancel_Click;
            // 
            // tbOutputFolder
            // 
            tbOutputFolder.Location = new System.Drawing.Point(31, 174);
            tbOutputFolder.Name = "tbOutputFolder";
            tbOutputFolder.Size = new System.Drawing.Size(210, 23);
            tbOutputFolder.TabIndex = 7;
            // 
            // bOutputFolder
            // 
            bOutputFolder.BackColor = System.Drawing.SystemColors.HighlightText;
            bOutputFolder.FlatStyle = FlatStyle.Flat;
            bOutputFolder.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            bOutputFolder.Location = new System.Drawing.Point(247, 174);
            bOutputFolder.Name = "bOutputFolder";
            bOutputFolder.Size = new System.Drawing.Size(37, 23);
            bOutputFolder.TabIndex = 6;
            bOutputFolder.Text = "...";
            bOutputFolder.UseVisualStyleBackColor = false;
            bOutputFolder.Click += bOutputFolder_Click;
            // 
            // tbPassword
            // 
            tbPassword.Location = new System.Drawing.Point(31, 100);
            tbPassword.Name = "tbPassword";
            tbPassword.PasswordChar = '*';
            tbPassword.Size = new System.Drawing.Size(250, 23);
            tbPassword.TabIndex = 3;
            tbPassword.Text = "1234";
            tbPassword.UseSystemPasswordChar = true;
            // 
            // lbPassword
            // 
            lbPassword.AutoSize = true;
            lbPassword.Location = new System.Drawing.Point(31, 76);
            lbPassword.Name = "lbPassword";
            lbPassword.Size = new System.Drawing.Size(57, 15);
            lbPassword.TabIndex = 2;
            lbPassword.Text = "Password";
            // 
            // lbTitle
            // 
            lbTitle.AutoSize = true;
            lbTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lbTitle.Location = new System.Drawing.Point(126, 10);
            lbTitle.Name = "lbTitle";
            lbTitle.Size = new System.Drawing.Size(77, 17);
            lbTitle.TabIndex = 8;
            lbTitle.Text = "Connection";
            // 
            // cbDisplayEstimatorUC
            // 
            cbDisplayEstimatorUC.AutoSize = true;
            cbDisplayEstimatorUC.Checked = true;
            cbDisplayEstimatorUC.CheckState = CheckState.Checked;
            cbDisplayEstimatorUC.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            cbDisplayEstimatorUC.Location = new System.Drawing.Point(31, 214);
            cbDisplayEstimatorUC.Name = "cbDisplayEstimatorUC";
            cbDisplayEstimatorUC.Size = new System.Drawing.Size(255, 17);
            cbDisplayEstimatorUC.TabIndex = 9;
            cbDisplayEstimatorUC.Text = "Show UC Estimator before start a processing";
            cbDisplayEstimatorUC.UseVisualStyleBackColor = true;
            // 
            // lbSeparator
            // 
            lbSeparator.AutoSize = true;
            lbSeparator.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lbSeparator.Location = new System.Drawing.Point(93, 129);
            lbSeparator.Name = "lbSeparator";
            lbSeparator.Size = new System.Drawing.Size(127, 15);
            lbSeparator.TabIndex = 10;
            lbSeparator.Text = "________________________";
            // 
            // DialogOptions
            // 
            AcceptButton = bOK;
            AutoScaleMode = AutoScaleMode.Inherit;            
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = System.Drawing.SystemColors.ControlLightLight;
            CancelButton = bCancel;
            ClientSize = new System.Drawing.Size(334, 282);
            Controls.Add(lbSeparator);
            Controls.Add(cbDisplayEstimatorUC);
            Controls.Add(lbTitle);
            Controls.Add(lbPassword);
            Controls.Add(tbOutputFolder);
            Controls.Add(bOutputFolder);
            Controls.Add(tbEmail);
            Controls.Add(tbPassword);
            Controls.Add(bCancel);
            Controls.Add(lbOutputFolder);
            Controls.Add(lbEmail);
            Controls.Add(bOK);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            ForeColor = System.Drawing.SystemColors.Desktop;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(210, 130);
            Name = "DialogOptions";
            Padding = new Padding(10);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Options";
            Leave += bOK_Click;            
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion Generate code with Windows Forms Designer
    }
}
