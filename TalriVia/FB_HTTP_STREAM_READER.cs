/*
 * Reads HTTP input through one BinaryReader: exact-length byte blocks for bodies, and CR-stripped
 * text lines for the request line and headers.
 */
using System;
using System.Text;
using System.IO;

namespace TalriVia {

public class FB_HTTP_STREAM_READER : MarshalByRefObject {

    public BinaryReader BinaryInput;

    private const int max_line_length = 256;
    private StringBuilder read_line_sb = new StringBuilder(max_line_length);

    private FB_ACTIVE_READ_TIMEOUT art;
    
    public FB_HTTP_STREAM_READER (Stream iStream) {
        BinaryInput = new BinaryReader(iStream);
    } // constructor

    /// <summary>
    /// Loops until count bytes fill the array, each Read asking only for what is still missing; a
    /// fresh timeout object is fed every chunk size and its exception is thrown when it reports
    /// true. A count of zero returns an empty array at once.
    /// </summary>
    public byte[] read(int count) {

        byte[] rc = new byte[count];
        art = new FB_ACTIVE_READ_TIMEOUT();
        
        int offset = 0;
        while(true) {

            int num_read = BinaryInput.Read(rc, offset, count);

            if ((count -= num_read) <= 0)
                return rc;

            if (art.timeout(num_read))
                throw FB_ACTIVE_READ_TIMEOUT.get_read_timeout_exception();

            offset += num_read;

        } // while
    } // read(count)
	
    /// <summary>
    /// Drops every CR, stops at LF without returning it, and throws when a 257th character arrives;
    /// the builder is shared, so calls must not overlap.
    /// </summary>
    public string read_line () {

        read_line_sb.Length = 0;

        while (true) {

            char c = BinaryInput.ReadChar();
            
            if (c == '\r')
                continue;
            
            if (c == '\n')
                break;
            
            if (read_line_sb.Length >= max_line_length)
                throw new IOException("HTTP line longer than " + max_line_length + " characters");

            read_line_sb.Append(c);

        } // while

        return read_line_sb.ToString();
    } // readLine
	
} // class FB_HTTP_STREAM_READER


} // namespace
