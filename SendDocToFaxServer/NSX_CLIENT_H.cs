/*
 * Builds and sends the XML requests for multi-factor setup. NSX_CLIENT_MFA_CON supplies
 * credentials, server address, title and logging. Its begin_function opens an HttpService envelope
 * with either a login id or the account name and encoded password, callers add tags, and
 * end_function closes it. mfa_util runs that sequence for a TOTP request and reports any failure
 * in a message box.
 */
using System.Text;

namespace TalriVia
{
    internal class NSX_CLIENT_MFA
    {
        public const int ACCESS_DENIED_LOGIN_REQUIRED = 19988548;
        public const int ACCESS_DENIED_AUTH_CONFIG_REQUIRED = 19988549;
        public const int ACCESS_DENIED_AUTH_REQUIRED = 19988550;
        public const int INVALID_LOGIN_ID = 19988536;
        public const int MAX_OTP_REQUESTS = 19988551;
        public const int ACCESS_DENIED_AUTH_CONFIG_REQUIRED_TOTP = 19988556;

        public static readonly System.Text.Encoding utf8_without_bom = new UTF8Encoding(false);

        public static readonly string NewLineDouble = System.Environment.NewLine + System.Environment.NewLine;

        /// <summary>
        /// Returns the named attribute's value, or an empty string when the attribute is absent, so
        /// callers need no null check.
        /// </summary>
        public static string xml_attr_str(System.Xml.XmlAttributeCollection attrs, string name)
        {
            System.Xml.XmlAttribute a = attrs[name];
            if (a == null) { return string.Empty; }
            return a.Value;
        }

        /// <summary>
        /// Logs the message with an Error: prefix when a connection object is given, then shows it
        /// modally; the caption falls back to Error when ncc is null.
        /// </summary>
        internal static void show_error(System.Windows.Forms.IWin32Window parent, NSX_CLIENT_MFA_CON ncc, string message)
        {
            if (ncc != null) { ncc.log_write("Error: " + message); }
            System.Windows.Forms.MessageBox.Show(parent, message, ncc != null ? ncc.app_title : "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Encodes a string to Base64 or decodes it back; both directions XOR the bytes with the
        /// same mask sequence, so the step undoes itself.
        /// </summary>
        public static string pw2(string str, bool encode)
        {
            byte[] bb = encode ? utf8_without_bom.GetBytes(str) : System.Convert.FromBase64String(str);
            int i = bb.Length;
            byte mask = 0;
            // Walks from the last byte to the first, adding 0x8D to the mask each time with byte
            // wraparound: for three bytes the last gets 0x8D, the middle 0x1A and the first 0xA7.
            while (--i >= 0)
            {
                mask += 0x8D;
                bb[i] ^= mask;
            }
            return encode ? System.Convert.ToBase64String(bb) : utf8_without_bom.GetString(bb);
        }

        /// <summary>
        /// Sends one TOTP request, logging both the request and the response, and returns the
        /// taglist after a successful status check; on failure or exception it shows an error and
        /// returns null.
        /// </summary>
        public static HTTP_TAGLIST mfa_util(System.Windows.Forms.Form parent, NSX_CLIENT_MFA_CON ncc, string mfa_util_action, string totp_uri, string test_totp)
        {
            try
            {
                HTTP_TAGLIST tl = ncc.begin_function("MFAUtil");
                tl.AddTag("OTPType", "TOTP");
                tl.AddTag("Action", mfa_util_action);
                // A New action asks the server for a QR code; other actions carry the TOTP URI and
                // a test code instead.
                if (mfa_util_action == "New")
                {
                    tl.AddTag("CreateQRCode", "1");
                }
                else
                {
                    tl.AddTag("Uri", totp_uri);
                    tl.AddTag("Test", test_totp);
                }
                ncc.end_function(tl);
                ncc.log_write(tl.GetXmlDocument(), ncc.server_uri, true);
                System.Xml.XmlDocument rec_xml = tl.mfa_http_send(ncc.server_uri, 8);
                ncc.log_write(rec_xml, ncc.server_uri, false);
                // A missing response or a failed status shows the taglist's last error, with the
                // server address after a blank line.
                if (rec_xml == null || !tl.mfa_get_status(rec_xml.DocumentElement, "MFAUtilResponse"))
                {
                    show_error(parent, ncc, tl.last_error_str + NewLineDouble + ncc.server_uri.OriginalString);
                    return null;
                }
                return tl;
            }
            catch (System.Exception x)
            {
                show_error(parent, ncc, x.Message);
            }
            return null;
        }

    }

    //    NSXC 共通ダイアログ用基本抽象クラス
    internal abstract class NSX_CLIENT_MFA_CON
    {
        public abstract string login_id { get; set; }
        public abstract string cookie { get; set; }
        public abstract string app_title { get; }
        public abstract System.Uri server_uri { get; }
        public abstract string account_id { get; }
        public abstract string password { get; }

        public abstract void log_write(string message);
        public abstract void log_write(System.Xml.XmlDocument com_xml, System.Uri uri, bool is_send);
        public abstract void send_bg_request(HTTP_TAGLIST tl);

        public HTTP_TAGLIST begin_function(string function_name)
        {
            HTTP_TAGLIST tl = new HTTP_TAGLIST();

            tl.BeginSection("HttpService");

            // Without a login id, the request authenticates with the account name and the password
            // encoded by pw2, marked with F=2.
            if (string.IsNullOrEmpty(login_id))
            {
                tl.AddTag("UserName", account_id);
                tl.BeginSection("Password");
                tl.AddAttr("F", "2");
                tl.xml_text_writer.WriteString(NSX_CLIENT_MFA.pw2(password, true));
                tl.EndSection();
            }
            else
            {
                tl.AddTag("LoginId", login_id);
            }

            tl.BeginSection("NSX");
            if (function_name != null) { tl.BeginSection(function_name); }

            return tl;
        }

        /// <summary>
        /// Closes the function, NSX and HttpService sections in that order, matching a
        /// begin_function call made with a function name.
        /// </summary>
        public void end_function(HTTP_TAGLIST tl)
        {
            tl.EndSection();
            tl.EndSection();
            tl.EndSection();
        }

        public HTTP_TAGLIST create_logout_request(string function)
        {
            if (string.IsNullOrEmpty(login_id)) { return null; }

            HTTP_TAGLIST tl = new HTTP_TAGLIST();

            tl.BeginSection("HttpService");
            tl.AddTag("LoginId", login_id);
            tl.BeginSection("NSX");
            tl.BeginSection(function);
            tl.EndSection();
            tl.EndSection();
            tl.EndSection();

            // Clearing the login id means later begin_function calls send the account and password
            // again.
            login_id = null;

            return tl;
        }
    }
}
