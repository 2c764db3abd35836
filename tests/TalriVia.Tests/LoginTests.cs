/*
 * End-to-end tests of logon through SendDocToFaxServer.exe against the FAX_SERVER test server,
 * with one user per case: plain NSX login, an e-mailed MFA passcode, and the authenticator (TOTP)
 * set-up. Windows are driven with xdotool, and because message boxes carry the main window's title
 * the helpers pick the newest of at least a given count of matching windows. Results come from
 * FaxServer.log in the server's data folder, where each call is logged with the user and a status,
 * and from the server's in-memory logins, passcodes, users and messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using OtpNet;
using Xunit;

namespace TalriVia.Tests
{
    // NSX login, logout, MFA passcodes and the authenticator set-up through SendDocToFaxServer.exe,
    // with the users login, mfa and totp of the fax server stand-in; its log tells the calls.
    public class LoginTests
    {
        /// <summary>
        /// xdotool's --name takes a regular expression, so APP is anchored to match only the exact
        /// title.
        /// </summary>
        const string APP = "^Send Document to Fax Server$", MFA = "One-time Passcode", TOTP = "Authenticator App";

        /// <summary>The newest of at least count visible windows with this title (message boxes share the main title).</summary>
        static string newest(string title, int count = 1)
        {
            // Polls every 200 ms until enough windows are visible; after more than 150 polls it
            // returns whatever it found, and with none Last throws and fails the test.
            for (int i = 0; ; i++)
            {
                var ids = SEND_DOC_RUN.xdotool("search --onlyvisible --name \"" + title + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length >= count || i > 150)
                    return ids.Last();
                Thread.Sleep(200);
            }
        }

        static void key(string title, int count, string key)
        {
            // --sync makes xdotool wait until the focus has moved before the key is sent.
            SEND_DOC_RUN.xdotool("windowfocus --sync " + newest(title, count));
            SEND_DOC_RUN.xdotool("key " + key);
        }

        /// <summary>After a message box a dialog takes keys again once clicked: the text box below the label.</summary>
        static void retype(string dialog, string label, string text)
        {
            SEND_DOC_RUN.xdotool("windowfocus --sync " + newest(dialog));
            // Clicks at 10,30 in the window found by the label's text, the text box under it, to
            // give the dialog key input back; ctrl+a then selects the old text so typing replaces
            // it.
            SEND_DOC_RUN.xdotool("mousemove --window " + newest(label) + " 10 30 click 1");
            SEND_DOC_RUN.xdotool("key ctrl+a");
            SEND_DOC_RUN.xdotool("type " + text);
            SEND_DOC_RUN.xdotool("key Return");
        }

        static string server_log(SEND_DOC_RUN run)
        {
            return File.ReadAllText(Path.Combine(run.server.data_folder, "FaxServer.log"));
        }

        /// <summary>
        /// Each test user's password is the same as its name, and LoginFirst chooses whether NSX
        /// Login comes before the upload.
        /// </summary>
        static SEND_DOC_RUN start(string user, string login_first)
        {
            var run = new SEND_DOC_RUN();
            run.set("UserName", user);
            run.set("Password", user);
            run.set("LoginFirst", login_first);
            return run;
        }

        /// <summary>
        /// With LoginFirst 1 the log shows NSX Login before a successful upload; with 0 an upload
        /// is tried first, gets a nonzero status, and only then come the login and a new upload.
        /// </summary>
        [Theory]
        [InlineData("1", "(?s)NSX Login login: 0.*ImgUpload login: 0 New")]
        [InlineData("0", "(?s)ImgUpload login: 19988548.*NSX Login login: 0.*ImgUpload login: 0 New")]
        public void Login_goes_on_to_upload_and_cancel_logs_out(string login_first, string calls)
        {
            using (var run = start("login", login_first))
            {
                // A post-print application that never opens the message: the confirm fails.
                run.set("AppToRun", "/bin/true");
                // The post-print application exits without opening the message, so after two
                // seconds the confirm fails and an Error box appears; Escape cancels it, which
                // must close the image and log out.
                run.set("AppConfirmSeconds", "2");
                run.start(run.file("doc.tif", "II*\0page"));
                key("Error", 1, "Escape");
                run.wait_exit();
                string log = server_log(run);
                Assert.Matches(calls, log);
                Assert.Matches("(?s)ImgClose login: 0.*NSX Logout login: 0", log);
                // No login left at the server shows that the logout ended the session.
                Assert.Empty(run.server.logins);
            }
        }

        [Fact]
        public void Mfa_cancel_closes_session_wrong_passcode_is_retyped_and_cookie_skips_mfa()
        {
            using (var run = start("mfa", "1"))
            {
                run.start(run.file("doc.tif", "II*\0page"));
                // Escape on the passcode dialog cancels MFA and closes the session; Try Again in
                // the Error box that follows starts MFA again.
                run.keys(MFA, "{Escape}");
                key("Error", 1, "Return"); // Try Again
                run.keys(MFA, "{Return}"); // the e-mail passcode
                // The wrong passcode 000000 brings up a message box with the main title, hence the
                // count of 2 that skips the main window itself.
                run.keys(MFA, "{Tab}", "000000", "{Return}");
                key(APP, 2, "Return");
                string passcode;
                // The passcodes table is written by the server while it serves requests, so it is
                // read under the server lock, as finish_messages does.
                lock (run.server)
                    passcode = run.server.passcodes["mfa"];
                // The message box took the key focus from the dialog, so the right passcode goes
                // in through retype.
                retype(MFA, "^Enter one-time passcode:$", passcode);
                run.wait_exit();
                Assert.Matches("(?s)MFACloseSession mfa: 0.*MFALogin mfa: 19988546.*MFALogin mfa: 0", server_log(run));
                Assert.Single(run.server.messages.Values, m => m.user.name == "mfa" && m.files.Count == 1);
                // The kept LoginCookie is what lets the next run skip MFA.
                Assert.NotEmpty(run.get("LoginCookie"));

                // The next run logs in with the kept cookie, without MFA.
                run.set("AutoAppend", "1");
                run.start(run.file("doc2.tif", "II*\0page 2"));
                run.wait_exit();
                // Counted over both runs' log: with the first run's two MFA sessions, before and
                // after Try Again, the count of 2 means the cookie run opened none.
                Assert.Equal(2, Regex.Matches(server_log(run), "MFAOpenSession").Count);
                Assert.Equal(2, run.server.messages.Values.Single(m => m.user.name == "mfa").files.Count);
            }
        }

        [Fact]
        public void Totp_setup_refuses_wrong_passcode_saves_right_one_and_login_asks_for_it()
        {
            using (var run = start("totp", "1"))
            {
                run.start(run.file("doc.tif", "II*\0page"));
                run.keys(TOTP, "{Tab}", "000000", "{Return}");
                key(APP, 2, "Return");
                // The secret is taken from the secret= parameter in the server's log line for the
                // set-up and decoded from Base32, the form OtpNet's Totp takes.
                string secret = Regex.Match(server_log(run), "secret for totp: \\S*secret=(\\w+)").Groups[1].Value;
                var totp = new Totp(Base32Encoding.ToBytes(secret));
                // The passcode is computed right before typing, so it is current when the set-up
                // checks it.
                retype(TOTP, "^Passcode:$", totp.ComputeTotp());
                // Once the authenticator is saved, the login itself asks for a passcode from it,
                // so a second code is computed.
                run.keys(MFA, "{Tab}", totp.ComputeTotp(), "{Return}");
                run.wait_exit();
                Assert.Matches("(?s)MFAUtil totp: 19988546.*MFAUtil totp: 0 Authenticator saved.*MFALogin totp: 0", server_log(run));
                // The server keeps the same secret it logged during the set-up.
                Assert.Equal(secret, run.server.users["totp"].totp_secret);
                Assert.Single(run.server.messages.Values, m => m.user.name == "totp" && m.files.Count == 1);
            }
        }
    }
}
