/*
 * These tests run UpgradeOldFAXability.exe under mono with USERPROFILE pointed at a fresh temp
 * home, then check what it wrote to Upgrade.log, to its trace output and to the fax server stub's
 * phone books. Each test first builds a home with home(), optionally seeds FAXability\Local.PB,
 * calls run() or drives SendDocToFaxServer through SEND_DOC_RUN, and then asserts. The theory
 * covers each early failure path; the facts cover a full conversion and upload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using TalriVia.Stubs;
using Xunit;

namespace TalriVia.Tests
{
    // UpgradeOldFAXability.exe run under Mono, as 003 launches it, against the fax server stand-in;
    // its log lines are read from Upgrade.log and, when that cannot be written, from its Trace output.
    public class UpgradeTests
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits) gives each call its own folder. CreateDirectory
        /// also creates missing parents, so with_folder creates both the home and its FAXability
        /// subfolder.
        /// </summary>
        static string home(bool with_folder)
        {
            string dir = Path.Combine(Path.GetTempPath(), "upg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(with_folder ? Path.Combine(dir, "FAXability") : dir);
            return dir;
        }

        static string run(string home, string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpgradeOldFAXability.exe");
            // The exe path is quoted because the base or temp directory may contain spaces, while
            // args are appended as given.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["USERPROFILE"] = home;
            // This sends Trace output to stdout, where the theory test matches Run, message and
            // Exit lines even when no log file exists.
            psi.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            using (var p = Process.Start(psi))
            {
                // Reading stdout to the end before waiting keeps the child from blocking on a full
                // pipe. The 60-second wait then only confirms that it exited.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void Old_phone_book_is_converted_and_uploaded()
        {
            string dir = home(true);
            // The first section holds only sort indexes, and the two entries follow it; Bob's
            // FLAGS value 3 and the ampersand in Alice's name are checked after the upload.
            File.WriteAllText(Path.Combine(dir, "FAXability", "Local.PB"), "CAS20\nPB_COUNT\t2\t2\nBEGIN_SECTION\nSORT_SECTION_INDEXES\t1\t1 0\nEND_SECTION\n" +
                "BEGIN_SECTION\nNAME\t1\tAlice & Co\nFAX_NUMBER\t1\t+1 555 0101\nEND_SECTION\nBEGIN_SECTION\nNAME\t1\tBob\nFAX_NUMBER\t1\t+1 555 0102\nFLAGS\t8193\t3\nEND_SECTION\n");
            using (var server = new FAX_SERVER(0, Path.Combine(dir, "server")))
            {
                // UMJ34g== is the pw2 encoding of the password demo, as SendDocToFaxServer passes it.
                run(dir, "/USER=demo /PW=UMJ34g== /URL=" + server.url + "xml");
                string log = File.ReadAllText(Path.Combine(dir, "FAXability", "Upgrade.log"));
                Assert.Contains("User: demo", log);
                Assert.Contains("Successful upload", log);
                var book = new XmlDocument();
                lock (server)
                    book.LoadXml(server.phone_books["demo"]);
                XmlNode pb = book.DocumentElement;
                // There are two BEGIN_SECTION children, not three, so the sort-index section of
                // the input yields no output section.
                Assert.Equal(new[] { "TAGLIST", "PB_ENTRIES_INFO", "PB_COUNT", "BEGIN_SECTION", "BEGIN_SECTION" }, pb.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
                // InnerText undoes XML escaping, so the name compares equal to the raw input text.
                Assert.Equal(new[] { "Alice & Co", "Bob" }, pb.SelectNodes("BEGIN_SECTION/NAME").Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Equal("3", pb.SelectSingleNode("BEGIN_SECTION[NAME='Bob']/FLAGS").InnerText);
            }
            // This runs only when every assert passed, so a failing test leaves its folder behind.
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(true, "/PW=p /URL=http://127.0.0.1:1/", "Invalid command line")]
        [InlineData(true, "/USER=u /PW=p", "Invalid command line")]
        [InlineData(false, "/USER=u /URL=http://127.0.0.1:1/", "Directory not found: ")]
        [InlineData(true, "/USER=u /URL=http://127.0.0.1:1/", "Could not find file ")]
        public void Missing_argument_folder_or_file_is_logged(bool with_folder, string args, string message)
        {
            string dir = home(with_folder);
            string output = run(dir, args);
            // Carriage returns are stripped so the pattern's \n also matches CRLF output. It
            // requires the three lines to be consecutive, whatever prefix each line has before its
            // colon.
            Assert.Matches(": Run\n.*: " + message + "[^\n]*\n.*: Exit\n", output.Replace("\r", ""));
            string log_file = Path.Combine(dir, "FAXability", "Upgrade.log");
            // A log file appears exactly when FAXability exists.
            Assert.Equal(with_folder, File.Exists(log_file));
            if (with_folder)
                Assert.Contains(": " + message, File.ReadAllText(log_file));
            Directory.Delete(dir, true);
        }
    
        [Fact]
        public void SendDocToFaxServer_launches_the_upgrade_once_after_the_logon()
        {
            using (var send = new SEND_DOC_RUN())
            {
                Directory.CreateDirectory(Path.Combine(send.home, "FAXability"));
                File.WriteAllText(Path.Combine(send.home, "FAXability", "Local.PB"), "CAS20\nBEGIN_SECTION\nNAME\t1\tCarol\nEND_SECTION\n");
                send.set("UpgradeOldFAXability", "1");
                send.start(send.file("doc.tif", "II*\0")).keys("Fax Server Logon", "demo", "{Tab}", "demo", "{Return}");
                send.wait_exit();
                // The flag goes from 1 to 0, which is what limits the upgrade to a single launch.
                Assert.Equal("0", send.get("UpgradeOldFAXability"));
                // The upgrade runs on after SendDocToFaxServer has ended.
                string log_file = Path.Combine(send.home, "FAXability", "Upgrade.log");
                // This polls for at most 100 × 200 ms = 20 s and does not fail on timeout; the
                // Contains below decides the result.
                for (int i = 0; i < 100 && !(File.Exists(log_file) && File.ReadAllText(log_file).Contains("Successful upload")); i++)
                    System.Threading.Thread.Sleep(200);
                lock (send.server)
                    Assert.Contains("Carol", send.server.phone_books["demo"]);
            }
        }
    }
}
