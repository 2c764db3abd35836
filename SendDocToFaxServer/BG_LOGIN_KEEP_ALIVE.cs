/*
 * A background thread sends a refresh request for the current login id to the configured server
 * every three minutes until it is stopped. start and stop both lock Program.global_config, so the
 * thread, stop event and flag are created and torn down together, and start does nothing while a
 * thread already exists. stop signals the event, aborts any request still in flight, and waits up
 * to two seconds before aborting the thread.
 */
using System.Net;
using System.Threading;
using System.Xml;

namespace TalriVia {
    static class BG_LOGIN_KEEP_ALIVE {
        static Thread thread;
        static bool stopping;
        static ManualResetEvent stop_event;
        static HttpWebRequest web_request;

        public static void start() {
            lock (Program.global_config) {
                if (thread == null) {
                    //new stack size is 256k x86 - 512k x64
                    stop_event = new ManualResetEvent(false);
                    stopping = false;

                    thread = new Thread(thread_ep, System.Environment.Is64BitProcess ? 524288 : 262144);
                    // Background, so this thread does not keep the process alive when it exits.
                    thread.IsBackground = true;
                    thread.Start();
                } //if (thread == null)
            }
        }

        public static void stop() {
            // Set before taking the lock, so an exception raised by the aborted request ends the
            // loop instead of being logged.
            stopping = true;
            if (Program.global_config != null) {
                try {
                    lock (Program.global_config) {
                        if (thread != null) {
                            stop_event.Set();

                            if (web_request != null) {
                                try { web_request.Abort(); }
                                catch { }
                            }

                            // Join waits up to 2000 ms, and Abort is used only if the loop has not
                            // ended by then.
                            if (!thread.Join(2000))
                                try { thread.Abort(); }
                                catch { }

                            web_request = null;

                            stop_event.Close();
                            stop_event = null;

                            thread = null;
                        }
                    }
                }
                catch { }
            }
        }

        public static void thread_ep() {
            while (true) {
                try {
                    // WaitOne returns true only when stop signals the event, so each round waits
                    // 180000 ms (three minutes) but ends at once on stop.
                    if (stop_event.WaitOne(180000, false)) break;

                    HTTP_TAGLIST tl = Program.global_config.get_nsx_refresh_id_tl();
                    if (tl != null) {
                        // Passed by ref, so the request is held in the shared field that stop
                        // aborts.
                        XmlDocument xml_doc = tl.end_function_call_server(ref web_request, Program.global_config.ServerUrl, 0);
                        if (xml_doc == null || !tl.get_status(xml_doc, "NSXResponse/RefreshIdResponse")) {
                            // An invalid login id is dropped so later requests do not reuse it.
                            if (tl.last_error_num == NSX_CLIENT_MFA.INVALID_LOGIN_ID) {
                                Program.global_config.nsx_login_id = null;
                            }
                            Program.log_write("RefreshId: " + tl.last_error_str);
                        }
                    }
                }
                catch (System.Exception e) {
                    if (stopping) break;
                    Program.log_write("RefreshId: " + e.Message);
                }
            }
        }
    } //class BG_LOGIN_KEEP_ALIVE
} //namespace TalriVia
