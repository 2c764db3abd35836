/*
 * Builds an XML request through the XML_TEXT_TAGLIST base, POSTs it as text/xml, parses the reply
 * into an XmlDocument and reads status numbers and messages from it. The three-argument
 * constructor opens the HttpService, server and function sections. The caller then adds the
 * function's tags, and end_function_call_server closes those three sections before sending.
 * Results land in last_error_num, last_error_str and response_node, which each status method
 * overwrites. As in the upload class, a static failure count controls forced garbage collection.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;

namespace TalriVia
{
    class HTTP_TAGLIST : XML_TEXT_TAGLIST
    {
        /// <summary>
        /// Separate from the upload class's counter and shared by all HTTP_TAGLIST instances.
        /// </summary>
        static int failed_send_count = 0;
        /// <summary>
        /// UTF-8 that writes no byte-order mark before the XML.
        /// </summary>
        public static Encoding utf8_without_bom = new UTF8Encoding(false);

        public string last_error_str;
        public int last_error_num;
        public WebExceptionStatus web_exception_status;
        public XmlNode response_node;

        public HTTP_TAGLIST() : base(1024, utf8_without_bom)
        {
        }
        /// <summary>
        /// Credentials go inside HttpService but outside the server section, ahead of any function
        /// tags the caller adds.
        /// </summary>
        public HTTP_TAGLIST(SND_DOC_CONFIG config, string server, string function) : this()
        {
            BeginSection("HttpService");
            config.add_credentials_to_tl(this);
            BeginSection(server);
            BeginSection(function);
        }
        /// <summary>
        /// Closes exactly the three sections opened by the three-argument constructor, so it fits
        /// only objects built with that constructor.
        /// </summary>
        public XmlDocument end_function_call_server(ref HttpWebRequest web_request, string url, int seconds_timeout)
        {
            EndSection();
            EndSection();
            EndSection();
            return http_send(ref web_request, url, seconds_timeout);
        }
        public XmlDocument mfa_http_send(Uri uri, int seconds_timeout)
        {
            HttpWebRequest web_request = null;
            return http_send(ref web_request, uri.OriginalString, seconds_timeout);
        }
        /// <summary>
        /// Returns null on any failure. The caller's request variable points at the live request
        /// during the call and is null afterwards.
        /// </summary>
        public XmlDocument http_send(ref HttpWebRequest http, string url, int seconds_timeout)
        {
            XmlDocument xml_doc = null;
            web_exception_status = WebExceptionStatus.UnknownError;

            Program.log_write("POST to " + url);

            try
            {
                http = (HttpWebRequest)WebRequest.Create(url);
                // Disables the Expect: 100-continue handshake, so the body goes out without
                // waiting for an interim reply.
                http.ServicePoint.Expect100Continue = false;
                http.KeepAlive = true;
                http.Method = "POST";
                http.ContentType = "text/xml";
                http.UserAgent = Program.USER_AGENT;
                // Zero keeps the HttpWebRequest default timeout. Otherwise seconds become
                // milliseconds, e.g. 30 gives 30000.
                if (seconds_timeout != 0)
                {
                    http.Timeout = seconds_timeout * 1000;
                }
                using (Stream rs = http.GetRequestStream())
                {
                    // Writes the accumulated tag list as the request body.
                    WriteTo(rs);
                    rs.Close();
                    using (WebResponse wr = http.GetResponse())
                    {
                        xml_doc = new XmlDocument();
                        xml_doc.Load(wr.GetResponseStream());
                        wr.Close();
                    }
                }
                http = null;

                // Collect garbage after a success only if earlier sends failed
                if (System.Threading.Interlocked.Exchange(ref failed_send_count, 0) > 0)
                {
                    GC.Collect();
                }
                return xml_doc;
            }
            catch (WebException wex)
            {
                web_exception_status = wex.Status;
                last_error_str = wex.Message;
                if (wex.InnerException != null)
                {
                    last_error_str += ".\r\n\r\n" + wex.InnerException.Message + ".";
                }
                // -1 marks a transport failure rather than a server status.
                last_error_num = -1;
                if (wex.Response != null)
                {
                    wex.Response.Close();
                }
            }
            catch (Exception ex)
            {
                last_error_str = ex.Message;
                last_error_num = -1;
            }
            finally
            {
                http = null;
                Program.log_write("POST result: " + (last_error_str == null ? "Ok" : last_error_str));
            }

            // Collect garbage only after repeated failures
            if (System.Threading.Interlocked.Increment(ref failed_send_count) >= 10)
            {
                System.Threading.Interlocked.Exchange(ref failed_send_count, 0);
                GC.Collect();
            }
            return null;
        }
        /// <summary>
        /// Builds the path NSXResponse/&lt;name&gt;, so "Login" becomes "NSXResponse/Login", and
        /// searches from the node's owning document.
        /// </summary>
        public bool mfa_get_status(XmlNode response_node, string response_name)
        {
            return get_status(response_node.OwnerDocument, "NSXResponse/" + response_name);
        }
        public bool get_status(XmlDocument xml_doc, string response_name)
        {
            int step = 0;
            try
            {
                do
                {
                    if (step == 0)
                    {
                        // "*" matches the document element, so each path is looked up under the
                        // root.
                        string select = "*/" + response_name;
                        int slash_at = response_name.LastIndexOf('/');
                        if (slash_at == -1)
                        {
                            // With no slash left this is the last path pass, and the next
                            // iteration falls back to the document.
                            step++;
                        }
                        else
                        {
                            response_name = response_name.Substring(0, slash_at);
                        }
                        // Adds the "Response" suffix only when the path does not already end with
                        // it.
                        if (null == (response_node = xml_doc.SelectSingleNode(select)) && !select.EndsWith("Response"))
                        {
                            response_node = xml_doc.SelectSingleNode(select + "Response");
                        }
                    }
                    else
                    {
                        response_node = xml_doc;
                        // -1 ends the loop after this final check.
                        step = -1;
                    }
                    if (response_node != null)
                    {
                        XmlNode status = response_node.SelectSingleNode("StatusNum");
                        if (status == null)
                        {
                            // Falls back to the first child element, which becomes response_node
                            // whether or not it carries StatusNum.
                            response_node = response_node.SelectSingleNode("*");
                            if (response_node != null)
                            {
                                status = response_node.SelectSingleNode("StatusNum");
                            }
                        }
                        if (status != null)
                        {
                            // -1 is passed as the fallback value for the status text.
                            last_error_num = STR_UTIL.GetInt(status.InnerText, -1);
                            last_error_str = XmlDoc.GetElementText(response_node, "Status", string.Empty);
                            status = response_node.SelectSingleNode("StatusExt");
                            if (status != null)
                            {
                                // StatusExt, when present, is appended on its own line after the
                                // Status text.
                                last_error_str += "\r\n" + status.InnerText;
                            }
                            return (0 == last_error_num);
                        }
                    }
                }
                while (step >= 0);
            }
            catch
            {
            }
            last_error_num = -1;
            last_error_str = "Unknown error";
            return false;
        }
        /// <summary>
        /// Requires STATUS_NUM 0 on the root and again on its TAGLIST child; on success
        /// response_node points at that TAGLIST. A missing number counts as -1, and an empty
        /// message becomes "Unknown error".
        /// </summary>
        public bool get_cas20_status(XmlNode root_node)
        {
            last_error_num = XmlDoc.GetElementInt(root_node, "STATUS_NUM", -1); // -1 == failed status
            if (last_error_num != 0)
            {
                last_error_str = XmlDoc.GetElementText(root_node, "STATUS");
            }
            else
            {
                response_node = root_node.SelectSingleNode("TAGLIST");
                if (response_node == null)
                {
                    last_error_num = -1;
                    last_error_str = "Missing TAGLIST response";
                }
                else
                {
                    last_error_num = XmlDoc.GetElementInt(response_node, "STATUS_NUM", -1); // -1 == failed status
                    if (last_error_num != 0)
                    {
                        last_error_str = XmlDoc.GetElementText(response_node, "STATUS");
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            if (string.IsNullOrEmpty(last_error_str))
            {
                last_error_str = "Unknown error";
            }
            return false;
        }
    }
}
