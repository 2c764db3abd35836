/*
 * Unit tests that call the program's library classes directly, without starting it or any window:
 * JSON and XML conversion through JSON_CONVERT, key and value escaping in FB_PROPERTIES_WRITER,
 * PasswordScramble, log-level names, EVENTLOG filtering, the XmlDoc and STR_UTIL helpers, and
 * XML_TEXT_TAGLIST. The convert helper runs JSON_CONVERT on in-memory UTF-8 streams and returns
 * the output as a string, so each test only compares text. The event-log test depends on the test
 * process having MONO_EVENTLOG_TYPE set to a local store; the other tests need no setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace TalriVia.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Runs one conversion from UTF-8 text to UTF-8 text in memory, and a false result from
        /// convert fails the test with last_error_str as the message. Any leading U+FEFF is trimmed
        /// from the result, so a byte-order mark written by the output encoding does not reach the
        /// XML parse or the string checks of the callers.
        /// </summary>
        static string convert(JSON_CONVERT.TYPE from, JSON_CONVERT.TYPE to, string text)
        {
            var output = new MemoryStream();
            var p = new JSON_CONVERT.CONVERT_PARAMS {
                input_type = from, input_stream = new MemoryStream(Encoding.UTF8.GetBytes(text)), input_stream_encoding = Encoding.UTF8,
                output_type = to, output_stream = output, output_stream_encoding = Encoding.UTF8 };
            var cvt = new JSON_CONVERT();
            Assert.True(cvt.convert(ref p), cvt.last_error_str);
            return Encoding.UTF8.GetString(output.ToArray()).TrimStart('\uFEFF');
        }

        [Fact]
        public void Json_and_xml_convert_both_ways()
        {
            // The Name value holds '<', so this only passes if the converter escapes it in the XML
            // and the parser gives a<b back as InnerText; Pages is a JSON string, so the XML
            // element text is 3.
            string xml = convert(JSON_CONVERT.TYPE.Json, JSON_CONVERT.TYPE.Xml, "{\"Msg\":{\"Name\":\"a<b\",\"Pages\":\"3\"}}");
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal("a<b", doc.SelectSingleNode("//Msg/Name").InnerText);
            Assert.Equal("3", doc.SelectSingleNode("//Msg/Pages").InnerText);

            // The XML just produced is converted back, and only the key and the raw value are
            // checked, so the test does not depend on how the JSON is laid out.
            string json = convert(JSON_CONVERT.TYPE.Xml, JSON_CONVERT.TYPE.Json, xml);
            Assert.Contains("\"Name\"", json);
            Assert.Contains("a<b", json);
        }

        [Fact]
        public void Json_without_an_object_is_refused()
        {
            var p = new JSON_CONVERT.CONVERT_PARAMS {
                input_type = JSON_CONVERT.TYPE.Json, input_stream = new MemoryStream(Encoding.UTF8.GetBytes("no object")), input_stream_encoding = Encoding.UTF8,
                output_type = JSON_CONVERT.TYPE.Xml, output_stream = new MemoryStream(), output_stream_encoding = Encoding.UTF8 };
            var cvt = new JSON_CONVERT();
            // Text with no JSON object gives a false return rather than an exception, and the
            // reason is left in last_error_str.
            Assert.False(cvt.convert(ref p));
            Assert.StartsWith("Unrecognized format", cvt.last_error_str);
        }

        [Fact]
        public void Properties_are_escaped_and_written()
        {
            Assert.Equal("\\#a\\ b\\:c\\=d\\u00E9", FB_PROPERTIES_WRITER.escape_key("#a b:c=d\u00e9"));
            // In values only the leading space is escaped, the tab stays raw, the newline becomes
            // \n and the backslash is doubled.
            Assert.Equal("\\ x\ty\\n\\\\", FB_PROPERTIES_WRITER.escape_value(" x\ty\n\\"));
            var writer = new StringWriter();
            // A null value is written like an empty one: the key, '=', then the platform newline.
            FB_PROPERTIES_WRITER.write(writer, "key", null);
            Assert.Equal("key=" + Environment.NewLine, writer.ToString());
        }

        [Fact]
        public void Password_scramble_is_31_printable_characters()
        {
            // The result is checked by its shape, not by its characters: 31 characters from space
            // to tilde, none of / " ' \ { } |, the same for the same input and different when only
            // the case of one letter differs.
            string scrambled = NetSatisFAXtion.PasswordScramble("secret");
            Assert.Equal(31, scrambled.Length);
            Assert.All(scrambled, c => Assert.InRange(c, ' ', '~'));
            Assert.DoesNotContain(scrambled, c => "/\"'\\{}|".IndexOf(c) >= 0);
            Assert.Equal(scrambled, NetSatisFAXtion.PasswordScramble("secret"));
            Assert.NotEqual(scrambled, NetSatisFAXtion.PasswordScramble("secreT"));
            // The 30- and 40-character inputs give the same result, so characters after the 30th
            // make no difference here; an empty password gives an empty string.
            Assert.Equal(NetSatisFAXtion.PasswordScramble(new string('x', 30)), NetSatisFAXtion.PasswordScramble(new string('x', 40)));
            Assert.Equal("", NetSatisFAXtion.PasswordScramble(""));
        }

        [Fact]
        public void Log_level_names_ignore_case_and_fall_back_to_none()
        {
            // Names match regardless of case, and an unknown name such as 'loud' yields NONE
            // rather than an error.
            Assert.Equal(Logs.LogLevels.DEBUG, Logs.GetLogLevel("debug"));
            Assert.Equal(Logs.LogLevels.BRIEF, Logs.GetLogLevel("Brief"));
            Assert.Equal(Logs.LogLevels.NONE, Logs.GetLogLevel("loud"));
        }

        [Fact]
        public void Event_log_entries_follow_the_output_level()
        {
            // The entries are read back through the Application log, which only works when Mono's
            // event log is a local folder.
            string folder = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Assert.StartsWith("local:", folder);
            // A new source name on each run keeps entries from earlier runs out of the query.
            string source = "LibraryTests" + Guid.NewGuid().ToString("N");
            EVENTLOG.WriteEntry(source, "kept entry", EVENTLOG.EventType.Verbose);
            // The Debug entry is dropped by the output level while the Verbose and Error entries
            // are kept, so two messages remain in the order written, each with a bracketed prefix
            // before its text.
            EVENTLOG.WriteEntry(source, "dropped entry", EVENTLOG.EventType.Debug);
            EVENTLOG.WriteEntry(source, "error entry", EVENTLOG.EventType.Error);
            var messages = new System.Diagnostics.EventLog("Application").Entries.Cast<System.Diagnostics.EventLogEntry>()
                .Where(e => e.Source == source).Select(e => e.Message).ToList();
            Assert.Equal(2, messages.Count);
            Assert.EndsWith("] kept entry", messages[0]);
            Assert.EndsWith("] error entry", messages[1]);
        }

        [Fact]
        public void XmlDoc_reads_defaults_and_numbers_and_sets_text()
        {
            var doc = new XmlDocument();
            // N has spaces around 42 and B is not a number, which covers the trimmed and the
            // fallback paths of GetElementInt.
            doc.LoadXml("<R><A>text</A><N> 42 </N><B>x1</B></R>");
            XmlNode root = doc.DocumentElement;
            Assert.Equal("text", XmlDoc.GetElementText(root, "A"));
            // A missing element gives null unless a default is passed.
            Assert.Null(XmlDoc.GetElementText(root, "Missing"));
            Assert.Equal("", XmlDoc.GetElementText(root, "Missing", string.Empty));
            Assert.Equal(42, XmlDoc.GetElementInt(root, "N", -1));
            Assert.Equal(-1, XmlDoc.GetElementInt(root, "B", -1));
            Assert.Equal(7, XmlDoc.GetElementInt(root, "Missing", 7));
            // GetInt on null returns the default as well.
            Assert.Equal(-1, STR_UTIL.GetInt(null, -1));
            XmlDoc.SetElementText(root, "A", "new");
            // Setting an element that does not exist appends it as the last child of the node,
            // after B, as the OuterXml check shows.
            XmlDoc.SetElementText(root, "C", "added");
            Assert.Equal("<R><A>new</A><N> 42 </N><B>x1</B><C>added</C></R>", root.OuterXml);
        }

        [Fact]
        public void Tag_list_text_is_read_in_the_encoding_it_was_written_in()
        {
            // The tag list is built for UTF-8, and GetText must give é back intact.
            var tl = new XML_TEXT_TAGLIST(Encoding.UTF8);
            tl.AddTag("Name", "caf\u00e9");
            Assert.Equal("<Name>caf\u00e9</Name>", tl.GetText());
        }
    }
}
