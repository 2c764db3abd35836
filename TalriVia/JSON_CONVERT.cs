/*
 * Converts documents between JSON and XML by parsing the input into a tree of OBJ entries and then
 * writing that tree as JSON, as XML, or through a caller-supplied delegate. The public convert
 * resets the error state and the character ring buffer and picks a reader. It then hands off to
 * the private convert, which parses with convert_json or convert_xml and writes with
 * convert_meta_to_json, convert_meta_to_xml or the delegate. JSON parsing pulls characters one at
 * a time through read_json_input_char, which supplies the offset and recent text that
 * set_last_error adds to messages. The reader, counters and error fields are instance state that
 * each convert call resets, so concurrent calls on one instance would share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace TalriVia
{
	/// A class for converting between xml and json datatypes. This class is built to avoid
	/// the overhead and limitations of using the JSON CONVERT used by the .NET framework, along
	/// with the instatiating of an array of datatype objects before being stored to json.
	/// A Reader and a Writer may instatiate this class and call the "convert" function, which will
	/// be defined by user input.
	public class JSON_CONVERT
	{
		/// <summary>
		/// Selects input and output formats. Only Json and Xml are parsed as input, and any other
		/// input type fails with a 'not supported' error. On output, anything other than Json or
		/// Xml, when no output_xml_writer is given, goes to the external_cvt delegate.
		/// </summary>
		public enum TYPE
		{
			Json,
			Xml,
			External,

			Unknown
		}

		/// <summary>
		/// Gathers the options for one conversion and is passed by ref, so both convert overloads
		/// read the same instance. On input, input_type Json wins; otherwise a non-null
		/// input_xml_node is read before input_type Xml is considered. On output, output_type Json
		/// wins; otherwise a non-null output_xml_writer is used before output_type Xml.
		/// </summary>
		public struct CONVERT_PARAMS
		{
			public TYPE input_type;
			public XmlNode input_xml_node;
			public Stream input_stream;
			public Encoding input_stream_encoding;

			/// not used if input_stream is set
			public StreamReader input_stream_reader;

			/// <summary>
			/// Called with the parsed entry list and a writer over output_stream; the writer is
			/// flushed after the delegate returns, and output_stream is left open.
			/// </summary>
			public delegate void EXTERNAL_CVT(LinkedList<OBJ> obj_list, StreamWriter sw);

			public TYPE output_type;

			/// If not null, convert_meta_to_xml() will handle the output rather than
			/// convert_meta_to_json(). Caller should flush() or close() output when
			/// process is complete.
			public XmlWriter output_xml_writer;

			public Stream output_stream;
			public Encoding output_stream_encoding;

			/// json: 0 no indentation; e.g. [1,2,{"a":["hello",0,{"b":["xx","yy"]}]}]
			public int indent_spaces;

			/// <summary>
			/// When false, a "?xml" entry parsed from an XML declaration is left out of JSON
			/// output.
			/// </summary>
			public bool json_include_xml_declaration;

			/// used when writing doesn't include "xml:space"=preserve' when it otherwise should
			public bool xml_space_preserve_attr_as_needed;

			/// <summary>
			/// Read only by the indented XML path, where characters from space upward are written
			/// without entity escaping; control characters still become character references.
			/// </summary>
			public bool xml_unescape_for_readability;

			/// <summary>
			/// When true, any JSON parse failure, not only running out of input, still lets output
			/// go ahead with whatever was parsed; last_error_str stays set.
			/// </summary>
			public bool no_error_for_unexpected_end_of_input;

			public EXTERNAL_CVT external_cvt;
		}

		/// <summary>
		/// One entry of the intermediate tree, whose name marks its role. An '@' prefix is an
		/// attribute, "#text" is element text and "?xml" is the declaration, while both writers
		/// skip a null name. An entry carries a scalar value, a child_list of members, or a
		/// value_list of repeated entries that output treats as an array.
		/// </summary>
		public class OBJ
		{
			/// <summary>
			/// Tells set_value how to treat its text. TestForJsonLiteral maps null and undefined to
			/// a null value, WasQuoted keeps empty or all-whitespace text as "", and Default turns
			/// such text into null.
			/// </summary>
			public enum VALUE_STYLE { Default, TestForJsonLiteral, WasQuoted }

			/// <summary>
			/// Bit flags. EmptyArray marks both an empty JSON array and a quoted empty string; XML
			/// output omits such an entry only when its value is null. UnexpectedEOF marks the
			/// entry at which truncated input stopped.
			/// </summary>
			[Flags]
			public enum MODE
			{
				EmptyArray = 1 << 0,
				UnexpectedEOF = 1 << 1,
				EmptyQuotes = 1 << 2
			}

			public string name;
			public string value;
			public LinkedList<OBJ> value_list;
			public LinkedList<OBJ> child_list;
			public MODE mode;
			/// <summary>
			/// Each OBJ owns the LinkedListNode that places it in a list, so an entry sits in only
			/// one list at a time. duplicate builds a new OBJ when the same data must appear in a
			/// second list.
			/// </summary>
			public LinkedListNode<OBJ> node;

			/// <summary>
			/// child_list always starts non-null and empty, which the writers rely on when they
			/// test its Count; value_list stays null until an array is built.
			/// </summary>
			internal OBJ()
			{
				node = new LinkedListNode<OBJ>(this);
				child_list = new LinkedList<OBJ>();
			}

			/// <summary>
			/// Any character other than tab, CR, LF or space keeps new_value unchanged, surrounding
			/// whitespace included, so " 5 " is stored as " 5 ". Text of only those characters,
			/// such as "  ", becomes "" with EmptyArray set when WasQuoted, and null otherwise.
			/// </summary>
			internal void set_value(string new_value, VALUE_STYLE v_style = VALUE_STYLE.Default)
			{
				if( v_style == VALUE_STYLE.TestForJsonLiteral )
				{
					if( new_value == "null" ||
						new_value == "undefined" )
					{
						value = null;
						return;
					}
				}

				for( int i = 0, ilen = new_value.Length; i < ilen; ++i )
				{
					char c = new_value[i];
					switch( c )
					{
						case '\t': continue;
						case '\n': continue;
						case '\r': continue;
						case ' ': continue;
						default:
							value = new_value;
							return;
					}
				}

				if( v_style == VALUE_STYLE.WasQuoted )
				{
					value = string.Empty;
					mode |= MODE.EmptyArray;
				}
				else
				{
					value = null;
				}
			}

			/// <summary>
			/// Copies name and value but shares the same value_list and child_list instances rather
			/// than copying them; mode is not carried over. Used when a repeated XML element turns
			/// its first entry into an array head.
			/// </summary>
			internal OBJ duplicate()
			{
				OBJ dup = new OBJ();
				dup.name = name;
				dup.value = value;
				dup.value_list = value_list;
				dup.child_list = child_list;
				return dup;
			}

		}

		/// <summary>
		/// Name of the wrapper element that convert_meta_to_xml adds around several top-level
		/// entries, and that convert_meta_to_json strips again when it heads the list.
		/// </summary>
		public const string ADDED_XML_DOC_NODE = "AddedXmlDocNode";

		/// global error
		public string last_error_str;
		/// <summary>
		/// Set together with last_error_str when set_last_error records the end-of-input message.
		/// </summary>
		public bool last_error_is_unexpected_end_of_input;
		/// <summary>
		/// Holds the exception only when its message became last_error_str, that is, when no
		/// earlier error was recorded in this call.
		/// </summary>
		public Exception exception;

		/// <summary>
		/// Reader that read_json_input_char pulls from; the private convert sets it on each call.
		/// </summary>
		private StreamReader sr;
		/// <summary>
		/// Count of characters read so far; reset to 0 before output so that later errors get no
		/// offset.
		/// </summary>
		private int char_count;
		/// <summary>
		/// Most recent characters read, quoted in error messages.
		/// </summary>
		private CIRCULAR_BUFFER last_chars;

		/// <summary>
		/// Returns true on success, or false with last_error_str set. A non-null input_stream is
		/// wrapped in a NoCloseStreamReader with input_stream_encoding, so disposing the reader
		/// leaves the caller's stream open; otherwise input_stream_reader is used as given.
		/// </summary>
		public bool convert(ref CONVERT_PARAMS convert_params)
		{
			/// init
			char_count = 0;
			// 160 fits the byte parameter of CIRCULAR_BUFFER.
			last_chars = new CIRCULAR_BUFFER(160);
			last_error_str = null;
			last_error_is_unexpected_end_of_input = false;
			exception = null;

			try
			{
				if( convert_params.input_stream != null )
				{
					using( NoCloseStreamReader input_stream_reader = new NoCloseStreamReader(convert_params.input_stream,
						convert_params.input_stream_encoding) )
					{
						return convert(input_stream_reader, ref convert_params);
					}
				}
				else
				{
					return convert(convert_params.input_stream_reader, ref convert_params);
				}
			}
			catch( System.Exception ex )
			{
				// Only the first error is recorded, and the exception is kept only when its
				// message was the one recorded.
				if( set_last_error(ex.Message) )
				{
					exception = ex;
				}
			}

			return false;
		}

		/// <summary>
		/// Runs two phases: parse the input into obj_list, then write obj_list in the requested
		/// format. Errors set last_error_str and return false; exceptions are caught and recorded
		/// the same way.
		/// </summary>
		private bool convert(StreamReader input_stream_reader, ref CONVERT_PARAMS convert_params)
		{
			try
			{
				LinkedList<OBJ> obj_list = new LinkedList<OBJ>();

				/// convert the input to meta format
				sr = input_stream_reader;
				{
					if( convert_params.input_type == TYPE.Json )
					{
						int c;
						do
						{
							// Everything before the first '{' is discarded, so convert_json always
							// starts inside an object. For [{"a":1}] the leading '[' is dropped,
							// and parsing stops after the first object's closing brace.
							if( (c = read_json_input_char()) < 0 )
							{
								set_last_error("Unrecognized format");
								return false;
							}
						} while( c != '{' );

						// convert_json returns false on a parse error or on truncated input; with
						// no_error_for_unexpected_end_of_input set, either case goes on to output
						// with the partial tree.
						if( !convert_json(null, obj_list) &&
							!convert_params.no_error_for_unexpected_end_of_input )
						{
							return false;
						}
					}
					else if( convert_params.input_xml_node != null )
					{
						// Read moves the node reader onto its first node before convert_xml
						// starts.
						using( XmlReader xml_reader = new XmlNodeReader(convert_params.input_xml_node) )
						{
							xml_reader.Read();
							if( !convert_xml(obj_list, xml_reader) )
							{
								return false;
							}
						}
					}
					else if( convert_params.input_type == TYPE.Xml )
					{
						XmlReaderSettings xml_reader_settings = new XmlReaderSettings();
						// Reads the StreamReader's BaseStream directly, so XmlReader detects the
						// encoding itself and input_stream_encoding plays no part. CheckCharacters
						// false accepts characters that XML would otherwise reject.
						xml_reader_settings.CheckCharacters = false;
						using( XmlReader xml_reader =
							XmlReader.Create(input_stream_reader.BaseStream, xml_reader_settings) )
						{
							xml_reader.Read();
							if( !convert_xml(obj_list, xml_reader) )
							{
								return false;
							}
						}
					}
					else
					{
						set_last_error("Input of " + convert_params.input_type.ToString() + " not supported");
						return false;
					}
				}
				// Resetting here means errors raised while writing get no ', at offset' suffix,
				// since set_last_error adds it only when char_count is above zero.
				char_count = 0;

				/// convert the meta format to output
				if( convert_params.output_type == TYPE.Json )
				{
					using( NoCloseStreamWriter output_stream_writer = new NoCloseStreamWriter(convert_params.output_stream,
							convert_params.output_stream_encoding) )
					{
						// An indent of 0 selects FMT_LEAN, which writes no whitespace, and any
						// other value selects FMT_INDENTED. indent_spaces is also the starting
						// indent, so top-level members sit one step in.
						convert_meta_to_json(obj_list, output_stream_writer,
							convert_params.indent_spaces == 0 ?
								(JsonFormatter) new FMT_LEAN(output_stream_writer) :
								new FMT_INDENTED(output_stream_writer, convert_params.indent_spaces),
							true, convert_params.indent_spaces,
							convert_params.json_include_xml_declaration, false);
						// The explicit Flush writes out the buffered text before the writer is
						// disposed.
						output_stream_writer.Flush();
					}
				}
				else if( convert_params.output_xml_writer != null )
				{
					// A caller-supplied XmlWriter gets unindented output and is flushed but not
					// closed.
					convert_meta_to_xml(obj_list, convert_params.output_xml_writer, false, ref convert_params);
					convert_params.output_xml_writer.Flush();
				}
				else if( convert_params.output_type == TYPE.Xml )
				{
					XmlWriterSettings xml_writer_settings = new XmlWriterSettings();
					xml_writer_settings.Encoding = convert_params.output_stream_encoding;
					xml_writer_settings.CheckCharacters = false;
					// XmlWriter never generates the declaration; a "?xml" entry, if present, is
					// written raw by convert_meta_to_xml.
					xml_writer_settings.OmitXmlDeclaration = true;
					xml_writer_settings.CloseOutput = false;

					// With no indent, elements stream straight to output_stream; otherwise the XML
					// is staged in memory and reformatted.
					if( convert_params.indent_spaces == 0 )
					{
						using( XmlWriter xml_writer = XmlWriter.Create(convert_params.output_stream, xml_writer_settings) )
						{
							convert_meta_to_xml(obj_list, xml_writer, false, ref convert_params);
							xml_writer.Flush();
						}
					}
					else
					{
						// we will output xml first and then reload it as a document to format the output
						using( MemoryStream pre_format_stream = new MemoryStream() )
						{
							using( XmlWriter xml_writer = XmlWriter.Create(pre_format_stream, xml_writer_settings) )
							{
								convert_meta_to_xml(obj_list, xml_writer, false, ref convert_params);
								xml_writer.Flush();
							}
							obj_list = null;
							xml_writer_settings = null;
							/// lose a reference to list and xml_writer_settings to reclaim memory
							long ms_length = pre_format_stream.Position;
							pre_format_stream.Position = 0;
							// Forced collections run only above 10 * 1024 * 1024 = 10,485,760
							// staged bytes: once after obj_list is released and once after the
							// document loads.
							if( ms_length > 1024 * 1024 * 10 )
							{
								GC.Collect();
							}
							XmlDocument xml_document = new XmlDocument();
							xml_document.Load(pre_format_stream);

							/// formatted output
							if( ms_length > 1024 * 1024 * 10 )
							{
								GC.Collect();
							}
							using( NoCloseStreamWriter output_stream_writer = new NoCloseStreamWriter(convert_params.output_stream,
								convert_params.output_stream_encoding) )
							{
								// FormatXmlNode starts at depth 0 and writes CRLF line ends with
								// its own escaping, not XmlWriter's.
								FormatXmlNode(xml_document, output_stream_writer,
									0, convert_params.indent_spaces,
									convert_params.xml_unescape_for_readability);
								output_stream_writer.Flush();
							}
						}
					}

				}
				else // means external parser
				{
					// Any output_type other than Json or Xml, Unknown included, reaches this
					// branch when no output_xml_writer is given.
					if( convert_params.external_cvt == null )
					{
						set_last_error("Missing external converter callout");
						return false;
					}

					using( NoCloseStreamWriter output_stream_writer = new NoCloseStreamWriter(convert_params.output_stream,
							convert_params.output_stream_encoding) )
					{
						convert_params.external_cvt(obj_list, output_stream_writer);
						output_stream_writer.Flush();
					}
				}
				return true;
			}
			catch( System.Exception ex )
			{
				if( set_last_error(ex.Message) )
				{
					exception = ex;
				}
			}

			return false;
		}

		/// <summary>
		/// Passes false to the base Dispose so the wrapped stream is not closed when the reader
		/// leaves its using block.
		/// </summary>
		public class NoCloseStreamReader : StreamReader
		{
			public NoCloseStreamReader(Stream stream, Encoding encoding) : base(stream, encoding)
			{
			}

			protected override void Dispose(bool disposeManaged)
			{
				base.Dispose(false);
			}
		}

		/// <summary>
		/// As with NoCloseStreamReader, the base Dispose gets false so the caller's stream stays
		/// open; the callers flush explicitly before disposing.
		/// </summary>
		public class NoCloseStreamWriter : StreamWriter
		{
			public NoCloseStreamWriter(Stream stream, Encoding encoding) : base(stream, encoding)
			{
			}

			protected override void Dispose(bool disposeManaged)
			{
				base.Dispose(false);
			}
		}

		/// <summary>
		/// Layout hooks for convert_meta_to_json, which writes names and values itself and calls
		/// these for brackets, separators and whitespace. indent_size is the column of the current
		/// list's members, and add_indent gives the column for a nested list.
		/// </summary>
		private abstract class JsonFormatter
		{
			protected StreamWriter sw;

			public JsonFormatter(StreamWriter sw)
			{
				this.sw = sw;
			}

			public abstract void begin_object(int indent_size);
			public abstract void end_object(int indent_size);
			public abstract void begin_array(int indent_size);
			public abstract void end_array(int indent_size);
			public abstract void next(int indent_size);
			public abstract void colon(int indent_size);
			public abstract void indent(int indent_size);
			public abstract int add_indent(int indent_size);
		}

		/// <summary>
		/// Puts each member on its own line. For indent_amount 2 and {"a":{"b":"x"}}: '{', newline
		/// and 2 spaces, "a": , '{', newline and 4 spaces, "b": "x". end_object(4) then indents to
		/// 2 for the inner '}', and end_object(2) indents to 0 for the outer one.
		/// </summary>
		private class FMT_INDENTED : JsonFormatter
		{
			public int indent_amount;

			public FMT_INDENTED(StreamWriter sw, int indent_amount) : base(sw)
			{
				this.indent_amount = indent_amount;
			}

			public override void begin_object(int indent_size)
			{
				sw.Write('{');
			}

			public override void end_object(int indent_size)
			{
				indent(indent_size - indent_amount);
				sw.Write('}');
			}

			public override void begin_array(int indent_size)
			{
				sw.Write('[');
			}

			/// <summary>
			/// Closes at indent_size, the member column of the list holding the array, because its
			/// elements were written one step deeper.
			/// </summary>
			public override void end_array(int indent_size)
			{
				indent(indent_size);
				sw.Write(']');
			}

			public override void next(int indent_size)
			{
				sw.Write(',');
			}

			public override void colon(int indent_size)
			{
				sw.Write(": ");
			}

			public override void indent(int indent_size)
			{
				sw.WriteLine();
				sw.Write(new string(' ', indent_size));
			}

			public override int add_indent(int indent_size)
			{
				return indent_size + indent_amount;
			}
		}

		/// <summary>
		/// Writes only punctuation; add_indent returns 0, so every level passes 0 and indent writes
		/// nothing.
		/// </summary>
		private class FMT_LEAN : JsonFormatter
		{
			public FMT_LEAN(StreamWriter sw) : base(sw)
			{
			}

			public override void begin_object(int indent_size)
			{
				sw.Write('{');
			}

			public override void end_object(int indent_size)
			{
				sw.Write('}');
			}

			public override void begin_array(int indent_size)
			{
				sw.Write('[');
			}

			public override void end_array(int indent_size)
			{
				sw.Write(']');
			}

			public override void next(int indent_size)
			{
				sw.Write(',');
			}

			public override void colon(int indent_size)
			{
				sw.Write(':');
			}

			public override void indent(int indent_size)
			{
			}

			public override int add_indent(int indent_size)
			{
				return 0;
			}
		}

		/// <summary>
		/// Writes '&lt;', the node name and each attribute, with its value escaped by
		/// emit_XmlNode_Value without trimming. Then writes '/&gt;' when close is set or '&gt;'
		/// otherwise, followed by CRLF when eol is set.
		/// </summary>
		private void emit_name_and_attributes(XmlNode n, StreamWriter sw, bool close, bool eol,
			bool xml_unescape_for_readability)
		{
			sw.Write('<');
			sw.Write(n.Name);
			if( n.Attributes.Count > 0 )
			{
				foreach( XmlAttribute attr in n.Attributes )
				{
					sw.Write(' ');
					sw.Write(attr.Name);
					sw.Write("=\"");
					emit_XmlNode_Value(sw, attr, false, xml_unescape_for_readability);
					sw.Write("\"");
				}
			}

			sw.Write(close ? "/>" : ">");
			if( eol )
			{
				sw.Write("\r\n");
			}
		}

		/// <summary>
		/// Writes each child of iNode at Depth spaces. An element whose only child is text goes on
		/// one line. Other elements open on their own line; the inner loop writes their children at
		/// Depth + indent_amount, and deeper elements go back to FormatXmlNode one step further in.
		/// With indent_amount 2, a root at 0 puts its children at 2 and grandchildren at 4. Node
		/// types missing from the switches, such as CDATA, are not written.
		/// </summary>
		private void FormatXmlNode(XmlNode iNode, StreamWriter sw, int Depth, int indent_amount, bool xml_unescape_for_readability)
		{
			string indent = new string(' ', Depth);
			foreach( XmlNode xn in iNode )
			{
				switch( xn.NodeType )
				{
					case XmlNodeType.Text:
						{
							sw.Write(indent);
							// The trimmed text gets CRLF unless the last character written was
							// '\n'; empty text returns '\0' and still gets the line end.
							if( emit_XmlNode_Value(sw, xn, true, xml_unescape_for_readability) != '\n' )
							{
								sw.Write("\r\n");
							}
							break;
						}
					case XmlNodeType.Element:
						{
							if( xn.HasChildNodes )
							{
								if( xn.ChildNodes.Count == 1 &&
									xn.FirstChild.NodeType == XmlNodeType.Text )
								{
									sw.Write(indent);
									emit_name_and_attributes(xn, sw,
										false, false, xml_unescape_for_readability);
									emit_XmlNode_Value(sw, xn.FirstChild, false, xml_unescape_for_readability);
									sw.Write("</");
									sw.Write(xn.Name);
									sw.Write(">\r\n");
								}
								else
								{
									sw.Write(indent);
									emit_name_and_attributes(xn, sw,
										false, true, xml_unescape_for_readability);

									// Depth is raised for this element's children and lowered at
									// the end so that later siblings keep the original column.
									Depth += indent_amount;
									string indent2 = new string(' ', Depth);
									foreach( XmlNode xn2 in xn )
									{
										if( xn2.HasChildNodes )
										{
											if( xn2.ChildNodes.Count == 1 &&
												xn2.FirstChild.NodeType == XmlNodeType.Text )
											{
												sw.Write(indent2);
												emit_name_and_attributes(xn2, sw,
													false, false, xml_unescape_for_readability);
												emit_XmlNode_Value(sw, xn2.FirstChild, false, xml_unescape_for_readability);
												sw.Write("</");
												sw.Write(xn2.Name);
												sw.Write(">\r\n");
											}
											else
											{
												sw.Write(indent2);
												emit_name_and_attributes(xn2, sw, false, true,
													xml_unescape_for_readability);

												FormatXmlNode(xn2, sw, Depth + indent_amount, indent_amount, xml_unescape_for_readability);

												sw.Write(indent2);
												sw.Write("</");
												sw.Write(xn2.Name);
												sw.Write(">\r\n");
											}
										}
										else
										{
											switch( xn2.NodeType )
											{
												case XmlNodeType.Text:
													sw.Write(indent2);
													if( emit_XmlNode_Value(sw, xn2, true, xml_unescape_for_readability) != '\n' )
													{
														sw.Write("\r\n");
													}
													break;
												case XmlNodeType.Comment:
													sw.Write(indent2);
													sw.Write("<!--");
													sw.Write(xn2.Value);
													sw.Write("-->\r\n");
													break;
												case XmlNodeType.Element:
													sw.Write(indent2);
													emit_name_and_attributes(xn2, sw,
														true/*close*/, true, xml_unescape_for_readability);
													break;
											}
										}
									}
									Depth -= indent_amount;
									sw.Write(indent);
									sw.Write("</");
									sw.Write(xn.Name);
									sw.Write(">\r\n");
								}
							}
							else
							{
								sw.Write(indent);
								emit_name_and_attributes(xn, sw,
									true/*close*/, true, xml_unescape_for_readability);
							}
							break;
						}
					case XmlNodeType.XmlDeclaration:
						{
							// The declaration's Value holds its attribute text, so it is rebuilt
							// as one <?xml ...?> line.
							sw.Write("<?" + xn.Name + " " + xn.Value + "?>\r\n");
							break;
						}
					case XmlNodeType.Comment:
						sw.Write(indent);
						sw.Write("<!--" + xn.Value + "-->\r\n");
						break;
					// this can happen if input xml is from the DOM and xn was from a Xml Attribute. 
					case XmlNodeType.Attribute:
						{
							break;
						}
				}
			}
		}

		/// <summary>
		/// Writes a node's text escaped for XML and returns the last character examined, or '\0'
		/// for an empty value. Characters below 32 become hexadecimal references, so '\t' is
		/// &amp;#x9; and '\n' is &amp;#xA;, even when xml_unescape_for_readability is set.
		/// Otherwise the five markup characters become entities unless unescaping was asked for.
		/// </summary>
		private char emit_XmlNode_Value(StreamWriter sw, XmlNode node, bool trim, bool xml_unescape_for_readability)
		{
			char c = '\0';
			try
			{
				string xn_value = trim ? node.Value.Trim() : node.Value;

				for( int i = 0, xn_value_len = xn_value.Length; i < xn_value_len; ++i )
				{
					c = xn_value[i];
					if( c < 32 )
					{
						sw.Write("&#x");
						sw.Write(((int) c).ToString("X"));
						sw.Write(';');
					}
					else if( xml_unescape_for_readability )
					{
						sw.Write(c);
					}
					else
					{
						switch( c )
						{
							case '=': sw.Write(c); break;
							case '<': sw.Write("&lt;"); break;
							case '>': sw.Write("&gt;"); break;
							case '&': sw.Write("&amp;"); break;
							case '"': sw.Write("&quot;"); break;
							case '\'': sw.Write("&apos;"); break;
							default: sw.Write(c); break;
						}
					}
				}
			}
			catch( Exception ex )
			{
				// Any exception raised here, such as from Trim when Value is null, is written into
				// the output as text and not rethrown.
				sw.Write(ex.ToString());
			}
			return c;
		}

		private void parse_XmlDeclaration(LinkedList<OBJ> obj_list, string content)
		{
			/// convert xml declaration to json, whereby each attribute becomes a child object
			StringBuilder sb = new StringBuilder();
			bool in_quote = false;
			OBJ obj = null;
			foreach( char c in content.ToCharArray() )
			{
				if( in_quote )
				{
					if( c == '"' )
					{
						in_quote = false;
						obj.set_value(sb.ToString());
						sb.Length = 0;
						continue;
					}
				}
				else
				{
					if( c == '=' )
					{
						obj = new OBJ();
						obj_list.AddLast(obj.node);
						obj.name = "@" + sb.ToString();
						sb.Length = 0;
						continue;
					}
					else if( c == '"' )
					{
						in_quote = true;
						continue;
					}
					else if( char.IsWhiteSpace(c) )
					{
						continue;
					}
				}
				sb.Append(c);
			}
		}

		/// <summary>
		/// Reads from the reader's current node until an end element shallower than start_depth,
		/// appending entries to obj_list. Elements at start_depth become entries here. A deeper
		/// element becomes a child of the current entry through a recursive call that returns on
		/// its parent's end element, and that end element then clears convert_obj. Only entries
		/// added since start_obj_list_count are searched for a repeated name, so equal names under
		/// other parents are not merged.
		/// </summary>
		private bool convert_xml(LinkedList<OBJ> obj_list, XmlReader nr)
		{
			OBJ convert_obj = null;
			int start_depth = nr.Depth;
			int start_obj_list_count = obj_list.Count;

			// Checked only on entry, where a top-level reader sits on the declaration.
			if( nr.NodeType == XmlNodeType.XmlDeclaration )
			{
				/// convert xml declaration to json, whereby each attribute becomes a child object
				OBJ obj = new OBJ();
				obj_list.AddLast(obj.node);
				obj.name = "?xml";
				parse_XmlDeclaration(obj.child_list, nr.Value);
			}

			while( true )
			{
				if( nr.NodeType == XmlNodeType.Element )
				{
					if( nr.Depth > start_depth ) // the node below this one
					{
						if( convert_obj == null )
						{
							convert_obj = new OBJ();
							obj_list.AddLast(convert_obj.node);
						}
						/// in a mixed context, there may be text stored in the inner_text object-- move to the child list
						if( !string.IsNullOrEmpty(convert_obj.value) )
						{
							/// the accepted textual name
							OBJ text_obj = new OBJ();
							text_obj.name = "#text"; // and the accepted term for this is "#text"
							text_obj.value = convert_obj.value;
							convert_obj.child_list.AddLast(text_obj.node);
							convert_obj.value = null;
						}
						convert_xml(convert_obj.child_list, nr);
					}
					else
					{
						if( convert_obj == null )
						{
							convert_obj = new OBJ();

							/// If for a multiple instance of the same name, convert_obj will
							/// create it own value_list/array. The next time we see it,
							/// it will be added to the prior array instead of replacing it!
							int entries_left = obj_list.Count - start_obj_list_count;
							// For <a>1</a><a>2</a>, the first pass stores entry a with value 1.
							// The second finds it, moves a copy holding 1 into a new value_list,
							// gives the head a fresh child_list and appends the new entry, so the
							// head lists [a=1, a=2]. A third <a> is simply appended.
							LinkedListNode<OBJ> node = obj_list.Last;
							while( (--entries_left) >= 0 )
							{
								if( node.Value.name == nr.Name )
								{
									OBJ prior_obj = node.Value;
									if( prior_obj.value_list == null )
									{
										OBJ dup = prior_obj.duplicate();
										prior_obj.value_list = new LinkedList<OBJ>();
										prior_obj.value_list.AddLast(dup.node);
										prior_obj.child_list = new LinkedList<OBJ>();
									}
									prior_obj.value_list.AddLast(convert_obj.node);
									break;
								}
								node = node.Previous;
							}
							// entries_left below zero means the backward search found no match, so
							// the element becomes a new entry.
							if( (entries_left < 0) )
							{
								obj_list.AddLast(convert_obj.node);
							}
						}

						convert_obj.name = nr.Name;
						if( nr.HasAttributes )
						{
							/// first process attributes
							nr.MoveToFirstAttribute();
							OBJ child_obj;
							do
							{
								child_obj = new OBJ();
								convert_obj.child_list.AddLast(child_obj.node);

								child_obj.name = "@" + nr.Name;
								if( nr.ReadAttributeValue() )
								{
									child_obj.set_value(nr.Value);
								}
							} while( nr.MoveToNextAttribute() );

							// Returns the reader to the element so IsEmptyElement and ReadString
							// see the element and not its last attribute.
							nr.MoveToElement();

							if( nr.IsEmptyElement )
							{
								convert_obj = null;
							}
							else
							{
								/// continue now with any #text
								OBJ child_obj_text = new OBJ();
								child_obj_text.name = "#text";
								// ReadString gathers text up to the next child or end tag; a
								// whitespace-only result is null, and no #text child is added.
								child_obj_text.set_value(nr.ReadString());
								if( child_obj_text.value != null )
								{
									convert_obj.child_list.AddLast(child_obj_text.node);
								}

								// When ReadString stopped at a child element, continue skips Read
								// so the loop handles that element, which is deeper than
								// start_depth and nests under convert_obj.
								if( nr.NodeType == XmlNodeType.Element )
								{
									continue;
								}
							}
						}
						else if( nr.IsEmptyElement )
						{
							convert_obj = null;
						}
						else
						{
							// Without attributes, text is stored directly as the value; if a child
							// element follows, the deeper branch later moves that text into a
							// #text child.
							convert_obj.set_value(nr.ReadString());
							if( nr.NodeType == XmlNodeType.Element )
							{
								continue;
							}
						}
					}
				}
				if( nr.NodeType == XmlNodeType.EndElement )
				{
					// An end tag shallower than where this call started closes the parent, so the
					// recursive call returns to its caller.
					if( nr.Depth < start_depth )
					{
						return true;
					}
					// An element at this level has ended, so the next element starts a new entry.
					convert_obj = null;
				}
				if( !nr.Read() )
				{
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes xml:space="preserve" on the element currently open in tw.
		/// </summary>
		private static void write_xml_space_preserve_attr(XmlWriter tw)
		{
			tw.WriteStartAttribute("xml", "space", null/*ns*/);
			tw.WriteString("preserve");
			tw.WriteEndAttribute();
		}

		/// <summary>
		/// Holds attributes, text and the space flag from a list's entries until exit writes them
		/// to the element already open in tw. Attributes are stored flat as name, value, name,
		/// value, and exit reads them in pairs, relying on C#'s left-to-right evaluation of
		/// attrs[i++], attrs[i++]. exit runs before each nested element or array and once after the
		/// list.
		/// </summary>
		private struct META_TO_XML
		{
			public List<string> attrs;
			public string inner_text;
			public bool add_space_preserve_attr;

			public void add_attr(string name, string value)
			{
				if( attrs == null )
				{
					attrs = new List<string>();
				}
				attrs.Add(name);
				attrs.Add(value);
			}

			/// save info until next element encountered or write any if this is end
			public void exit(XmlWriter tw)
			{
				// Writes the preserve attribute, then the gathered attributes, then the text,
				// clearing each after writing so that a second exit writes nothing.
				if( add_space_preserve_attr )
				{
					add_space_preserve_attr = false;
					write_xml_space_preserve_attr(tw);
				}

				if( attrs != null )
				{
					int i = 0, Count = attrs.Count;
					while( i < Count )
					{
						tw.WriteAttributeString(attrs[i++], attrs[i++]);
					}
					attrs = null;
				}

				if( inner_text != null )
				{
					tw.WriteString(inner_text);
					inner_text = null;
				}

			}
		}

		/// <summary>
		/// True when the text starts or ends with whitespace, such as " a", but not for "a b"; null
		/// and empty give false.
		/// </summary>
		static bool is_space_preserve_needed(string str)
		{
			return !string.IsNullOrEmpty(str) &&
				(char.IsWhiteSpace(str[0]) || char.IsWhiteSpace(str[str.Length - 1]));
		}

		/// <summary>
		/// Writes obj_list as elements into tw, recursing into child and value lists with inner
		/// set. Attribute and #text entries are buffered in a META_TO_XML so they land on the
		/// element the caller opened. Element entries open their own element, then write any value
		/// and their children. A value_list is written as sibling elements that share one name.
		/// </summary>
		private void convert_meta_to_xml(LinkedList<OBJ> obj_list, XmlWriter tw, bool inner, ref CONVERT_PARAMS convert_params)
		{
			// Only the top-level call wraps, and only when the first entry is not the declaration;
			// a list starting with "?xml" is written unwrapped.
			if( !inner &&
				obj_list.Count > 1 &&
				obj_list.First.Value.name != "?xml" )
			{
				/// An Xml document must have only 1 element, but if input json is used to create
				/// an xml file, then there might be more than 1 element. As a workaround, we
				/// create an xml element that will encapsulate all of the elements. We don't really
				/// have any way to determine a proper name without an addition configuration input, unless
				/// all these were saved as json.
				tw.WriteStartElement(ADDED_XML_DOC_NODE);
				convert_meta_to_xml(obj_list, tw, true, ref convert_params);
				tw.WriteEndElement();
				return;
			}

			META_TO_XML mt;
			mt = new META_TO_XML();
			for( LinkedListNode<OBJ> node = obj_list.First; node != null; node = node.Next )
			{
				OBJ obj = node.Value;

				switch( obj.name )
				{
					case null:
						{
							break;
						}
					default:
						{
							/**
							 * In order to support a result where there is not an array but there are attributes
							 * we may come into this if you mark an object with a "@" then the name of the array, details because
							 * this is such a strange case, the default behavior has been overridden
							 */
							if( obj.value_list != null && (obj.mode & OBJ.MODE.EmptyArray) == 0 )
							{
								// Pending attributes and text belong to the enclosing element, so
								// they are written before the array's elements open. An array
								// flagged EmptyArray falls through instead and, when its value is
								// null, writes nothing.
								mt.exit(tw);
								convert_meta_to_xml(obj.value_list, tw, true, ref convert_params);
								break;
							}
							if( obj.name[0] == '@' )
							{
								/// the accepted attribute name for preserving space is 'xml:space'
								if( obj.name == "@xml:space" )
								{
									// xml:space is not written as an ordinary attribute; it sets
									// the flag so that exit writes it once.
									mt.add_space_preserve_attr = true;
								}
								else
								{
									mt.add_attr(obj.name.Substring(1), obj.value);
								}
							}
							else if( obj.name == "#text" ) // you would never have multiple
							{
								// Text is held until exit so it follows the same element's
								// attributes. With xml_space_preserve_attr_as_needed, the flag is
								// recomputed from this text, overriding an earlier @xml:space
								// entry.
								mt.inner_text = obj.value;
								if( convert_params.xml_space_preserve_attr_as_needed )
								{
									/// check to see if preserve_space is needed
									mt.add_space_preserve_attr = is_space_preserve_needed(obj.value);
								}
							}
							else if( obj.name == "?xml" ) // means xml declaration
							{
								// The declaration is emitted raw from its '@' children with the
								// '@' stripped, since the writer settings omit a generated one; a
								// newline follows only when tw indents.
								tw.WriteRaw("<?xml");
								foreach( OBJ _obj in obj.child_list )
								{
									tw.WriteRaw(" ");
									tw.WriteRaw(_obj.name.Substring(1));
									tw.WriteRaw("=\"");
									tw.WriteRaw(_obj.value);
									tw.WriteRaw("\"");
								}
								tw.WriteRaw("?>");
								if( tw.Settings.Indent )
								{
									tw.WriteRaw(tw.Settings.NewLineChars);
								}
							}
							else
							{
								mt.exit(tw);

								// An entry is skipped only when its value is null and EmptyArray
								// is set. A null value without the flag still opens an element,
								// and a quoted empty string gives an element with empty content.
								if( (obj.value != null) || (obj.mode & OBJ.MODE.EmptyArray) == 0)
								{
									tw.WriteStartElement(obj.name);
									// The preserve attribute is written directly here, since the
									// element was just opened and nothing else has been written to
									// it.
									if( convert_params.xml_space_preserve_attr_as_needed &&
										is_space_preserve_needed(obj.value) )
									{
										write_xml_space_preserve_attr(tw);
									}

									if( obj.value != null )
									{
										tw.WriteString(obj.value);
									}

									if( obj.child_list.Count > 0 )
									{
										convert_meta_to_xml(obj.child_list, tw, true, ref convert_params);
									}

									tw.WriteEndElement();
								}
							}
							break;
						}
				}
			}

			// Writes attributes and text still pending from the last entries onto the element open
			// in tw.
			mt.exit(tw);
		}

		/// <summary>
		/// Writes obj_list as JSON members wrapped in braces when show_name is set, or as bare
		/// array elements when it is not. Every non-null value is written as a quoted string, so
		/// numbers and true or false from JSON input come back quoted. Returns false as soon as an
		/// entry flagged UnexpectedEOF has been written.
		/// </summary>
		private bool convert_meta_to_json(LinkedList<OBJ> obj_list, StreamWriter sw, JsonFormatter fmt, bool show_name,
			int indent_size, bool include_xml_declaration, bool inner)
		{
			// When the top-level list starts with AddedXmlDocNode, that entry's children are
			// written in its place as the top-level object.
			if( !inner &&
				obj_list.Count > 0 &&
				obj_list.First.Value.name == ADDED_XML_DOC_NODE )
			{
				/// this was an Xml document having more than 1 root element-- 
				/// xml doesn't support to have multiple roots and our temporary element
				/// between is pointless.

				return convert_meta_to_json(obj_list.First.Value.child_list,
					sw, fmt, show_name, indent_size, include_xml_declaration, inner: true);
			}

			StringBuilder sb = new StringBuilder(64);
			int list_Count = 0;

			if( show_name )
			{
				fmt.begin_object(indent_size);
			}

			for( LinkedListNode<OBJ> node = obj_list.First; node != null; node = node.Next )
			{
				OBJ obj = node.Value;

				switch( obj.name )
				{
					// Nameless entries are skipped before the UnexpectedEOF test, so a nameless
					// truncation marker does not stop output.
					case null:
						{
							continue;
						}
					case "?xml": // xml declaration
						{
							if( !include_xml_declaration )
							{
								continue;
							}
							break;
						}
				}

				// list_Count counts only written entries, so skipped ones never cause a stray
				// comma.
				if( ++list_Count > 1 )
				{
					fmt.next(indent_size);
				}

				fmt.indent(indent_size);

				if( show_name )
				{
					sw.Write('"');
					sw.Write(obj.name);
					sw.Write('"');
					fmt.colon(indent_size);
				}

				if( obj.value_list != null )
				{
					fmt.begin_array(indent_size);
					// Elements are written one indent step deeper with show_name false, so they
					// appear as bare values or objects; an empty value_list gives [].
					if( !convert_meta_to_json(obj.value_list, sw, fmt, false, fmt.add_indent(indent_size),
							include_xml_declaration, inner: true) )
					{
						return false;
					}
					fmt.end_array(indent_size);
				}
				else if( obj.child_list.Count > 0 )
				{
					/// add the childs
					if( !convert_meta_to_json(obj.child_list, sw, fmt, true, fmt.add_indent(indent_size),
							include_xml_declaration, inner: true) )
					{
						return false;
					}
				}
				else
				{
					/// add the inner text
					string value;
					int value_Length;
					// A quoted empty string and an attribute with no text both write "", while a
					// null literal writes null.
					if( (value = obj.value) == null || (value_Length = value.Length) == 0 )
					{
						/**
						 * meanwhile, if this an empty object, note that the default is to set
						 * its value to null, but if this is an attribute (start with '@") then
						 * then we will always set "". we go the confusing route because we
						 * are reusing the OBJ container to serve both json and xml documents.
						 */
						sw.Write((obj.mode & OBJ.MODE.EmptyArray) != 0 || obj.name.StartsWith("@") ? "\"\"" : "null");
					}
					else
					{
						/// escape the following
						sb.Append('"');
						for( int i = 0; i < value_Length; i++ )
						{
							char c = value[i];

							switch( c )
							{
								case '\r': sb.Append("\\r"); break;
								case '\n': sb.Append("\\n"); break;
								case '\t': sb.Append("\\t"); break;
								case '"': sb.Append("\\\""); break;
								case '\b': /*0x08*/ sb.Append("\\b"); break;
								case '\f': /*0x0C*/ sb.Append("\\f"); break;
								case '\\': sb.Append("\\\\"); break;
								case '/': sb.Append("\\/"); break;
								default:
									if( c < 32/*0x20*/ )
									{
										sb.Append("\\u");
										sb.Append(((int)c).ToString("X4"));
									}
									else // normal char
									{
										sb.Append(c);
									}
									break;
							}
						}
						sb.Append('"');

						sw.Write(sb.ToString());
						sb.Length = 0;
					}
				}

				// The truncated entry is written first; the false return then skips the closing
				// brackets of this level and of every enclosing level.
				if( (obj.mode & OBJ.MODE.UnexpectedEOF) != 0 )
				{
					return false;
				}
			}

			if( show_name )
			{
				fmt.end_object(indent_size);
			}

			return true;
		}

		/// <summary>
		/// Parses JSON members after a '{' or '[' that the caller already consumed, appending to
		/// obj_list, and returns true at the next '}' or ']'. sb gathers the current name or value.
		/// ':' turns it into a named entry, and ',', '}' or ']' store it as that entry's value.
		/// array_parent_obj is non-null inside an array, whose elements take the array's name.
		/// Whitespace outside quotes is dropped, so unquoted 1 2 reads as 12.
		/// </summary>
		private bool convert_json(OBJ array_parent_obj, LinkedList<OBJ> obj_list)
		{
			StringBuilder sb = new StringBuilder(64);
			bool in_quote = false;
			OBJ.VALUE_STYLE obj_value_type = OBJ.VALUE_STYLE.TestForJsonLiteral;
			OBJ obj = null;

			while( true )
			{
				int c = read_json_input_char();
				if( c < 0 )
				{
					set_last_error(null, sb, obj, obj_list);
					return false;
				}

				if( !in_quote )
				{
					switch( c )
					{
						case '\t':
						case '\n':
						case '\r':
						case ' ': continue;
						case '{':
							// An object with no key before it, as in an array element, gets a new
							// entry named after the array; after a key, the existing entry's
							// child_list receives the members.
							if( obj == null )
							{
								obj = new OBJ();
								if( array_parent_obj != null )
								{
									/// for an array of objects
									obj.name = array_parent_obj.name;
								}
								obj_list.AddLast(obj.node);
							}
							if( !convert_json(null, obj.child_list) )
							{
								return false;
							}
							continue;
						case '[':
							{
								// A nested array with no key becomes an element of the enclosing
								// array, named with its position; in "a":[[1]] the inner array is
								// named a0.
								if( obj == null )
								{
									obj = new OBJ();
									obj.name = array_parent_obj.name + obj_list.Count;
									array_parent_obj.value_list.AddLast(obj.node);
								}
								if( !convert_json(obj, obj.value_list = new LinkedList<OBJ>()) )
								{
									return false;
								}

								// EmptyArray lets XML output omit the entry, while JSON output
								// still writes [] because value_list is set.
								if( obj.value_list.Count == 0 &&
									obj.child_list.Count == 0 )
								{
									/** there was an array by this name, but it wasn't used,
									 *  so it is not possible a value was assigned, so
									 *  just set to a string (a null), as this will
									 *  allow the user to set the type
									 *  when it is processed */
									obj.mode |= OBJ.MODE.EmptyArray;
								}
								continue;
							}
						case ':':
							{
								// A ':' after an entry has already been started in this member is
								// rejected as Invalid format.
								if( obj != null )
								{
									set_last_error("Invalid format");
									return false;
								}

								if( obj == null )
								{
									obj = new OBJ();
								}
								obj_list.AddLast(obj.node);

								obj.name = sb.ToString();
								sb.Length = 0;

								obj_value_type = OBJ.VALUE_STYLE.TestForJsonLiteral;
								continue;
							}
						case '"':
							{
								// Quoted text is appended verbatim up to the closing quote, with
								// backslash escapes decoded below; WasQuoted makes "" keep an
								// empty string instead of null.
								in_quote = true;
								/// in case it is an empty string
								obj_value_type = OBJ.VALUE_STYLE.WasQuoted;
								continue;
							}
						// These characters, like any other character not handled above, are
						// appended to sb unquoted, which is how numbers, true, false and null
						// reach set_value.
						case '!':
						case '#':
						case '$':
						case '%':
						case '&':
						case '(':
						case ')':
						case '*':
						case '+':
						case '-':
						case '.':
						case '/':
						case '0':
						case '1':
						case '2':
						case '3':
						case '4':
						case '5':
						case '6':
						case '7':
						case '8':
						case '9':
						case '<':
						case '>':
						case '?': /// valid char for xml decl
						case '@':
						case 'A':
						case 'B':
						case 'C':
						case 'D':
						case 'E':
						case 'F':
						case 'G':
						case 'H':
						case 'I':
						case 'J':
						case 'K':
						case 'L':
						case 'M':
						case 'N':
						case 'O':
						case 'P':
						case 'Q':
						case 'R':
						case 'S':
						case 'T':
						case 'U':
						case 'V':
						case 'W':
						case 'X':
						case 'Y':
						case 'Z':
						case '^':
						case '_':
						case '`':
						case 'a':
						case 'b':
						case 'c':
						case 'd':
						case 'e':
						case 'f':
						case 'g':
						case 'h':
						case 'i':
						case 'j':
						case 'k':
						case 'l':
						case 'm':
						case 'n':
						case 'o':
						case 'p':
						case 'q':
						case 'r':
						case 's':
						case 't':
						case 'u':
						case 'v':
						case 'w':
						case 'x':
						case 'y':
						case 'z':
						case '|':
							{
								break;
							}
						case ',':
						case '}':
						case ']':
							{
								// A pending entry gets its value. Inside an array with no pending
								// entry, a non-empty or quoted value becomes a new element named
								// after the array, so [1,,2] yields two elements.
								if( obj != null )
								{
									obj.set_value(sb.ToString(), obj_value_type);
								}
								else if (array_parent_obj != null )
								{
									/// this is just the parent array, so now
									/// the values are added as new (anonymous) objects
									string v_str = sb.ToString();
									if( obj_value_type ==
										OBJ.VALUE_STYLE.WasQuoted ||
										v_str.Length > 0 )
									{
										obj = new OBJ();
										obj.name = array_parent_obj.name;
										obj.set_value(v_str, obj_value_type);
										obj_list.AddLast(obj.node);
									}
								}

								// ',' resets for the next member, while '}' and ']' end this level
								// and return to the caller.
								if( c == ',' )
								{
									sb.Length = 0;

									/// clear or json literal test
									obj_value_type = OBJ.VALUE_STYLE.TestForJsonLiteral;
									obj = null;
									continue;
								}
								return true;
							}
						case '\\':
						default:
							break;
					}
					sb.Append((char)c);
					continue;
				}
	
				/// in quote
				switch( c )
				{
					case '"':
						in_quote = false;
						continue;
					// After a backslash, r, n, b, f, t and u are decoded; any other character,
					// such as '"', '\' or '/', is appended as itself.
					case '\\':
						{
							if( (c = read_json_input_char()) < 0 )
							{
								set_last_error(null, sb, obj, obj_list);
								return false;
							}

							switch( c )
							{
								case 'r': c = '\r'; break;
								case 'n': c = '\n'; break;
								case 'b': c = '\b'; break;
								case 'f': c = '\f'; break;
								case 't': c = '\t'; break;
								case 'u':
									{
										/// save for conversion
										char[] buf = new char[4];
										for( int j = 0; j < 4; j++ )
										{
											if( (c = read_json_input_char()) < 0 )
											{
												set_last_error(null, sb, obj, obj_list);
												return false;
											}
											buf[j] = (char) c;
										}

										/// convert to an actual escaped control character
										c = Convert.ToChar(
											int.Parse(new string(buf), System.Globalization.NumberStyles.HexNumber,
											System.Globalization.NumberFormatInfo.InvariantInfo));

										break;
									}
							}
							break;
						}
				}
				sb.Append((char)c);
			}

		}

		/// <summary>
		/// Returns the next character, or a negative value at end of input, and on success counts
		/// the character and stores it in last_chars. index advances before the write and wraps to
		/// 0 at max_length, and length stops growing at max_length, so the buffer holds the most
		/// recent characters.
		/// </summary>
		int read_json_input_char()
		{
			int c = sr.Read();
			if( c >= 0 )
			{
				++char_count;
				if( ++last_chars.index >= last_chars.max_length )
				{
					last_chars.index = 0;
				}
				if( last_chars.length < last_chars.max_length )
				{
					++last_chars.length;
				}
				last_chars.buffer[last_chars.index] = (char) c;
			}
			return c;
		}

		/// <summary>
		/// Records error_msg only if no error is set yet, and returns whether it did. A null
		/// error_msg means the input ended early; when a list is given, the partial entry is kept
		/// and flagged UnexpectedEOF. If no entry is pending, one is created and named from sb;
		/// otherwise sb becomes its value. Input ending at {"ab adds an entry named ab, and the
		/// message ends ", at offset 4 around '{"ab'".
		/// </summary>
		bool set_last_error(string error_msg,
			StringBuilder ueof_sb = null,
			OBJ ueof_obj = null,
			LinkedList<OBJ> ueof_obj_list = null)
		{
			if( last_error_str == null )
			{
				if( error_msg == null )
				{
					error_msg = "Unexpected end of input";
					last_error_is_unexpected_end_of_input = true;

					if( ueof_obj_list != null )
					{
						/// keep what was parsed so far, so that
						/// the caller might be able to use the available data
						if( ueof_obj == null )
						{
							ueof_obj = new OBJ();
							ueof_obj_list.AddLast(ueof_obj.node);
							if( ueof_sb.Length > 0 )
							{
								ueof_obj.name = ueof_sb.ToString();
							}
						}
						else if( ueof_sb.Length > 0 )
						{
							ueof_obj.set_value(ueof_sb.ToString());
						}

						ueof_obj.mode |= OBJ.MODE.UnexpectedEOF;
					}
				}

				last_error_str = error_msg;

				if( char_count > 0 )
				{
					last_error_str +=
						string.Format(", at offset {0} around '{1}'", char_count, last_chars.ToString());
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Fixed-size ring of recently read characters, in which index points at the newest one.
		/// index starts at -1 so the first write lands at 0. As a struct held in a field, it is
		/// updated in place through that field.
		/// </summary>
		struct CIRCULAR_BUFFER
		{
			public char[] buffer;
			public int max_length;
			public int length;
			public int index;

			public CIRCULAR_BUFFER(byte max_length)
			{
				buffer = new char[this.max_length = max_length];
				index = -1;
				length = 0;
			}

			/// <summary>
			/// Walks backward from index, filling the result from its end, so characters come out
			/// oldest first; CR and LF become spaces to keep the message on one line. With
			/// max_length 4, after reading abcdef the buffer holds e f c d and index is 1, so the
			/// result is cdef.
			/// </summary>
			public override string ToString()
			{
				char[] ch = new char[length];
				int _index = index, _length = length;
				while( (--_length) >= 0 )
				{
					char c = buffer[_index];
					if( c == '\r' || c == '\n' )
					{
						c = ' ';
					}
					ch[_length] = c;
					if( (--_index) < 0 )
					{
						_index = max_length - 1;
					}
				}

				return new string(ch);
			}
		}
	}
}
