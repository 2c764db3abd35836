/*
 * Uploads one or more documents to a fax server and then confirms that a client application has
 * picked them up. A background thread asks the server for a session, uploads each file and reads
 * the application's status. It may pause while the UI thread asks the user which existing message
 * to join. A second kind of thread later polls that status until the application reports new
 * contact. UpdateProgressTimer runs on the UI thread, reads the shared fields under Monitor locks,
 * shows errors and dialogs, and moves the work from upload to launch to confirmation.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Net;

namespace TalriVia
{
	internal partial class SendDocToFaxServerForm : Form
	{
		private const string UNABLE_TO_CONFIRM_APP_HAS_DOCUMENT_ERROR_STR = "Unable to confirm that the application has recognized the new document.";
		private const string FATAL_ERROR_SUGGESTION_STR = "The document cannot be sent as a fax at this time.";
		private const string LAUNCHING_APP_TO_VIEW_DOCUMENT_STR = "Launching application to view document...";
		private const string WAITING_FOR_APP_TO_RECOGNIZE_NEW_DOC_STR = "Waiting for application to recognize new document...";

		/// <summary>
		/// Null when no command file was given. When set, its doc_node is stamped with the session
		/// id and uploaded before the application is launched.
		/// </summary>
		private CMD_FILE command_file;
		/// <summary>
		/// Stays null until upload_command_file builds the server-side name. It is used for the
		/// $(cmdfile) placeholder and for the server-side delete when the user cancels.
		/// </summary>
		private string command_file_upload_name;

		private Thread thread = null;
		/// <summary>
		/// Set by stop_thread and read by the worker threads between steps, so they can return
		/// early. The workers read it without taking a lock.
		/// </summary>
		private bool thread_stopping = false;
		/// <summary>
		/// Passed by ref into every server call, so the in-flight request is stored here and
		/// stop_thread can abort it from the UI thread.
		/// </summary>
		private HttpWebRequest web_request = null;
		// These fields are shared between threads.  Whenever accessing them
		// be sure to use the Monitor class or the sharing model is broken.
		private int percent_complete = 0;
		private int last_percent_complete = 0;
		private bool all_files_uploaded = false;
		private string error_text = null;
		/// <summary>
		/// Written by the upload thread and read later by the UI thread during launch, confirmation
		/// and cancel. Setting it to null before a retry makes the next upload fetch a new session.
		/// </summary>
		private PRINT_CAP_SESSION print_cap_session;
		/// <summary>
		/// Set only when confirmation succeeds. FormClosing then stores it as the last-used server
		/// URL.
		/// </summary>
		private string potentially_save_as_last_used_url = null;

		/// <summary>
		/// Status captured right after the upload. Its LastUserContactUtc is the baseline that each
		/// confirmation poll compares against.
		/// </summary>
		RUNNING_INFO app_running_info;
		/// <summary>
		/// Chooses how the timer reads results and which error wording it shows. Assigned inside
		/// start_thread only when a thread is actually started.
		/// </summary>
		THREAD_STAGE thread_stage;
		/// <summary>
		/// Unknown means the confirmation thread has not finished. The worker writes its final
		/// value under the form's lock.
		/// </summary>
		CONFIRM_RESULT confirm_result;
		/// <summary>
		/// Lets a failed confirmation launch the application once before the user is asked to
		/// retry.
		/// </summary>
		private bool have_launched_app;

		private struct RUNNING_INFO
		{
			public bool UserLoggedOn;
			public string LastUserContactUtc;
		}

		private enum THREAD_STAGE
		{
			UploadingDocument,
			ConfirmingAppHasDocument
		}

		private enum CONFIRM_RESULT
		{
			Unknown,
			Success,
			Failure
		}

		// This class is used to pass information back and forth between the
		// thread that uploads documents and the thread that processes messages.
		private class ACTIVE_MSG_ARGS
		{
			public enum STATE
			{
				Idle,
				NeedUserInput,
				GUIActive,
				UserOk,
				UserCancel
			};

			public XmlNodeList active_message_node_list;
			public STATE state;
			/// <summary>
			/// Id of the message the upload joins. Empty or null means a new message, which is the
			/// only case that delete_doc_at_server_if_user_cancels withdraws at the server.
			/// </summary>
			public string add_to_id;

			public void reset()
			{
				active_message_node_list = null;
				state = STATE.Idle;
				add_to_id = null;
			}
		}

		private ACTIVE_MSG_ARGS active_msg_args;

		public SendDocToFaxServerForm(CMD_FILE command_file)
		{
			this.command_file = command_file;
			active_msg_args = new ACTIVE_MSG_ARGS();
			InitializeComponent();
			// Places the window where it was last saved. The position is written back in
			// FormClosing.
			FORM_LOCATION.restore_previous_location(this, Program.global_config.ProgressWindow);
		}

		private void SendDocToFaxServerForm_Shown(object sender, EventArgs e)
		{
			// Clears TopMost and then brings the window forward.
			TopMost = false;
			Program.SetForegroundWindow(Handle);

			UserNameLabel.Text = Program.global_config.UserName;

			// The browser opens in two cases. The first is when the command file expects a message
			// file but the file list has none. The second is when the list is empty and the
			// command file is missing or has no attachments.
			bool show_msg_file_browser = false;
			if (command_file != null && command_file.message_file_placement_is_expected() &&
				 Program.global_config.get_file_list_message_file() == null)
			{
				show_msg_file_browser = true;
			}
			else if (Program.global_config.file_list.Count == 0)
			{
				if (command_file == null || command_file.get_Attachment_count() == 0)
				{
					show_msg_file_browser = true;
				}
			}

			if (show_msg_file_browser)
			{
				using (OpenFileDialog dlg = new OpenFileDialog())
				{
					dlg.Filter = "Fax Documents (*.tif;*.tiff)|*.tif;*.tiff|All files (*.*)|*.*";
					dlg.FilterIndex = 0;

					dlg.RestoreDirectory = true;
					dlg.CheckFileExists = true;
					dlg.Multiselect = false;
					dlg.Title = "Select file to send to the fax server";

					var result = dlg.ShowDialog(this);

					string filename = dlg.FileName;

					// Dismissing the dialog closes the form before any thread is started. Holding
					// Shift also opens the user data folder.
					if (result != DialogResult.OK)
					{
						if ((Control.ModifierKeys & Keys.Shift) != 0)
						{
							Program.explore_user_data_folder();
						}
						Close();
						return;
					}

					Program.global_config.file_list.Add(new FILE(filename, true));
				}
			}

			if (command_file != null)
			{
				// Done before the logging loop, so the logged order is the order in which the
				// files are uploaded.
				command_file.set_final_file_list_order(Program.global_config);
			}

			int i = 0;
			foreach (FILE file in Program.global_config.file_list)
			{
				// The index suffix appears only when there are several files. For example, two
				// files log "document_filename[0]" and "document_filename[1]", while a single file
				// logs plain "document_filename".
				string suffix = Program.global_config.file_list.Count <= 1 ? string.Empty : string.Format("[{0}]", i++);
				Program.log_write("document_filename" + suffix + ": " + file.filename);
				Program.log_write("title_or_original_filename" + suffix + ": " + file.title_or_original_filename);
				Program.log_write("message_file" + suffix + ": " + file.message_file.ToString());
			}

			start_thread(THREAD_STAGE.UploadingDocument);
		}

		/// <summary>
		/// Starts either stage on a fresh background thread after resetting the shared progress and
		/// error state. The timer is started even when the login fails, so the error set here is
		/// shown on the next tick.
		/// </summary>
		private void start_thread(THREAD_STAGE stage_to_start)
		{
			bool start_failed = false;

			percent_complete	= last_percent_complete = 0;
			error_text = null;
			UserNameLabel.Text = Program.global_config.UserName;
			thread_stopping = false;

			if (stage_to_start == THREAD_STAGE.UploadingDocument)
			{
				all_files_uploaded = false;

				// An explicit login is needed only for uploads, and only when LoginFirst is on and
				// no login id is held yet.
				if (Program.global_config.LoginFirst && string.IsNullOrEmpty(Program.global_config.nsx_login_id))
				{
					LOGIN_AND_MFA login_and_mfa = new LOGIN_AND_MFA();
					string login_error = login_and_mfa.login(this);
					if (login_error != null)
					{
						start_failed = true;
						set_error_text(login_error);
					}
				}
			}

			if (!start_failed)
			{
				// Records the stage in the same step that chooses the entry point, so the timer
				// always interprets results for the thread that actually runs.
				ThreadStart entry_pt = ((thread_stage = stage_to_start) == THREAD_STAGE.UploadingDocument)
					? new ThreadStart(upload_thread_entry_point)
					: new ThreadStart(confirm_app_running_thread_entry_point);
				thread = new Thread(entry_pt);
				thread.IsBackground = true;
				thread.Start();
			}

			UpdateProgressTimer.Start();
		}

		/// <summary>
		/// Signals the worker, stops the timer, and aborts any blocked request so the thread can
		/// notice the flag. After waiting up to 5000 ms, a thread that is still alive is aborted,
		/// and the field is cleared either way.
		/// </summary>
		private void stop_thread()
		{
			thread_stopping = true;
			UpdateProgressTimer.Stop();

			try
			{	
				if (web_request != null)
					web_request.Abort();
			}
			catch
			{
				// No big deal if a request is in progress as it will be aborted.
			}

			if (thread != null)
			{
				if (!thread.Join(5000))
				{
					thread.Abort();
				}
				thread = null;
			}
		}

		/// <summary>
		/// Gets a session, uploads the files in list order, and stops at the first failure; each
		/// failed step has already recorded its error text. When every file succeeds and the status
		/// check passes, all_files_uploaded is set before the progress reaches 100, which is what
		/// the timer waits for.
		/// </summary>
		private void upload_thread_entry_point()
		{
			print_cap_session = get_print_cap_id_from_server();
			if (!thread_stopping && print_cap_session != null)
			{
				bool success = false;
				int i = 0;
				// The do-while runs its body for index 0 before testing the count.
				do
				{
					// Each file restarts the bar at 5 percent. The upload callback can only raise
					// it from there.
					reset_percent_complete(5);
					if (i > 0)
					{
						Thread.Sleep(100);
					}

					// Each file is uploaded under the same session id.
					if (upload_doc_to_server(Program.global_config.file_list[i]))
						success = true;
					else
					{
						success = false;
						break;
					}
				} while (++i < Program.global_config.file_list.Count);

				if (success)
				{
					// Filled by the status query and kept as the baseline for confirmation.
					app_running_info = new RUNNING_INFO();

					if (!thread_stopping)
					{
						if (is_post_print_application_running(ref app_running_info))
						{
							all_files_uploaded = true;
							set_percent_complete_observe_minimum(100);
						}
					}
				}
			}
		}

		/// <summary>
		/// Raises the shared percentage but never lowers it, so late or out-of-order progress
		/// callbacks cannot move the bar backwards. For example, with the current value at 40, a
		/// call with 35 is ignored and a call with 60 stores 60.
		/// </summary>
		private void set_percent_complete_observe_minimum(int new_val)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this, ref lockTaken);
				if (new_val > percent_complete)
					percent_complete = new_val;
			}
			finally
			{
				if (lockTaken) Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Unlike set_percent_complete_observe_minimum, this sets the value unconditionally, so a
		/// new file can move the bar back down to 5.
		/// </summary>
		private void reset_percent_complete(int new_val)
		{
			bool lockTaken = false;

			try
			{
				Monitor.Enter(this, ref lockTaken);
				percent_complete = new_val;
			}
			finally
			{
				if (lockTaken) Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Sleeps one second per pass and queries the server on odd passes only, so
		/// AppConfirmSeconds = 10 gives five queries at roughly 2, 4, 6, 8 and 10 seconds. The
		/// result starts as Failure, so a timeout, a stop request or a failed query all end as
		/// Failure, and only a changed contact time from a logged-on user gives Success.
		/// </summary>
		private void confirm_app_running_thread_entry_point()
		{
			// This local shadows the field, and the field is published only once, in the finally
			// block. The timer therefore sees Unknown until this thread is done.
			CONFIRM_RESULT confirm_result = CONFIRM_RESULT.Failure;

			try
			{
				for (int i = 0; !thread_stopping && i < Program.global_config.AppConfirmSeconds; i++)
				{
					Thread.Sleep(1000);
					if (thread_stopping)
						break;

					if (i % 2 != 0)
					{
						RUNNING_INFO running_info = new RUNNING_INFO();
						// A failed query has usually already set error_text. The timer checks that
						// before confirm_result, so the error dialog is shown instead.
						if (!is_post_print_application_running(ref running_info))
						{
							break;
						}
						else if (running_info.UserLoggedOn && running_info.LastUserContactUtc != app_running_info.LastUserContactUtc)
						{
							Program.log_write("Detected app recently contacting server");
							potentially_save_as_last_used_url = (print_cap_session != null) ? print_cap_session.server_url_xml : null;
							confirm_result = CONFIRM_RESULT.Success;
							break;
						}
					}
				}
			}
			finally
			{
				bool lockTaken = false;
				try
				{
					Monitor.Enter(this, ref lockTaken);
					this.confirm_result = confirm_result;
				}
				finally
				{
					if (lockTaken) Monitor.Exit(this);
				}
			}
		}

		/// <summary>
		/// A close that arrives while a thread is running is turned into a cancellation. The close
		/// is refused and the thread is stopped. The error text is set and the timer is restarted
		/// so that the next tick shows the error dialog; that dialog closes the form again when the
		/// user cancels. Since stop_thread clears the thread, that second close goes on to save the
		/// window position and the last-used URL.
		/// </summary>
		private void SendDocToFaxServerForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			bool cancelled = (thread != null && thread.IsAlive);
			stop_thread();
			if (cancelled)
			{
				e.Cancel = true;
				set_error_text("Operation was cancelled");
				UpdateProgressTimer.Start();
			}
			else
			{
				bool config_changed = false;

				string pos = FORM_LOCATION.get_location_config(this, Program.global_config.ProgressWindow);
				if (pos != null)
				{
					if (!pos.Equals(Program.global_config.ProgressWindow, StringComparison.Ordinal))
					{
						Program.global_config.ProgressWindow = pos;
						config_changed = true;
					}
				}

				if (potentially_save_as_last_used_url != null)
				{
					// The last-used URL is cleared when it equals the configured ServerUrl,
					// ignoring case; otherwise it is stored. Either way the config counts as
					// changed.
					Program.global_config.LastUsedServerUrl = (potentially_save_as_last_used_url.Equals(Program.global_config.ServerUrl, StringComparison.OrdinalIgnoreCase))
						? null
						: potentially_save_as_last_used_url;
					config_changed = true;
				}

				if (config_changed)
				{
					Program.global_config.save();
				}
			}
		}

		/// <summary>
		/// Runs on the UI thread. It moves results from the worker into the UI and chooses the next
		/// step. A pending error is checked first and handled in place of normal progress for the
		/// current stage.
		/// </summary>
		private void UpdateProgressTimer_Tick(object sender, EventArgs e)
		{
			string local_error_text;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this, ref lockTaken);
				local_error_text = error_text;
			}
			finally
			{
				if (lockTaken) Monitor.Exit(this);
			}

			if (local_error_text != null)
			{
				// The worker is stopped before the modal dialog appears, so a stage cannot
				// continue behind the dialog.
				reset_progress_bar();
				stop_thread();

				string title;
				bool try_again_button;
				if (thread_stage == THREAD_STAGE.UploadingDocument)
				{
					local_error_text = "The document was unable to be sent to the fax server." + "\r\n\r\n" + local_error_text;
					title = "Error";
					try_again_button = true;
				}
				else
				{
					local_error_text = UNABLE_TO_CONFIRM_APP_HAS_DOCUMENT_ERROR_STR + "\r\n\r\n" + local_error_text + "\r\n\r\n" + FATAL_ERROR_SUGGESTION_STR;
					title = "Error";
					try_again_button = false;
				}

				DialogResult result;
				using (ErrorDialog errDlg = new ErrorDialog(local_error_text, try_again_button, try_again_button, null))
				{
					result = errDlg.ShowDialog(this);
				}

				// Cancel ends the process. Withdrawal at the server is attempted only in the
				// confirmation stage; in the upload stage the form simply closes.
				if (result == DialogResult.Cancel)
				{
					Close();
					// Also delete the document at the server if wanted.
					if (thread_stage == THREAD_STAGE.ConfirmingAppHasDocument)
					{
						// Close has already taken the window away before the blocking server
						// calls that withdraw the document; pumping messages here would use up
						// the quit of the closed main form under Mono.
						delete_doc_at_server_if_user_cancels();
					}
				}
				else
				{
					// Any other answer retries from scratch with a new session. Clearing the
					// session here means the confirmation data is fetched again.
					print_cap_session = null;
					start_thread(THREAD_STAGE.UploadingDocument);
				}
			}
			else
			{
				switch (thread_stage)
				{
					case THREAD_STAGE.UploadingDocument:
						{
							bool close_form = false;

							lockTaken = false;
							try
							{
								// The dialog is shown while active_msg_args is still locked.
								// Meanwhile the worker, polling under the same lock, waits until
								// the user answers.
								Monitor.Enter(active_msg_args, ref lockTaken);
								if (active_msg_args.state == ACTIVE_MSG_ARGS.STATE.NeedUserInput)
								{
									active_msg_args.state = ACTIVE_MSG_ARGS.STATE.GUIActive;
									Program.log_write("Ask user about Adding To or Creating New message");
									using (var addToActMsgDlg = new ActiveMessageDialog(active_msg_args.active_message_node_list))
									{
										if (addToActMsgDlg.ShowDialog(this) == DialogResult.OK)
										{
											// An empty id from the dialog means "create new". The
											// assignment also stores that choice for
											// delete_doc_at_server_if_user_cancels.
											if (string.IsNullOrEmpty(active_msg_args.add_to_id = addToActMsgDlg.add_to_id))
											{
												Program.log_write("User creates new");
											}
											else
											{
												Program.log_write("User adds to " + active_msg_args.add_to_id);
											}
											active_msg_args.state = ACTIVE_MSG_ARGS.STATE.UserOk;
										}
										else
										{
											active_msg_args.state = ACTIVE_MSG_ARGS.STATE.UserCancel;
											// Closing after a cancel is done outside the lock
											// block below. By then the worker has been able to see
											// UserCancel.
											close_form = true;
										}
									}
								}
							}
							finally
							{
								if (lockTaken) Monitor.Exit(active_msg_args);
							}

							if (close_form)
							{
								stop_thread();
								Close();
								return;
							}

							bool percent_changed = false;
							lockTaken = false;
							try
							{
								Monitor.Enter(this, ref lockTaken);
								// Only a change in the percentage leads to a UI update, so an idle
								// tick does no work.
								if (percent_complete != last_percent_complete)
								{
									last_percent_complete = percent_complete;
									percent_changed = true;
								}
							}
							finally
							{
								if (lockTaken) Monitor.Exit(this);
							}

							if (percent_changed)
							{
								if (last_percent_complete < 100)
								{
									// Scales the percentage to the bar's range. For example, with
									// a Maximum of 1000, 37 percent gives 370.
									TotalProgress.Value = last_percent_complete * TotalProgress.Maximum / 100;
								}
								else
								{
									TotalProgress.Value = TotalProgress.Maximum;
									// Full progress from the upload callback alone does not
									// advance the stage. The next step also needs the flag that
									// the upload thread sets after the final status check.
									if (all_files_uploaded)
									{
										stop_thread();
										// The config is saved only when its hash differs from the
										// one recorded at startup.
										if (Program.global_config.calc_config_hashcode() != Program.global_config.initial_config_hashcode)
										{
											Program.global_config.save();
										}

										// A user who is not logged on gets the application
										// launched. Otherwise the application is already running,
										// and the document only needs to be confirmed.
										if (!app_running_info.UserLoggedOn)
										{
											launch_post_print_app();
										}
										else
										{
											start_confirm_app_thread_with_gui("Notifying application about new document...");
										}
									}
								}
							}
						}
						break;
						
					case THREAD_STAGE.ConfirmingAppHasDocument:
						{
							bool confirm_finished;

							lockTaken = false;
							try
							{
								Monitor.Enter(this, ref lockTaken);
								confirm_finished = this.confirm_result != CONFIRM_RESULT.Unknown;
							}
							finally
							{
								if (lockTaken) Monitor.Exit(this);
							}

							if (confirm_finished)
							{
								stop_thread();

								if (this.confirm_result == CONFIRM_RESULT.Success)
								{
									Close();
								}
								else
								{
									// The first failed confirmation launches the application.
									// Resetting the result to Unknown keeps this tick's stale
									// Failure from being read again before the new confirmation
									// thread starts.
									if (!have_launched_app)
									{
										this.confirm_result = CONFIRM_RESULT.Unknown;
										launch_post_print_app();
									}
									else
									{
										reset_progress_bar();
										DialogResult ret;
										using (ErrorDialog errDlg = new ErrorDialog(
											UNABLE_TO_CONFIRM_APP_HAS_DOCUMENT_ERROR_STR + "  " + FATAL_ERROR_SUGGESTION_STR + "\r\n\r\n"
												+ "If the fax client was launched but you had not logged-in yet, login now and click 'Try Again' below.",
											false, true, print_cap_session))
										{
											ret = errDlg.ShowDialog(this);
										}
										// OK restarts only the confirmation stage against the same
										// session. Any other answer closes the form and withdraws
										// the document.
										if (ret == DialogResult.OK)
										{
											start_confirm_app_thread_with_gui(WAITING_FOR_APP_TO_RECOGNIZE_NEW_DOC_STR);
										}
										else
										{
											Close();
											delete_doc_at_server_if_user_cancels();
										}
									}
								}
							}
						}
						break;
				}
			}
		}

		private void reset_progress_bar()
		{
			TotalProgress.Value = 0;
			TotalProgress.Style = ProgressBarStyle.Blocks;
		}

		/// <summary>
		/// Uploads the command file, launches the configured application with arguments that name
		/// the session, and then starts confirmation. A null session only logs the problem, so
		/// nothing further happens.
		/// </summary>
		private void launch_post_print_app()
		{
			Program.log_write("ENTER " + MethodInfo.GetCurrentMethod().Name);
			try
			{
				if (print_cap_session == null)
				{
					Program.log_write("print_cap_session null!");
				}
				else
				{
					if (command_file != null)
						upload_command_file();

					ActionLabel.Text = LAUNCHING_APP_TO_VIEW_DOCUMENT_STR;
					// Pumps messages for about one second, 20 passes of 50 ms each, so the new
					// label text is painted before the launch.
					for (int i = 0; i < 20; i++)
					{
						Application.DoEvents();
						Thread.Sleep(50);
					}

					string cmd;
					string pw2_esc = null;
					if (string.IsNullOrEmpty(Program.global_config.AppCmdLine))
					{
						// Without a configured command line, the only argument is the bare session
						// id.
						cmd = print_cap_session.print_cap_id;
					}
					else
					{
						// Environment variables are expanded first. Each placeholder is then
						// replaced, ignoring case, by its URL-escaped value. Missing login and
						// command-file values become empty strings.
						cmd = Environment.ExpandEnvironmentVariables(Program.global_config.AppCmdLine);
						cmd = Program.string_Replace_ignore_case(cmd, "$(id)", Uri.EscapeDataString(print_cap_session.print_cap_id));
						cmd = Program.string_Replace_ignore_case(cmd, "$(user)", Uri.EscapeDataString(Program.global_config.UserName));
						pw2_esc = Uri.EscapeDataString(Program.pw2(Program.global_config.Password, true));
						cmd = Program.string_Replace_ignore_case(cmd, "$(pw2)", pw2_esc);
						cmd = Program.string_Replace_ignore_case(cmd, "$(cmdfile)", (command_file_upload_name != null) ? Uri.EscapeDataString(command_file_upload_name) : string.Empty);
						cmd = Program.string_Replace_ignore_case(cmd, "$(loginid)", (Program.global_config.nsx_login_id != null) ? Uri.EscapeDataString(Program.global_config.nsx_login_id) : string.Empty);

						// The server URLs use add_url_query_arg, so they either fill a placeholder
						// or are appended as query arguments.
						cmd = add_url_query_arg(cmd, print_cap_session.server_url_json, "json");
						cmd = add_url_query_arg(cmd, print_cap_session.upload_url, "mime");
						cmd = add_url_query_arg(cmd, print_cap_session.imgsvc_url, "imgsvc");
					}

					string log_cmd = "Application: " + Program.global_config.AppToRun + "\r\n" + "Command line: " + cmd;
					// Any escaped password value in the log text is replaced with asterisks.
					string safe_log_cmd = string.IsNullOrEmpty(pw2_esc) ? log_cmd : log_cmd.Replace(pw2_esc, "********");
					// Reattempt the file launch if the user wants to try again.
					while (true)
					{
						try
						{
							Program.log_write(ActionLabel.Text + "\r\n" + safe_log_cmd + "\r\n");

							ProcessStartInfo startInfo = new ProcessStartInfo(Program.global_config.AppToRun, cmd);
							startInfo.UseShellExecute = true;
							// The started process is disposed at once. Only the start itself is
							// checked here, not whether the application keeps running.
							using (Process.Start(startInfo))
							{
							}
							break;
						}
						catch (Exception ex)
						{
							using (ErrorDialog errDlg = new ErrorDialog("Unable to launch the fax application. The document cannot be sent as a fax at this time.\r\n\r\n" + ex.Message + "\r\n\r\n" + log_cmd, false, true, print_cap_session))
							{
								// Any answer other than OK gives up, closes the form and withdraws
								// the document. OK repeats the launch with the same command line.
								if (errDlg.ShowDialog(this) != DialogResult.OK)
								{
									Close();
									delete_doc_at_server_if_user_cancels();
									return;
								}
							}
						}
					}

					// Marks the launch, so a later failed confirmation goes to the user dialog
					// instead of launching again.
					have_launched_app = true;

					start_confirm_app_thread_with_gui(WAITING_FOR_APP_TO_RECOGNIZE_NEW_DOC_STR);
				}
			}
			finally
			{
				Program.log_write("LEAVE " + MethodInfo.GetCurrentMethod().Name);
			}
		}

		/// <summary>
		/// Fills the $(arg_name) placeholder, matched regardless of case, with the escaped URL, or
		/// with nothing when the URL is empty. Without a placeholder, a non-empty URL is appended
		/// as a query argument instead. For example, args "id=5" with url "a/b" and name "json"
		/// give "id=5&amp;json=a%2Fb".
		/// </summary>
		private string add_url_query_arg(string args, string url, string arg_name)
		{
			string url_esc = !string.IsNullOrEmpty(url) ? Uri.EscapeDataString(url) : null;
			string arg_str = "$(" + arg_name + ")";
			if (args.IndexOf(arg_str, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				args = Program.string_Replace_ignore_case(args, arg_str, (url_esc != null) ? url_esc : string.Empty);
			}
			else if (url_esc != null)
			{
				args += "&" + arg_name + "=" + url_esc;
			}
			return args;
		}

		private void start_confirm_app_thread_with_gui(string label_txt)
		{
			Program.log_write(label_txt + "\r\n");
			ActionLabel.Text = label_txt;
			// Resetting the field before the thread starts means no finished result from an
			// earlier round is seen by the timer.
			confirm_result = CONFIRM_RESULT.Unknown;
			start_thread(THREAD_STAGE.ConfirmingAppHasDocument);
			// Set after start_thread, which does not touch the progress bar's style. The marquee
			// then shows open-ended waiting until reset_progress_bar restores the blocks.
			TotalProgress.Style = ProgressBarStyle.Marquee;
		}

		/// <summary>
		/// Asks the server for an upload session and returns it, or returns null after recording an
		/// error. The outer loop repeats the query after a successful login, or when a session for
		/// the chosen message cannot be built. In the second case the retry skips message selection
		/// and takes a new session from the response.
		/// </summary>
		private PRINT_CAP_SESSION get_print_cap_id_from_server()
		{
			PRINT_CAP_SESSION print_cap_session = null;
			bool add_phase = true;
			LOGIN_AND_MFA login_mfa = new LOGIN_AND_MFA();

			Program.log_write("ENTER " + MethodInfo.GetCurrentMethod().Name);

			while (true)
			{
				bool awaiting_user_input = false;
				bool retry_query = false;

				try
				{
					bool suppress_default_request;
					HTTP_TAGLIST req;
					XmlDocument resp = null;
					// A stored last-used server is tried first. When it gives no response, the
					// stored URL is cleared and the loop asks again. When no valid URL remains,
					// the default ServerUrl is used below.
					while (true)
					{
						req = new HTTP_TAGLIST(Program.global_config, "DocProc", "ImgUpload");
						if (add_phase)
						{
							// TestUser is sent only in the first successful round, the one that
							// lists existing messages to join.
							req.AddTag("TestUser", "1");
						}
						req.AddTag("MachineId", Environment.MachineName);
						string url = Program.global_config.get_valid_LastUsedServerUrl();
						if (url == null)
						{
							suppress_default_request = false;
							break;
						}
						suppress_default_request = true;
						if ((resp = req.end_function_call_server(ref web_request, url, 8)) != null)
							break;

						Program.global_config.LastUsedServerUrl = null;
					}

					if (!suppress_default_request)
						resp = req.end_function_call_server(ref web_request, Program.global_config.ServerUrl, 0);
					if (resp == null || !req.get_status(resp, "DocProcResponse/ImgUploadResponse"))
					{
						if (login_mfa.is_login_required(req, resp))
						{
							if ((req.last_error_str = login_mfa.login(this)) == null)
							{
								// Restarts the outer loop with add_phase unchanged, so the query
								// and the message selection happen again after login.
								continue;
							}
						}
						set_error_text(req.last_error_str);
					}
					else
					{
						if (add_phase)
						{
							add_phase = false;
							XmlNodeList message_list = req.response_node.SelectNodes("Img");
							if (message_list.Count > 0)
							{
								// A single existing message with zero pages is joined without
								// asking. With AutoAppend_to_server_doc set, the first listed
								// message is joined. Otherwise the user chooses.
								if (message_list.Count == 1 && XmlDoc.GetElementInt(message_list[0], "TotalPages", -1) == 0)
								{
									Program.log_write("Add to singular message");
									print_cap_session = PRINT_CAP_SESSION.create(message_list[0], req.response_node);
									// A joined message is not withdrawn on cancel, as one the user picks.
									active_msg_args.add_to_id = XmlDoc.GetElementText(message_list[0], "Id");
								}
								else if (Program.global_config.AutoAppend_to_server_doc)
								{
									Program.log_write("Auto append to existing message");
									print_cap_session = PRINT_CAP_SESSION.create(message_list[0], req.response_node);
									// A joined message is not withdrawn on cancel, as one the user picks.
									active_msg_args.add_to_id = XmlDoc.GetElementText(message_list[0], "Id");
								}
								else
								{
									// Ask user:
									lock (active_msg_args)
									{
										active_msg_args.active_message_node_list = message_list;
										active_msg_args.state = ACTIVE_MSG_ARGS.STATE.NeedUserInput;
									}
									awaiting_user_input = true;
								}
							}
						}
						if (!awaiting_user_input)
						{
							if (print_cap_session == null)
								print_cap_session = PRINT_CAP_SESSION.create(req.response_node, req.response_node);
							if (print_cap_session == null)
							{
								set_error_text("No print cap Id was returned.");
							}
							else
							{
								Program.log_write("print_cap_id: " + print_cap_session.print_cap_id);
								print_cap_session.log_urls_if_changed_by_api_response();
							}
						}
					} // Success
				}
				catch (Exception ex)
				{
					set_error_text(ex.Message);
					break;
				}

				// Wait for main thread to query user:
				if (awaiting_user_input)
				{
					// Polls every 25 ms, under the lock, for the user's answer set by the timer. A
					// cancel or a stop request leaves the loop with no session, and the upload
					// thread then does nothing further.
					while (true)
					{
						lock (active_msg_args)
						{
							if (active_msg_args.state == ACTIVE_MSG_ARGS.STATE.UserCancel)
								break;
							if (active_msg_args.state == ACTIVE_MSG_ARGS.STATE.UserOk)
							{
								// The add-to session is built from the parent of the listed Img
								// nodes, the same response node the first branch passes.
								XmlNode parent = active_msg_args.active_message_node_list[0].ParentNode;

								if ((print_cap_session = PRINT_CAP_SESSION.create(active_msg_args.add_to_id, parent)) != null)
								{
									print_cap_session.log_urls_if_changed_by_api_response();
								}
								else
								{
									// Cannot create add-to session; do another API query.
									retry_query = true;
								}
								break;
							}
						}
						if (thread_stopping)
							break;
						Thread.Sleep(25);
					}
				}
				if (retry_query)
					continue;
				break;
			}
			Program.log_write("LEAVE " + MethodInfo.GetCurrentMethod().Name);
			return print_cap_session;
		}

		/// <summary>
		/// Queries the session's status and fills ri only when the response parses. Any failure
		/// records error text and returns false. The same method serves both the upload thread's
		/// final check and the confirmation polling.
		/// </summary>
		private bool is_post_print_application_running(ref RUNNING_INFO ri)
		{
			bool success = false;

			try
			{
				Program.log_write("ENTER " + MethodInfo.GetCurrentMethod().Name);
				if (print_cap_session == null)
				{
					Program.log_write("print_cap_session null!");
				}
				else
				{
					HTTP_TAGLIST req = new HTTP_TAGLIST(Program.global_config, "DocProc", "ImgStatus");
					req.AddTag("Id", print_cap_session.print_cap_id);
					req.AddTag("Test", "1");
					XmlDocument resp = req.end_function_call_server(ref web_request, print_cap_session.server_url_xml, 0);
					if (resp == null || !req.get_status(resp, "DocProcResponse/ImgStatusResponse"))
					{
						set_error_text(req.last_error_str);
					}
					else
					{
						XmlNode img = req.response_node.SelectSingleNode("Img"); 
						if (img == null)
						{
							set_error_text("Missing Img in response");
						}
						else
						{
							// A missing UserLoggedOn reads as 0, so it counts as logged off. A
							// missing LastUserContactUtc reads as an empty string.
							ri.UserLoggedOn = (XmlDoc.GetElementInt(img, "UserLoggedOn", 0) != 0);
							ri.LastUserContactUtc = XmlDoc.GetElementText(img, "LastUserContactUtc", string.Empty);

							Program.log_write("UserLoggedOn: " + ri.UserLoggedOn);
							Program.log_write("LastUserContactUtc: " + ri.LastUserContactUtc);

							success = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				set_error_text(ex.Message);
			}
			Program.log_write("LEAVE " + MethodInfo.GetCurrentMethod().Name);

			return success;
		}

		/// <summary>
		/// Posts one file as a form upload tagged with the session id. Progress callbacks feed
		/// set_percent_complete_observe_minimum. Success needs a reply of "Ok", matched regardless
		/// of case, and any other reply text becomes the error.
		/// </summary>
		private bool upload_doc_to_server(FILE file)
		{
			bool success = false;
			try
			{
				Program.log_write("ENTER " + MethodInfo.GetCurrentMethod().Name);

				if (print_cap_session == null)
				{
					Program.log_write("print_cap_session null!");
				}
				else
				{
					NameValueCollection nv = new NameValueCollection();
					nv.Add("ServiceName", "DocProc");
					nv.Add("Function", "ImgUploadForm");
					nv.Add("Id", print_cap_session.print_cap_id);
					using (FileStream stream = new FileStream(file.filename, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						// The file is opened even when a stop is pending, but nothing is sent. The
						// method then returns false without recording an error.
						if (!thread_stopping)
						{
							HTTP_FORM_UPLOAD form_upload = new HTTP_FORM_UPLOAD();
							string resp = form_upload.upload(ref web_request, new Uri(print_cap_session.upload_url), nv, stream,
																			 file.title_or_original_filename, "application/octet-stream",
																			 set_percent_complete_observe_minimum);
							if (resp == null)
							{
								set_error_text(form_upload.last_error_str);
							}
							else if (!resp.Equals("Ok", StringComparison.OrdinalIgnoreCase))
							{
								set_error_text(resp);
							}
							else
							{
								success = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				set_error_text(ex.Message);
			}
			Program.log_write("LEAVE " + MethodInfo.GetCurrentMethod().Name);

			return success;
		}

		/// <summary>
		/// Appends a period when the text lacks one. For example, "Timeout" becomes "Timeout.",
		/// while "Done." is unchanged. A null text is stored as is.
		/// </summary>
		private void set_error_text(string text)
		{
			if (text != null && !text.EndsWith("."))
				text += ".";

			bool lockTaken = false;

			try
			{
				Monitor.Enter(this, ref lockTaken);
				error_text = text;
			}
			finally
			{
				if (lockTaken) Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Withdraws the session's document only when it was not joined to an existing message. It
		/// also deletes any uploaded command file and logs out if a login id is held. Failures are
		/// only logged, because the form is already closing.
		/// </summary>
		private void delete_doc_at_server_if_user_cancels()
		{
			Program.log_write("ENTER " + MethodInfo.GetCurrentMethod().Name);

			if (print_cap_session != null && string.IsNullOrEmpty(active_msg_args.add_to_id))
			{
				Program.log_write("Close uploaded document at server");
				try
				{
					HTTP_TAGLIST req = new HTTP_TAGLIST(Program.global_config, "DocProc", "ImgClose");
					req.AddTag("Id", print_cap_session.print_cap_id);
					XmlDocument resp = req.end_function_call_server(ref web_request, print_cap_session.server_url_xml, 8);
					if (resp == null || !req.get_status(resp, "DocProcResponse/ImgCloseResponse"))
					{
						Program.log_write(req.last_error_str);
					}
				}
				catch (Exception ex)
				{
					Program.log_write(ex.ToString());
				}
			}

			if (command_file_upload_name != null)
			{
				Program.log_write("Delete command file at server: " + command_file_upload_name);
				try
				{
					HTTP_TAGLIST req = new HTTP_TAGLIST(Program.global_config, "NetSatEx", "FDelete");
					req.AddTag("FileName", command_file_upload_name);
					// With no session, the delete goes to the configured ServerUrl.
					XmlDocument resp = req.end_function_call_server(ref web_request, print_cap_session != null ? print_cap_session.server_url_xml : Program.global_config.ServerUrl, 8);
					if (resp == null || !req.get_status(resp, "NetSatEx/FDelete"))
					{
						Program.log_write(req.last_error_str);
					}
				}
				catch (Exception ex)
				{
					Program.log_write(ex.ToString());
				}
			}

			if (!string.IsNullOrEmpty(Program.global_config.nsx_login_id))
			{
				Program.logout_from_nsx();
			}

			Program.log_write("LEAVE " + MethodInfo.GetCurrentMethod().Name);
		}

		/// <summary>
		/// Stamps the session id into the command document, stores it at the server as
		/// FaxClientCmd-&lt;id&gt;.xml, and records that name for $(cmdfile) and for later
		/// deletion. The name is recorded even when the upload fails, since failures are only
		/// logged and the launch continues.
		/// </summary>
		private void upload_command_file()
		{
			Program.log_write("ENTER " + MethodInfo.GetCurrentMethod().Name);
			try
			{
				XmlDoc.SetElementText(command_file.doc_node, "PrintDocID", print_cap_session.print_cap_id);
				string xmlFmt = Program.format_xml(command_file.doc_node);

				command_file_upload_name = "FaxClientCmd-" + print_cap_session.print_cap_id + ".xml";

				Program.log_write("Upload XML: " + command_file_upload_name + "\r\n" + xmlFmt);

				HTTP_TAGLIST req = new HTTP_TAGLIST(Program.global_config, "NetSatEx", "FPut");
				req.AddTag("FileName", command_file_upload_name);
				req.AddTag("Text", xmlFmt);

				XmlDocument resp = req.end_function_call_server(ref web_request, print_cap_session.server_url_xml, 8);
				if (resp == null || !req.get_status(resp, "NetSatEx/FPutResponse"))
				{
					Program.log_write(req.last_error_str);
				}
			}
			catch (Exception ex)
			{
				Program.log_write(ex.ToString());
			}
			Program.log_write("LEAVE " + MethodInfo.GetCurrentMethod().Name);
		}
	}
}
