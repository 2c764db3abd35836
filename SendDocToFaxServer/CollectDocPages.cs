using System;
using System.Windows.Forms;

namespace TalriVia;

partial class CollectDocPages : Form {
	SND_DOC_CONFIG config;
	COLLECT_DOC_PAGES_IPC ipc;
	Form parent;
	int total_page_count;
	string base_tiff_filename;

	bool show_window_after_pages_stop;
	DateTime show_after_utc;

	public CollectDocPages(SND_DOC_CONFIG config, COLLECT_DOC_PAGES_IPC ipc, Form parent, string base_tiff_filename) {
		this.config = config;
		this.ipc = ipc;
		this.parent = parent;
		this.base_tiff_filename = base_tiff_filename;

		// Pages already in the base file are counted, so the total starts from them.
		total_page_count = this.count_tiff_pages(base_tiff_filename);

		// A value of zero or less turns off bringing the window forward.
		this.show_window_after_pages_stop = config.CollectPagesShowAfterLastPageSeconds > 0;

		Program.log_write($"Open CollectDocPages GUI, ShowAfterLastPageSeconds={config.CollectPagesShowAfterLastPageSeconds}");

		InitializeComponent();

		this.Text = Program.APP_TITLE + ": Collecting Pages";

		FORM_LOCATION.restore_previous_location(this, config.CollectPagesWindow);

		// This also sets the first show deadline, measured from the moment the window opens.
		show_page_count();

		timer1.Start();
	}

	private void MyOKButton_Click(object sender, EventArgs e) {
		DialogResult = DialogResult.OK;
	}

	private void CollectDocPages_Shown(object sender, EventArgs e) {
		parent.TopMost = false;
		Program.SetForegroundWindow(this.Handle);
	}

	private void timer1_Tick(object sender, EventArgs e) {
		if (show_window_after_pages_stop && DateTime.UtcNow > this.show_after_utc) {
			// MaxValue makes this fire once. The next collected page sets a new deadline.
			this.show_after_utc = DateTime.MaxValue;

			// force the dialog to the front
			Program.log_write("Call SetForegroundWindow() for CollectDocPages GUI");
			TopMost = true;
			Application.DoEvents();
			Program.SetForegroundWindow(this.Handle);
			TopMost = false;
			Application.DoEvents();
		}
		string[] file_names;
		bool timer_stopped = false;
		// All pending file names are drained in one tick. The timer is stopped first because
		// DoEvents in show_page_count could otherwise run this handler again while files are being
		// appended.
		while ((file_names = ipc.get_names()) != null) {
			if (!timer_stopped) {
				timer1.Stop();
				timer_stopped = true;
			}
			foreach (string filename in file_names) {
				append_tiff_file(filename);
			}
		}
		if (timer_stopped) {
			timer1.Start();
		}
	}

	private void show_page_count() {
		// The "s" is added only above one, e.g. 2 gives "2 printed pages".
		StatusLabel.Text = $"{total_page_count} printed page{(total_page_count>1?"s":string.Empty)} collected";
		Application.DoEvents();

		// need to delay show after for SendDocToFaxServer printing to have time to print -
		// send_doc_to_fax_server could stop in as a little as 6 seconds
		// The timeline looks like:
		// 1) job's END_JOB_CALLBACK comes in
		// 2) collect_job_pages_timer=1
		// 3) sent_message_to_send_doc_to_fax_server_collect_pages... 20 seconds later
		// 3a) receive the job from 77832980
		// 4) job's END_JOB_CALLBACK comes in
		// 5) collect_job_pages_timer=1
		// 6) sent_message_to_send_doc_to_fax_server_collect_pages... 38 seconds later
		// 7) receive the RSF_BOOT job from the prior cover page XPS
		// 7a) receive the job from 4B57AEB2
		// 9) CollectDocPages sees 77832980 file but not the corresponding 4B57AEB2 file
		// 8) send_doc_to_fax_server times out at 43 seconds
		this.show_after_utc = DateTime.UtcNow.AddSeconds(config.CollectPagesShowAfterLastPageSeconds);
	}

	private int count_tiff_pages(string tiff_filename) {
		// standard API - works between 32-bit and 64-bit processes
		int page_count = anImageLibSDTFS.API.image_page_count_file(tiff_filename);
		// A negative result counts as zero pages, which append_tiff_file reports as an error.
		if (page_count < 0) {
			page_count = 0;
		}
		return page_count;
	}

	private void append_tiff_file(string tiff_filename) {
		// The base file is skipped so it is never written onto itself.
		if (string.Compare(tiff_filename, this.base_tiff_filename, true) != 0) // same filenames could point to the same physical file
		{
			string error_txt = null;
			int page_count = count_tiff_pages(tiff_filename);
			if (page_count == 0) {
				error_txt = $"No image pages were found in file: '{tiff_filename}'";
			} else {
				IntPtr hDIB;
				for (int i = 0; i < page_count; ++i) {
					hDIB = IntPtr.Zero;
					try {
						int ret;

						// Each page i is loaded and written to the base file. total_page_count
						// grows only after the save succeeds.
						if ((ret = anImageLibSDTFS.API.image_load_file(tiff_filename, i, ref hDIB)) != 0) {
							error_txt = $"Failed image_load_file(),{tiff_filename} @ {i},error {ret}";
						} else if ((ret = anImageLibSDTFS.API.image_save_file(hDIB, base_tiff_filename, "TIFG4", 1, 0, 0)) != 0) {
							error_txt = $"Failed image_save_file(),{base_tiff_filename},error {ret}";
						} else {
							error_txt = null;
						}
					} catch (Exception e) {
						error_txt = $"{e.Message}, {tiff_filename}";
					} finally {
						// The DIB is freed even when the save fails or throws.
						if (hDIB != IntPtr.Zero) {
							anImageLibSDTFS.API.image_dib_free(hDIB);
						}
					}

					// The first failure stops the remaining pages. Pages already written stay
					// counted.
					if (error_txt != null) {
						break;
					} else {
						++total_page_count;
					}

					show_page_count();
				}
			}

			if (error_txt != null) {
				Program.log_write(error_txt);
				Program.show_error(this, $"Unable to collect all pages.\r\n\r\n{error_txt}");
			}
		}
	}

	private void CollectDocPages_FormClosed(object sender, FormClosedEventArgs e) {
		String log_line = "Close CollectDocPages GUI";

		string CollectPagesWindow = FORM_LOCATION.get_location_config(this, config.CollectPagesWindow);
		// The config is saved only when a location value comes back.
		if (CollectPagesWindow != null) {
			config.CollectPagesWindow = CollectPagesWindow;
			log_line += $", CollectPagesWindow='{CollectPagesWindow}'";
			// only save config if we read a value from config
			config.save();
		}
		Program.log_write(log_line);
	}
}
