using System.Text;
using System.IO;

namespace TalriVia {
public class FB_PROPERTIES_WRITER {

    private static char[] HEX = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

    public static string escape_key(string s) {

        StringBuilder b = new StringBuilder();

        bool isFirst = true;
        foreach (char c in s) {
            if (isFirst) {
                isFirst = false;
                if (c == '!' || c == '#') {
                    b.Append('\\');
                } // if
            } // if

            switch (c) {
                case '\t':
                    b.Append('\\').Append('t');
                    continue;
                case '\n':
                    b.Append('\\').Append('n');
                    continue;
                case '\f':
                    b.Append('\\').Append('f');
                    continue;
                case '\r':
                    b.Append('\\').Append('r');
                    continue;
                case ' ':
                case ':':
                case '=':
                case '\\':

                    b.Append('\\').Append(c);
                    continue;
            } // switch c

            // Codes 32 through 126 are printable ASCII and pass through unchanged.
            if (c > 31 && c < 127) {
                b.Append(c);
            } // if
            else {

                b.Append('\\').Append('u');
                b.Append(HEX[(c >> 12) & 0xF]);
                b.Append(HEX[(c >>  8) & 0xF]);
                b.Append(HEX[(c >>  4) & 0xF]);
                b.Append(HEX[ c        & 0xF]);

            } // else
        } // for

        return b.ToString();
    } // escape_key

    /// <summary>
    /// Only the first character gets the leading space or tab escape, so "  x" becomes "\  x"; '=',
    /// ':' and later spaces stay literal, since a value runs to the end of its line.
    /// </summary>
    public static string escape_value(string s) {

        StringBuilder b = new StringBuilder();

        bool isFirst = true;
        foreach (char c in s) {
            if (isFirst) {
                isFirst = false;
                if (c == ' ') {
                    b.Append('\\').Append(c);
                    continue;
                } // if

                if (c == '\t' ) {
                    b.Append('\\').Append('t');
                    continue;
                } // if
            } // if

            switch (c) {
                case '\t':
                    b.Append('\t');
                    continue;
                case '\n':
                    b.Append('\\').Append('n');
                    continue;
                case '\f':
                    b.Append('\\').Append('f');
                    continue;
                case '\r':
                    b.Append('\\').Append('r');
                    continue;
                case '\\':
                    b.Append('\\').Append(c);
                    continue;
            } // switch c

            if (c > 31 && c < 127) {
                b.Append(c);
            } // if
            else {

                b.Append('\\').Append('u');
                b.Append(HEX[(c >> 12) & 0xF]);
                b.Append(HEX[(c >>  8) & 0xF]);
                b.Append(HEX[(c >>  4) & 0xF]);
                b.Append(HEX[ c        & 0xF]);

            } // else
        } // for

        return b.ToString();
    } // escape_value

    /// <summary>
    /// A null value writes the key and "=" with nothing after; the key must not be null, since
    /// escape_key enumerates it.
    /// </summary>
    public static void write (TextWriter writer, string key, string value) {

        writer.WriteLine(escape_key(key) + "=" + (value == null ? "" : escape_value(value)));

    } // write

} // class FB_PROPERTIES_WRITER

} // namespace TalriVia
