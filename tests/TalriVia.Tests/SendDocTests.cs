using System.IO;
using System.Linq;
using Xunit;

namespace TalriVia.Tests
{
    // SendDocToFaxServer.exe under Mono with the fax server and post-print application stand-ins.
    public class SendDocTests
    {
        [Fact]
        public void Document_is_sent_after_logon_and_picked_up()
        {
            using (var run = new SEND_DOC_RUN())
            {
                string doc = run.file("doc.tif", "II*\0page data");
                run.start(doc).keys("Fax Server Logon", "demo", "{Tab}", "demo", "{Return}");
                run.wait_exit();
                string log = run.log();
                Assert.Contains("Detected app recently contacting server", log);
                var message = run.server.messages.Values.Single(m => m.user.name == "demo");
                Assert.Equal("II*\0page data", File.ReadAllText(message.files.Single()));
                Assert.False(File.Exists(doc));
                Assert.Equal("demo", run.get("UserName"));
            }
        }
    }
}
