using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using TalriVia.Stubs;
using Xunit;

namespace TalriVia.Tests
{
    public class FaxServerTests
    {
        [Fact]
        public void Fax_server_stand_in_answers_ImgUpload()
        {
            string data = Path.Combine(Path.GetTempPath(), "faxserver-" + Guid.NewGuid().ToString("N"));
            using (var server = new FAX_SERVER(0, data))
            {
                var tl = new XML_TEXT_TAGLIST(new UTF8Encoding(false));
                tl.BeginSection("HttpService");
                tl.AddTag("UserName", "demo");
                tl.AddTag("Password", "demo");
                tl.BeginSection("DocProc");
                tl.BeginSection("ImgUpload");
                tl.AddTag("TestUser", "1");
                tl.EndSection();
                tl.EndSection();
                tl.EndSection();
                var web = new WebClient();
                web.Headers[HttpRequestHeader.ContentType] = "text/xml";
                var reply = new XmlDocument();
                reply.LoadXml(Encoding.UTF8.GetString(web.UploadData(server.url, tl.GetBytes())));
                XmlNode response = reply.SelectSingleNode("*/DocProcResponse/ImgUploadResponse");
                Assert.Equal("0", XmlDoc.GetElementText(response, "StatusNum"));
                Assert.True(server.messages.ContainsKey(XmlDoc.GetElementText(response, "Id")));
            }
            Directory.Delete(data, true);
        }
    }
}
