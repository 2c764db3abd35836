/*
 * Entry point that takes a file named on the command line, finds its title in a printer driver's
 * companion .LOG or .GRP file, and opens the send form for it. Main parses the arguments, blocks
 * behind APP_SINGLE_FILE while another instance holds the mutex, then either hands the file to a
 * running page-collecting instance over IPC or builds global_config from the per-user
 * FaxClient.xml, optionally collects pages, asks for a logon and runs SendDocToFaxServerForm.
 * Steps write into the in-memory log_sb, which Main flushes to a numbered log file at the end
 * after deleting queued files. The remaining methods are helpers for the config file, stored
 * passwords, XML, dialogs and logout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// Small utility to open a local file, select a recipient and send file to server
//
// Command line:
//   SendDocToFaxServer <filename> [/CONFIG|/INFO|/CMD=<file>|/NOREGISTRYCMD]

namespace TalriVia {
  static class Program {

    public static readonly string NewLineDouble = Environment.NewLine + Environment.NewLine;
    public const string USER_AGENT = "SendDoc/1.0";
    public const string APP_TITLE = "Send Document to Fax Server";
    public const string DOC_PROC_API_ROOT = "DocProc";
    public const string DOC_PROC_API_RESPONSE = DOC_PROC_API_ROOT + "Response";
    private const string FAXCLIENT_XML = "FaxClient.xml";

    /// <summary>
    /// Set by Main before any form runs; SEND_DOC_MFA_CON and logout_from_nsx read it.
    /// </summary>
    public static SND_DOC_CONFIG global_config;
    /// <summary>
    /// Holds the whole run's log in memory until the end of Main; log_write calls made before Main
    /// creates it are silently dropped.
    /// </summary>
    private static StringBuilder log_sb;

    /// <summary>
    /// Used by APP_SINGLE_FILE to bring an already running instance forward.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("User32")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    [STAThread]
    static void Main(string[] args) {
      string fatal_err_msg = null;
      // Files collected here are deleted in the cleanup after write_log, whether the run succeeded
      // or threw.
      List<string> delete_file_at_quit = new List<string>();
      CMD_FILE cmd_app_file = null;
      log_sb = new StringBuilder();
      log_write("BEGIN");
      try {
        // Runs before anything else so the per-user folder and FaxClient.xml exist before the
        // config is built.
        create_user_app_data_path();
        string src_filename = null;
        string cmd_file = null;
        // Starts true; a /cmd= or /noregistrycmd argument turns off the registry lookup done
        // later.
        bool cmd_from_registry = true;
        bool is_blackice_printer_driver = false;
        if (args.Length == 0) {
          log_write("No command line parameters");
        } else {
          int argn = 0;
          foreach (var arg in args) {
            log_write(string.Format("Command line parameter[{0}]={1}", argn++, arg));
            // Options are matched case-insensitively; the first argument that is not an option
            // becomes the source file and later plain arguments are ignored.
            if (arg.Equals("/info", StringComparison.OrdinalIgnoreCase)) {
              var sb = new StringBuilder();
              var browser = string.Empty;
              SND_DOC_CONFIG.locate_default_browser(sb, ref browser);
              log_write(sb.ToString());
              explore_user_data_folder();
              // early end: only the log file is still written
              goto write_log;

            } else if (arg.Equals("/config", StringComparison.OrdinalIgnoreCase)) {
              Application.EnableVisualStyles();
              Application.SetCompatibleTextRenderingDefault(false);
              SND_DOC_CONFIG config = global_config = new SND_DOC_CONFIG(true);
              // run configuration dialog only while the server URL is not set
              if (config.ServerUrl.Contains("{SERVER_URL}")) {
                Configure configure = new Configure(config);
                Application.Run(configure);
                config.save();
              }
              // This path returns straight away, so neither the file cleanup nor the log file
              // after write_log happens for /config.
              return;
            }
            else if (arg.StartsWith("/cmd=", StringComparison.OrdinalIgnoreCase)) {
              // The text after /cmd= is the command file path; a later /cmd= replaces an earlier
              // one.
              cmd_file = arg.Substring("/cmd=".Length);
              cmd_app_file = new CMD_FILE(cmd_file);
              cmd_from_registry = false;
            } else if (arg.StartsWith("/noregistrycmd", StringComparison.OrdinalIgnoreCase)) {
              cmd_from_registry = false;
            } else if (src_filename == null) {
              src_filename = arg;
            }
          }
        }

        // Blocks here while another instance holds the mutex; the using releases it when this
        // block ends, before the log is written.
        using (var single_file = new APP_SINGLE_FILE()) {
          string log_filename = null;
          try {
            if (!string.IsNullOrEmpty(src_filename)) {
              // Looks for a companion file with the source's base name, trying .LOG before .GRP
              // and taking the first found. Example: FXP1.TIF with FXP1.GRP beside it sets
              // log_filename to FXP1.GRP, queues it for deletion and sets
              // is_blackice_printer_driver.
              var exts = new string[] { ".LOG", ".GRP" };
              for (int i = 0; i < exts.Length; i++) {
                var file_2_delete = Path.ChangeExtension(src_filename, exts[i]);
                if (File.Exists(file_2_delete)) {
                  delete_file_at_quit.Add(log_filename = file_2_delete);
                  if (i == 1) {
                    is_blackice_printer_driver = true;
                  }
                  break;
                }
              }
            }
          } catch { }

          // CollectPages mode: give the file to the running instance
          if (COLLECT_DOC_PAGES_IPC.send_file_to_ipc_server(src_filename)) {
            log_write("CollectPages IPC server is open: " + (string.IsNullOrEmpty(src_filename) ? "No file to give server" : "File '" + src_filename + "' given to server"));
          } else {
            // command file from the registry
            if (cmd_from_registry) {
              // looking in registry
              var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TalriVia\FAXability", false);
              if (key != null) {
                using (key) {
                  // CommandXmlFile is preferred; CmdXmlFile is read only when the first value is
                  // absent.
                  var val = key.GetValue("CommandXmlFile", null);
                  if (val == null) {
                    val = key.GetValue("CmdXmlFile", null);
                  }
                  if (val != null) {
                    cmd_file = val.ToString();
                    cmd_app_file = new CMD_FILE(cmd_file);
                  }
                }
              }
            }
            // The command file is queued for deletion only when it asks for it through
            // DeleteCmdFile.
            if (cmd_app_file != null && cmd_app_file.DeleteCmdFile) {
              delete_file_at_quit.Add(cmd_file);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // builds configuration from the user's FaxClient.xml
            SND_DOC_CONFIG config = global_config = new SND_DOC_CONFIG(false);
            if (config.TrustAllCertificates) {
              ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(trust_all_certificates);
            }
            bool collect_canceled = false;
            if (!string.IsNullOrEmpty(src_filename)) {
              // A missing source file throws, which skips the rest of the run and reports the
              // message after cleanup.
              if (!File.Exists(src_filename)) {
                throw new Exception(string.Format("File not found: {0}", src_filename));
              }
              // Queued for deletion as soon as it is known to exist, so it is removed at the end
              // even when collection is later cancelled.
              delete_file_at_quit.Add(src_filename);
              var file = new FILE(src_filename, true);
              config.file_list.Add(file);
              if (log_filename != null) {
                file.title_or_original_filename = get_document_name(log_filename, is_blackice_printer_driver);
              }
              // CollectPages mode to collect multi-page TIFF
              if (config.CollectPages) {
                log_write("Open CollectPages IPC server");
                DialogResult dresult;
                using (var collect_pages_ipc = new COLLECT_DOC_PAGES_IPC()) {
                  // Releasing the mutex lets another instance waiting in the APP_SINGLE_FILE
                  // constructor continue to send_file_to_ipc_server and give its file to the IPC
                  // server opened here; acquire(true) takes the mutex back before that server is
                  // disposed.
                  single_file.release();
                  // An unshown TopMost form serves as the dialog's owner.
                  using (Form nodisplay_form = new Form() { TopMost = true }) {
                    using (var collect_dlg = new CollectDocPages(config, collect_pages_ipc, nodisplay_form, src_filename)) {
                      dresult = collect_dlg.ShowDialog(nodisplay_form);
                    }
                  }
                  single_file.acquire(true);
                }
                log_write("Close CollectPages IPC server");
                // Any result other than OK counts as a cancel: the error dialog is shown and the
                // copy, old-file cleanup and logon steps below are skipped.
                if (dresult != DialogResult.OK) {
                  using (Form nodisplay_form = new Form() { TopMost = true }) {
                    string msg = "Operation was canceled." +
                      "\r\n\r\n" +
                      "If you would like to save the pages that have been collected " +
                      "so far click on \"Save Document...\" below.";
                    using (var err_dlg = new ErrorDialog(msg, false, false, null)) {
                      err_dlg.ShowDialog(nodisplay_form);
                    }
                  }
                  collect_canceled = true;
                }
              }
              // Copy input file
              if (!collect_canceled && config.CopyInputFile > 0) {
                try {
                  var dir = get_user_app_data_path();
                  var files = Directory.GetFiles(dir, "CopiedInput-*");
                  Array.Sort(files);
                  // CopyInputFile is how many copies to keep including the new one; the names
                  // carry a UTC timestamp, so sorting puts the oldest first and the loop deletes
                  // from the front. Example: CopyInputFile 3 with 5 copies gives exceeds 5 - 2 =
                  // 3, deleting files[2], files[1] and files[0] and leaving 2 plus the new copy.
                  int exceeds = files.Length - (config.CopyInputFile - 1);
                  while (exceeds-- > 0)
                    File.Delete(files[exceeds]);
                  var new_file = Path.Combine(dir, "CopiedInput-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + Path.GetExtension(src_filename));
                  // A second copy made within the same second overwrites the first, as overwrite
                  // is true.
                  File.Copy(src_filename, new_file, true);
                } catch (Exception ex) {
                  log_write("Failed copy: " + ex.ToString());
                }
              }
              // Delete old printer driver files
              if (!collect_canceled) {
                try {
                  // Scans the source file's folder for names starting with FXP and lacking " Copy"
                  // whose extension is .TIF or this driver's companion extension (.GRP or .LOG),
                  // and queues those created more than 7 days ago for deletion.
                  foreach (var old_file in Directory.GetFiles(Path.GetDirectoryName(src_filename))) {
                    var file_only = Path.GetFileName(old_file);
                    if (file_only.StartsWith("FXP", StringComparison.OrdinalIgnoreCase) && file_only.IndexOf(" Copy", StringComparison.OrdinalIgnoreCase) < 0) {
                      var ext = Path.GetExtension(old_file);
                      if (!ext.Equals(".TIF", StringComparison.OrdinalIgnoreCase)) {
                        if (!ext.Equals(is_blackice_printer_driver ? ".GRP" : ".LOG", StringComparison.OrdinalIgnoreCase)) {
                          continue;
                        }
                      }
                      if ((DateTime.UtcNow - new FileInfo(old_file).CreationTimeUtc).TotalDays > 7) {
                        delete_file_at_quit.Add(old_file);
                      }
                    }
                  }
                } catch { }
              }
            }

            // Logon
            bool need_usernp_gui = !collect_canceled;
            // After a cancelled collection need_usernp_gui is already false, so neither the logon
            // nor the main form is shown.
            if (need_usernp_gui && string.IsNullOrEmpty(config.UserName)) {
              log_write("UserLogon GUI");
              using (Form nodisplay_form = new Form() { TopMost = true }) {
                using (var logon_dlg = new NewUserLogon(config)) {
                  // Cancelling the logon dialog ends the run without the main form.
                  if (logon_dlg.ShowDialog(nodisplay_form) != DialogResult.OK) {
                    need_usernp_gui = false;
                  }
                }
              }
              // One time upgrade of FAXability username and password
              if (need_usernp_gui && config.UpgradeOldFAXability) {
                // The flag is cleared and saved before launching, so the upgrade is attempted once
                // even if the launch fails.
                config.UpgradeOldFAXability = false;
                config.save();
                var upgrade_ex = Path.Combine(Application.StartupPath, "UpgradeOldFAXability.exe");
                log_write("Launching " + upgrade_ex);
                try {
                  var psi = new ProcessStartInfo(upgrade_ex, string.Format("/USER=\"{0}\" /PW=\"{1}\" /URL=\"{2}\"", config.UserName, pw2(config.Password, true), config.ServerUrl));
                  psi.UseShellExecute = false;
                  // Starts the process without waiting for it; the using only disposes the Process
                  // object.
                  using (Process.Start(psi)) { };
                  log_write("Launched " + upgrade_ex);
                } catch (Exception ex) {
                  log_write("Launch " + ex.ToString());
                }
              }
            }
            if (need_usernp_gui) {
              Application.Run(new SendDocToFaxServerForm(cmd_app_file));
            }
          }
        }
      } catch (Exception ex) {
        // Only the message is kept; it is logged and shown after cleanup.
        fatal_err_msg = ex.Message;
      }
    // Reached after a normal finish, after an exception and by the /info jump, but not after
    // /config.
    write_log:
      BG_LOGIN_KEEP_ALIVE.stop();
      foreach (var file in delete_file_at_quit) {
        log_write(string.Format("Delete '{0}'", file));
        // Delete failures are ignored so one locked file does not stop the rest.
        try { File.Delete(file); } catch { }
      }
      if (fatal_err_msg != null) {
        log_write(fatal_err_msg);
      }
      log_write("END");

      // Limit # log files to 10
      try {
        // Log files are named <app name>-<counter>.log; the counter after the first dash sorts
        // them, and a matching file whose suffix is not a number is deleted.
        var old_logs = new SortedList<int, string>();
        int new_ctr = 1;
        var dir = get_user_app_data_path();
        foreach (var log in Directory.GetFiles(dir, get_app_name() + "-*.log")) {
          var name = Path.GetFileNameWithoutExtension(log);
          var dash_idx = name.IndexOf('-');
          int ctr;
          if (dash_idx > 0 && int.TryParse(name.Substring(dash_idx + 1), out ctr)) {
            if (ctr >= new_ctr) {
              new_ctr = ctr + 1;
            }
            old_logs.Add(ctr, log);
          } else {
            File.Delete(log);
          }
        }

        // Keeps the 9 highest counters so that with the new file there are 10. Example: counters 1
        // to 12 give exceeds 3, deleting Values[2], [1] and [0], which are counters 3, 2 and 1.
        int exceeds_logs = old_logs.Count - 9;
        while (exceeds_logs-- > 0) {
          File.Delete(old_logs.Values[exceeds_logs]);
        }

        string log_file_name = null;
        // Tries up to 10 counters starting one above the highest found, creating the file only if
        // it does not exist; if all ten fail, the last name tried is appended to below.
        for (int j = new_ctr + 10; new_ctr < j; new_ctr++) {
          try {
            log_file_name = Path.Combine(dir, string.Format("{0}-{1}.log", get_app_name(), new_ctr));
            using (var fs = new FileStream(log_file_name, FileMode.CreateNew)) { }
            break;
          } catch { }
        }
        // Writes the whole in-memory log at once as UTF-8.
        using (var sw = new StreamWriter(log_file_name, true, Encoding.UTF8)) { // append
          sw.Write(log_sb.ToString());
        }
      } catch { }

      if (fatal_err_msg != null) {
        // TopMost even with the Form out of screen bounds (Window Logout or sleep)
        show_error(new Form() { TopMost = true }, fatal_err_msg);
      }
    }

    /// <summary>
    /// Trusts the server's certificate whatever its policy errors.
    /// </summary>
    private static bool trust_all_certificates(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
      return true;
    }

    /// <summary>
    /// Replaces each case-sensitive occurrence of the $(product) token.
    /// </summary>
    internal static string set_product_name(string str) {
      return str.Replace("$(product)", "FAXability");
    }

    public static void explore_user_data_folder() {
      var psi = new ProcessStartInfo(get_user_app_data_path());
      psi.UseShellExecute = true;
      using (Process.Start(psi)) { };
    }

    /// <summary>
    /// Each line gets the local time in the sortable "s" format plus three-digit milliseconds; the
    /// lock serializes callers on different threads, and any failure is dropped.
    /// </summary>
    public static void log_write(string msg) {
      try {
        lock (log_sb) {
          var dt = DateTime.Now;
          log_sb.AppendLine(string.Format("{0}.{1:D3}: {2}", dt.ToString("s"), dt.Millisecond, msg));
        }
      } catch { }
    }

    /// <summary>
    /// A null parent is allowed and leaves the message box without an owner.
    /// </summary>
    public static void show_error(Form parent, string error_msg) {
      if (parent != null) {
        parent.TopMost = true; // when using UI, try to make MessageBox topmost
      }
      MessageBox.Show(parent, error_msg, APP_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Copies every line of the driver's companion file into the log and takes the title from the
    /// first line that starts with the driver's key, case-insensitively, and has text after it.
    /// Example: a .LOG line "document=Invoice 12" yields "Invoice 12"; when no such line is read,
    /// including when the file cannot be opened, the title is "Fax".
    /// </summary>
    private static string get_document_name(string printer_driver_log_filename, bool is_blackice_printer_driver) {
      string document_name = null;
      string needle = is_blackice_printer_driver
        ? "Document Name="
        : "document=";

      log_write("Printer log: " + printer_driver_log_filename);
      log_write(new string('-', 20));

      try {
        using (var logfile = new StreamReader(printer_driver_log_filename)) {
          string buf;
          while ((buf = logfile.ReadLine()) != null) {
            log_write(buf);
            if (document_name == null) {
              if (buf.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) {
                var title_str = buf.Substring(needle.Length);
                if (title_str.Length > 0) {
                  document_name = title_str;
                }
              }
            }
          }
        }
      } catch { }
      if (document_name == null) {
        document_name = "Fax"; // no title in the document
      }

      log_write(new string('-', 20));
      return document_name;
    }

    // Create user FAXability app data path if it does not already exist
    private static string create_user_app_data_path() {
      // A missing user copy of FaxClient.xml is copied from the program folder; when both exist,
      // the program copy replaces the user copy with the user's UserName, password elements and
      // UpgradeOldFAXability carried over where present. Any error is swallowed and the path is
      // still returned.
      string user_path = get_user_app_data_path();
      try {
        if (!Directory.Exists(user_path)) {
          log_write(string.Format("Create user directory '{0}'", user_path));
          Directory.CreateDirectory(user_path);
        }
        // Copy FaxClient.xml
        var app_config_file = Path.Combine(Application.StartupPath, FAXCLIENT_XML);
        var user_config_file = Path.Combine(user_path, FAXCLIENT_XML);
        if (!File.Exists(user_config_file)) {
          log_write(string.Format("Copy entire '{0}' to '{1}'", app_config_file, user_config_file));
          File.Copy(app_config_file, user_config_file);
        } else {
          // compare date times
          var user_xmldoc = new XmlDocument();
          user_xmldoc.Load(user_config_file);
          var app_xmldoc = new XmlDocument();
          app_xmldoc.Load(app_config_file);
          // Any difference in the DateTime text, newer or older, triggers the merge.
          if (XmlDoc.GetElementText(user_xmldoc.DocumentElement, "DateTime") != XmlDoc.GetElementText(app_xmldoc.DocumentElement, "DateTime")) {
            // server may have pushed username and pass, copy from user file into new file
            var name_user_passes = new string[] { "UserName", "PWX2", "PW2", "Password", "UpgradeOldFAXability" };
            for (int i = 0; i < name_user_passes.Length; i++) {
              var node_name = name_user_passes[i];
              XmlNode node;
              if ((node = user_xmldoc.DocumentElement.SelectSingleNode(node_name)) != null) {
                SND_DOC_CONFIG.xml_set_node_text(app_xmldoc.DocumentElement, node_name, node.InnerText);
              }
            }

            log_write(string.Format("Copy updated '{0}' to '{1}'", app_config_file, user_config_file));
            app_xmldoc.Save(user_config_file);
          }
        }
      } catch { }
      return user_path;
    }

    /// <summary>
    /// Under the local, non-roaming application data folder.
    /// </summary>
    private static string get_user_app_data_path() {
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        @"TalriVia\FaxClient");
    }

    /// <summary>
    /// Executable file name without its extension; the log file names start with it.
    /// </summary>
    private static string get_app_name() {
      return Path.ChangeExtension(
        Path.GetFileName(Application.ExecutablePath), null);
    }

    /// <summary>
    /// The per-user file is preferred; the program-folder copy is used only when the user file is
    /// missing, and a FileNotFoundException naming the user path is thrown when neither exists.
    /// </summary>
    internal static string get_user_config_filename() {
      var path = Path.Combine(get_user_app_data_path(), FAXCLIENT_XML);
      if (!File.Exists(path)) {
        var startup_path = Path.Combine(Application.StartupPath, FAXCLIENT_XML);
        if (File.Exists(startup_path)) {
          return startup_path; // app startup dir is fallback
        } else {
          throw new FileNotFoundException("File not found: " + path);
        }
      }
      return path;
    }

    // Repeatable (decodable) weak encoding, encode is false to decode
    internal static string pw2(string str, bool encode) {
      var bytes = encode ? Encoding.UTF8.GetBytes(str) : Convert.FromBase64String(str);
      int len = bytes.Length;
      // XORs the bytes from last to first with a key that grows by 141 per byte and wraps at 256:
      // 141 for the last byte, then 26, then 167. The keys depend only on distance from the end,
      // so the same pass restores the bytes; encode takes UTF-8 and returns Base64, and decode
      // input that is not valid Base64 throws FormatException.
      byte seed = 0;
      while (--len >= 0) {
        bytes[len] ^= seed += 141;  // += to change seed
      }
      return encode ? Convert.ToBase64String(bytes) : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Factors for the swap positions computed in pwx.
    /// </summary>
    private static readonly byte[] pwxb = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
    /// <summary>
    /// Two rounds wrap or unwrap the string: each encode round prepends random characters to the
    /// pw2 encoding and then swaps characters position by position, and each decode round undoes
    /// the swaps, drops the prefix and pw2-decodes. Null or empty input gives an empty string.
    /// </summary>
    public static string pwx(string str, bool old, bool encode) {
      if (string.IsNullOrEmpty(str)) {
        return string.Empty;
      }
      RNGCryptoServiceProvider rng;
      byte[] rb;
      if (encode) {
        rng = new RNGCryptoServiceProvider();
        rb = new byte[18];
      } else {
        rng = null;
        rb = null;
      }
      try {
        for (int i = 0; i < 2; i++) {
          // encode
          if (encode) {
            rng.GetBytes(rb);
            // 18 random bytes encode to exactly 24 Base64 characters, which is the prefix length
            // the decode branch strips.
            str = Convert.ToBase64String(rb) + pw2(str, true);
          }
          // decode old
          else if (old) {
            // Old-format input is pw2-decoded first, then unswapped, and returned after its first
            // 32 characters are cut, ending after a single round.
            str = pw2(str, false);
          }
          // swap characters
          var pass_arr = str.ToCharArray();
          int pass_len = pass_arr.Length;
          int c0, a, z;
          // The swap partner depends only on the position and the length, so encode swaps
          // positions 0 up to len-1 and decode repeats the same swaps from len-1 down to 0, which
          // restores the original order.
          if (encode) {
            c0 = 1;
            a = 0;
            z = pass_len;
          } else {
            c0 = -1;
            a = pass_len - 1;
            z = -1;
          }
          while (a != z) {
            // Taking the result modulo the length keeps b in the range 0 to len-1.
            var b = (uint)((pwxb[(a + 4) % 8] + a) * pwxb[a % 8]) % (uint)pass_len;
            var t = pass_arr[a];
            pass_arr[a] = pass_arr[b];
            pass_arr[b] = t;
            a += c0;
          }
          str = new string(pass_arr);
          // decode
          if (!encode) {
            if (old) {
              return str.Substring(32);
            }
            str = pw2(str.Substring(24), false);
          }
        }
      } finally {
        if (rng != null) {
          rng.Dispose();
        }
      }
      return str;
    }

    /// <summary>
    /// Copies each file in config.file_list to the chosen name, the second and later ones with a
    /// numbered suffix: fax.tif, fax(2).tif, fax(3).tif. Existing targets are overwritten, and an
    /// exception stops the remaining copies and is shown in a message box.
    /// </summary>
    internal static void save_doc(IWin32Window parent, SND_DOC_CONFIG config) {
      using (var sd = new SaveFileDialog()) {
        sd.Filter = "Fax Documents (*.tif;*.tiff)|*.tif;*.tiff|All files (*.*)|*.*";
        sd.Title = "Save Document";
        sd.OverwritePrompt = true;
        if (sd.ShowDialog(parent) == DialogResult.OK) {
          try {
            int i = 0;
            foreach (var file in config.file_list) {
              var fullpath = sd.FileName;
              if (i++ > 0) {
                fullpath = Path.Combine(Path.GetDirectoryName(fullpath), Path.GetFileNameWithoutExtension(fullpath) + string.Format("({0})", i) + Path.GetExtension(fullpath));
              }
              File.Copy(file.filename, fullpath, true);
            }
          }
          catch (Exception ex) {
            MessageBox.Show(parent, ex.Message, "Save Document", MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
        }
      }
    }

    /// <summary>
    /// Rescans from the start after each replacement; a null or empty find_this returns str
    /// unchanged.
    /// </summary>
    internal static string string_Replace_ignore_case(string str, string find_this, string replace_with) {
      if (!string.IsNullOrEmpty(find_this)) {
        while (true) {
          int idx = str.IndexOf(find_this, StringComparison.OrdinalIgnoreCase);
          if (idx < 0) {
            break;
          }
          str = str.Substring(0, idx) + replace_with + str.Substring(idx + find_this.Length);
        }
      }
      return str;
    }

    /// <summary>
    /// "1" or "true" in any letter case gives true, any other non-empty text gives false, and null
    /// or empty gives the default. Example: "TRUE" is true and "yes" is false.
    /// </summary>
    internal static bool parse_bool(string bool_str, bool default_value) {
      if (!string.IsNullOrEmpty(bool_str)) {
        return bool_str == "1" || string.Compare(bool_str, bool.TrueString, true) == 0;
      }
      return default_value;
    }

    /// <summary>
    /// Writes the node indented and without an XML declaration; with CheckCharacters off,
    /// characters invalid in XML are written instead of raising an error.
    /// </summary>
    internal static string format_xml(XmlNode node) {
      var xws = new XmlWriterSettings();
      xws.Indent = true;
      xws.OmitXmlDeclaration = true;
      xws.CheckCharacters = false;
      System.IO.StringWriter sw = new System.IO.StringWriter();
      var xw = XmlWriter.Create(sw, xws);
      node.WriteTo(xw);
      xw.Flush();
      return sw.ToString();
    }

    /// <summary>
    /// A missing attribute yields an empty string rather than null.
    /// </summary>
    public static string xml_attr_str(XmlAttributeCollection attrs, string name) {
      XmlAttribute attr = attrs[name];
      if (attr == null) {
        return string.Empty;
      }
      return attr.Value;
    }

    /// <summary>
    /// The stored login id is cleared before the request is sent, so it is gone even if the logout
    /// fails; the call waits up to 8 seconds, and a failed status or an exception is only logged.
    /// </summary>
    public static void logout_from_nsx() {
      log_write("Logout from NSX");
      try {
        var tl = new HTTP_TAGLIST(global_config, "NSX", "Logout");
        global_config.nsx_login_id = null;
        HttpWebRequest req = null;
        var xmldoc = tl.end_function_call_server(ref req, global_config.ServerUrl, 8 /*SECONDS_TIMEOUT_TO_LOGOUT*/);
        if (xmldoc == null || !tl.get_status(xmldoc, "NSXResponse/LogoutResponse")) {
          log_write(tl.last_error_str);
        }
      }
      catch (Exception ex) {
        log_write(ex.ToString());
      }
    }
  }
}
