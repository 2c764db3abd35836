/*
 * Holds one parsed HTTP request: the request line and its pieces, the verb as text and as a flag
 * value, path and query, body length, a few headers copied into fields, and the header list with
 * lookups by known index or by name.
 */
using System;
using System.Collections.Generic;

namespace TalriVia {

public abstract class FB_HTTP_REQUEST {

    public FB_HTTP_CONNECTION      http_connection;
    public FB_HTTP_STREAM_READER   input_stream;

    public bool dispatched_module_took_over_http_connection = false;

    public string query_string = null;
    public string uri_path     = null;
    public string request_line;
    public string http_verb_name;

    /// <summary>
    /// Each verb is its own bit, so values combine into masks, e.g. GET | POST is 0x3.
    /// </summary>
    [Flags]
    public enum HTTP_VERB : uint { GET = 0x1, POST = 0x2, OPTIONS = 0x4, PUT = 0x8, DELETE = 0x10, HEAD = 0x20 };
    public HTTP_VERB http_verb;
    
    public string raw_url;
    public string http_version;

    public int content_length = 0;

    public string header_authorization = null;
    public string header_connection    = null;
    public string header_origin        = null;
    public string header_x_rcon        = null;
    public int    header_x_rzone       = 0;

    public abstract string get_known_header_value (int known_index);

    public abstract string get_unknown_header_value (string name);

    public abstract string get_any_header_value (string name);
    
    public List<string> header_pairs;
    public List<int>    header_indexes;
	
} // class FB_HTTP_REQUEST

} // namespace
