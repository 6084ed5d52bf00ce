/*
 * Shows a login form prefilled from the static Main settings. OK writes the edited email and
 * password back to Main, marks the user as configured, calls its credential save and closes the
 * form. Cancel only closes the form.
 */
namespace TorveNor.UI
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using TorveNor.Commands;

    public class DialogWelcome : Form
    {
        private IContainer components;
        private Button bOK;
        private Label lbEmail;
        private TextBox tbEmail;
        private Button bCancel;
        private TextBox tbPassword;
        private Label lbPassword;
        private Label lbTitle;
        private Label lbText;
        private PictureBox pbLogo;
        private Label lbAuthentication;
        private Label lbSeparator;

        /// <summary>
        /// Fields are filled after InitializeComponent so that the stored values replace the
        /// designer's placeholder text.
        /// </summary>
        public DialogWelcome()
        {
            InitializeComponent();
            tbEmail.Text = Main.UserEmail;
            tbPassword.Text = Main.UserPassword;
        }

        /// <summary>
        /// Return goes to the OK path and Escape goes to the Cancel path.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                bOK_Click(sender, e);
            }
            if (e.KeyCode == Keys.Escape)
            {
                bCancel_Click(sender, e);
            }
        }

        private void bCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Main's values are assigned and flagged as configured before SaveToCredentialManagement
        /// runs, and the form closes last.
        /// </summary>
        private void bOK_Click(object sender, EventArgs e)
        {
            Main.UserEmail = tbEmail.Text;
            Main.UserPassword = tbPassword.Text;
            Main.UserConfigured = true;
            Main.SaveToCredentialManagement();
            Close();
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DialogWelcome));
            this.bOK = new Button();
            this.lbEmail = new Label();
            this.tbEmail = new TextBox();
            this.bCancel = new Button();
            this.tbPassword = new TextBox();
            this.lbPassword = new Label();
            this.lbTitle = new Label();
            this.lbText = new Label();
            this.pbLogo = new PictureBox();
            this.lbAuthentication = new Label();
            this.lbSeparator = new Label();
            ((ISupportInitialize)this.pbLogo).BeginInit();
            this.SuspendLayout();
            // 
            // bOK
            // 
            this.bOK.BackColor = SystemColors.Highlight;
            this.bOK.FlatStyle = FlatStyle.Flat;
            this.bOK.ForeColor = SystemColors.ControlLightLight;
            this.bOK.Location = new Point(72, 274);
            this.bOK.Name = "bOK";
            this.bOK.Size = new Size(75, 23);
            this.bOK.TabIndex = 0;
            this.bOK.Text = "OK";
            this.bOK.UseVisualStyleBackColor = false;
            this.bOK.Click += new EventHandler(this.bOK_Click);
            // 
            // lbEmail
            // 
            this.lbEmail.AutoSize = true;
            this.lbEmail.Location = new Point(31, 159);
            this.lbEmail.Name = "lbEmail";
            this.lbEmail.Size = new Size(54, 15);
            this.lbEmail.TabIndex = 0;
            this.lbEmail.Text = "Email      ";
            // 
            // tbEmail
            // 
            this.tbEmail.Location = new Point(31, 177);
            this.tbEmail.Multiline = true;
            this.tbEmail.Name = "tbEmail";
            this.tbEmail.Size = new Size(250, 23);
            this.tbEmail.TabIndex = 1;
            this.tbEmail.Text = "name@domain.tld";
            // 
            // bCancel
            // 
            this.bCancel.BackColor = Color.SlateGray;
            this.bCancel.FlatAppearance.BorderColor = Color.White;
            this.bCancel.FlatStyle = FlatStyle.Flat;
            this.bCancel.ForeColor = SystemColors.Control;
            this.bCancel.Location = new Point(175, 274);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new Size(75, 23);
            this.bCancel.TabIndex = 0;
            this.bCancel.Text = "Cancel";
            this.bCancel.UseVisualStyleBackColor = false;
            this.bCancel.Click += new EventHandler(this.bCancel_Click);
            // 
            // tbPassword
            // 
            this.tbPassword.Location = new Point(31, 224);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new Size(250, 23);
            this.tbPassword.TabIndex = 3;
            this.tbPassword.Text = "abcd1234";
            this.tbPassword.UseSystemPasswordChar = true;
            // 
            // lbPassword
            // 
            this.lbPassword.AutoSize = true;
            this.lbPassword.Location = new Point(31, 203);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new Size(57, 15);
            this.lbPassword.TabIndex = 2;
            this.lbPassword.Text = "Password";
            // 
            // lbTitle
            // 
            this.lbTitle.AutoSize = true;
            this.lbTitle.Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lbTitle.Location = new Point(23, 51);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new Size(274, 17);
            this.lbTitle.TabIndex = 8;
            this.lbTitle.Text = "Welcome to the TorveNor plugin";
            // 
            // lbText
            // 
            this.lbText.AutoSize = true;
            this.lbText.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbText.Location = new Point(14, 77);
            this.lbText.Name = "lbText";
            this.lbText.Size = new Size(292, 30);
            this.lbText.TabIndex = 10;
            this.lbText.Text = "TorveNor plugin provides seamless access \r\nto the automated processings of RENDAZO from Revit.";
            this.lbText.TextAlign = ContentAlignment.TopCenter;
            // 
            // pbLogo
            // 
            this.pbLogo.Image = ((Image)(resources.GetObject("pbLogo.Image")));
            this.pbLogo.Location = new Point(122, 4);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new Size(77, 44);
            this.pbLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbLogo.TabIndex = 12;
            this.pbLogo.TabStop = false;
            // 
            // lbAuthentication
            // 
            this.lbAuthentication.AutoSize = true;
            this.lbAuthentication.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbAuthentication.Location = new Point(110, 138);
            this.lbAuthentication.Name = "lbAuthentication";
            this.lbAuthentication.Size = new Size(90, 17);
            this.lbAuthentication.TabIndex = 13;
            this.lbAuthentication.Text = "Authentication";
            // 
            // lbSeparator
            // 
            this.lbSeparator.AutoSize = true;
            this.lbSeparator.Location = new Point(99, 115);
            this.lbSeparator.Name = "lbSeparator";
            this.lbSeparator.Size = new Size(112, 15);
            this.lbSeparator.TabIndex = 14;
            this.lbSeparator.Text = "_____________________";
            // 
            // DialogWelcome
            // 
            this.AcceptButton = this.bOK;
            this.AutoScaleMode = AutoScaleMode.Inherit;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BackColor = SystemColors.ControlLightLight;
            this.CancelButton = this.bCancel;
            this.ClientSize = new Size(324, 305);
            this.Controls.Add(this.lbSeparator);
            this.Controls.Add(this.lbAuthentication);
            this.Controls.Add(this.pbLogo);
            this.Controls.Add(this.lbText);
            this.Controls.Add(this.lbTitle);
            this.Controls.Add(this.lbPassword);
            this.Controls.Add(this.tbEmail);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.lbEmail);
            this.Controls.Add(this.bOK);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = SystemColors.Desktop;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(210, 130);
            this.Name = "DialogWelcome";
            this.Padding = new Padding(10);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Welcome to TorveNor";
            this.Leave += new EventHandler(this.bOK_Click);
            ((ISupportInitialize)this.pbLogo).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
