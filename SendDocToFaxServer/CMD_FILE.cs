using System.Collections.Generic;
using System.Xml;

namespace TalriVia {
    /// <summary>
    /// Wraps the root element of an XML command file; every query below runs against doc_node, so
    /// it is set before any other member is used.
    /// </summary>
    class CMD_FILE {

        public XmlNode doc_node; //The current doc_node node which contains the SendDoc information

        public CMD_FILE(string file_name)
        {
            //Use given XML command file to open initialize doc_node
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file_name);
                doc_node = doc.DocumentElement;
            }
            catch (System.Exception e)
            {
                // Any load or parse failure becomes one exception naming the file, so the caller
                // sees the path along with the XML error.
                throw new System.Exception("Unable to load command file: " + file_name + "\r\n\r\n" + e.Message);
            }

            //Append cover text to doc_node if CoverTextFile is set
            string cover_text_file = XmlDoc.GetElementText(doc_node, "CoverTextFile");
            if (!string.IsNullOrEmpty(cover_text_file))
            {
                try
                {
                    string cover_text = null;

                    //Read cover text file contents
                    using (System.IO.StreamReader stream_reader = new System.IO.StreamReader(cover_text_file))
                        cover_text = stream_reader.ReadToEnd();

                    //Append text to current doc_node node
                    if (!string.IsNullOrEmpty(cover_text))
                    {
                        XmlNode node = doc_node.SelectSingleNode("CoverText");
                        // Text from CoverTextFile is appended after any inline CoverText rather
                        // than replacing it.
                        if (node != null) node.InnerText += cover_text;
                        else XmlDoc.SetElementText(doc_node, "CoverText", cover_text);
                    }
                }
                catch (System.Exception e) { throw new System.Exception("Unable to process CoverTextFile: " + cover_text_file + "\r\n\r\n" + e.Message); }
            } //if cover_text_file
        } //CMD_FILE

        /// <summary>
        /// True if any Attachment holds a Message child, meaning the command file sets where the
        /// message file falls in the list.
        /// </summary>
        public bool message_file_placement_is_expected() {
            foreach (XmlNode attachment_node in doc_node.SelectNodes("Attachment")) {
                if (attachment_node.SelectSingleNode("Message") != null) return true;
            }

            return false;
        } //message_file_placement_is_expected

        /// <summary>
        /// Counts only real attachments; an Attachment that marks the message file's position is
        /// skipped.
        /// </summary>
        public int get_Attachment_count() {
            int attachment_count = 0;
            foreach (XmlNode attachment_node in doc_node.SelectNodes("Attachment")) {
                if (attachment_node.SelectSingleNode("Message") == null) ++attachment_count;
            }

            return attachment_count;
        } //get_Attachment_count

        public void set_final_file_list_order(SND_DOC_CONFIG config) {
            //Rebuild config.file_list based on the file order found in cmd_file.doc_node
            List<FILE> file_list = new List<FILE>();

            // With no Message marker, the existing config entries keep their place ahead of the
            // listed attachments; with a marker, they are dropped and only the message file is
            // re-added at that slot.
            if (!this.message_file_placement_is_expected()) file_list.AddRange(config.file_list); //Message file is not expected, include it by default.

            foreach (XmlNode attachment_node in this.doc_node.SelectNodes("Attachment")) {
                if (attachment_node.SelectSingleNode("Message") != null) {
                    //Retrieve the message file info from config
                    file_list.Add(config.get_file_list_message_file());
                }
                else
                    //Add the file with optional display name
                    file_list.Add(new FILE(XmlDoc.GetElementText(attachment_node, "File"), XmlDoc.GetElementText(attachment_node, "DisplayName")));
            }

            // Replaces the list wholesale, so a second call rebuilds it from the already rebuilt
            // list.
            config.file_list = file_list;
        } //set_final_file_list_order

        //Properties

        public bool DeleteCmdFile {
            get {
                // Either element name is accepted; the first one that parses true wins, and a
                // missing or unparsable value counts as false.
                string[] setting = { "DeleteCmdFile", "DeleteCommandFile" };
                foreach (string name in setting) {
                    if (Program.parse_bool(XmlDoc.GetElementText(doc_node, name), false)) return true;
                }

                return false;
            }
        }

    } //class CMD_FILE
} //namespace TalriVia
