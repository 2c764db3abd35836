using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace TalriVia
{

/// <summary>
/// Sets up an authenticator app: MFAUtil "New" gives a secret's Uri and its QR code; a test
/// passcode from the app is sent back with the Uri, and the server saves the secret when the
/// passcode is right.
/// </summary>
class MFATOTPDialog : Form
{
	private readonly NSX_CLIENT_MFA_CON ncc;
	/// <summary>
	/// Kept from the "New" reply so "Save" sends back the same Uri.
	/// </summary>
	private string totp_uri;

	private PictureBox QRCodePictureBox;
	private Label InfoLabel;
	private TextBox UriTextBox;
	private Label PasscodeLabel;
	private TextBox PasscodeTextBox;
	private Button OKButton;
	private Button MyCancelButton;

	public MFATOTPDialog(NSX_CLIENT_MFA_CON ncc)
	{
		this.ncc = ncc;
		InitializeComponent();
	}

	private void MFATOTPDialog_Load(object sender, EventArgs e)
	{
		// A null result means mfa_util already showed the error; the dialog closes as cancelled.
		var tl = NSX_CLIENT_MFA.mfa_util(this, ncc, "New", null, null);
		if (tl == null) {
			DialogResult = DialogResult.Cancel;
			return;
		}
		UriTextBox.Text = totp_uri = XmlDoc.GetElementText(tl.response_node, "Uri", string.Empty);
		// The QR code comes as a Base64 image.
		string qr_code = XmlDoc.GetElementText(tl.response_node, "QRCode", string.Empty);
		if (qr_code.Length > 0) {
			// The MemoryStream stays open because GDI+ needs the stream for the image's lifetime.
			QRCodePictureBox.Image = Image.FromStream(new MemoryStream(Convert.FromBase64String(qr_code)));
		}
	}

	private void OKButton_Click(object sender, EventArgs e)
	{
		// mfa_util shows the error itself; the dialog stays open for another passcode.
		if (NSX_CLIENT_MFA.mfa_util(this, ncc, "Save", totp_uri, PasscodeTextBox.Text.Trim()) != null)
			DialogResult = DialogResult.OK;
	}

	protected override void Dispose(bool disposing)
	{
		// PictureBox does not dispose its Image, so it is released here.
		if (disposing && QRCodePictureBox.Image != null) {
			QRCodePictureBox.Image.Dispose();
			QRCodePictureBox.Image = null;
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		QRCodePictureBox = new PictureBox();
		InfoLabel = new Label();
		UriTextBox = new TextBox();
		PasscodeLabel = new Label();
		PasscodeTextBox = new TextBox();
		OKButton = new Button();
		MyCancelButton = new Button();
		SuspendLayout();

		// QRCodePictureBox
		QRCodePictureBox.Location = new Point(12, 12);
		QRCodePictureBox.Size = new Size(200, 200);
		QRCodePictureBox.SizeMode = PictureBoxSizeMode.Zoom;

		// InfoLabel
		InfoLabel.Location = new Point(225, 12);
		InfoLabel.Size = new Size(300, 70);
		InfoLabel.Text = "Your account needs an authenticator app. Scan the QR code with the app, or enter the key below, then type the passcode the app shows and click OK.";

		// UriTextBox
		UriTextBox.Location = new Point(225, 90);
		UriTextBox.Size = new Size(300, 22);
		UriTextBox.ReadOnly = true;

		// PasscodeLabel
		PasscodeLabel.Location = new Point(225, 130);
		PasscodeLabel.Size = new Size(300, 20);
		PasscodeLabel.Text = "Passcode:";

		// PasscodeTextBox
		PasscodeTextBox.Location = new Point(225, 152);
		PasscodeTextBox.Size = new Size(150, 22);

		// OKButton
		OKButton.Location = new Point(335, 189);
		OKButton.Size = new Size(90, 23);
		OKButton.Text = "OK";
		OKButton.Click += OKButton_Click;

		// MyCancelButton
		MyCancelButton.Location = new Point(435, 189);
		MyCancelButton.Size = new Size(90, 23);
		MyCancelButton.Text = "Cancel";
		MyCancelButton.DialogResult = DialogResult.Cancel;

		// MFATOTPDialog
		ClientSize = new Size(540, 224);
		Controls.Add(QRCodePictureBox);
		Controls.Add(InfoLabel);
		Controls.Add(UriTextBox);
		Controls.Add(PasscodeLabel);
		Controls.Add(PasscodeTextBox);
		Controls.Add(OKButton);
		Controls.Add(MyCancelButton);
		AcceptButton = OKButton;
		CancelButton = MyCancelButton;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "Authenticator App Required to Login";
		Load += MFATOTPDialog_Load;
		ResumeLayout(false);
		PerformLayout();
	}
}

}
