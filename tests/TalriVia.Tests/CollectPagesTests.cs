using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace TalriVia.Tests
{
    // CollectPages mode: the first run collects in its window; later runs of the same user (one
    // home, one TMPDIR: the single-copy lock and the IPC pipe) hand their TIFF over and end.
    public class CollectPagesTests
    {
        const string COLLECTING = "Collecting Pages", APP = "^Send Document to Fax Server$";

        [Fact]
        public void Pages_handed_over_are_appended_and_sent()
        {
            using (var run = collecting())
            {
                hand_over(run, tiff(run, "more.tif", 3));
                Thread.Sleep(1000); // the window appends on its timer
                run.keys(COLLECTING, "{Return}");
                run.wait_exit();
                Assert.Equal(5, ani_image_page_count_file(run.server.messages.Values.Single(m => m.user.name == "demo").files.Single()));
            }
        }

        [Fact]
        public void Base_file_again_and_file_without_pages_add_nothing_and_closing_offers_save()
        {
            using (var run = collecting())
            {
                string base_file = Path.Combine(run.home, "base.tif"), saved = Path.Combine(run.home, "saved.tif");
                hand_over(run, base_file);
                hand_over(run); // no file: only asks whether a collector listens
                hand_over(run, run.file("empty.tif", ""));
                run.keys(APP, "{Return}"); // "Unable to collect all pages."
                close_window(COLLECTING);
                run.keys("Error", "{Tab}", "{Return}"); // "Operation was canceled.": Save Document...
                run.keys("Save Document", saved, "{Return}");
                // Under Mono it takes no keys after the file dialog, so Cancel is clicked.
                run.keys("Error", "{click:281,187}");
                run.wait_exit();
                Assert.Equal(2, ani_image_page_count_file(saved));
                Assert.Contains("No image pages were found in file: '" + Path.Combine(run.home, "empty.tif"), run.log());
                Assert.DoesNotContain(run.server.messages.Values, m => m.user.name == "demo");
                Assert.False(File.Exists(base_file));
            }
        }

        /// <summary>
        /// The first run, with CollectPages on, a known user and base.tif of 2 pages, once its
        /// window is up.
        /// </summary>
        static SEND_DOC_RUN collecting()
        {
            var run = new SEND_DOC_RUN();
            run.set("CollectPages", "1");
            run.set("UserName", "demo");
            run.set("Password", "demo");
            run.start(tiff(run, "base.tif", 2)).keys(COLLECTING);
            return run;
        }

        /// <summary>
        /// A later run that must hand its arguments over and end by itself.
        /// </summary>
        static void hand_over(SEND_DOC_RUN run, params string[] args)
        {
            var first = run.process;
            try
            {
                run.start(args).wait_exit(30);
                Assert.Contains("CollectPages IPC server is open", run.log());
            }
            finally
            {
                if (!run.process.HasExited)
                    run.process.Kill();
                run.process = first;
            }
        }

        /// <summary>
        /// A TIFF of pages drawn with System.Drawing, put together page by page with the anImageLib
        /// stand-in.
        /// </summary>
        static string tiff(SEND_DOC_RUN run, string name, int pages)
        {
            string path = Path.Combine(run.home, name), page = path + ".page";
            for (int i = 1; i <= pages; i++)
            {
                using (var bm = new Bitmap(200, 100))
                using (var g = Graphics.FromImage(bm))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 10, 10, 20 * i, 20);
                    bm.Save(page, ImageFormat.Tiff);
                }
                IntPtr dib = IntPtr.Zero;
                Assert.Equal(0, ani_image_load_file(page, 0, ref dib));
                Assert.Equal(0, ani_image_save_file(dib, path, "TIFG4", 1, 0, 0));
                ani_image_dib_free(dib);
            }
            File.Delete(page);
            return path;
        }

        /// <summary>
        /// What a window manager's close button does (Xvfb has none): WM_DELETE_WINDOW to the window.
        /// </summary>
        static void close_window(string title)
        {
            long id = long.Parse(SEND_DOC_RUN.xdotool("search --sync --onlyvisible --name \"" + title + "\"").Split('\n')[0]);
            IntPtr display = XOpenDisplay(null);
            var ev = new long[24]; // XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
            ev[0] = 33;
            ev[4] = id;
            ev[5] = XInternAtom(display, "WM_PROTOCOLS", false);
            ev[6] = 32;
            ev[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, new IntPtr(id), false, IntPtr.Zero, ev);
            XCloseDisplay(display);
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern long XInternAtom(IntPtr display, string name, bool only_if_exists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] ev);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        // The stand-in beside the program; "./" as the tests run in the output folder while xunit runs
        // a shadow copy of this assembly, where Mono would look.
        [DllImport("./libanImageLib.so")] static extern int ani_image_page_count_file(string file);
        [DllImport("./libanImageLib.so")] static extern int ani_image_load_file(string file, int page, ref IntPtr dib);
        [DllImport("./libanImageLib.so")] static extern int ani_image_save_file(IntPtr dib, string file, string format, int append, int jlf, int jcf);
        [DllImport("./libanImageLib.so")] static extern int ani_image_dib_free(IntPtr dib);
    }
}
