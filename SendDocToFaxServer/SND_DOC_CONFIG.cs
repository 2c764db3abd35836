/*
 * Loads the user's configuration XML into public fields, validating three URLs and resolving the
 * post-print application; save writes selected fields back. The constructor throws one combined
 * exception naming the file when any step fails. If the configured application is empty or set to
 * "default browser", the default browser is read from the registry. If the executable is missing,
 * the user is prompted to pick one, which is then stored. Credentials are added to outgoing tag
 * lists as either the current login id or the user name and password, with the login id guarded by
 * a lock on this object.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace TalriVia
{
    class SND_DOC_CONFIG
    {
        /// <summary>
        /// Config value that means "resolve from the registry". When resolution fails it stays as
        /// the path, File.Exists fails and the user is prompted.
        /// </summary>
        private const string DEFAULT_BROWSER = "default browser";

        public string UserName;
        public string Password;
        public string ServerUrl;
        public string UploadUrl;
        public string CASDriveUrl;
        public string LoginCookie;
        public bool LoginFirst;
        public string LastUsedServerUrl;
        /// <summary>
        /// Compared against DateTime.UtcNow, so it is meant to be UTC. save writes it in the "u"
        /// format, which RoundtripKind parses back as UTC.
        /// </summary>
        public DateTime LastUsedServerUrlTime;
        public string AppToRun;
        public string AppCmdLine;
        public int CopyInputFile;
        public bool UpgradeOldFAXability;
        public bool AutoAppend_to_server_doc;
        public int AppConfirmSeconds;
        public bool TrustAllCertificates;
        public bool CollectPages;
        public string CollectPagesWindow;
        public int CollectPagesShowAfterLastPageSeconds;
        public string ProgressWindow;

        /// <summary>
        /// Snapshot of calc_config_hashcode taken once loading succeeds. Recomputing and comparing
        /// shows whether UserName, Password, ServerUrl or CollectPagesWindow changed; string hash
        /// codes are only comparable within one process.
        /// </summary>
        public int initial_config_hashcode;

        public List<FILE> file_list = new List<FILE>();

        private string cfg_filename;
        private bool skip_url_validation;

        /// <summary>
        /// Read and written only under lock(this).
        /// </summary>
        string _nsx_login_id;

        /// <summary>
        /// The checks run in order and stop at the first failure: ServerUrl, UploadUrl,
        /// CASDriveUrl, then the application. Any exception is folded into the same message.
        /// Passing true accepts any URL text.
        /// </summary>
        public SND_DOC_CONFIG(bool skip_url_validation = false)
        {
            string err_str = null;
            this.skip_url_validation = skip_url_validation;
            try
            {
                cfg_filename = Program.get_user_config_filename();
                XmlDocument xml_doc = new XmlDocument();
                xml_doc.Load(cfg_filename);
                XmlNode xml_root = xml_doc.DocumentElement;
                ServerUrl = XmlDoc.GetElementText(xml_root, "ServerUrl");
                if (!url_ok(ServerUrl))
                {
                    err_str = "Missing or invalid 'ServerUrl'";
                }
                else
                {
                    UploadUrl = XmlDoc.GetElementText(xml_root, "UploadUrl");
                    if (!url_ok(UploadUrl))
                    {
                        err_str = "Missing or invalid 'UploadUrl'";
                    }
                    else
                    {
                        CASDriveUrl = XmlDoc.GetElementText(xml_root, "CASDriveUrl");
                        if (!url_ok(CASDriveUrl))
                        {
                            err_str = "Missing or invalid 'CASDriveUrl'";
                        }
                        else
                        {
                            // The timestamp is read only when a last-used URL exists. An
                            // unparsable timestamp is replaced by the current time, so such a URL
                            // counts as fresh for 30 minutes.
                            if (!string.IsNullOrWhiteSpace(LastUsedServerUrl = XmlDoc.GetElementText(xml_root, "LastUsedServerUrl", null)))
                            {
                                string time = XmlDoc.GetElementText(xml_root, "LastUsedServerUrlTime", null);
                                if (!DateTime.TryParse(time, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.RoundtripKind, out LastUsedServerUrlTime))
                                {
                                    LastUsedServerUrlTime = DateTime.UtcNow;
                                }
                            }

                            AppCmdLine = string.Empty;
                            AppToRun = XmlDoc.GetElementText(xml_root, "AppToRun");
                            // An empty setting or the literal "default browser" in any case
                            // triggers the registry lookup, whose trace is logged either way.
                            if (string.IsNullOrEmpty(AppToRun) || AppToRun.Equals(DEFAULT_BROWSER, StringComparison.OrdinalIgnoreCase))
                            {
                                StringBuilder dbg = new StringBuilder();
                                if (string.IsNullOrEmpty(AppToRun = locate_default_browser(dbg, ref AppCmdLine)))
                                {
                                    AppToRun = DEFAULT_BROWSER;
                                }
                                Program.log_write(dbg.ToString());
                            }
                            // Expands names such as %ProgramFiles% before the existence check.
                            AppToRun = Environment.ExpandEnvironmentVariables(AppToRun);
                            bool user_selected_new_app = false;
                            if (!is_AppToRun_found(ref AppToRun, ref user_selected_new_app))
                            {
                                err_str = get_AppToRun_not_found_err_str(AppToRun);
                            }
                            else
                            {
                                if (AppCmdLine.Length > 0)
                                {
                                    // Removes the URL placeholder and the empty quotes it leaves,
                                    // so -u "%1" becomes "-u " and no further separator is needed.
                                    AppCmdLine = AppCmdLine.Replace("%1", string.Empty).Replace("\"\"", string.Empty);
                                    // Ensures a space separates the browser's arguments from the
                                    // configured arguments appended next.
                                    if (AppCmdLine.Length > 0 && !Char.IsWhiteSpace(AppCmdLine[AppCmdLine.Length - 1]))
                                    {
                                        AppCmdLine += " ";
                                    }
                                }
                                // The browser arguments are the text being replaced with nothing,
                                // so a saved command line that already contains them is not
                                // doubled when appended.
                                string app_cmd_line = Program.string_Replace_ignore_case(XmlDoc.GetElementText(xml_root, "AppCmdLine", string.Empty), AppCmdLine, string.Empty);
                                AppCmdLine += app_cmd_line;
                                // Only a user-picked application is written back. A failed write
                                // is ignored, since the values are already in memory.
                                if (user_selected_new_app)
                                {
                                    try
                                    {
                                        xml_set_node_text(xml_root, "AppToRun", AppToRun);
                                        xml_set_node_text(xml_root, "AppCmdLine", AppCmdLine);
                                        xml_doc.Save(cfg_filename);
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Stored credentials are read unless RequireLogin parses as true.
                                if (!Program.parse_bool(XmlDoc.GetElementText(xml_root, "RequireLogin"), false))
                                {
                                    UserName = XmlDoc.GetElementText(xml_root, "UserName");
                                    Password = string.Empty;
                                    // Takes the first of PWX2, PWX, PW2 and plain Password that
                                    // exists. save writes only PWX2 and deletes the others, so
                                    // after a save the first branch applies.
                                    XmlNode password_node = xml_root.SelectSingleNode("PWX2");
                                    if (password_node != null)
                                    {
                                        Password = Program.pwx(password_node.InnerText, false, false);
                                    }
                                    else if ((password_node = xml_root.SelectSingleNode("PWX")) != null) {
                                        Password = Program.pwx(password_node.InnerText, true, false);
                                    }
                                    else if ((password_node = xml_root.SelectSingleNode("PW2")) != null) {
                                        Password = Program.pw2(password_node.InnerText, false);
                                    }
                                    else {
                                        Password = XmlDoc.GetElementText(xml_root, "Password", string.Empty);
                                    }
                                    LoginCookie = XmlDoc.GetElementText(xml_root, "LoginCookie");
                                }
                                CopyInputFile = XmlDoc.GetElementInt(xml_root, "CopyInputFile", 0);
                                UpgradeOldFAXability = Program.parse_bool(XmlDoc.GetElementText(xml_root, "UpgradeOldFAXability"), false);
                                AutoAppend_to_server_doc = Program.parse_bool(XmlDoc.GetElementText(xml_root, "AutoAppend"), false);
                                // The fallback arguments give int.MaxValue here and 10 for
                                // CollectPagesShowAfterLastPageSeconds when the elements are
                                // absent.
                                AppConfirmSeconds = XmlDoc.GetElementInt(xml_root, "AppConfirmSeconds", int.MaxValue);
                                LoginFirst = Program.parse_bool(XmlDoc.GetElementText(xml_root, "LoginFirst"), false);
                                TrustAllCertificates = Program.parse_bool(XmlDoc.GetElementText(xml_root, "TrustAllCertificates"), false);
                                CollectPages = Program.parse_bool(XmlDoc.GetElementText(xml_root, "CollectPages"), false);
                                CollectPagesWindow = XmlDoc.GetElementText(xml_root, "CollectPagesWindow", string.Empty);
                                CollectPagesShowAfterLastPageSeconds = XmlDoc.GetElementInt(xml_root, "CollectPagesShowAfterLastPageSeconds", 10);
                                ProgressWindow = XmlDoc.GetElementText(xml_root, "ProgressWindow", string.Empty);

                                // Taken last, so it reflects the loaded credentials and window
                                // setting.
                                initial_config_hashcode = calc_config_hashcode();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                err_str = ex.Message;
            }
            if (err_str != null)
            {
                err_str = "Unable to read configuration file.\r\n\r\n" + err_str + ".";
                // cfg_filename is null when obtaining the file name itself threw.
                if (cfg_filename != null)
                {
                    err_str += "\r\n\r\n" + cfg_filename;
                }
                throw new Exception(err_str);
            }
        }
        /// <summary>
        /// Returns the last-used server URL only within 30 minutes of its timestamp. An expired URL
        /// is cleared in memory, so a later save removes it from the file.
        /// </summary>
        public string get_valid_LastUsedServerUrl()
        {
            if (!string.IsNullOrWhiteSpace(LastUsedServerUrl))
            {
                if ((DateTime.UtcNow - LastUsedServerUrlTime).TotalMinutes < 30.0)
                {
                    return LastUsedServerUrl;
                }
                LastUsedServerUrl = null;
            }
            return null;
        }
        /// <summary>
        /// Each access takes lock(this), the same lock get_nsx_refresh_id_tl holds.
        /// </summary>
        public string nsx_login_id
        {
            get
            {
                string login_id;
                lock (this)
                {
                    login_id = _nsx_login_id;
                }
                return login_id;
            }
            set 
            {
                lock (this)
                {
                    _nsx_login_id = value;
                }
            }
        }
        /// <summary>
        /// Returns the first file in the list flagged as the message file, or null when none is.
        /// </summary>
        public FILE get_file_list_message_file()
        {
            foreach (FILE f in file_list)
            {
                if (f.message_file)
                {
                    return f;
                }
            }
            return null;
        }
        /// <summary>
        /// Resolves the default browser into an executable path plus arguments, appending every
        /// step to log. It tries the open command of the per-user UserChoice ProgId first, then
        /// HKCR HTTP\shell\open\command. Exceptions are logged; on one in the second stage the
        /// result is null and app_cmd_line is left unchanged.
        /// </summary>
        internal static string locate_default_browser(StringBuilder log, ref string app_cmd_line)
        {
            string app = null;

            log.AppendLine("Locate default browser");

            string open_command = null;
            try
            {
                // First look for the browser registered for the current user
                log.AppendLine(string.Format("Open HKCU\\{0}", "SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"));
                // A missing key makes reg_user_choice null. The resulting exception is caught
                // below, and the fallback key is then tried.
                using (RegistryKey reg_user_choice = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice", false))
                {
                    string prog_id_value = reg_user_choice.GetValue("ProgId", string.Empty).ToString();
                    if (prog_id_value.Length > 0)
                    {
                        log.AppendLine("ProgId=" + prog_id_value);
                        string reg_subkey = prog_id_value + "\\shell\\open\\command";
                        log.AppendLine(string.Format("Open HKCR\\{0}", reg_subkey));
                        using (RegistryKey reg_html_command = Registry.ClassesRoot.OpenSubKey(reg_subkey, false))
                        {
                            open_command = reg_html_command.GetValue(null, string.Empty).ToString();
                            log.AppendLine("Command=" + open_command);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.AppendLine(ex.ToString());
            }
            try
            {
                // If not found look for the default browser
                if (string.IsNullOrEmpty(open_command))
                {
                    log.AppendLine(string.Format("Open HKCR\\{0}", "HTTP\\shell\\open\\command"));
                    using (RegistryKey reg_html_command = Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false))
                    {
                        open_command = reg_html_command.GetValue(null, string.Empty).ToString();
                        log.AppendLine("Command=" + open_command);
                    }
                }
                if (open_command.Length == 0)
                {
                    log.Append("No default found!");
                }
                else
                {
                    // Splits the command at the first space after the executable. For "C:\A
                    // B\b.exe" -u %1 the quotes are dropped and i becomes 12, so app is C:\A
                    // B\b.exe and app_cmd_line is -u %1.
                    int i = 0;
                    if (open_command[0] == '\"')
                    {
                        for (int j = 1; j < open_command.Length; j++)
                        {
                            if (open_command[j] == '\"')
                            {
                                open_command = open_command.Substring(1, j - 1) + open_command.Substring(j + 1);
                                // j - 1 is the path's length once the opening quote is removed, so
                                // the space search starts right after the path and skips spaces
                                // inside it.
                                i = j - 1;
                                break;
                            }
                        }
                    }
                    while (i < open_command.Length)
                    {
                        if (open_command[i] == ' ')
                        {
                            app = open_command.Substring(0, i);
                            app_cmd_line = open_command.Substring(i + 1).Trim();
                            break;
                        }
                        i++;
                    }
                    // No space means the whole command is the executable, with no arguments.
                    if (app == null)
                    {
                        app = open_command;
                        app_cmd_line = string.Empty;
                    }
                    log.AppendLine("app=" + app);
                    log.Append("cmdline=" + app_cmd_line);
                }
            }
            catch (Exception ex)
            {
                log.AppendLine(ex.ToString());
            }
            return app;
        }
        /// <summary>
        /// Returns true when the file exists or the user picks one. On a pick, the ref arguments
        /// carry the new path and set the flag so the caller can store it.
        /// </summary>
        private bool is_AppToRun_found(ref string app_to_run, ref bool user_selected_new_app)
        {
            bool found = File.Exists(app_to_run);
            if (!found)
            {
                // An invisible top-most owner keeps the message box and file dialog in front of
                // other windows.
                using (Form topmost_form = new Form() { TopMost = true })
                {
                    if (MessageBox.Show(topmost_form, get_AppToRun_not_found_err_str(app_to_run) + "\r\n\r\nWould you like to select one now?",
                        Program.APP_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                    {
                        using (OpenFileDialog d = new OpenFileDialog())
                        {
                            d.Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*";
                            d.CheckFileExists = true;
                            d.Title = "Select Fax Client";
                            if (d.ShowDialog(topmost_form) == DialogResult.OK)
                            {
                                app_to_run = d.FileName;
                                found = true;
                                user_selected_new_app = true;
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
        /// <summary>
        /// Accepts only non-empty text that the Uri constructor parses. With skip_url_validation
        /// set, anything passes, including null.
        /// </summary>
        private bool url_ok(string url)
        {
            if (skip_url_validation)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    new Uri(url);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }
        /// <summary>
        /// Joins the four fields with "|" before hashing; a null field formats as empty text.
        /// </summary>
        public int calc_config_hashcode()
        {
            return string.Format("{0}|{1}|{2}|{3}", UserName, Password, ServerUrl, CollectPagesWindow).GetHashCode();
        }
        /// <summary>
        /// Returns null when no login id is held. The constructor reads nsx_login_id again under
        /// the same lock, which is reentrant, so it does not deadlock.
        /// </summary>
        public HTTP_TAGLIST get_nsx_refresh_id_tl()
        {
            HTTP_TAGLIST tl = null;
            lock (this)
            {
                if (!string.IsNullOrEmpty(_nsx_login_id))
                {
                    tl = new HTTP_TAGLIST(this, "NSX", "RefreshId");
                }
            }
            return tl;
        }
        /// <summary>
        /// A login id takes the place of the user name and password. Otherwise the Password element
        /// carries the attribute F="2" and holds Program.pw2's output for Password as its text.
        /// </summary>
        public void add_credentials_to_tl(HTTP_TAGLIST tl)
        {
            string session_id;
            if (!string.IsNullOrEmpty(session_id = nsx_login_id))
            {
                tl.AddTag("LoginId", session_id);
            }
            else
            {
                tl.AddTag("UserName", UserName);
                tl.BeginSection("Password");
                tl.AddAttr("F", "2");
                tl.xml_text_writer.WriteString(Program.pw2(Password, true));
                tl.EndSection();
            }
        }
        public void set_UserName_and_Password(string UserName, string Password)
        {
            this.UserName = UserName;
            this.Password = Password;
        }
        /// <summary>
        /// Reloads the file from disk and updates only the listed elements, so other settings
        /// survive. Errors are shown to the user rather than thrown.
        /// </summary>
        public void save()
        {
            try
            {
                XmlDocument xml_doc = new XmlDocument();
                xml_doc.Load(cfg_filename);
                XmlNode xml_root = xml_doc.DocumentElement;

                xml_set_node_text(xml_root, "UserName", UserName);
                // Always written in the PWX2 form. The older forms are removed next, so the
                // constructor reads this one back.
                xml_set_node_text(xml_root, "PWX2", Program.pwx(Password, false, true));
                
                string[] removeNodes = { "PW2", "PWX", "Password" };
                for (int i = 0; i < removeNodes.Length; i++)
                {
                    string name = removeNodes[i];
                    XmlNode node = xml_root.SelectSingleNode(name);
                    if (node != null)
                    {
                        xml_root.RemoveChild(node);
                    }
                }

                xml_set_node_text(xml_root, "ServerUrl", ServerUrl);
                xml_set_node_text(xml_root, "UploadUrl", UploadUrl);
                xml_set_node_text(xml_root, "CASDriveUrl", CASDriveUrl);
                xml_set_node_text(xml_root, "AppCmdLine", AppCmdLine);

                xml_set_node_text(xml_root, "ProgressWindow", ProgressWindow);
                xml_set_node_text(xml_root, "CollectPagesWindow", CollectPagesWindow);

                xml_set_node_text(xml_root, "LoginCookie", LoginCookie);
                // A blank last-used URL deletes both elements. Otherwise the time written is now
                // rather than LastUsedServerUrlTime, so each save restarts the 30-minute window.
                if (string.IsNullOrWhiteSpace(LastUsedServerUrl))
                {
                    string[] removeNames = { "LastUsedServerUrl", "LastUsedServerUrlTime" };
                    for (int i = 0; i < removeNames.Length; i++)
                    {
                        XmlNode node = xml_root.SelectSingleNode(removeNames[i]);
                        if (node != null)
                        {
                            xml_root.RemoveChild(node);
                        }
                    }
                }
                else
                {
                    xml_set_node_text(xml_root, "LastUsedServerUrl", LastUsedServerUrl);
                    xml_set_node_text(xml_root, "LastUsedServerUrlTime", DateTime.UtcNow.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo));
                }

                // Only an existing element is switched off; a missing one is not added.
                if (!UpgradeOldFAXability && xml_root.SelectSingleNode("UpgradeOldFAXability") != null)
                {
                    xml_set_node_text(xml_root, "UpgradeOldFAXability", "0");
                }

                // Saved through an XmlWriter to get UTF-8 output indented by two spaces.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                settings.Indent = true;
                settings.IndentChars = "  ";
                using (XmlWriter writer = XmlWriter.Create(cfg_filename, settings))
                {
                    xml_doc.Save(writer);
                }
            }
            catch (Exception ex)
            {
                using (Form topmost_form = new Form() { TopMost = true })
                {
                    Program.show_error(topmost_form, "Error saving updated configuration file.\r\n\r\n"
                        + ex.Message + "\r\n\r\n" + cfg_filename);
                }
            }
        }
        /// <summary>
        /// Sets the text of the first child matching select, appending a new element when none
        /// exists. select also becomes the new element's name, so it must be a plain element name.
        /// A null or empty value creates an empty element or empties an existing one.
        /// </summary>
        public static XmlNode xml_set_node_text(XmlNode node, string select, string value)
        {
            XmlNode text_node = node.SelectSingleNode(select);
            if (text_node != null)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    text_node.InnerText = value;
                }
                else
                {
                    // Only an element whose first child is text is replaced, by a fresh empty
                    // element at the same position. Inserting after a null sibling places it
                    // first, which matches its old place.
                    XmlNode child = text_node.FirstChild;
                    if (child != null && child.NodeType == XmlNodeType.Text)
                    {
                        XmlNode prev = text_node.PreviousSibling;
                        node.RemoveChild(text_node);
                        node.InsertAfter(node.OwnerDocument.CreateElement(select), prev);
                    }
                }
            }
            else
            {
                text_node = node.OwnerDocument.CreateElement(select);
                if (!string.IsNullOrEmpty(value))
                {
                    text_node.AppendChild(node.OwnerDocument.CreateTextNode(value));
                }
                node.AppendChild(text_node);
            }
            return text_node;
        }
    }
}
