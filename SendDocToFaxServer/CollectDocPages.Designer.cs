namespace TalriVia;

partial class CollectDocPages {
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.MyOKButton = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// StatusLabel
			// 
			this.StatusLabel.AutoSize = true;
			this.StatusLabel.Font = new System.Drawing.Font("Arial", 9F);
			this.StatusLabel.Location = new System.Drawing.Point(39, 18);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(12, 17);
			this.StatusLabel.TabIndex = 0;
			this.StatusLabel.Text = ".";
			// 
			// timer1
			// 
			this.timer1.Interval = 350;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// MyOKButton
			// 
			this.MyOKButton.Location = new System.Drawing.Point(362, 14);
			this.MyOKButton.Name = "MyOKButton";
			this.MyOKButton.Size = new System.Drawing.Size(143, 25);
			this.MyOKButton.TabIndex = 1;
			this.MyOKButton.Text = "Create Message";
			this.MyOKButton.UseCompatibleTextRendering = true;
			this.MyOKButton.UseVisualStyleBackColor = true;
			this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = System.Drawing.SystemIcons.Information.ToBitmap();
			this.pictureBox1.Location = new System.Drawing.Point(8, 14);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(24, 24);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox1.TabIndex = 2;
			this.pictureBox1.TabStop = false;
			// 
			// CollectDocPages
			// 
			this.AcceptButton = this.MyOKButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(517, 52);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.MyOKButton);
			this.Controls.Add(this.StatusLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "CollectDocPages";
			this.ShowIcon = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = ".";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CollectDocPages_FormClosed);
			this.Shown += new System.EventHandler(this.CollectDocPages_Shown);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

	}

	#endregion

	private System.Windows.Forms.Label StatusLabel;
	private System.Windows.Forms.Timer timer1;
	private System.Windows.Forms.Button MyOKButton;
	private System.Windows.Forms.PictureBox pictureBox1;
}
