/*
 * Holds the identifier and endpoint URLs of one print-capture session. The static create overloads
 * build it from XML elements, and each funnels into the five-string version. That version returns
 * null when the identifier is blank and substitutes the global ServerUrl and UploadUrl when those
 * two are missing. The JSON and image-service URLs have no fallback. The logging method reports
 * only URLs that differ from the global configuration or are present at all.
 */
using System;
using System.Xml;

namespace TalriVia
{
    class PRINT_CAP_SESSION
    {
        public readonly string print_cap_id;
        public readonly string server_url_xml;
        public readonly string server_url_json;
        public readonly string upload_url;
        public readonly string imgsvc_url;

        /// <summary>
        /// Private, so the create overloads are the only way to build one.
        /// </summary>
        PRINT_CAP_SESSION(string print_cap_id, string server_url_xml, string server_url_json, string upload_url, string imgsvc_url)
        {
            this.print_cap_id = print_cap_id;
            this.server_url_xml = server_url_xml;
            this.server_url_json = server_url_json;
            this.upload_url = upload_url;
            this.imgsvc_url = imgsvc_url;
        }
        public static PRINT_CAP_SESSION create(XmlNode id_src_node, XmlNode urls_src_node)
        {
            // Reads the Id element from one node and the URLs from a second node.
            return create(XmlDoc.GetElementText(id_src_node, "Id", null), urls_src_node);
        }
        public static PRINT_CAP_SESSION create(string id, XmlNode urls_src_node)
        {
            return create(id,
                XmlDoc.GetElementText(urls_src_node, "ServerUrlXml", null),
                XmlDoc.GetElementText(urls_src_node, "ServerUrlJson", null),
                XmlDoc.GetElementText(urls_src_node, "UploadUrl", null),
                XmlDoc.GetElementText(urls_src_node, "ImgSvcUrl", null));
        }
        public static PRINT_CAP_SESSION create(string print_cap_id, string server_url_xml, string server_url_json, string upload_url, string imgsvc_url)
        {
            // A whitespace-only id also counts as blank.
            if (string.IsNullOrWhiteSpace(print_cap_id))
                return null;
            return new PRINT_CAP_SESSION(
                print_cap_id,
                string.IsNullOrEmpty(server_url_xml) ? Program.global_config.ServerUrl : server_url_xml,
                server_url_json,
                string.IsNullOrEmpty(upload_url) ? Program.global_config.UploadUrl : upload_url,
                imgsvc_url);
        }

        public void log_urls_if_changed_by_api_response()
        {
            // The comparison ignores case, so a URL that differs only in letter case is not
            // logged.
            if (string.Compare(Program.global_config.ServerUrl, server_url_xml, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Program.log_write("ServerUrlXml: " + server_url_xml);
            }
            if (!string.IsNullOrEmpty(server_url_json))
            {
                Program.log_write("ServerUrlJson: " + server_url_json);
            }
            if (!string.IsNullOrEmpty(imgsvc_url))
            {
                Program.log_write("ImgSvcUrl: " + imgsvc_url);
            }
            // Because of the fallback in create, this logs only when the API supplied its own
            // upload URL.
            if (string.Compare(Program.global_config.UploadUrl, upload_url, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Program.log_write("UploadUrl: " + upload_url);
            }
        }
    }
}
