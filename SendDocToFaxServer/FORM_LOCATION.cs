/*
 * Saves a form's position as an "X=..,Y=.." string and later restores it, clamped into the working
 * area. The value "default", in any case, means no saved position: get_location_config returns
 * null and restore_previous_location leaves the form where it is.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia {
    class FORM_LOCATION {
        public static string get_location_config(Form form, string window_config) {
            if (window_config != null && window_config.Equals("default", System.StringComparison.OrdinalIgnoreCase)) return null;

            return string.Format("X={0},Y={1}", form.Location.X, form.Location.Y);
        }

        public static void restore_previous_location(Form form, string window_config) {
            Point location = form.Location;

            if (window_config != null && !window_config.Equals("default", System.StringComparison.OrdinalIgnoreCase)) {
                // A pair without exactly one '=' is ignored, and a number that fails to parse is
                // caught, leaving that coordinate unchanged.
                foreach (string nvp_string in window_config.Split(',')) {
                    string[] nvp_array = nvp_string.Split(new char[] { '=' });
                    if (nvp_array.Length == 2) {
                        try {
                            switch (nvp_array[0]) {
                                case "X":
                                    location.X = int.Parse(nvp_array[1]);
                                    // Example: X=1800 with a 300-wide form on a 1920-wide working
                                    // area gives 2100 > 1920, so X becomes 1620; a negative result
                                    // becomes 0.
                                    if (location.X + form.Width > SystemInformation.WorkingArea.Width) {
                                        Rectangle screen_rect = SystemInformation.WorkingArea;
                                        location.X = screen_rect.Width - form.Width;
                                    }
                                    if (location.X < 0) location.X = 0;
                                    break;
                                case "Y":
                                    location.Y = int.Parse(nvp_array[1]);
                                    if (location.Y + form.Height > SystemInformation.WorkingArea.Height) {
                                        location.Y = SystemInformation.WorkingArea.Height - form.Height;
                                    }
                                    if (location.Y < 0) location.Y = 0;
                                    break;
                            } //switch
                        }
                        catch { }
                    } //if value pair has two parts
                } //foreach NVP
            } //if window_config

            // StartPosition is set to Manual only when the location changed; otherwise the form's
            // start setting would place it and override the assigned Location.
            if (location != form.Location) {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = location;
            }
        } //restore_previous_location
    } //class FORM_LOCATION
} //namespace TalriVia
