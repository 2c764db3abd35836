/*
 * Loads per-user settings from an XML configuration file into public fields, checks three URLs and
 * resolves the post-print application, and throws one composed exception if any step fails. When
 * AppToRun is blank or the literal "default browser", the constructor reads the HTTP open command
 * from the registry and splits it into an executable and its arguments. If that file is missing,
 * the user may pick another one, which is written back to the file. save later rewrites the
 * credential and ServerUrl elements through xml_set_node_text, and calc_config_hashcode lets
 * callers compare those values against initial_config_hashcode.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Security.Principal;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace TalriVia {
class CONFIG {
	public string UserName;
	public string Password;
	public string ServerUrl;
	public string UploadUrl;
	public string CASDriveUrl;
	public string AppToRun;
	public string AppCmdLine;
	public int CopyInputFile;
	public bool UpgradeOldFAXability;
	public bool AutoAppend_to_server_doc;
	public int AppConfirmSeconds;
	public bool TrustAllCertificates;
	/// <summary>
	/// Hash of UserName, Password and ServerUrl, taken at the end of a load that gets past every
	/// check; comparing it with a fresh calc_config_hashcode shows whether any of the three has
	/// changed since.
	/// </summary>
	public int initial_config_hashcode;
	private const string DEFAULT_BROWSER = "default browser";

	private string cfg_filename;
	/// <summary>
	/// Searched by get_file_list_message_file, which returns the first entry whose message_file is
	/// set, or null.
	/// </summary>
	public List<FILE> file_list = new List<FILE>();

	public CONFIG()
	{
		// A non-null load_err marks failure: each failed check sets it and jumps to exit, and any
		// exception sets it to the exception's message.
		string load_err = null;

		try {
			cfg_filename = Program.get_user_config_filename();

			XmlDocument doc = new XmlDocument();
			doc.Load(cfg_filename);
			XmlNode root = doc.DocumentElement;

			ServerUrl = XmlDoc.GetElementText(root, "ServerUrl");
			if (!url_ok(ServerUrl)) {
				load_err = "Missing or invalid 'ServerUrl'";
				goto exit;
			}

			UploadUrl = XmlDoc.GetElementText(root, "UploadUrl");
			if (!url_ok(UploadUrl)) {
				load_err = "Missing or invalid 'UploadUrl'";
				goto exit;
			}

			CASDriveUrl = XmlDoc.GetElementText(root, "CASDriveUrl");
			if (!url_ok(CASDriveUrl)) {
				load_err = "Missing or invalid 'CASDriveUrl'";
				goto exit;
			}

			AppCmdLine = string.Empty;

			AppToRun = XmlDoc.GetElementText(root, "AppToRun");
			// The lookup runs only for a blank value or "default browser"; if it finds nothing,
			// the placeholder is put back so the not-found message names it. The lookup may also
			// fill AppCmdLine with the browser's registry arguments.
			if (string.IsNullOrEmpty(AppToRun) || AppToRun.Equals(DEFAULT_BROWSER, StringComparison.OrdinalIgnoreCase))
				if (string.IsNullOrEmpty(AppToRun = locate_default_browser(ref AppCmdLine)))
					AppToRun = DEFAULT_BROWSER;

			AppToRun = Environment.ExpandEnvironmentVariables(AppToRun);

			bool user_selected_new_app = false;

			if (!is_AppToRun_found(ref AppToRun, ref user_selected_new_app)) {
				load_err = get_AppToRun_not_found_err_str(AppToRun);
				goto exit;
			}

			// Registry arguments come first, then one space, then AppCmdLine from the file; for
			// example, "-a" and "-b" give "-a -b".
			if (AppCmdLine.Length > 0)
				AppCmdLine += ' ';

			AppCmdLine += XmlDoc.GetElementText(root, "AppCmdLine");

			// Only an application the user picked is saved, together with the combined command
			// line, and a failed save is ignored so loading still succeeds.
			if (user_selected_new_app) {
				try {
					xml_set_node_text(root, "AppToRun", AppToRun);
					xml_set_node_text(root, "AppCmdLine", AppCmdLine);
					doc.Save(cfg_filename);
				}
				catch { }
			}

			// Credentials are read only when RequireLogin is false or absent; otherwise UserName
			// and Password stay null. PWX wins over PW2, which wins over a plain Password that
			// defaults to "".
			if (!Program.parse_bool(XmlDoc.GetElementText(root, "RequireLogin"), false)) {
				UserName = XmlDoc.GetElementText(root, "UserName");

				XmlNode node = root.SelectSingleNode("PWX");
				if (node != null)
					Password = Program.pwx(node.InnerText, false, false);
				else if ((node = root.SelectSingleNode("PW2")) != null)
					Password = Program.pw2(node.InnerText, false);
				else
					Password = XmlDoc.GetElementText(root, "Password", "");
			}

			CopyInputFile = XmlDoc.GetElementInt(root, "CopyInputFile", 0);

			UpgradeOldFAXability = Program.parse_bool(XmlDoc.GetElementText(root, "UpgradeOldFAXability"), false);

			AutoAppend_to_server_doc = Program.parse_bool(XmlDoc.GetElementText(root, "AutoAppend"), false);

			// A missing AppConfirmSeconds element gives Int32.MaxValue.
			AppConfirmSeconds = XmlDoc.GetElementInt(root, "AppConfirmSeconds", Int32.MaxValue);

			TrustAllCertificates = Program.parse_bool(XmlDoc.GetElementText(root, "TrustAllCertificates"), false);

			initial_config_hashcode = calc_config_hashcode();
		}
		catch (Exception ex) {
			load_err = ex.Message;
		}

	// Reached by the gotos and by normal flow. The message wraps the reason, adds a trailing
	// period and appends the file path when it is known.
	exit:
		if (load_err != null) {
			load_err = "Unable to read configuration file.\r\n\r\n" + load_err + ".";
			if (cfg_filename != null)
				load_err += "\r\n\r\n" + cfg_filename;
			throw new Exception(load_err);
		}
	}

	public FILE get_file_list_message_file()
	{
		foreach (FILE file in file_list)
			if (file.message_file)
				return file;
		return null;
	}

	//-----------------------------Apps-------------------------------------------

	private string locate_default_browser(ref string app_cmd_line)
	{
		string browser = null;

		try {
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false)) {
				string str = key.GetValue(null, string.Empty).ToString();
				if (str.Length > 0) {
					int i = 0;
					// For a quoted path, the quotes are removed and i points just past the path.
					// For "\"C:\a b\x.exe\" -url", j is 13, the string becomes "C:\a b\x.exe
					// -url", i is 12, and the split gives "C:\a b\x.exe" and "-url".
					if (str[0] == '"') {
						for (int j = 1; j < str.Length; j++)
							if (str[j] == '"') { 
								str = str.Substring(1, j - 1) + str.Substring(j + 1);
								i = j - 1;
								break;
							}
					}

					while (i < str.Length) {
						if (str[i] == ' ') {
							browser = str.Substring(0, i);
							app_cmd_line = str.Substring(i + 1).Trim();
							return browser;
						}
						i++;
					}

					browser = str;
				}
			}
		}
		catch { } 

		return browser;
	}

	/// <summary>
	/// Returns true at once if the file exists. Otherwise the user is asked on a topmost owner
	/// form, and only an OK from the file dialog replaces app_to_run and sets both flags.
	/// </summary>
	private bool is_AppToRun_found(ref string app_to_run, ref bool user_selected_new_app)
	{
		bool found;
		if (!(found = File.Exists(app_to_run))) {
			using (Form frm = new Form()) // create parent form...
			{
				frm.TopMost = true; // ...to 'give to us' so that we can give to the MessageBox that follows (otherwise MessageBox could end up beneath the command window)...

				if (MessageBox.Show(frm, get_AppToRun_not_found_err_str(app_to_run) + "\r\n\r\nWould you like to select one now?",
						Program.APP_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes) {
					using (OpenFileDialog file_dlg = new OpenFileDialog()) {
						file_dlg.Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*";
						file_dlg.CheckFileExists = true;
						file_dlg.Title = "Select Fax Client";
						if (file_dlg.ShowDialog(frm) == DialogResult.OK) {
							app_to_run = file_dlg.FileName;
							found = user_selected_new_app = true;
						}
					}
				}
			}
		}
		return found;
	}

	private string get_AppToRun_not_found_err_str(string app_to_run)
	{
		return "The post-print application '" + app_to_run + "' could not be found.";
	}

	//---------------------------------------------------------------------------

	private bool url_ok(string url)
	{
		if (!string.IsNullOrEmpty(url)) {
			try {
				new Uri(url);
				return true;
			}
			catch { }
		}
		return false;
	}

	public int calc_config_hashcode()
	{ 
		// Null fields format as empty, so a null UserName with "p" and "s" hashes "|p|s".
		return string.Format("{0}|{1}|{2}", UserName, Password, ServerUrl).GetHashCode();
	}

	/// <summary>
	/// UserName goes in as a plain tag. The password is written as text inside a Password section
	/// with attribute F="2", encoded by Program.pw2 with true.
	/// </summary>
	public void add_user_to_tl(HTTP_TAGLIST tl)
	{
		tl.AddTag("UserName", UserName);
		tl.BeginSection("Password");
		tl.AddAttr("F", "2");
		tl.xml_text_writer.WriteString(Program.pw2(Password, true));
		tl.EndSection();
	}

	public void set_UserName_and_Password(string UserName, string Password)
	{
		this.UserName = UserName;
		this.Password = Password;
	}

	/// <summary>
	/// Reloads the file with whitespace kept and stores the password only as PWX. It removes PW2
	/// and Password so the next load reads PWX. UpgradeOldFAXability is set to "0" only if that
	/// element already exists and the flag is now false. Errors are shown to the user, not thrown.
	/// </summary>
	public void save()
	{
		try {
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true; // don't mess with existing formatting of the document...
			doc.Load(cfg_filename);

			XmlNode root = doc.DocumentElement;

			xml_set_node_text(root, "UserName", UserName);
			xml_set_node_text(root, "PWX", Program.pwx(Password, false, true));

			XmlNode old_pw = root.SelectSingleNode("PW2");
			if (old_pw != null) root.RemoveChild(old_pw);
			old_pw = root.SelectSingleNode("Password");
			if (old_pw != null) root.RemoveChild(old_pw);

			xml_set_node_text(root, "ServerUrl", ServerUrl);

			if (!UpgradeOldFAXability && root.SelectSingleNode("UpgradeOldFAXability") != null)
				xml_set_node_text(root, "UpgradeOldFAXability", "0");

			doc.Save(cfg_filename);
		}
		catch (Exception ex) {
			Form frm = new Form();
			frm.TopMost = true; // ...to 'give to us' so that we can give to the MessageBox that follows (otherwise MessageBox could end up beneath the command window)...
			Program.show_error(frm, "Error saving updated configuration file.\r\n\r\n" + ex.Message + "\r\n\r\n" + cfg_filename);
			frm.Dispose();
		}
	}

	/// <summary>
	/// A non-empty value replaces the element's text. An empty value swaps an element that has text
	/// for a new empty one at the same position; with no previous sibling, InsertAfter puts it
	/// first. A missing element is appended at the end.
	/// </summary>
	public static XmlNode xml_set_node_text(XmlNode node, string select, string value)
	{
		XmlNode element = node.SelectSingleNode(select);
		if (element != null)
		{
			if (!string.IsNullOrEmpty(value))
			{
				element.InnerText = value;
			}
			else
			{
				XmlNode child = element.FirstChild;
				if (child != null && child.NodeType == XmlNodeType.Text) {
					XmlNode prev = element.PreviousSibling;
					node.RemoveChild(element);
					node.InsertAfter(node.OwnerDocument.CreateElement(select), prev);
				}
			}
		}
		else
		{
			 element = node.OwnerDocument.CreateElement(select);

			 if (!string.IsNullOrEmpty(value)) {				
				element.AppendChild(node.OwnerDocument.CreateTextNode(value));
			}

			node.AppendChild(element);
		}
		return element;
	}
}
}
