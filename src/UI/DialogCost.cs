using System;
using System.Threading;
using System.Windows.Forms;

namespace TorveNor.UI
{
/// <summary>
/// Shows the UC estimate of a processing before it starts, and asks whether to go on.
/// </summary>
public class DialogCost : Form
{
private System.ComponentModel.IContainer components = null;

private PictureBox pblogo;
private Label lbText;
private CheckBox cbDisplayEstimatorUC;
private Button bContinue;
private Button bCancel;
/// <summary>
/// Starts false, so closing the window any other way, such as the title bar, counts as cancelling.
/// </summary>
private bool acceptToContinue = false;
/// <summary>
/// Read before the Form constructor installs its own. The processing worker shows this dialog,
/// then blocks on HTTP calls whose continuations would wait for the dialog's context, which .NET
/// takes back when the modal loop ends but Mono leaves in place; ShowDialog restores this one.
/// </summary>
private readonly SynchronizationContext callerSynchronizationContext = SynchronizationContext.Current;

public DialogCost(string msg)
{
	this.InitializeComponent();
	this.lbText.Text = msg;
	this.cbDisplayEstimatorUC.Checked = Main.UserDisplayEstimatorUC;
}

/// <summary>
/// Read after the dialog closes: whether the estimate is to be shown before the next processings.
/// </summary>
public bool GetDisplayEstimateUC()
{
	return this.cbDisplayEstimatorUC.Checked;
}

/// <summary>
/// Read after the dialog closes; true only when the user chose to continue.
/// </summary>
public bool GetAcceptToContinue()
{
	return this.acceptToContinue;
}

private void bContinue_Click(object sender, EventArgs e)
{
	this.acceptToContinue = true;
	this.Close();
}

private void bCancel_Click(object sender, EventArgs e)
{
	this.acceptToContinue = false;
	this.Close();
}

public new DialogResult ShowDialog()
{
	var result = base.ShowDialog();
	SynchronizationContext.SetSynchronizationContext(this.callerSynchronizationContext);
	return result;
}

protected override void Dispose(bool disposing)
{
	if (disposing && (components != null))
	{
		components.Dispose();
	}
	base.Dispose(disposing);
}

private void InitializeComponent()
{
	this.pblogo = new global::System.Windows.Forms.PictureBox();
	this.lbText = new global::System.Windows.Forms.Label();
	this.cbDisplayEstimatorUC = new global::System.Windows.Forms.CheckBox();
	this.bContinue = new global::System.Windows.Forms.Button();
	this.bCancel = new global::System.Windows.Forms.Button();
	((global::System.ComponentModel.ISupportInitialize)this.pblogo).BeginInit();
	base.SuspendLayout();
	this.pblogo.Image = global::TorveNor.Properties.Resources.logo;
	this.pblogo.Location = new global::System.Drawing.Point(148, 3);
	this.pblogo.Name = "pblogo";
	this.pblogo.Size = new global::System.Drawing.Size(73, 44);
	this.pblogo.SizeMode = global::System.Windows.Forms.PictureBoxSizeMode.Zoom;
	this.pblogo.TabIndex = 11;
	this.pblogo.TabStop = false;
	this.lbText.Font = new global::System.Drawing.Font("Segoe UI", 9.75f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
	this.lbText.Location = new global::System.Drawing.Point(13, 54);
	this.lbText.Name = "lbText";
	this.lbText.Size = new global::System.Drawing.Size(341, 40);
	this.lbText.TabIndex = 4;
	this.lbText.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
	this.cbDisplayEstimatorUC.AutoSize = true;
	this.cbDisplayEstimatorUC.Font = new global::System.Drawing.Font("Segoe UI", 8.25f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
	this.cbDisplayEstimatorUC.Location = new global::System.Drawing.Point(57, 104);
	this.cbDisplayEstimatorUC.Name = "cbDisplayEstimatorUC";
	this.cbDisplayEstimatorUC.Size = new global::System.Drawing.Size(255, 17);
	this.cbDisplayEstimatorUC.TabIndex = 9;
	this.cbDisplayEstimatorUC.Text = "Show UC Estimator before start a processing";
	this.cbDisplayEstimatorUC.UseVisualStyleBackColor = true;
	this.bContinue.BackColor = global::System.Drawing.SystemColors.Highlight;
	this.bContinue.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
	this.bContinue.ForeColor = global::System.Drawing.SystemColors.ControlLightLight;
	this.bContinue.Location = new global::System.Drawing.Point(96, 135);
	this.bContinue.Name = "bContinue";
	this.bContinue.Size = new global::System.Drawing.Size(75, 23);
	this.bContinue.TabIndex = 20;
	this.bContinue.Text = "Continue";
	this.bContinue.UseVisualStyleBackColor = false;
	this.bContinue.Click += new global::System.EventHandler(bContinue_Click);
	this.bCancel.BackColor = global::System.Drawing.Color.SlateGray;
	this.bCancel.FlatAppearance.BorderColor = global::System.Drawing.Color.White;
	this.bCancel.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
	this.bCancel.ForeColor = global::System.Drawing.SystemColors.Control;
	this.bCancel.Location = new global::System.Drawing.Point(196, 135);
	this.bCancel.Name = "bCancel";
	this.bCancel.Size = new global::System.Drawing.Size(75, 23);
	this.bCancel.TabIndex = 21;
	this.bCancel.Text = "Cancel";
	this.bCancel.UseVisualStyleBackColor = false;
	this.bCancel.Click += new global::System.EventHandler(bCancel_Click);
	this.AcceptButton = this.bContinue;
	this.CancelButton = this.bCancel;
	this.AutoSize = true;
	this.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
	this.BackColor = global::System.Drawing.SystemColors.ButtonHighlight;
	base.ClientSize = new global::System.Drawing.Size(367, 171);
	base.Controls.Add(this.bCancel);
	base.Controls.Add(this.bContinue);
	base.Controls.Add(this.cbDisplayEstimatorUC);
	base.Controls.Add(this.lbText);
	base.Controls.Add(this.pblogo);
	base.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedSingle;
	base.MaximizeBox = false;
	base.MinimizeBox = false;
	this.MinimumSize = new global::System.Drawing.Size(210, 130);
	base.Name = "DialogCost";
	base.Padding = new global::System.Windows.Forms.Padding(10);
	base.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
	this.Text = "UC Estimator";
	((global::System.ComponentModel.ISupportInitialize)this.pblogo).EndInit();
	base.ResumeLayout(false);
	base.PerformLayout();
}
}
}
