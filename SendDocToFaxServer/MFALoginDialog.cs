/*
 * A two-page Windows Forms dialog that finishes a multi-factor login against ncc.server_uri. The
 * constructor turns each OTP child of the server's MFA node into one of four radio buttons. The
 * first page asks the server to issue the chosen passcode, and the second page submits what the
 * user typed. Both requests carry mfa_login_id and are logged before and after sending. A
 * successful login copies LoginId and Cookie onto ncc and closes with OK, while an invalid login
 * id closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace TalriVia
{

class MFALoginDialog : Form
{
	/// <summary>
	/// Parsed from one OTP element's Type, OTPId and p0 attributes. The prompt depends on Type,
	/// compared case-insensitively; a type other than email, sms, totp or question leaves prompt
	/// null.
	/// </summary>
	class OTP_INFO
	{
		public readonly string type;
		public readonly string id;
		public readonly string p0;
		/// <summary>
		/// True only for email and sms, which the server delivers to the user.
		/// </summary>
		public readonly bool is_type_that_sends_otp;
		public readonly string prompt;

		public OTP_INFO(XmlAttributeCollection attrs)
		{
			type = NSX_CLIENT_MFA.xml_attr_str(attrs, "Type");
			id = NSX_CLIENT_MFA.xml_attr_str(attrs, "OTPId");
			p0 = NSX_CLIENT_MFA.xml_attr_str(attrs, "p0");
			switch (type.ToLower()) {
				case "email": case "sms":
					prompt = string.Format("{0} sent to {1}", type, p0);
					is_type_that_sends_otp = true;
					break;
				case "totp":
					prompt = string.Format("Copy the passcode from an authenticator app for '{0}'.", p0);
					break;
				case "question":
					prompt = string.Format("Answer this question: {0}", p0);
					break;
			}
		}

		public bool is_question_type {
			get { return type.Equals("question", StringComparison.OrdinalIgnoreCase); }
		}
	}

	private readonly NSX_CLIENT_MFA_CON ncc;
	private readonly string mfa_login_id;
	private readonly List<RadioButton> all_otp_buttons;
	/// <summary>
	/// Number of OTP nodes placed on buttons; when it is exactly one, the Load handler requests
	/// that passcode at once.
	/// </summary>
	private readonly int active_otp_buttons;

	private IContainer components;
	private NSXC_MyTabControl myTabControl1;
	private TabPage tabPage1;
	private RadioButton OTPRB3;
	private RadioButton OTPRB2;
	private RadioButton OTPRB1;
	private RadioButton OTPRB0;
	private Button SendButton;
	private Label label3;
	private Button SendCancelButton;
	private TabPage tabPage2;
	private Label label2;
	private Button NewPasscodeButton;
	private TextBox PasscodeTextBox;
	private Button LoginCancelButton;
	private Button LoginButton;
	private Label LoginLabel;

	public MFALoginDialog(NSX_CLIENT_MFA_CON ncc, string mfa_login_id, XmlNode mfa_node)
	{
		this.ncc = ncc;
		this.mfa_login_id = mfa_login_id;

		InitializeComponent();

		myTabControl1.hide_tabs = true;

		this.Padding = new Padding(0, 14, 0, 0); // title bar needs a little room for high dpi and magnification

		// Buttons are handed out in order OTPRB0 to OTPRB3. Since there are only four, a fifth OTP
		// node makes Dequeue throw InvalidOperationException.
		var otp_button_queue = new Queue<RadioButton>(all_otp_buttons = new List<RadioButton>{ OTPRB0, OTPRB1, OTPRB2, OTPRB3 });
		var show_otp_button = false;
		foreach (XmlNode n in mfa_node.SelectNodes("OTP")) {
			var button = otp_button_queue.Dequeue();
			var otp_info = new OTP_INFO(n.Attributes);
			button.Text = otp_info.prompt;
			button.Tag = otp_info;
			button.Visible = true;
			if (otp_info.is_type_that_sends_otp)
				show_otp_button = true;
			active_otp_buttons++;
		}

		// Shown only when at least one option is email or sms.
		NewPasscodeButton.Visible = show_otp_button;
	}

	private void MFALoginDialog_Load(object sender, EventArgs e)
	{
		// Called directly so that Enter and Esc match the page shown first.
		myTabControl1_SelectedIndexChanged(null, null);
		// OTPRB0 is checked by the designer, so with a single option the send goes out unprompted
		// and the login page opens.
		if (active_otp_buttons == 1)
			SendButton_Click(null, null);
	}

	private void myTabControl1_SelectedIndexChanged(object sender, EventArgs e)
	{
		// Page 0 is the send page and page 1 is the login page; the tab strip is hidden, so only
		// code changes the page.
		if (myTabControl1.SelectedIndex == 0) {
			AcceptButton = SendButton;
			CancelButton = SendCancelButton;
		} else {
			AcceptButton = LoginButton;
			CancelButton = LoginCancelButton;
		}
	}

	private void SendButton_Click(object sender, EventArgs e)
	{
		// If no button is checked, nothing is sent.
		var otp_button = all_otp_buttons.Find(rb => rb.Checked);
		if (otp_button != null) {
			var otp_info = otp_button.Tag as OTP_INFO;
			try {
				var tl = new HTTP_TAGLIST();
				tl.BeginSection("HttpService");
				tl.AddTag("LoginId", mfa_login_id);
				tl.BeginSection("NSX");
				tl.BeginSection("MFASendOTP");
				tl.AddTag("OTPId", otp_info.id);
				tl.EndSection();
				tl.EndSection();
				tl.EndSection();
				ncc.log_write(tl.GetXmlDocument(), ncc.server_uri, true);
				var document = tl.mfa_http_send(ncc.server_uri, 8);
				ncc.log_write(document, ncc.server_uri, false);
				// For a null reply or a failed status, the error is shown with the server URI. An
				// invalid login id closes the dialog. MAX_OTP_REQUESTS moves on to the login page,
				// and any other error stays on the send page.
				if (document == null || !tl.mfa_get_status(document.DocumentElement, "MFASendOTPResponse")) {
					NSX_CLIENT_MFA.show_error(this, ncc, tl.last_error_str + NSX_CLIENT_MFA.NewLineDouble + ncc.server_uri.OriginalString);
					switch (tl.last_error_num) {
						case NSX_CLIENT_MFA.INVALID_LOGIN_ID:
							DialogResult = DialogResult.Cancel;
							break;
						case NSX_CLIENT_MFA.MAX_OTP_REQUESTS:
							myTabControl1.SelectedIndex = 1;
							break;
					}
					return;
				}
				// For email and sms the label says a code was sent; for other types it repeats the
				// prompt and asks for an answer (question) or a passcode.
				if (otp_info.is_type_that_sends_otp)
					LoginLabel.Text = string.Format("A one-time passcode has been sent to you ({0}). When received, enter the passcode in the field below and click Login.", otp_info.prompt);
				else
					LoginLabel.Text = string.Format("{0} Enter the {1} in the field below and click Login.", otp_info.prompt, otp_info.is_question_type ? "answer" : "passcode");
				myTabControl1.SelectedIndex = 1;
			} catch (Exception ex) {
				NSX_CLIENT_MFA.show_error(this, ncc, ex.Message);
			}
		}
	}

	private void NewPasscodeButton_Click(object sender, EventArgs e)
	{
		myTabControl1.SelectedIndex = 0;
	}

	private void LoginButton_Click(object sender, EventArgs e)
	{
		try {
			var tl = new HTTP_TAGLIST();
			tl.BeginSection("HttpService");
			tl.AddTag("LoginId", mfa_login_id);
			tl.BeginSection("NSX");
			tl.BeginSection("MFALogin");
			tl.AddTag("OTP", PasscodeTextBox.Text);
			tl.EndSection();
			tl.EndSection();
			tl.EndSection();
			ncc.log_write(tl.GetXmlDocument(), ncc.server_uri, true);
			var document = tl.mfa_http_send(ncc.server_uri, 8);
			ncc.log_write(document, ncc.server_uri, false);
			// Only an invalid login id closes the dialog, so the user can retype the passcode
			// after any other error.
			if (document == null || !tl.mfa_get_status(document.DocumentElement, "MFALoginResponse")) {
				NSX_CLIENT_MFA.show_error(this, ncc, tl.last_error_str + NSX_CLIENT_MFA.NewLineDouble + ncc.server_uri.OriginalString);
				if (tl.last_error_num == NSX_CLIENT_MFA.INVALID_LOGIN_ID)
					DialogResult = DialogResult.Cancel;
			} else {
				// Setting DialogResult on a modal form closes it, so ncc must be updated before
				// this.
				ncc.login_id = XmlDoc.GetElementText(tl.response_node, "LoginId");
				ncc.cookie = XmlDoc.GetElementText(tl.response_node, "Cookie");
				DialogResult = DialogResult.OK;
			}
		} catch (Exception ex) {
			NSX_CLIENT_MFA.show_error(this, ncc, ex.Message);
		}
	}

	/// <summary>
	/// Shared by the Cancel buttons on both pages.
	/// </summary>
	private void common_CancelButton_Click(object sender, EventArgs e)
	{
		DialogResult = DialogResult.Cancel;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// All radio buttons start hidden with placeholder text; the constructor reveals and labels one
	/// per OTP node.
	/// </summary>
	private void InitializeComponent()
	{
		myTabControl1 = new NSXC_MyTabControl();
		tabPage1 = new TabPage();
		OTPRB3 = new RadioButton();
		OTPRB2 = new RadioButton();
		OTPRB1 = new RadioButton();
		OTPRB0 = new RadioButton();
		SendButton = new Button();
		label3 = new Label();
		SendCancelButton = new Button();
		tabPage2 = new TabPage();
		label2 = new Label();
		NewPasscodeButton = new Button();
		PasscodeTextBox = new TextBox();
		LoginCancelButton = new Button();
		LoginButton = new Button();
		LoginLabel = new Label();
		myTabControl1.SuspendLayout();
		tabPage1.SuspendLayout();
		tabPage2.SuspendLayout();
		SuspendLayout();

		// myTabControl1
		myTabControl1.Controls.Add(tabPage1);
		myTabControl1.Controls.Add(tabPage2);
		myTabControl1.Dock = DockStyle.Fill;
		myTabControl1.FixLocation = new Point(-3, 0);
		myTabControl1.FixSize = new Size(3, 3);
		myTabControl1.Location = new Point(0, 0);
		myTabControl1.Name = "myTabControl1";
		myTabControl1.SelectedIndex = 0;
		myTabControl1.Size = new Size(541, 223);
		myTabControl1.TabIndex = 0;
		myTabControl1.SelectedIndexChanged += myTabControl1_SelectedIndexChanged;

		// tabPage1
		tabPage1.BackColor = SystemColors.Control;
		tabPage1.Controls.Add(OTPRB3);
		tabPage1.Controls.Add(OTPRB2);
		tabPage1.Controls.Add(OTPRB1);
		tabPage1.Controls.Add(OTPRB0);
		tabPage1.Controls.Add(SendButton);
		tabPage1.Controls.Add(label3);
		tabPage1.Controls.Add(SendCancelButton);
		tabPage1.Location = new Point(1, 25);
		tabPage1.Name = "tabPage1";
		tabPage1.Padding = new Padding(10);
		tabPage1.Size = new Size(539, 197);
		tabPage1.TabIndex = 0;
		tabPage1.Text = "SendOTP";

		// OTPRB3
		OTPRB3.AutoSize = true;
		OTPRB3.Location = new Point(30, 137);
		OTPRB3.Name = "OTPRB3";
		OTPRB3.Size = new Size(42, 21);
		OTPRB3.TabIndex = 4;
		OTPRB3.Text = "r3";
		OTPRB3.UseVisualStyleBackColor = true;
		OTPRB3.Visible = false;

		// OTPRB2
		OTPRB2.AutoSize = true;
		OTPRB2.Location = new Point(30, 110);
		OTPRB2.Name = "OTPRB2";
		OTPRB2.Size = new Size(42, 21);
		OTPRB2.TabIndex = 3;
		OTPRB2.Text = "r2";
		OTPRB2.UseVisualStyleBackColor = true;
		OTPRB2.Visible = false;

		// OTPRB1
		OTPRB1.AutoSize = true;
		OTPRB1.Location = new Point(30, 83);
		OTPRB1.Name = "OTPRB1";
		OTPRB1.Size = new Size(42, 21);
		OTPRB1.TabIndex = 2;
		OTPRB1.Text = "r1";
		OTPRB1.UseVisualStyleBackColor = true;
		OTPRB1.Visible = false;

		// OTPRB0
		OTPRB0.AutoSize = true;
		OTPRB0.Checked = true;
		OTPRB0.Location = new Point(30, 56);
		OTPRB0.Name = "OTPRB0";
		OTPRB0.Size = new Size(42, 21);
		OTPRB0.TabIndex = 1;
		OTPRB0.TabStop = true;
		OTPRB0.Text = "r0";
		OTPRB0.UseVisualStyleBackColor = true;
		OTPRB0.Visible = false;

		// SendButton
		SendButton.Location = new Point(165, 160);
		SendButton.Name = "SendButton";
		SendButton.Size = new Size(90, 23);
		SendButton.TabIndex = 5;
		SendButton.Text = "Send";
		SendButton.UseCompatibleTextRendering = true;
		SendButton.UseVisualStyleBackColor = true;
		SendButton.Click += SendButton_Click;

		// label3
		label3.Dock = DockStyle.Top;
		label3.Location = new Point(10, 10);
		label3.Name = "label3";
		label3.Size = new Size(519, 43);
		label3.TabIndex = 0;
		label3.Text = "You need a one-time passcode in order to login.  Select the passcode you want to use from the list below then click Send.";

		// SendCancelButton
		SendCancelButton.Location = new Point(284, 160);
		SendCancelButton.Name = "SendCancelButton";
		SendCancelButton.Size = new Size(90, 23);
		SendCancelButton.TabIndex = 6;
		SendCancelButton.Text = "Cancel";
		SendCancelButton.UseCompatibleTextRendering = true;
		SendCancelButton.UseVisualStyleBackColor = true;
		SendCancelButton.Click += common_CancelButton_Click;

		// tabPage2
		tabPage2.BackColor = SystemColors.Control;
		tabPage2.Controls.Add(label2);
		tabPage2.Controls.Add(NewPasscodeButton);
		tabPage2.Controls.Add(PasscodeTextBox);
		tabPage2.Controls.Add(LoginCancelButton);
		tabPage2.Controls.Add(LoginButton);
		tabPage2.Controls.Add(LoginLabel);
		tabPage2.Location = new Point(1, 25);
		tabPage2.Name = "tabPage2";
		tabPage2.Padding = new Padding(10);
		tabPage2.Size = new Size(539, 197);
		tabPage2.TabIndex = 1;
		tabPage2.Text = "Login";

		// label2
		label2.AutoSize = true;
		label2.Location = new Point(10, 74);
		label2.Name = "label2";
		label2.Size = new Size(170, 17);
		label2.TabIndex = 1;
		label2.Text = "Enter one-time passcode:";

		// NewPasscodeButton
		NewPasscodeButton.Location = new Point(13, 160);
		NewPasscodeButton.Name = "NewPasscodeButton";
		NewPasscodeButton.Size = new Size(159, 23);
		NewPasscodeButton.TabIndex = 5;
		NewPasscodeButton.Text = "Send New Passcode";
		NewPasscodeButton.UseCompatibleTextRendering = true;
		NewPasscodeButton.UseVisualStyleBackColor = true;
		NewPasscodeButton.Click += NewPasscodeButton_Click;

		// PasscodeTextBox
		PasscodeTextBox.Location = new Point(13, 97);
		PasscodeTextBox.Name = "PasscodeTextBox";
		PasscodeTextBox.Size = new Size(225, 22);
		PasscodeTextBox.TabIndex = 2;

		// LoginCancelButton
		LoginCancelButton.Location = new Point(360, 96);
		LoginCancelButton.Name = "LoginCancelButton";
		LoginCancelButton.Size = new Size(90, 23);
		LoginCancelButton.TabIndex = 4;
		LoginCancelButton.Text = "Cancel";
		LoginCancelButton.UseCompatibleTextRendering = true;
		LoginCancelButton.UseVisualStyleBackColor = true;
		LoginCancelButton.Click += common_CancelButton_Click;

		// LoginButton
		LoginButton.Location = new Point(255, 96);
		LoginButton.Name = "LoginButton";
		LoginButton.Size = new Size(90, 23);
		LoginButton.TabIndex = 3;
		LoginButton.Text = "Login";
		LoginButton.UseCompatibleTextRendering = true;
		LoginButton.UseVisualStyleBackColor = true;
		LoginButton.Click += LoginButton_Click;

		// LoginLabel
		LoginLabel.Dock = DockStyle.Top;
		LoginLabel.Location = new Point(10, 10);
		LoginLabel.Name = "LoginLabel";
		LoginLabel.Size = new Size(519, 58);
		LoginLabel.TabIndex = 0;
		LoginLabel.Text = ".";

		// MFALoginDialog
		AutoScaleDimensions = new SizeF(8f, 16f);
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(541, 223);
		Controls.Add(myTabControl1);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "MFALoginDialog";
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "One-time Passcode Required to Login";
		Load += MFALoginDialog_Load;
		myTabControl1.ResumeLayout(false);
		tabPage1.ResumeLayout(false);
		tabPage1.PerformLayout();
		tabPage2.ResumeLayout(false);
		tabPage2.PerformLayout();
		ResumeLayout(false);
	}

}

}
