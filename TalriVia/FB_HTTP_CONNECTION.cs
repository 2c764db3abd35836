/*
 * Abstract server side of one HTTP connection: endpoint addresses and ports, the response status
 * and keep-alive flag, the raw network stream with a text writer, and the async socket beneath.
 * Subclasses supply response header building, the send overloads and the connection check.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TalriVia {
public abstract class FB_HTTP_CONNECTION {
	
    public int    local_port           = 0;
    public int    remote_port          = 0;
    public int    status_code          = 0;
    public string local_address        = String.Empty;
    public string remote_address       = String.Empty;

    public bool   keep_alive           = true;

    public StreamWriter    output_stream;
    public Stream          network_stream;

    public FB_ASYNC_SOCKET AsyncSocket;

    public abstract string make_response_headers (int status_code, string moreHeaders, int contentLength);

    /// <summary>
    /// This overload takes the status text explicitly, while the one above takes only the status
    /// code.
    /// </summary>
    public abstract string make_response_headers (int status_code, string status_str, string moreHeaders, int contentLength);

    public abstract void send (char[] data_chars, int offset, int length);

    public abstract void send (byte[] data_bytes, int offset, int length);

    public abstract void send (byte[] data_bytes);

    public abstract void send (string data_str);

    public abstract bool check_connected ();

    public abstract void close_after_taking_over_http_connection ();

} // class FB_HTTP_CONNECTION
	
} // namespace
