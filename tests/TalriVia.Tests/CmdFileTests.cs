using System.IO;
using System.Linq;
using System.Threading;
using TalriVia.Stubs;
using Xunit;

namespace TalriVia.Tests
{
    // The command file job: /CMD=<file> or the registry's CommandXmlFile / CmdXmlFile (Mono's registry
    // in $HOME/.mono/registry), with the fax server and post-print application stand-ins.
    public class CmdFileTests
    {
        /// <summary>
        /// Path.Combine returns its second argument unchanged when that argument is rooted, so a
        /// registry_file of "/no/such.xml" is stored as it is rather than under run.home.
        /// </summary>
        static SEND_DOC_RUN new_run(string registry_name = null, string registry_file = null)
        {
            var run = new SEND_DOC_RUN();
            run.set("UserName", "demo");
            run.set("Password", "demo");
            run.file("a.txt", "A");
            run.file("b.txt", "B");
            if (registry_name != null)
            {
                string key = Path.Combine(run.home, ".mono", "registry", "CurrentUser", "software", "talrivia", "faxability");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"" + registry_name + "\" type=\"string\">" +
                    Path.Combine(run.home, registry_file) + "</value></values>");
            }
            return run;
        }

        static string attachment(SEND_DOC_RUN run, string name, string display = "")
        {
            // A null name gives the Message marker, the place where the message file goes; an
            // empty display name is still written as an empty DisplayName element.
            return "<Attachment>" + (name == null ? "<Message/>" : "<File>" + Path.Combine(run.home, name) + "</File><DisplayName>" + display + "</DisplayName>") + "</Attachment>";
        }

        static FAX_SERVER.MESSAGE demo_message(SEND_DOC_RUN run)
        {
            // Single throws unless the demo user has exactly one message, so each test may leave
            // at most one; the last test's second start relies on the first start having created
            // none.
            return run.server.messages.Values.Single(m => m.user.name == "demo");
        }

        static string[] sent_files(SEND_DOC_RUN run)
        {
            lock (run.server)
                return demo_message(run).files.Select(Path.GetFileName).ToArray();
        }

        [Fact]
        public void Registry_command_file_orders_the_files_and_goes_to_the_server_before_the_app()
        {
            using (var run = new_run("CommandXmlFile", "cmd.xml"))
            {
                // The $(…) placeholders are filled in by the program; the cmdfile one is checked
                // below against the name of the uploaded command file.
                run.set("AppCmdLine", run.server.url + "open?id=$(id)&user=$(user)&pw2=$(pw2)&cmdfile=$(cmdfile)");
                run.file("cover.txt", "from file");
                string cmd = run.file("cmd.xml", "<SendDoc>" + attachment(run, "a.txt", "First") + attachment(run, null) + attachment(run, "b.txt") +
                    "<CoverText>inline, </CoverText><CoverTextFile>" + Path.Combine(run.home, "cover.txt") + "</CoverTextFile><DeleteCmdFile>1</DeleteCmdFile></SendDoc>");
                run.start(run.file("doc.tif", "II*\0doc")).wait_exit();

                Assert.Contains("Detected app recently contacting server", run.log());
                // Uploaded names are numbered in send order and use the display name when one is
                // given: a.txt becomes 1-First, the marker takes doc.tif, and b.txt, with an empty
                // display name, keeps its own name.
                Assert.Equal(new[] { "1-First", "2-doc.tif", "3-b.txt" }, sent_files(run));
                string id = demo_message(run).id, text = run.server.fput_files["FaxClientCmd-" + id + ".xml"];
                Assert.Contains("<CoverText>inline, from file</CoverText>", text);
                Assert.Contains("<PrintDocID>" + id + "</PrintDocID>", text);
                Assert.Contains("cmdfile=FaxClientCmd-" + id + ".xml", run.log());
                string server_log = File.ReadAllText(Path.Combine(run.server.data_folder, "FaxServer.log"));
                // The server log must show the command file's FPut before the post-print
                // application starts.
                Assert.True(server_log.IndexOf("NetSatEx FPut") < server_log.IndexOf("Post-print application"), server_log);
                Assert.False(File.Exists(cmd));
            }
        }

        /// <summary>
        /// Without a Message marker the message file comes first; with one and no message file the
        /// picker asks for it; with attachments only, nothing is asked. The registry's value (a missing
        /// file) does not count beside /CMD=.
        /// </summary>
        [Theory]
        [InlineData(true, "a.txt,b.txt", "1-doc.tif 2-a.txt 3-Second")]
        [InlineData(false, "a.txt,,b.txt", "1-a.txt 2-picked.tif 3-Second")]
        [InlineData(false, "a.txt,b.txt", "1-a.txt 2-Second")]
        public void Attachments_and_the_message_marker_set_the_order(bool doc_arg, string attachments, string expected)
        {
            // The registry points at a missing file; with /CMD= given, it must not cause an error.
            using (var run = new_run("CmdXmlFile", "/no/such.xml"))
            {
                // Splitting "a.txt,,b.txt" yields an empty entry, which becomes the Message
                // marker.
                string cmd = run.file("cmd.xml", "<SendDoc>" + string.Concat(attachments.Split(',').Select(a =>
                    attachment(run, a.Length == 0 ? null : a, a == "b.txt" ? "Second" : ""))) + "</SendDoc>");
                run.start(doc_arg ? new[] { run.file("doc.tif", "II*\0doc"), "/CMD=" + cmd } : new[] { "/CMD=" + cmd });
                // The picker appears only when there is a marker but no message file on the
                // command line.
                if (attachments.Contains(",,"))
                    run.keys("Select file", run.file("picked.tif", "II*\0picked"), "{Return}");
                run.wait_exit();
                Assert.Equal(expected, string.Join(" ", sent_files(run)));
                // Without a delete flag in it, the command file stays.
                Assert.True(File.Exists(cmd));
            }
        }

        [Fact]
        public void Cancel_after_upload_deletes_the_command_file_at_the_server_and_the_program_ends()
        {
            using (var run = new_run())
            {
                run.set("AppToRun", "/bin/true");
                run.set("AppConfirmSeconds", "2");
                string cmd = run.file("cmd.xml", "<SendDoc>" + attachment(run, "a.txt") + "<DeleteCommandFile>true</DeleteCommandFile></SendDoc>");
                run.start(run.file("doc.tif", "II*\0doc"), "/CMD=" + cmd);
                // /bin/true exits at once, and Escape on the window titled Error cancels the send.
                run.keys("Error", "{Escape}");
                run.wait_exit(30);
                // After the cancel, the server holds no uploaded command file and the message is
                // closed.
                Assert.Empty(run.server.fput_files);
                Assert.True(demo_message(run).closed);
                Assert.False(File.Exists(cmd));
            }
        }

        [Fact]
        public void A_command_file_that_is_no_xml_ends_in_an_error_naming_it_unless_the_registry_is_skipped()
        {
            using (var run = new_run("CommandXmlFile", "bad.xml"))
            {
                // The unclosed Attachment makes the file unreadable as XML.
                string bad = run.file("bad.xml", "<SendDoc><Attachment>"), doc = run.file("doc.tif", "II*\0doc");
                run.start(doc);
                Assert.Contains("Unable to load command file: " + bad, run.log());
                run.keys("Send Document to Fax Server", "{Return}");
                run.wait_exit();
                Assert.DoesNotContain(run.server.messages.Values, m => m.user.name == "demo");

                // /NOREGISTRYCMD skips the registry's bad file, so doc.tif is sent alone.
                run.start(doc, "/NOREGISTRYCMD").wait_exit();
                Assert.Equal(new[] { "1-doc.tif" }, sent_files(run));
            }
        }
    }
}
