using System.Linq;
using Xunit;

namespace TalriVia.Tests
{
    // Adding to a message the server lists as still being prepared (users drafts and empty of
    // stubs/FaxServer/users.xml): ActiveMessageDialog, AutoAppend, the zero-page rule.
    public class ActiveMessageTests
    {
        const string TITLE = "Send Document to Fax Server";

        static SEND_DOC_RUN run_as(string user, string auto_append = "0")
        {
            var run = new SEND_DOC_RUN();
            run.set("UserName", user);
            run.set("Password", user);
            run.set("AutoAppend", auto_append);
            return run;
        }

        /// <summary>The user's messages as "Id:files", by Id.</summary>
        static string messages(SEND_DOC_RUN run, string user)
        {
            lock (run.server)
                return string.Join(" ", run.server.messages.Values.Where(m => m.user.name == user)
                    .OrderBy(m => m.id).Select(m => m.id + ":" + m.files.Count));
        }

        [Fact]
        public void Document_is_added_to_the_message_the_user_picks()
        {
            using (var run = run_as("drafts"))
            {
                // 903 has no CreatedOnUtc: it is left out, so End picks 901, the last one listed.
                run.start(run.file("doc.tif", "II*\0added")).keys(TITLE, "{End}", "{Return}");
                run.wait_exit();
                Assert.Equal("900:0 901:1 903:0", messages(run, "drafts"));
                string log = run.log();
                Assert.Contains("User adds to 901", log);
                Assert.Contains("Detected app recently contacting server", log);
            }
        }

        [Theory]
        [InlineData("drafts", "1", 0, null, "900:1 901:0 903:0")] // AutoAppend joins the first listed
        [InlineData("empty", "0", 0, null, "902:1")] // a single message with zero pages is joined
        [InlineData("empty", "0", 1, "{Escape}", "902:0")] // one with pages is asked about; Cancel
        [InlineData("drafts", "0", 0, "{Tab} {Tab} {Tab} {space}", "1001:1 900:0 901:0 903:0")] // Create New
        public void Pending_messages_are_joined_or_asked_about(string user, string auto_append, int pages, string keys, string expected)
        {
            using (var run = run_as(user, auto_append))
            {
                if (pages > 0)
                    run.server.messages["902"].total_pages = pages;
                run.start(run.file("doc.tif", "II*\0doc"));
                if (keys != null)
                    run.keys(TITLE, keys.Split(' '));
                run.wait_exit();
                Assert.Equal(expected, messages(run, user));
                Assert.Equal(keys != null, run.log().Contains("Ask user about Adding To or Creating New message"));
            }
        }
    
        [Fact]
        public void Cancel_after_a_join_leaves_the_message_open()
        {
            using (var run = run_as("drafts", "1"))
            {
                run.set("AppToRun", "/bin/true");
                run.set("AppConfirmSeconds", "3");
                run.start(run.file("doc.tif", "II*\0doc")).keys("Error", "{Escape}");
                run.wait_exit();
                Assert.False(run.server.messages["900"].closed);
            }
        }
    }
}
