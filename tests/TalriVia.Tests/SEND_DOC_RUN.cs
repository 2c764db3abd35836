using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using TalriVia.Stubs;
using Xunit;

// The programs' windows take the keys xdotool types, so one try runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalriVia.Tests
{
    /// <summary>
    /// One try of SendDocToFaxServer.exe under Mono, as a user starts it: a home folder of its own
    /// (so its user data folder and FaxClient.xml), the fax server stand-in, and xdotool for the
    /// keys a user types into its windows.
    /// </summary>
    class SEND_DOC_RUN : IDisposable
    {
        public static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string repo = find_repo();
        public readonly string home;
        public readonly string user_folder;
        public readonly FAX_SERVER server;
        public Process process;
        /// <summary>The folder the program is installed in, with the FaxClient.xml shipped beside it.</summary>
        public string install = bin;

        /// <summary>
        /// As on Windows, the machine has a default browser: xdg-open, in Mono's registry.
        /// </summary>
        static SEND_DOC_RUN()
        {
            using (var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"HTTP\shell\open\command"))
                key.SetValue(string.Empty, "\"/usr/bin/xdg-open\" \"%1\"");
        }

        static string find_repo()
        {
            string dir = bin;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// The user's FaxClient.xml is the shipped one with the stand-in server put in place of
        /// {SERVER_URL} and the post-print application stand-in as AppToRun.
        /// </summary>
        public SEND_DOC_RUN(bool configured = true)
        {
            home = Path.Combine(Path.GetTempPath(), "senddoc-" + Guid.NewGuid().ToString("N"));
            user_folder = Path.Combine(home, ".local", "share", "TalriVia", "FaxClient");
            Directory.CreateDirectory(user_folder);
            server = new FAX_SERVER(0, Path.Combine(home, "server"));
            string text = File.ReadAllText(Path.Combine(bin, "FaxClient.xml"));
            if (configured)
                text = text.Replace("{SERVER_URL}", "127.0.0.1:" + server.port);
            File.WriteAllText(config_file, text);
            if (configured)
            {
                set("AppToRun", Path.Combine(repo, "stubs", "PostPrintApp", "PostPrintApp.sh"));
                set("AppCmdLine", server.url + "open?id=$(id)&user=$(user)&pw2=$(pw2)&loginid=$(loginid)");
                set("AppConfirmSeconds", "20");
            }
        }

        public string config_file { get { return Path.Combine(user_folder, "FaxClient.xml"); } }

        public string get(string name)
        {
            var doc = new XmlDocument();
            doc.Load(config_file);
            return XmlDoc.GetElementText(doc.DocumentElement, name);
        }

        public void set(string name, string value)
        {
            var doc = new XmlDocument();
            doc.Load(config_file);
            XmlDoc.SetElementText(doc.DocumentElement, name, value);
            doc.Save(config_file);
        }

        /// <summary>
        /// A new file in the home folder, as a printer driver leaves it.
        /// </summary>
        public string file(string name, string content)
        {
            string path = Path.Combine(home, name);
            File.WriteAllText(path, content);
            return path;
        }

        public SEND_DOC_RUN start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "SendDocToFaxServer.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["TMPDIR"] = home;
            psi.EnvironmentVariables["USERPROFILE"] = home;
            process = Process.Start(psi);
            return this;
        }

        /// <summary>
        /// Waits for the program to end by itself.
        /// </summary>
        public void wait_exit(int seconds = 60)
        {
            if (!process.WaitForExit(seconds * 1000))
            {
                string shot = Path.Combine(Path.GetTempPath(), "senddoc-" + Guid.NewGuid().ToString("N") + ".png");
                Process.Start("import", "-window root " + shot).WaitForExit(10000);
                Assert.True(false, "SendDocToFaxServer did not end; screen: " + shot + "\n" + log());
            }
        }

        /// <summary>
        /// Signs the user in through the configuration, so no logon dialog opens.
        /// </summary>
        public SEND_DOC_RUN user(string name)
        {
            set("UserName", name);
            set("Password", name);
            return this;
        }

        /// <summary>
        /// Waits for a window with this title, then types the keys into it: text, or {Name} for
        /// an xdotool key name such as {Return}, {Tab} or {Escape}, or {click:x,y} in the window.
        /// </summary>
        public void keys(string title, params string[] keys)
        {
            string id = xdotool("search --sync --onlyvisible --name \"" + title + "\"").Split('\n')[0].Trim();
            xdotool("windowfocus " + id);
            foreach (string k in keys)
                xdotool(k.StartsWith("{click:") ? "mousemove --window " + id + " " + k.Substring(7).TrimEnd('}').Replace(',', ' ') + " click 1"
                    : k.StartsWith("{") ? "key " + k.Trim('{', '}') : "type --delay 20 \"" + k + "\"");
        }

        public static string xdotool(string args)
        {
            var psi = new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Thread.Sleep(300);
                return output;
            }
        }

        /// <summary>
        /// The text of the newest log file, once it is written.
        /// </summary>
        public string log()
        {
            for (int i = 0; i < 100; i++)
            {
                var logs = Directory.GetFiles(user_folder, "SendDocToFaxServer-*.log");
                if (logs.Length > 0)
                    return File.ReadAllText(logs.OrderBy(f => STR_UTIL.GetInt(Path.GetFileNameWithoutExtension(f).Split('-')[1], 0)).Last());
                Thread.Sleep(200);
            }
            return string.Empty;
        }

        /// <summary>
        /// The user finishes the messages in the fax client, so no later run offers to add to them.
        /// </summary>
        public void finish_messages()
        {
            lock (server)
                foreach (var message in server.messages.Values)
                    message.closed = true;
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
                process.Kill();
            server.Dispose();
            try { Directory.Delete(home, true); } catch { }
        }
    }
}
