/*
 * Shows a form asking whether to cancel a running processing; once it closes, callers read
 * getWantToContinueProcessing to decide whether to go on.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using System.Drawing;

namespace TorveNor.UI
{
public class DialogCancelProcessing : Form
{
private System.ComponentModel.IContainer components = null;

private Label lbText0;
private PictureBox pblogo;
private Button bNo;
private Button bYes;

private Label lbText1;
private Label lbText2;
/// <summary>
/// Starts true, so closing the window without pressing either button counts as continuing.
/// </summary>
private bool wantToContinueProcessing = true;

public DialogCancelProcessing()
{
	this.InitializeComponent();
}

private void OnClick(object sender, EventArgs e)
{
	this.Close();
}

private void OnKeyDown(object sender, KeyEventArgs e)
{
    if (e.KeyCode == Keys.Return)
    {
        this.bYes_Click(sender, e);
    }
    if (e.KeyCode == Keys.Escape)
    {
        this.bNo_Click(sender, e);
    }
}

public bool getWantToContinueProcessing()
{
	return this.wantToContinueProcessing;
}

private void bNo_Click(object sender, EventArgs e)
{
	this.wantToContinueProcessing = true;
    this.Close();
}

private void bYes_Click(object sender, EventArgs e)
{
	// Yes answers the question about cancelling, so it clears the flag that means continue.
	this.wantToContinueProcessing = false;
    this.Close();
}

private void InitializeComponent()
{
	global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(TorveNor.UI.DialogCancelProcessing));
	this.lbText0 = new global::System.Windows.Forms.Label();
	this.pblogo = new global::System.Windows.Forms.PictureBox();
	this.bNo = new global::System.Windows.Forms.Button();
	this.bYes = new global::System.Windows.Forms.Button();
	this.lbText1 = new global::System.Windows.Forms.Label();
	this.lbText2 = new global::System.Windows.Forms.Label();
	((global::System.ComponentModel.ISupportInitialize)this.pblogo).BeginInit();
	base.SuspendLayout();
	this.lbText0.AutoSize = true;
	this.lbText0.Font = new global::System.Drawing.Font("Segoe UI", 9.75f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
	this.lbText0.Location = new global::System.Drawing.Point(59, 54);
	this.lbText0.Name = "lbText0";
	this.lbText0.Size = new global::System.Drawing.Size(324, 17);
	this.lbText0.TabIndex = 4;
	this.lbText0.Text = "The process is running into a cloud processing server.";
	this.pblogo.Image = global::TorveNor.Properties.Resources.logo;
	this.pblogo.Location = new global::System.Drawing.Point(188, 3);
	this.pblogo.Name = "pblogo";
	this.pblogo.Size = new global::System.Drawing.Size(73, 44);
	this.pblogo.SizeMode = global::System.Windows.Forms.PictureBoxSizeMode.Zoom;
	this.pblogo.TabIndex = 11;
	this.pblogo.TabStop = false;
	this.bNo.BackColor = global::System.Drawing.Color.SlateGray;
	this.bNo.FlatAppearance.BorderColor = global::System.Drawing.Color.White;
	this.bNo.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
	this.bNo.ForeColor = global::System.Drawing.SystemColors.Control;
	this.bNo.Location = new global::System.Drawing.Point(241, 145);
	this.bNo.Name = "bNo";
	this.bNo.Size = new global::System.Drawing.Size(75, 23);
	this.bNo.TabIndex = 20;
	this.bNo.Text = "No";
	this.bNo.UseVisualStyleBackColor = false;
	this.bNo.Click += new global::System.EventHandler(bNo_Click);
	this.bYes.BackColor = global::System.Drawing.SystemColors.Highlight;
	this.bYes.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
	this.bYes.ForeColor = global::System.Drawing.SystemColors.ControlLightLight;
	this.bYes.Location = new global::System.Drawing.Point(131, 145);
	this.bYes.Name = "bYes";
	this.bYes.Size = new global::System.Drawing.Size(75, 23);
	this.bYes.TabIndex = 21;
	this.bYes.Text = "Yes";
	this.bYes.UseVisualStyleBackColor = false;
	this.bYes.Click += new global::System.EventHandler(bYes_Click);
	this.lbText1.AutoSize = true;
	this.lbText1.Font = new global::System.Drawing.Font("Segoe UI", 9.75f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
	this.lbText1.Location = new global::System.Drawing.Point(27, 73);
	this.lbText1.Name = "lbText1";
	this.lbText1.Size = new global::System.Drawing.Size(387, 17);
	this.lbText1.TabIndex = 22;
	this.lbText1.Text = "Cancelling a processing will cost you 1 UC for computing charge.";
	this.lbText2.AutoSize = true;
	this.lbText2.Font = new global::System.Drawing.Font("Segoe UI", 9.75f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
	this.lbText2.Location = new global::System.Drawing.Point(81, 108);
	this.lbText2.Name = "lbText2";
	this.lbText2.Size = new global::System.Drawing.Size(282, 17);
	this.lbText2.TabIndex = 23;
	this.lbText2.Text = "Do you want to cancel the current processing ?";
	this.lbText2.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
	this.AutoSize = true;
	this.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
	this.BackColor = global::System.Drawing.SystemColors.ButtonHighlight;
	base.ClientSize = new global::System.Drawing.Size(447, 181);
	base.Controls.Add(this.lbText2);
	base.Controls.Add(this.lbText1);
	base.Controls.Add(this.bNo);
	base.Controls.Add(this.bYes);
	base.Controls.Add(this.pblogo);
	base.Controls.Add(this.lbText0);
	base.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedSingle;
	base.Icon = (global::System.Drawing.Icon)resources.GetObject("$this.Icon");
	base.MaximizeBox = false;
	base.MinimizeBox = false;
	this.MinimumSize = new global::System.Drawing.Size(210, 130);
	base.Name = "DialogCancelProcessing";
	base.Padding = new global::System.Windows.Forms.Padding(10);
	base.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
	this.Text = "Cancel Processing";
	((global::System.ComponentModel.ISupportInitialize)this.pblogo).EndInit();
	base.ResumeLayout(false);
	base.PerformLayout();
}
}
}
