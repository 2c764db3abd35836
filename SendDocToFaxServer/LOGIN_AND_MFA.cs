using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace TalriVia {
    /// <summary>
    /// A struct: copies keep their own logins_attempted and web_request, so callers must use the
    /// same instance for the retry count to hold.
    /// </summary>
    struct LOGIN_AND_MFA {
        public int logins_attempted;
        public HttpWebRequest web_request;

        /// <summary>
        /// Only ACCESS_DENIED_LOGIN_REQUIRED on a parsed reply counts; logins_attempted makes this
        /// return true once and then false, so one failed re-login cannot loop.
        /// </summary>
        public bool is_login_required(HTTP_TAGLIST tl, XmlDocument xml_doc) {
            if ((xml_doc != null) && (tl.last_error_num == NSX_CLIENT_MFA.ACCESS_DENIED_LOGIN_REQUIRED)) {
                //This function will tell the caller to retry the first time it is called.
                //After the first time, it will reset logins_attempted and return false.
                if (logins_attempted++ == 0) {
                    return true;
                }
                else logins_attempted = 0;
            } //if 
            return false;
        } //is_login_required

        public string login(IWin32Window parent) {
            HTTP_TAGLIST tl; //same scope as web_request
            bool retry;

            do {
                retry = false;
                Program.log_write("Login to NSX...");

                // Cleared first so a failed attempt leaves no stale login id for the keep-alive
                // thread to refresh.
                Program.global_config.nsx_login_id = null;

                XmlDocument xml_doc = null;
                // Tries the last used server with an 8 second timeout; on a failed connection it
                // clears that entry and asks again, and breaks out once none is left.
                while (true) {
                    tl = new HTTP_TAGLIST(Program.global_config, "NSX", "Login");
                    tl.AddTag("ClientInfo", ";APP=" + Program.USER_AGENT);
                    if (!string.IsNullOrEmpty(Program.global_config.LoginCookie)) tl.AddTag("Cookie", Program.global_config.LoginCookie);

                    //Normal connection
                    string last_used_url = Program.global_config.get_valid_LastUsedServerUrl();
                    if (last_used_url == null) break;

                    xml_doc = tl.end_function_call_server(ref web_request, last_used_url, 8);
                    if (xml_doc != null) break;

                    //Failed to connect, so clear the LastUsed entry and try the original
                    Program.global_config.LastUsedServerUrl = null;
                } //while attempting to re-login

                //Last attempt was unsuccessful or no connection saved (normal case)
                if (xml_doc == null) xml_doc = tl.end_function_call_server(ref web_request, Program.global_config.ServerUrl, 0);
                    
                if (xml_doc != null) {
                    //Response good, so check the contents against function errors and global errors
                    if (tl.get_status(xml_doc, "NSXResponse/LoginResponse")) {
                        Program.global_config.nsx_login_id = XmlDoc.GetElementText(tl.response_node, "LoginId");

                        //Start keep-alive thread
                        start_login_id_keep_alive();
                        return null;
                    }

                    // ACCESS_DENIED_AUTH_REQUIRED starts a separate MFA session; a null result means
                    // that session is already logged in.
                    if (tl.last_error_num == NSX_CLIENT_MFA.ACCESS_DENIED_AUTH_REQUIRED) {
                        Program.log_write("Login requires MFA...");
                        if ((tl.last_error_str = mfa_login(parent)) == null) return null;
                        Program.log_write("Failed MFA login: " + tl.last_error_str);
                    }
                    else if (tl.last_error_num == NSX_CLIENT_MFA.ACCESS_DENIED_AUTH_CONFIG_REQUIRED_TOTP) {
                        using (MFATOTPDialog mfa_totp_dialog = new MFATOTPDialog(new SEND_DOC_MFA_CON())) {
                            if (mfa_totp_dialog.ShowDialog(parent) != DialogResult.OK) return tl.last_error_str;
                        }

                        retry = true;
                    }
                }
            } while (retry);

            // Reached on a failed reply or a non-MFA error; holds the text of the last call made.
            return tl.last_error_str;
        } //login

        void start_login_id_keep_alive() {
            Program.log_write("Logged-in to NSX: " + Program.global_config.nsx_login_id);
            BG_LOGIN_KEEP_ALIVE.start();
        }//start_login_id_keep_alive

        /// <summary>
        /// Returns null on success, "Cancelled" if the dialog is dismissed, or an error message;
        /// the session is closed on cancel.
        /// </summary>
        string mfa_login(IWin32Window parent) {
            string result;

            try {
                Program.global_config.nsx_login_id = null;

                HTTP_TAGLIST tl = new HTTP_TAGLIST(Program.global_config, "NSX", "MFAOpenSession");
                tl.AddTag("ClientInfo", ";APP=" + Program.USER_AGENT);

                XmlDocument xml_doc = tl.end_function_call_server(ref web_request, Program.global_config.ServerUrl, 0);
                if (xml_doc == null || !tl.get_status(xml_doc, "NSXResponse/MFAOpenSessionResponse")) return tl.last_error_str;

                Program.global_config.nsx_login_id = XmlDoc.GetElementText(tl.response_node, "LoginId", string.Empty);

                MFALoginDialog mfa_dialog = new MFALoginDialog(new SEND_DOC_MFA_CON(), Program.global_config.nsx_login_id, tl.response_node.SelectSingleNode("MFA"));
                using (mfa_dialog) {
                    if (mfa_dialog.ShowDialog(parent) == DialogResult.OK) {
                        start_login_id_keep_alive();
                        // Config is saved only after MFA succeeds.
                        Program.global_config.save();

                        return null;
                    }
                }

                //Close session
                tl = new HTTP_TAGLIST(Program.global_config, "NSX", "MFACloseSession");
                // Cleared before the close call so the keep-alive thread stops refreshing the
                // abandoned id.
                Program.global_config.nsx_login_id = null;
                xml_doc = tl.end_function_call_server(ref web_request, Program.global_config.ServerUrl, 0);
                result = "Cancelled";
            }
            catch (System.Exception e) { result = e.Message; }
            return result;
        } //mfa_login
    } //LOGIN_AND_MFA
} //namespace TalriVia
