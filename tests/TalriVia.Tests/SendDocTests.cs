/*
 * End-to-end tests of SendDocToFaxServer.exe under Mono, each in a fresh SEND_DOC_RUN home with
 * its own FAX_SERVER: configuration through /config, /info logging, the logon dialog, pruning of
 * logs and input copies, keeping the password across a reinstall, the file picker, the choices
 * after a failed upload, an unconfirmed pickup and the last-used server URL. Each test starts the
 * program, answers its windows by title with keys or clicks, waits for it to exit and then checks
 * the user's FaxClient.xml, the newest log and the server's messages. Tests that send twice call
 * finish_messages between the runs, so the later run is not offered the earlier message to add to.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace TalriVia.Tests
{
    // SendDocToFaxServer.exe under Mono with the fax server and post-print application stand-ins.
    public class SendDocTests
    {
        [Fact]
        public void Config_puts_the_server_in_place_once()
        {
            // The false argument leaves {SERVER_URL} in place and sets no AppToRun, so the program
            // starts with no server configured.
            using (var run = new SEND_DOC_RUN(false))
            {
                // An empty field is refused with a message.
                run.start("/config").keys("Configure", "{Return}");
                // The refusal of the empty field comes as a message box with the main title.
                run.keys("^Send Document to Fax Server$", "{Return}");
                run.keys("Configure", "127.0.0.1:" + run.server.port, "{Return}");
                run.wait_exit();
                // From the bare host and port that were typed, the program derives both URLs over
                // http: /xml for ServerUrl and /upload for UploadUrl.
                Assert.Equal("http://127.0.0.1:" + run.server.port + "/xml", run.get("ServerUrl"));
                Assert.Equal("http://127.0.0.1:" + run.server.port + "/upload", run.get("UploadUrl"));
                string saved = File.ReadAllText(run.config_file);
                // A second /config with the server already set ends by itself and leaves the file
                // unchanged byte for byte.
                run.start("/config").wait_exit(20);
                Assert.Equal(saved, File.ReadAllText(run.config_file));
            }
        }

        [Fact]
        public void Info_logs_the_browser_lookup()
        {
            using (var run = new SEND_DOC_RUN())
            {
                // The lookup should find xdg-open, which the static constructor of SEND_DOC_RUN
                // registers as the default browser in Mono's registry.
                run.start("/info");
                string log = run.log();
                Assert.Contains("Locate default browser", log);
                Assert.Contains("app=/usr/bin/xdg-open", log);
                Assert.Contains("END", log);
            }
        }

        [Fact]
        public void A_file_without_a_server_set_is_a_configuration_error()
        {
            using (var run = new SEND_DOC_RUN(false))
            {
                // A document argument with no server set opens an error box with the program's
                // title, and Return dismisses it.
                run.start(run.file("doc.tif", "II*\0")).keys("Send Document to Fax Server", "{Return}");
                run.wait_exit();
                // The logged message keeps its \r\n line breaks even under Mono.
                Assert.Contains("Unable to read configuration file.\r\n\r\nMissing or invalid 'ServerUrl'.", run.log());
            }
        }

        [Fact]
        public void Document_is_sent_after_logon_and_picked_up()
        {
            using (var run = new SEND_DOC_RUN())
            {
                string doc = run.file("doc.tif", "II*\0page data");
                // Logs 1 to 12 already exist, so this run writes number 13; keeping ten then
                // deletes numbers 1, 2 and 3.
                for (int i = 1; i <= 12; i++)
                    File.WriteAllText(Path.Combine(run.user_folder, "SendDocToFaxServer-" + i + ".log"), "old");
                // Three copies dated 20200101 to 20200103 are planted, and with CopyInputFile 2
                // the run adds its own copy and keeps the two newest by name: 20200103 and its
                // own.
                for (int i = 1; i <= 3; i++)
                    File.WriteAllText(Path.Combine(run.user_folder, "CopiedInput-2020010" + i + "-000000.tif"), "old copy");
                run.set("CopyInputFile", "2");
                // No user is configured, so the logon dialog opens: name, Tab, password, Return.
                run.start(doc).keys("Fax Server Logon", "demo", "{Tab}", "demo", "{Return}");
                run.wait_exit();
                // The post-print application calls the server's open URL, and that call is what
                // the program logs as an app recently contacting the server.
                Assert.Contains("Detected app recently contacting server", run.log());
                var message = run.server.messages.Values.Single(m => m.user.name == "demo");
                Assert.Equal("II*\0page data", File.ReadAllText(message.files.Single()));
                // The input file is removed once the send succeeds, and the logon name is saved to
                // the user's FaxClient.xml.
                Assert.False(File.Exists(doc));
                Assert.Equal("demo", run.get("UserName"));
                // 10 logs are kept, the lowest numbers deleted; the newest copy and one before it.
                var logs = Directory.GetFiles(run.user_folder, "SendDocToFaxServer-*.log").Select(Path.GetFileName).OrderBy(f => f).ToList();
                Assert.Equal(10, logs.Count);
                Assert.Contains("SendDocToFaxServer-13.log", logs);
                Assert.DoesNotContain("SendDocToFaxServer-3.log", logs);
                var copies = Directory.GetFiles(run.user_folder, "CopiedInput-*").OrderBy(f => f).ToList();
                Assert.Equal(2, copies.Count);
                Assert.EndsWith("CopiedInput-20200103-000000.tif", copies[0]);
                Assert.Equal("II*\0page data", File.ReadAllText(copies[1]));
            }
        }

        [Fact]
        public void Saved_password_is_kept_when_the_installed_settings_change()
        {
            using (var run = new SEND_DOC_RUN())
            {
                // The logon dialog saves the password under PWX2.
                run.start(run.file("doc1.tif", "II*\0first")).keys("Fax Server Logon", "demo", "{Tab}", "demo", "{Return}");
                run.wait_exit();
                // The first message is closed so the second send is not offered as an addition to
                // it.
                run.finish_messages();
                // An update installs the program with settings of a new DateTime and no user.
                var doc = new XmlDocument();
                doc.Load(run.config_file);
                // A new DateTime and an empty UserName make the installed FaxClient.xml differ
                // from the user's copy, and PWX2 is taken out of it.
                XmlDoc.SetElementText(doc.DocumentElement, "DateTime", "2027-01-01T00:00:00Z");
                XmlDoc.SetElementText(doc.DocumentElement, "UserName", string.Empty);
                doc.DocumentElement.RemoveChild(doc.DocumentElement.SelectSingleNode("PWX2"));
                // The program files are copied into a new folder so the changed FaxClient.xml
                // ships beside them; setting install makes start run that copy.
                run.install = Directory.CreateDirectory(Path.Combine(run.home, "install")).FullName;
                foreach (string f in Directory.GetFiles(SEND_DOC_RUN.bin))
                    File.Copy(f, Path.Combine(run.install, Path.GetFileName(f)));
                doc.Save(Path.Combine(run.install, "FaxClient.xml"));
                // No logon dialog: the send logs on with the saved password.
                run.start(run.file("doc.tif", "II*\0update")).wait_exit();
                // 'Copy updated' shows the user's file was refreshed from the installed one, and
                // the second message shows the saved password outlived the refresh.
                Assert.Contains("Copy updated", run.log());
                Assert.Equal(2, run.server.messages.Values.Count(m => m.user.name == "demo"));
            }
        }

        [Fact]
        public void Cancelling_the_file_picker_ends_the_run()
        {
            using (var run = new SEND_DOC_RUN().user("demo"))
            {
                // With a user set but no file argument the program asks for a file, and Escape on
                // the picker ends the run without sending.
                run.start().keys("Select file to send", "{Escape}");
                run.wait_exit();
                Assert.DoesNotContain(run.server.messages.Values, m => m.user.name == "demo");
            }
        }

        [Fact]
        public void Failed_upload_offers_try_again_save_and_cancel()
        {
            using (var run = new SEND_DOC_RUN().user("demo"))
            {
                string doc = run.file("doc.tif", "II*\0retry");
                string saved = Path.Combine(run.home, "saved.tif");
                // A changed password at the server makes the upload fail with an Error box, where
                // Tab, Tab, space opens Save Document.
                run.server.users["demo"].password = "changed";
                run.start(doc).keys("Error", "{Tab}", "{Tab}", "{space}");
                run.keys("Save Document", saved, "{Return}");
                // Saving writes the document's bytes unchanged, and the Error box stays open for
                // the next choice.
                Assert.Equal("II*\0retry", File.ReadAllText(saved));
                // The server takes the password again; Try Again sends the document.
                run.server.users["demo"].password = "demo";
                // The keys go astray once the save dialog is closed under Mono: click Try Again.
                run.keys("Error", "{click:160,187}");
                // Try Again uploads the same file, now accepted.
                run.wait_exit();
                Assert.Equal("II*\0retry", File.ReadAllText(run.server.messages.Values.Single(m => m.user.name == "demo").files.Single()));

                run.server.users["demo"].password = "changed";
                // With the password wrong again, Escape on the Error box cancels, so no second
                // message appears.
                run.start(run.file("doc2.tif", "II*\0cancel")).keys("Error", "{Escape}");
                run.wait_exit();
                Assert.Single(run.server.messages.Values, m => m.user.name == "demo");
            }
        }

        [Fact]
        public void Unconfirmed_pickup_ends_in_the_error_and_cancel_closes_the_document()
        {
            using (var run = new SEND_DOC_RUN().user("demo"))
            {
                // /bin/true exits without opening the message, so after 3 seconds the pickup is
                // unconfirmed.
                run.set("AppToRun", "/bin/true");
                run.set("AppConfirmSeconds", "3");
                run.start(run.file("doc.tif", "II*\0")).keys("Error", "{Escape}");
                run.wait_exit();
                // Cancelling the error closes the uploaded message at the server.
                Assert.True(run.server.messages.Values.Single(m => m.user.name == "demo").closed);
                Assert.Contains("Close uploaded document at server", run.log());
            }
        }

        [Fact]
        public void Last_used_server_url_is_tried_first_for_30_minutes()
        {
            using (var run = new SEND_DOC_RUN().user("demo"))
            {
                // ServerUrl is the server's base URL; the run ends up posting to that URL plus
                // 'xml' and stores that as LastUsedServerUrl.
                run.set("ServerUrl", run.server.url);
                run.start(run.file("doc1.tif", "II*\0")).wait_exit();
                Assert.Equal(run.server.url + "xml", run.get("LastUsedServerUrl"));
                run.finish_messages();

                run.start(run.file("doc2.tif", "II*\0")).wait_exit();
                // Within 30 minutes the next run posts straight to the stored URL; CR characters
                // are removed so the match on '\n' holds whatever line ending the log uses.
                Assert.Contains("POST to " + run.server.url + "xml\n", run.log().Replace("\r", ""));
                run.finish_messages();

                // Moving the stored time back 31 minutes, past the 30-minute window, makes the
                // next run start again from ServerUrl.
                run.set("LastUsedServerUrlTime", DateTime.UtcNow.AddMinutes(-31).ToString("u"));
                run.start(run.file("doc3.tif", "II*\0")).wait_exit();
                string log = run.log();
                Assert.Contains("POST to " + run.server.url + "\n", log.Replace("\r", ""));
                // Only the log before upload_doc_to_server is searched, so a later post to the xml
                // URL does not count against the rule that it is not tried first.
                Assert.DoesNotContain("POST to " + run.server.url + "xml\n", log.Substring(0, log.IndexOf("upload_doc_to_server")).Replace("\r", ""));
            }
        }
    }
}
