// Stand-in for the fax server: an HttpListener on http://127.0.0.1:<port>/ that answers the calls
// of SendDocToFaxServer and UpgradeOldFAXability with real state kept in memory and in a data folder.
//
// Its rules:
// - Every path takes every call. A POST of text/xml is an HttpService call: UserName and Password
//   (F="2" is the client's pw2 encoding, no F is plain text) or LoginId, then the service section
//   (DocProc, NetSatEx, NSX) and one function. The answer nests as HttpService/DocProcResponse/
//   <Function>Response, HttpService/NSXResponse/<Function>Response or HttpService/NetSatEx/
//   <Function>Response, each with Status, StatusNum (0 = ok) and, on errors, StatusExt.
//   A multipart POST is the document upload. A GET is the post-print application opening a message.
// - A LoginId (NSX Login, MFALogin) stays valid until Logout or 10 minutes without a call.
// - Users come from users.xml in the data folder, else the one beside FaxServer.exe.
// - A message is made by ImgUpload (or listed in users.xml) and stays open, listed to the user's
//   ImgUpload with TestUser, until ImgClose finishes it. Uploads with an open message's Id add the
//   file to it: <data>/<Id>/<n>-<file name>; TotalPages counts the pages of a TIFF, 1 for other files.
//   ImgUpload names the session's URLs: ServerUrlXml <base>xml and UploadUrl <base>upload.
//   A message of users.xml without CreatedOnUtc is listed without one.
// - A user counts as logged on to the fax client (ImgStatus UserLoggedOn) while the post-print
//   application keeps in contact: its last GET for one of the user's open messages
//   (LastUserContactUtc) less than 10 seconds ago. The stand-in application asks every 2 seconds.
// - The log goes to the console and to <data>/FaxServer.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace TalriVia.Stubs
{
    public partial class FAX_SERVER : IDisposable
    {
        public const int OK = 0;
        public const int ERROR = 1;
        public const int INVALID_LOGIN_ID = 19988536;
        /// <summary>The stand-in's own number for a wrong user name, password or passcode.</summary>
        public const int ACCESS_DENIED = 19988546;
        public const int LOGIN_REQUIRED = 19988548;
        public const int AUTH_REQUIRED = 19988550;
        public const int MAX_OTP_REQUESTS = 19988551;
        public const int TOTP_SETUP_REQUIRED = 19988556;
        const int APP_LOGON_SECONDS = 10;
        const int LOGIN_IDLE_MINUTES = 10;

        static readonly Encoding utf8 = new UTF8Encoding(false);
        static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        public class OTP
        {
            public string type, p0, answer;
        }
        public class USER
        {
            public string name, password, totp_secret;
            public bool login_required, totp_required;
            public DateTime last_contact_utc;
            public List<OTP> otps = new List<OTP>();
            public HashSet<string> cookies = new HashSet<string>();
            public bool has_mfa { get { return otps.Count > 0 || totp_required || totp_secret != null; } }
        }
        public class MESSAGE
        {
            public string id, name, created_on_utc;
            public USER user;
            public int total_pages;
            public bool closed;
            public List<string> files = new List<string>();
        }
        public class LOGIN
        {
            public string id, passcode;
            public USER user;
            public bool mfa_pending;
            public DateTime last_used = DateTime.UtcNow;
            public OTP otp;
            public int otp_sends;
        }

        public readonly int port;
        public readonly string url, data_folder;
        public readonly Dictionary<string, USER> users = new Dictionary<string, USER>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, MESSAGE> messages = new Dictionary<string, MESSAGE>();
        public readonly Dictionary<string, LOGIN> logins = new Dictionary<string, LOGIN>();
        /// <summary>FPut texts by file name.</summary>
        public readonly Dictionary<string, string> fput_files = new Dictionary<string, string>();
        /// <summary>AddQFile phone books (the XML after ORIGINAL_FILENAME) by user name.</summary>
        public readonly Dictionary<string, string> phone_books = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The last passcode MFASendOTP "sent", by user name.</summary>
        public readonly Dictionary<string, string> passcodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        readonly HttpListener listener = new HttpListener();
        readonly Thread thread;
        readonly Random random = new Random();
        readonly object log_lock = new object();
        int next_id = 1001;

        // The call being answered; calls are answered one at a time under lock (this).
        USER user;
        LOGIN login;
        XmlElement fn;
        XML_TEXT_TAGLIST tl;
        string status;

        /// <summary>
        /// Port 0 picks a free port. Readers of the public state lock this object while it runs.
        /// </summary>
        public FAX_SERVER(int port, string data_folder)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            this.port = port;
            this.data_folder = Path.GetFullPath(data_folder);
            url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(this.data_folder);
            string users_file = Path.Combine(this.data_folder, "users.xml");
            if (!File.Exists(users_file))
            {
                users_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.xml");
            }
            load_users(users_file);

            listener.Prefixes.Add(url);
            listener.Start();
            thread = new Thread(run) { IsBackground = true };
            thread.Start();
            log("Listening on " + url + " with users of " + users_file + ", data in " + this.data_folder);
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
                listener.Close();
                thread.Join(2000);
                log("Stopped");
            }
        }

        public void Dispose()
        {
            Stop();
        }

        void load_users(string users_file)
        {
            var doc = new XmlDocument();
            doc.Load(users_file);
            foreach (XmlElement u in doc.DocumentElement.SelectNodes("User"))
            {
                var user = new USER {
                    name = u.GetAttribute("Name"), password = u.GetAttribute("Password"),
                    login_required = u.GetAttribute("LoginRequired") == "1", totp_required = u.GetAttribute("TOTP") == "1",
                    totp_secret = u.HasAttribute("TOTPSecret") ? u.GetAttribute("TOTPSecret") : null };
                foreach (XmlElement o in u.SelectNodes("OTP"))
                {
                    user.otps.Add(new OTP { type = o.GetAttribute("Type").ToLowerInvariant(), p0 = o.GetAttribute("p0"), answer = o.GetAttribute("Answer") });
                }
                // A user with MFA always has to log in first.
                user.login_required |= user.has_mfa;
                foreach (XmlElement m in u.SelectNodes("Message"))
                {
                    messages[m.GetAttribute("Id")] = new MESSAGE {
                        id = m.GetAttribute("Id"), name = m.GetAttribute("Name"), user = user,
                        created_on_utc = m.HasAttribute("CreatedOnUtc") ? m.GetAttribute("CreatedOnUtc") : null,
                        total_pages = STR_UTIL.GetInt(m.GetAttribute("TotalPages"), 0) };
                }
                users[user.name] = user;
            }
        }

        public void log(string msg)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg;
            lock (log_lock)
            {
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(data_folder, "FaxServer.log"), line + Environment.NewLine);
            }
        }

        void run()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    lock (this)
                    {
                        if (ctx.Request.HttpMethod == "GET")
                            open_by_app(ctx);
                        else if ((ctx.Request.ContentType ?? "").StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                            upload(ctx);
                        else
                            xml_call(ctx);
                    }
                }
                catch (Exception ex)
                {
                    log("Error: " + ex);
                    try { ctx.Response.StatusCode = 500; } catch { }
                }
                try { ctx.Response.Close(); } catch { }
            }
        }

        void answer(HttpListenerContext ctx, int http_status, string content_type, byte[] body)
        {
            ctx.Response.StatusCode = http_status;
            ctx.Response.ContentType = content_type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        void xml_call(HttpListenerContext ctx)
        {
            tl = new XML_TEXT_TAGLIST(utf8);
            tl.BeginSection("HttpService");
            user = null;
            login = null;
            status = null;
            int num;
            string call = "?";
            try
            {
                var doc = new XmlDocument();
                doc.Load(ctx.Request.InputStream);
                XmlElement root = doc.DocumentElement;
                var service = root.SelectSingleNode("*[not(self::UserName or self::Password or self::LoginId)]") as XmlElement;
                fn = (service == null) ? null : service.SelectSingleNode("*") as XmlElement;
                if (fn == null)
                    throw new Exception("No service and function");
                call = service.Name + " " + fn.Name;
                tl.BeginSection(service.Name == "NetSatEx" ? service.Name : service.Name + "Response");
                tl.BeginSection(fn.Name + "Response");
                if ((num = authenticate(root, service.Name, fn.Name)) == OK)
                {
                    num = dispatch(service.Name + "/" + fn.Name);
                }
            }
            catch (Exception ex)
            {
                num = fail(ERROR, "Bad request: " + ex.Message);
            }
            tl.AddStatus(num == OK ? "Ok" : status, num, num == OK ? null : call);
            while (tl.section_depth > 0)
                tl.EndSection();
            log(call + " " + (user == null ? "-" : user.name) + ": " + num + " " + (status ?? "Ok"));
            answer(ctx, 200, "text/xml; charset=utf-8", tl.GetBytes());
        }

        int fail(int num, string text)
        {
            status = text;
            return num;
        }

        /// <summary>Decodes the client's pw2 (Base64 of the UTF-8 bytes xor-ed from the end); null when it is no pw2.</summary>
        static string pw2_decode(string str)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(str);
            }
            catch
            {
                return null;
            }
            byte seed = 0;
            for (int i = bytes.Length; --i >= 0;)
                bytes[i] ^= seed += 141;
            return utf8.GetString(bytes);
        }

        /// <summary>
        /// Sets user (and login for a LoginId). A user that must log in gets "login required" for
        /// every call with a password except NSX Login, MFAOpenSession and MFAUtil.
        /// </summary>
        int authenticate(XmlElement root, string service, string function)
        {
            string login_id = XmlDoc.GetElementText(root, "LoginId");
            if (login_id != null)
            {
                if (!logins.TryGetValue(login_id, out login) || (DateTime.UtcNow - login.last_used).TotalMinutes > LOGIN_IDLE_MINUTES)
                {
                    logins.Remove(login_id);
                    login = null;
                    return fail(INVALID_LOGIN_ID, "Invalid LoginId");
                }
                login.last_used = DateTime.UtcNow;
                // A login still waiting for its MFA passcode serves the MFA calls only.
                if (login.mfa_pending && !(service == "NSX" && function.StartsWith("MFA")))
                    return fail(INVALID_LOGIN_ID, "LoginId waits for MFA");
                user = login.user;
                return OK;
            }
            XmlElement pw = root.SelectSingleNode("Password") as XmlElement;
            USER u;
            if (!users.TryGetValue(XmlDoc.GetElementText(root, "UserName", ""), out u) || pw == null
                || u.password != (pw.GetAttribute("F") == "2" ? pw2_decode(pw.InnerText) : pw.InnerText))
                return fail(ACCESS_DENIED, "Wrong user name or password");
            user = u;
            if (u.login_required && !(service == "NSX" && (function == "Login" || function == "MFAOpenSession" || function == "MFAUtil")))
                return fail(LOGIN_REQUIRED, "Login required");
            return OK;
        }

        int dispatch(string call)
        {
            switch (call)
            {
                case "DocProc/ImgUpload": return img_upload();
                case "DocProc/ImgStatus": return img_status();
                case "DocProc/ImgClose": return img_close();
                case "NetSatEx/FPut": return fput();
                case "NetSatEx/FDelete": return fdelete();
                case "NetSatEx/AddQFile": return add_qfile();
            }
            return nsx(call);
        }

        string new_id()
        {
            while (messages.ContainsKey(next_id.ToString()))
                next_id++;
            return (next_id++).ToString();
        }

        /// <summary>With TestUser and open messages of the user: those as Img nodes, and no new message.</summary>
        int img_upload()
        {
            tl.AddTag("ServerUrlXml", url + "xml");
            tl.AddTag("UploadUrl", url + "upload");
            if (XmlDoc.GetElementText(fn, "TestUser") == "1")
            {
                bool listed = false;
                foreach (MESSAGE m in messages.Values)
                {
                    if (m.user == user && !m.closed)
                    {
                        tl.BeginSection("Img");
                        tl.AddTag("Id", m.id);
                        tl.AddTag("Name", m.name);
                        if (m.created_on_utc != null)
                            tl.AddTag("CreatedOnUtc", m.created_on_utc);
                        tl.AddTag("TotalPages", m.total_pages);
                        tl.EndSection();
                        listed = true;
                    }
                }
                if (listed)
                    return OK;
            }
            var msg = new MESSAGE { id = new_id(), name = string.Empty, user = user, created_on_utc = DateTime.UtcNow.ToString("o") };
            messages[msg.id] = msg;
            tl.AddTag("Id", msg.id);
            status = "New message " + msg.id;
            return OK;
        }

        MESSAGE open_message()
        {
            MESSAGE m;
            string id = XmlDoc.GetElementText(fn, "Id", "");
            if (messages.TryGetValue(id, out m) && !m.closed && m.user == user)
                return m;
            fail(ERROR, "No open message " + id);
            return null;
        }

        int img_status()
        {
            MESSAGE m = open_message();
            if (m == null)
                return ERROR;
            bool logged_on = (DateTime.UtcNow - user.last_contact_utc).TotalSeconds < APP_LOGON_SECONDS;
            tl.BeginSection("Img");
            tl.AddTag("Id", m.id);
            tl.AddTag("Name", m.name);
            tl.AddTag("TotalPages", m.total_pages);
            tl.AddTag("UserLoggedOn", logged_on ? 1 : 0);
            tl.AddTag("LastUserContactUtc", user.last_contact_utc == default(DateTime) ? "" : user.last_contact_utc.ToString("o"));
            tl.EndSection();
            return OK;
        }

        int img_close()
        {
            MESSAGE m = open_message();
            if (m == null)
                return ERROR;
            m.closed = true;
            status = "Closed message " + m.id;
            return OK;
        }

        string data_file(string folder, string name)
        {
            Directory.CreateDirectory(folder = Path.Combine(data_folder, folder));
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return Path.Combine(folder, name);
        }

        int fput()
        {
            string name = XmlDoc.GetElementText(fn, "FileName", ""), text = XmlDoc.GetElementText(fn, "Text", "");
            if (name.Length == 0)
                return fail(ERROR, "Missing FileName");
            fput_files[name] = text;
            File.WriteAllText(data_file("files", name), text);
            return OK;
        }

        int fdelete()
        {
            string name = XmlDoc.GetElementText(fn, "FileName", "");
            if (!fput_files.Remove(name))
                return fail(ERROR, "File not found: " + name);
            File.Delete(data_file("files", name));
            return OK;
        }

        int add_qfile()
        {
            XmlNode section = fn.SelectSingleNode("BEGIN_SECTION");
            string file_name = XmlDoc.GetElementText(section, "ORIGINAL_FILENAME");
            if (file_name == null || XmlDoc.GetElementText(section, "CONTENT_PART") == null)
                return fail(ERROR, "Missing BEGIN_SECTION with CONTENT_PART and ORIGINAL_FILENAME");
            var book = new StringBuilder();
            foreach (XmlNode n in section.ChildNodes)
            {
                if (n is XmlElement && n.Name != "CONTENT_PART" && n.Name != "ORIGINAL_FILENAME")
                    book.Append(n.OuterXml);
            }
            if (book.Length == 0)
                return fail(ERROR, "Missing phone book");
            phone_books[user.name] = book.ToString();
            File.WriteAllText(data_file("phonebooks", user.name + "-" + file_name + ".xml"), book.ToString());
            return OK;
        }

        /// <summary>
        /// The multipart upload: ServiceName, Function=ImgUploadForm, Id and File. The answer is the
        /// header x-UploadResponse: Ok or the error text.
        /// </summary>
        void upload(HttpListenerContext ctx)
        {
            var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            string text = latin1.GetString(body), boundary = "--" + Regex.Match(ctx.Request.ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var fields = new Dictionary<string, string>();
            string file_name = null;
            int file_at = 0, file_len = -1;
            for (int at = text.IndexOf(boundary); at >= 0 && string.CompareOrdinal(text, at + boundary.Length, "--", 0, 2) != 0;)
            {
                int head_end = text.IndexOf("\r\n\r\n", at), next = text.IndexOf("\r\n" + boundary, head_end + 4);
                if (head_end < 0 || next < 0)
                    break;
                string head = utf8.GetString(body, at, head_end - at);
                Match name = Regex.Match(head, "; name=\"([^\"]*)\""), file = Regex.Match(head, "; filename=\"([^\"]*)\"");
                if (file.Success)
                {
                    file_name = file.Groups[1].Value;
                    file_at = head_end + 4;
                    file_len = next - file_at;
                }
                else
                {
                    fields[name.Groups[1].Value] = utf8.GetString(body, head_end + 4, next - head_end - 4);
                }
                at = next + 2;
            }
            string id, function, result;
            MESSAGE m = null;
            fields.TryGetValue("Id", out id);
            fields.TryGetValue("Function", out function);
            if (function != "ImgUploadForm")
                result = "Unknown function " + function;
            else if (id == null || !messages.TryGetValue(id, out m) || m.closed)
                result = "No open message " + id;
            else if (file_len < 0)
                result = "Missing File";
            else
            {
                byte[] bytes = new byte[file_len];
                Array.Copy(body, file_at, bytes, 0, file_len);
                string path = data_file(m.id, (m.files.Count + 1) + "-" + Path.GetFileName(file_name));
                File.WriteAllBytes(path, bytes);
                m.files.Add(path);
                m.total_pages += tiff_pages(bytes);
                if (m.name.Length == 0)
                    m.name = file_name;
                result = "Ok";
            }
            log("Upload " + id + " " + file_name + " (" + file_len + " bytes): " + result);
            ctx.Response.AddHeader("x-UploadResponse", result);
            answer(ctx, 200, "text/plain", new byte[0]);
        }

        /// <summary>The number of pages (IFDs) of a TIFF; 1 for anything else.</summary>
        static int tiff_pages(byte[] b)
        {
            bool le = b.Length > 8 && b[0] == 'I' && b[1] == 'I';
            if (!le && !(b.Length > 8 && b[0] == 'M' && b[1] == 'M'))
                return 1;
            Func<long, int, long> read = (at, n) => {
                long v = 0;
                for (int i = 0; i < n; i++)
                    v |= (long)b[at + i] << (8 * (le ? i : n - 1 - i));
                return v;
            };
            int pages = 0;
            for (long ifd = read(4, 4); ifd > 0 && ifd + 2 <= b.Length && pages < 100000; pages++)
            {
                long next = ifd + 2 + read(ifd, 2) * 12;
                if (next + 4 > b.Length)
                {
                    pages++;
                    break;
                }
                ifd = read(next, 4);
            }
            return Math.Max(pages, 1);
        }

        /// <summary>
        /// The post-print application opens a message: GET ...?id=<id>&user=<user>&pw2=<pw2> or
        /// ...?id=<id>&loginid=<LoginId>. The message's user then counts as in contact.
        /// </summary>
        void open_by_app(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string id = q["id"] ?? "", login_id = q["loginid"], pw2 = q["pw2"];
            USER u = null;
            LOGIN l;
            MESSAGE m;
            if (!string.IsNullOrEmpty(login_id))
            {
                if (logins.TryGetValue(login_id, out l) && !l.mfa_pending)
                    u = l.user;
            }
            else if (users.TryGetValue(q["user"] ?? "", out u) && u.password != pw2_decode(pw2 ?? ""))
            {
                u = null;
            }
            string text = null;
            if (u == null)
                text = "Wrong user, password or LoginId";
            else if (!messages.TryGetValue(id, out m) || m.closed || m.user != u)
                text = "No open message " + id;
            else
            {
                // Its polls are logged only when it comes back after a pause.
                if ((DateTime.UtcNow - u.last_contact_utc).TotalSeconds >= APP_LOGON_SECONDS)
                    log("Post-print application: message " + id + " (" + m.name + ", " + m.total_pages + " pages) is open for " + u.name);
                u.last_contact_utc = DateTime.UtcNow;
            }
            if (text != null)
                log("Post-print application: " + text);
            answer(ctx, text == null ? 200 : 403, "text/html; charset=utf-8",
                utf8.GetBytes("<html><body>" + WebUtility.HtmlEncode(text ?? "Message " + id + " is open for " + u.name) + "</body></html>"));
        }
    }
}
