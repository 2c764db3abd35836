using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// Shows an error with Try Again (OK) when asked, Cancel, and "Save Document..." that saves the
    /// files of the configuration and leaves the dialog open.
    /// </summary>
    internal class ErrorDialog : Form
    {
        private PictureBox icon_pb;
        private TextBox MessageTextBox;
        private Button TryAgainButton;
        private Button MyCancelButton;
        private Button SaveDocButton;
        private Bitmap bm;

        public ErrorDialog(string error_text, bool upload_error, bool try_again, PRINT_CAP_SESSION print_cap_session)
        {
            InitializeComponent();
            icon_pb.Image = bm = SystemIcons.Error.ToBitmap();
            MessageTextBox.Text = error_text;
            TryAgainButton.Visible = try_again;
            AcceptButton = try_again ? TryAgainButton : MyCancelButton;
        }

        private void SaveDocButton_Click(object sender, EventArgs e)
        {
            Program.save_doc(this, Program.global_config);
        }

        private void ErrorDialog_Shown(object sender, EventArgs e)
        {
            TopMost = false;
            Program.SetForegroundWindow(Handle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && bm != null)
            {
                icon_pb.Image = null;
                bm.Dispose();
                bm = null;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            icon_pb = new PictureBox();
            MessageTextBox = new TextBox();
            TryAgainButton = new Button();
            MyCancelButton = new Button();
            SaveDocButton = new Button();
            SuspendLayout();

            icon_pb.Location = new Point(12, 12);
            icon_pb.Size = new Size(32, 32);

            MessageTextBox.Location = new Point(56, 12);
            MessageTextBox.Size = new Size(400, 150);
            MessageTextBox.Multiline = true;
            MessageTextBox.ReadOnly = true;
            MessageTextBox.BorderStyle = BorderStyle.None;
            MessageTextBox.BackColor = SystemColors.Control;
            MessageTextBox.ScrollBars = ScrollBars.Vertical;
            MessageTextBox.TabStop = false;

            TryAgainButton.Location = new Point(106, 175);
            TryAgainButton.Size = new Size(110, 25);
            TryAgainButton.Text = "Try Again";
            TryAgainButton.DialogResult = DialogResult.OK;

            MyCancelButton.Location = new Point(226, 175);
            MyCancelButton.Size = new Size(110, 25);
            MyCancelButton.Text = "Cancel";
            MyCancelButton.DialogResult = DialogResult.Cancel;

            SaveDocButton.Location = new Point(346, 175);
            SaveDocButton.Size = new Size(110, 25);
            SaveDocButton.Text = "Save Document...";
            SaveDocButton.Click += SaveDocButton_Click;

            ClientSize = new Size(470, 212);
            Controls.Add(icon_pb);
            Controls.Add(MessageTextBox);
            Controls.Add(TryAgainButton);
            Controls.Add(MyCancelButton);
            Controls.Add(SaveDocButton);
            CancelButton = MyCancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            Text = "Error";
            Shown += ErrorDialog_Shown;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
