using System;

namespace TalriVia
{
    class FILE
    {
        public String filename;
        public String title_or_original_filename;
        public Boolean message_file;

        /// <summary>
        /// Leaves message_file false and takes the title from the path.
        /// </summary>
        public FILE(String filename) : this(filename, null)
        {
            //calls the other constructor
        }
        /// <summary>
        /// Still passes a null title, so the title falls back to the path's file name before
        /// message_file is set.
        /// </summary>
        public FILE(String filename, Boolean message_file) : this(filename, null)
        {
            this.message_file = message_file;
        }
        public FILE(String filename, String title_or_original_filename)
        {
            this.filename = filename;
            // A null or empty title becomes the last path segment, e.g. "C:\docs\a.pdf" gives
            // "a.pdf".
            this.title_or_original_filename = (String.IsNullOrEmpty(title_or_original_filename) ? 
                System.IO.Path.GetFileName(filename) 
                : title_or_original_filename);
        }

    }
}
