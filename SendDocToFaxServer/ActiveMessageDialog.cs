/*
 * Lists the fax messages currently being prepared so the user can add the document to one of them
 * or start a new one. The constructor fills the list from the given XML nodes and keeps each
 * message Id in the row's Tag. Selecting a row enables Add, and Add or a double-click asks the
 * server for ImgStatus on that Id. The dialog closes with OK only when that call succeeds. After
 * OK, the caller reads add_to_id, where null means create a new message.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.Net;

namespace TalriVia
{
    internal partial class ActiveMessageDialog : Form {
        /// <summary>
        /// Holds the chosen message Id after a successful Add and null after Create New, so the
        /// caller tells the two OK outcomes apart by this field.
        /// </summary>
        public string add_to_id = null;

        public ActiveMessageDialog(XmlNodeList active_msg_node_list) {
            this.InitializeComponent();

            // question icon
            this.icon_pb.Image = this.bm = System.Drawing.SystemIcons.Question.ToBitmap();

            // Save is hidden when there is no first file or it is missing. The other buttons shift
            // right by half of Save's width, for example 146 / 2 = 73 pixels, so the row stays
            // centered.
            if (Program.global_config.file_list.Count == 0 
              || !System.IO.File.Exists(Program.global_config.file_list[0].filename)) {
                // Can't save the document because it's already been processed or it doesn't exist.
                // Move the buttons in so that they remain centered.
                int move_in_amt = this.SaveDocButton.Width / 2;
                this.AddToButton.Left += move_in_amt;
                this.CreateButton.Left += move_in_amt;
                this.MyCancelButton.Left += move_in_amt;
                this.SaveDocButton.Visible = false;
            }

            // add list items into the list view
            Text = Program.APP_TITLE;
            DateTime created_on_utc;
            for (int i=0; i < active_msg_node_list.Count; ++i) {
                XmlNode xn = active_msg_node_list[i];
                string created_on_utc_str = XmlDoc.GetElementText(xn, "CreatedOnUtc");
                // Nodes without a parsable CreatedOnUtc are skipped, so the list can show fewer
                // rows than the nodes passed in.
                if (!string.IsNullOrEmpty(created_on_utc_str) && DateTime.TryParse(created_on_utc_str, out created_on_utc)) {
                    string[] sa = {
                        created_on_utc.ToLocalTime().ToString(),
                        XmlDoc.GetElementText(xn, "Name")
                    };
                    ListViewItem lvi = new ListViewItem(sa);
                    // The Id kept here is what MyOKButton_Click reads back as add_to_id.
                    lvi.Tag = XmlDoc.GetElementText(xn, "Id");
                    MessageListView.Items.Add(lvi);
                }
            }
        }

        /// <summary>
        /// The picture box lets go of the image before the bitmap is disposed, so it never paints a
        /// disposed bitmap.
        /// </summary>
        private void ActiveMessageDialog_FormClosing(object sender, FormClosingEventArgs e) {
            // clear out the icon
            this.icon_pb.Image = null;

            if (bm != null) {
                bm.Dispose();
                bm = null;
            }
        }

        private void MessageListView_DoubleClick(object sender, EventArgs e) {
            if (MessageListView.SelectedItems.Count > 0) {
                // act as if AddMsg was chosen
                MyOKButton_Click(null, null);
            }
        }

        private void MyOKButton_Click(object sender, EventArgs e) {
            string error_text = null;

            // Reads the first selected row, so a row must be selected before this runs.
            this.add_to_id = (string)(MessageListView.SelectedItems[0].Tag);

            // Set status, set hourglass, disable controls
            Cursor.Current = Cursors.WaitCursor;
            // Disabling the form and pumping messages lets the wait cursor and disabled state
            // paint before the blocking server call.
            this.Enabled = false;
            Application.DoEvents();

            try {
                HTTP_TAGLIST taglist;
                XmlDocument response_doc = null;
                HttpWebRequest http_request = null;
                // Keeps trying the last used server URL and clears it after each failed call. The
                // loop ends when a response arrives or no valid last URL remains.
                for (;;) {
                    taglist = new HTTP_TAGLIST(Program.global_config, "DocProc", "ImgStatus");

                    // the ID of the message we want status on
                    taglist.AddTag("Id", this.add_to_id);

                    string server_url = Program.global_config.get_valid_LastUsedServerUrl();
                    if (server_url == null) {
                        break;
                    }

                    response_doc = taglist.end_function_call_server(ref http_request, server_url, 8);
                    if (response_doc != null)
                        break;

                    // Failed to contact Last Successful Server URL, 
                    //  Null it out and try again
                    Program.global_config.LastUsedServerUrl = null;
                }

                // Falls back to the configured ServerUrl when no last used URL produced a
                // response.
                if (response_doc == null) {
                    response_doc = taglist.end_function_call_server(ref http_request, Program.global_config.ServerUrl, 0);
                }

                // A response whose status check fails is treated as an error, with the message
                // taken from the taglist.
                if (response_doc == null || !taglist.get_status(response_doc, "DocProcResponse/ImgStatusResponse")) {
                    error_text = taglist.last_error_str;
                }
            }
            catch (Exception ex) {
                error_text = ex.Message;
            }

            // Remove status text, remove hourglass, enabled controls
            Cursor.Current = Cursors.Default;

            if (error_text != null) {
                Program.show_error(this, $"Unable to add to this message.\r\n\r\n{error_text}");
            }
            else {
                // Setting DialogResult closes the modal dialog; on error it stays open so the user
                // can choose again.
                DialogResult = DialogResult.OK;
            }

            // Re-enabled on both paths so that after an error the user can retry, cancel or create
            // a new message.
            this.Enabled = true;
            return;
        }

        private void MyCancelButton_Click(object sender, EventArgs e) {
            DialogResult = DialogResult.Cancel;
        }

        private void SaveDocButton_Click(object sender, EventArgs e) {
            Program.save_doc(this, Program.global_config);
        }

        private void MessageListView_SelectedIndexChanged(object sender, EventArgs e) {
            this.AddToButton.Enabled = (MessageListView.SelectedItems.Count > 0);
        }

        private void CreateButton_Click(object sender, EventArgs e) {
            // return whithout an ID
            this.add_to_id = null;
            DialogResult = DialogResult.OK;
        }

        private void ActiveMessageDialog_Shown(object sender, EventArgs e) {
            // 'this' dialog doesn't always come to the front so try 
            // restoring the TopMost bit and try show the dialog again 
            TopMost = false;
            Program.SetForegroundWindow(this.Handle);
        }
    }
}
