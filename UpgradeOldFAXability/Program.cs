/*
 * Reads the Local.PB file from the FAXability folder in the user profile and converts it into a
 * CAS taglist. It dumps that taglist to XML and prunes the result, then wraps it in an
 * HttpService/NetSatEx/AddQFile request together with the user name and password from the command
 * line, and POSTs it to the given URL. Main drives the whole flow: CMD_LINE_INFO parses the
 * arguments, OLD_TAGLIST_CONVERTER turns the file into a taglist, and HTTP_TAGLIST sends the
 * request and reads StatusNum from the reply. CAS is started before the conversion, the taglist is
 * deleted before ShutDown, and every log line gathers in one shared buffer that is appended to
 * Upgrade.log only after all of this ends.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Text;

namespace TalriVia
{
    static class Program
    {
        /// <summary>
        /// Shared by every log call and written to disk once, at the end of Main, so nothing is
        /// saved if the process ends before that point.
        /// </summary>
        static System.Text.StringBuilder log_sb = new StringBuilder();

        struct CMD_LINE_INFO
        {
            public string UserName;
            public string Password;
            public string Url;

            /// <summary>
            /// An argument must be at least three characters long and start with '-' or '/'. The
            /// prefix match ignores case but the value keeps its case, so "/user=Bob" gives
            /// UserName "Bob". Unknown options are ignored, and when an option repeats, the last
            /// one wins.
            /// </summary>
            public CMD_LINE_INFO(string [] args)
            {
                // Empty strings mark options that were not given; the struct constructor must
                // assign every field anyway.
                UserName = Password = Url = String.Empty;

                string str;
                foreach (var arg in args)
                {
                    if (arg.Length < 3  || (arg[0] != '-' && arg[0] != '/'))
                        continue;

                    str = arg.Substring(1);
                    if (str.StartsWith("USER=", StringComparison.OrdinalIgnoreCase))
                    {
                        UserName = str.Substring("USER=".Length);
                    }
                    else if (str.StartsWith("PW=", StringComparison.OrdinalIgnoreCase))
                    {
                        Password = str.Substring("PW=".Length);
                    }
                    else if (str.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    {
                        Url = str.Substring("URL=".Length);
                    }
                }
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            log("Run");

            // This folder is both where the input file is read and where Upgrade.log is written.
            string user_dir_path = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "FAXability");
            // Records whether CAS.StartUp succeeded, so the outer finally calls ShutDown only when
            // StartUp did not throw.
            bool cas_started = false;
            try
            {
                CMD_LINE_INFO cmd_line_info = new CMD_LINE_INFO(args);

                // Only the user name and URL are required; an empty password is sent as an empty
                // Password element.
                if (String.IsNullOrEmpty(cmd_line_info.UserName) ||
                    String.IsNullOrEmpty(cmd_line_info.Url))
                {
                    log("Invalid command line");
                }
                else if (!Directory.Exists(user_dir_path))
                {
                    log("Directory not found: " + user_dir_path);
                }
                else
                {
                    CAS.StartUp("CASTaglist.dll");
                    cas_started = true;
                    string upload_file_name = Path.Combine(user_dir_path, "Local.PB");
                    // from_cas20 opens the file with FileMode.Open, so a missing file throws and
                    // is logged by the outer catch with the exception message; this null branch
                    // only handles a null conversion result.
                    CASTAGLIST cas_taglist = OLD_TAGLIST_CONVERTER.from_cas20(upload_file_name);
                    if (cas_taglist == null)
                    {
                        log("Existing Local.pb not found on this computer at " + upload_file_name);
                    }
                    else
                    {
                        log("User: " + cmd_line_info.UserName);
                        log("Url: " + cmd_line_info.Url);
                        log("Upload: " + upload_file_name);

                        try
                        {
                            CAS.DUMP_OPTIONS dump_options = new CAS.DUMP_OPTIONS();
                            dump_options.no_debug = true;
                            XmlDocument xml_tag_list = new XmlDocument();
                            xml_tag_list.LoadXml(CAS.DumpTagListToXMLString(cas_taglist, "BEGIN_SECTION", ref dump_options));
                            XmlNode xml_head = xml_tag_list.DocumentElement;

                            // Puts an empty TAGLIST element first in the root and an empty
                            // PB_ENTRIES_INFO right after it, ahead of the dumped content.
                            XmlNode xml_head_first = xml_head.InsertBefore(xml_tag_list.CreateElement("TAGLIST"), xml_head.FirstChild);
                            xml_head.InsertAfter(xml_tag_list.CreateElement("PB_ENTRIES_INFO"), xml_head_first);

                            XmlNode xml_delete;
                            // SelectSingleNode returns only the first match, so DEBUG children of
                            // the root are removed one per pass until none is left.
                            while (true)
                            {
                                xml_delete = xml_head.SelectSingleNode("DEBUG");
                                if (xml_delete == null)
                                    break;

                                xml_head.RemoveChild(xml_delete);
                            }

                            // If a BEGIN_SECTION child holds SORT_SECTION_INDEXES, that whole
                            // BEGIN_SECTION is removed, not just the index node; only the first
                            // such match is handled.
                            XmlNode xml_del_par = xml_head.SelectSingleNode("BEGIN_SECTION/SORT_SECTION_INDEXES");
                            if (xml_del_par != null)
                            {
                                xml_head.RemoveChild(xml_del_par.ParentNode);
                            }

                            // Every BeginSection must be paired with an EndSection. Password
                            // closes at once; the last four EndSection calls close BEGIN_SECTION,
                            // AddQFile, NetSatEx and HttpService, in that order.
                            HTTP_TAGLIST http_taglist = new HTTP_TAGLIST();
                            http_taglist.BeginSection("HttpService");
                            http_taglist.AddTag("UserName", cmd_line_info.UserName);
                            {
                                http_taglist.BeginSection("Password");
                                http_taglist.AddAttr("F", "2");
                                // WriteString escapes the password as element text, so markup
                                // characters in it cannot change the request structure.
                                http_taglist.xml_text_writer.WriteString(cmd_line_info.Password);
                                http_taglist.EndSection();
                            }
                            http_taglist.BeginSection("NetSatEx");
                            {
                                http_taglist.BeginSection("AddQFile");
                                {
                                    http_taglist.BeginSection("BEGIN_SECTION");

                                    http_taglist.AddTag("CONTENT_PART", 0);

                                    http_taglist.AddTag("ORIGINAL_FILENAME", "Local.pb");

                                    // Inserted unescaped, so the pruned taglist document becomes
                                    // child elements of BEGIN_SECTION.
                                    http_taglist.AddRaw(xml_tag_list.OuterXml);

                                    http_taglist.EndSection();
                                }
                                http_taglist.EndSection();
                            }
                            http_taglist.EndSection();
                            http_taglist.EndSection();

                            HttpWebRequest web_request = null;
                            // http_send resets the request reference to null before it returns, so
                            // web_request is not used afterwards.
                            XmlDocument xml_response = http_taglist.http_send(ref web_request, new Uri(cmd_line_info.Url));
                            // Success requires both a parsed reply and a StatusNum of 0 found by
                            // get_status; otherwise the error text set by either call is logged.
                            if (xml_response != null && http_taglist.get_status(xml_response, "NetSatEx/AddQFileResponse"))
                            {
                                log("Successful upload");
                            }
                            else
                            {
                                log("Failed upload: " + http_taglist.last_error_str);
                            }
                        }
                        finally
                        {
                            // Runs whether the upload succeeds or throws, and always before the
                            // outer finally calls CAS.ShutDown.
                            CAS.Delete(cas_taglist);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is kept; the stack trace is not logged.
                log(e.Message);
            }
            finally
            {
                // Shut down here so that an exception after StartUp shuts down too.
                if (cas_started)
                    CAS.ShutDown();
                log("Exit");
            }

            // Appends to any earlier log. A failure here, for example when the FAXability folder
            // is missing, is swallowed and this run's log is lost.
            try
            {
                using (var sw = new StreamWriter(Path.Combine(user_dir_path, "Upgrade.log"), true))
                {
                    sw.Write(log_sb.ToString());
                }
            }
            catch { }
        }

        static void log(string msg)
        {
            DateTime now = DateTime.Now;
            // now.ToString("s") gives local time to the second, and {1:D3} pads milliseconds to
            // three digits, so 7 ms is written as ".007".
            string raw_msg = String.Format("{0}.{1:D3}: {2}", now.ToString("s"), now.Millisecond, msg);
            System.Diagnostics.Trace.WriteLine("UpgradeOldFAXability: " + raw_msg);
            log_sb.AppendLine(raw_msg);
        }
    }

    class OLD_TAGLIST_CONVERTER
    {
        /// <summary>
        /// Reads the whole file into a single buffer. If one Read call returns fewer bytes than the
        /// file length, the file is treated as corrupt.
        /// </summary>
        public static CASTAGLIST from_cas20(string filename)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                byte[] file_buffer = new byte[(int)fs.Length];

                if (fs.Read(file_buffer, 0, file_buffer.Length) != file_buffer.Length)
                {
                    throw new Exception("File is corrupted");
                }

                return CAS.OldBufferToTaglist(file_buffer);
            }
        }
    }


    /// <summary>
    /// Passes a UTF-8 encoding without a byte-order mark, so the request body begins directly with
    /// the XML.
    /// </summary>
    class HTTP_TAGLIST : XML_TEXT_TAGLIST
    {
        /// <summary>
        /// Counts consecutive failed sends across all instances; it is updated only through
        /// Interlocked.
        /// </summary>
        static int failed_send_count = 0;
        static System.Text.Encoding utf8_without_bom = new UTF8Encoding(false);

        public string last_error_str;
        public int last_error_num;
        public WebExceptionStatus web_exception_status;
        public XmlNode response_node;

        public HTTP_TAGLIST() : base(1024, utf8_without_bom)
        {
        }

        /// <summary>
        /// Sends one POST with keep-alive and Expect 100-continue turned off, writes the built
        /// taglist as the body, and loads the reply as XML. It returns that document, or null after
        /// any exception, with last_error_str holding the reason.
        /// </summary>
        public XmlDocument http_send(ref System.Net.HttpWebRequest http, Uri uri)
        {
            web_exception_status = System.Net.WebExceptionStatus.UnknownError;
            try
            {
                XmlDocument xml_doc = null;
                {
                    http = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);

                    http.ServicePoint.Expect100Continue = false;
                    http.KeepAlive = false;
                    http.Method = "POST";
                    http.ContentType = "text/xml";
                    http.UserAgent = "SendDoc/1.0";

                    using (System.IO.Stream http_str = http.GetRequestStream())
                    {
                        WriteTo(http_str);

                        http_str.Close();

                        using (System.Net.WebResponse response = http.GetResponse())
                        {
                            xml_doc = new XmlDocument();
                            xml_doc.Load(response.GetResponseStream());
                            response.Close();
                        }
                    }
                }
                http = null;

                // A successful send resets the failure counter and forces a collection only if
                // earlier sends had failed.
                if (System.Threading.Interlocked.Exchange(ref failed_send_count, 0) > 0)
                {
                    GC.Collect();
                }

                return xml_doc;
            }
            catch (System.Net.WebException e)
            {
                // The message and the inner exception's message are joined with a blank line, and
                // any error response is closed to release its connection.
                web_exception_status = e.Status;
                last_error_str = e.Message;
                if (e.InnerException != null)
                    last_error_str = last_error_str + ".\r\n\r\n" + e.InnerException.Message + ".";
                last_error_num = -1; // unknown error
                if (e.Response != null)
                    e.Response.Close();
            }
            catch (Exception ex)
            {
                last_error_str = ex.Message;
                last_error_num = -1; // Unknown error
            }
            finally { http = null; }

            // The tenth consecutive failure resets the counter and forces a collection, so
            // failures one through nine only increment it.
            if (System.Threading.Interlocked.Increment(ref failed_send_count) >= 10)
            {
                System.Threading.Interlocked.Exchange(ref failed_send_count, 0);
                GC.Collect();
            }

            return null;
        }


        public bool get_status(XmlDocument xml_doc, string response_name)
        {
            try
            {
                int step = 0;
                do
                {
                    if (step == 0)
                    {
                        string xml_path = "*/" + response_name;

                        int slash_index = response_name.LastIndexOf('/');
                        if (slash_index == -1)
                            step++;
                        else
                            response_name = response_name.Substring(0, slash_index);

                        response_node = xml_doc.SelectSingleNode(xml_path);
                        // Adds the "Response" suffix as a fallback only when the path does not
                        // already end with it.
                        if (response_node == null && !xml_path.EndsWith("Response"))
                            response_node = xml_doc.SelectSingleNode(xml_path + "Response");
                    }
                    else
                    {
                        response_node = xml_doc;
                        step = -1; // Done
                    }

                    if (response_node != null)
                    {
                        XmlNode n_status_num = response_node.SelectSingleNode("StatusNum");
                        if (n_status_num == null)
                        {   // look for it one node deeper if not found at this level
                            // Looks only under the first child element of the candidate, then
                            // reads Status and StatusExt from that child.
                            response_node = response_node.SelectSingleNode("*");
                            if (response_node != null)
                                n_status_num = response_node.SelectSingleNode("StatusNum");
                        }
                        if (n_status_num != null)
                        {
                            last_error_num = STR_UTIL.GetInt(n_status_num.InnerText, -1);
                            last_error_str = XmlDoc.GetElementText(response_node, "Status", string.Empty);
                            XmlNode n_status_ext = response_node.SelectSingleNode("StatusExt");
                            if (n_status_ext != null)
                                last_error_str += "\r\n" + n_status_ext.InnerText;
                            // Only a StatusNum converting to 0 counts as success; any other value
                            // returns false with the server's Status text.
                            return (last_error_num == 0);
                        }
                    }
                }
                while (step >= 0);
            }
            catch (Exception) { }

            // Reached when no candidate held a StatusNum or parsing threw, so any server status is
            // replaced by a generic error.
            last_error_num = -1; // Unknown error
            last_error_str = "Unknown error";

            return false;
        }
    }
}
