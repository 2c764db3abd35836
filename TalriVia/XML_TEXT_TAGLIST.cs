using System.Xml;
using System.IO;
using System.Text;

namespace TalriVia
{
	public class XML_TEXT_TAGLIST
	{
		public const string Status_str = "Status";
		public const string StatusNum_str = "StatusNum";
		public const string StatusExt_str = "StatusExt";

		//**********  Member Variables  *************
		
		public XmlTextWriter xml_text_writer;
		public int section_depth;

		public MemoryStream ms;
		public Encoding encoding;
		
		//**********  Construction  *************
		
		public XML_TEXT_TAGLIST( Encoding encoding )
		{
			xml_text_writer = new XmlTextWriter( ms = new MemoryStream(256), this.encoding = encoding );
		}

		public XML_TEXT_TAGLIST( int memory_stream_capacity, Encoding encoding )
		{
			xml_text_writer = new XmlTextWriter( ms = new MemoryStream(memory_stream_capacity), this.encoding = encoding );
		}

		public XML_TEXT_TAGLIST( MemoryStream memory_stream, Encoding encoding )
		{
			xml_text_writer = new XmlTextWriter( ms = memory_stream, this.encoding = encoding );
		}

		public XML_TEXT_TAGLIST( XmlTextWriter _xml_text_writer )
		{
			xml_text_writer = _xml_text_writer;
		}
		
		//**********  Methods  *************
		
		// AddUTF8Header(string alternate_header_str)
		//
		// XML must start as described by http://www.w3.org/TR/REC-xml/#sec-prolog-dtd
		// Adds standard header with override for alternative formats.
		public void AddUTF8Header( string alternate_header_str )
		{
			xml_text_writer.WriteRaw( alternate_header_str == null ? 
				@"<?xml version=""1.0"" encoding=""utf-8""?>" : alternate_header_str );
		}	// AddUTF8Header()

		//**************************************************
		//***** Function:  AddTag
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		// Add a single tag to the buffer
		//
		//**************************************************

		public void AddTag( string node_name, string node_data )
		{
			xml_text_writer.WriteElementString( node_name, node_data );
		}	// AddTag()


		//**************************************************
		// Add a single node to the buffer
		//**************************************************

		public void AddTag( XmlTextReader reader_node )
		{
			xml_text_writer.WriteNode( reader_node, false );
		}	// AddTag()

		//**************************************************
		// Add a single node to the buffer
		//**************************************************

		public void AddTag( XmlNode node )
		{
			node.WriteTo( xml_text_writer );
		}	// AddTag()

		//**************************************************
		// Add a single tag to the buffer
		//**************************************************

		public void AddTag( string tag_name, int tag_data )
		{
			xml_text_writer.WriteElementString( tag_name, tag_data.ToString() );

		}	// AddTag()

		//**************************************************
		// Add a single tag to the buffer
		//**************************************************

		public void AddTag( string tag_name, uint tag_data )
		{
			xml_text_writer.WriteElementString( tag_name, tag_data.ToString() );

		}	// AddTag()

		//**************************************************
		// Add a string directly without any other encoding
		//**************************************************

		public void AddRaw( string raw_xml )
		{
			// WriteString always adds & tag ;
			// We want to be able to add entire file 
			xml_text_writer.WriteRaw( raw_xml );
		}	// AddRaw()

		//**************************************************
		//***** Function:  BeginSection
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Opens a section
		//
		//**************************************************

		public void BeginSection( string section_name )
		{

			xml_text_writer.WriteStartElement( section_name );
			section_depth++;

		}	// BeginSection()

		//**************************************************
		// Adds a section with text
		//**************************************************

		public void BeginSection( string section_name, string section_element_data )
		{

			BeginSection( section_name );

			xml_text_writer.WriteString( section_element_data );

		}	// BeginSection()

		//**************************************************
		// Adds a section with text
		//**************************************************

		public void BeginSection( string section_name, int section_element_data )
		{
			BeginSection( section_name );

			xml_text_writer.WriteString( section_element_data.ToString() );

		}	// BeginSection()

		
		//**************************************************
		//***** Function:  EndSection
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Closes the current section
		//
		//**************************************************

		public void EndSection()
		{

			xml_text_writer.WriteEndElement();
			section_depth--;

		}	// EndSection()

		//**************************************************
		//***** Function:  AddStatus
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Add a status to the buffer. 
		//   Set exception_str to null to spped up on success scenarios.
		//
		//**************************************************

		public void AddStatus( string status_str, int status_num )
		{
			AddStatus( status_str, status_num, null );

		}	// AddStatus()

		//**************************************************
		// Add a status to the buffer. 
		//   Set exception_str to null to spped up on success scenarios.
		//**************************************************

		public void AddStatus( string status_str, int status_num, string exception_str )
		{
			AddTag( Status_str, status_str );
			AddTag( StatusNum_str, status_num.ToString() );

			if( exception_str != null )
				AddTag( StatusExt_str, exception_str );

		}	// AddStatus()

		//**************************************************
		//***** Function:  AddAttr
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Add a single xml attribute 
		//
		//**************************************************

		public void AddAttr( string attribute_name, string attribute_value )
		{
			xml_text_writer.WriteAttributeString( attribute_name, attribute_value );

		}	// AddAttr()

		//**************************************************
		// Add a single xml attribute 
		//**************************************************

		public void AddAttr( string attribute_name, int attribute_value )
		{
			xml_text_writer.WriteAttributeString( attribute_name, attribute_value.ToString() );

		}	// AddAttr()


		//**************************************************
		//***** Function:  GetText
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Access buffer as text
		//
		//**************************************************

		public string GetText( Encoding encoding )
		{
			// Flush pending output
			xml_text_writer.Flush();

			if( encoding == null )
				encoding = Encoding.Default;

			// A byte-order mark at the start is read, not returned as text
			return new StreamReader( new MemoryStream( ms.ToArray() ), encoding ).ReadToEnd();


		}	// GetText()

		//**************************************************
		// Access buffer as text
		//**************************************************

		public string GetText()
		{
			return GetText( encoding );

		}	// GetText()

		//**************************************************
		// Access a reader associated with buffer
		//**************************************************

		public XmlTextReader GetXmlTextReader()
		{
			// Flush pending output
			xml_text_writer.Flush();

			return new XmlTextReader( new MemoryStream( ms.ToArray() ) );


		}	// GetXmlTextReader()

		//**************************************************
		//***** Function:  GetXmlDocument
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Access buffer as XML document
		//
		//**************************************************

		public XmlDocument GetXmlDocument()
		{
			// Flush pending output
			xml_text_writer.Flush();
			ms.Position = 0;

			// Hook doc up to buffer
			XmlDocument xml_doc = new XmlDocument();
			xml_doc.Load( ms );
			return xml_doc;


		}	// GetXmlDocument()

		//**************************************************
		//***** Function:  GetBytes
		//
		// Changes:
		//   07/31/06:  Creation
		//
		//***** Description
		//
		// Access as bytes
		//
		//**************************************************

		public byte[] GetBytes()
		{
			xml_text_writer.Flush();	// Flush pending output
			return ms.ToArray();
		}

		//**************************************************
		//***** Function:  GetStream
		//
		// Changes:
		//   07/31/06:  Creation
		//   09/23/15:  Return added
		//
		//***** Description
		//
		// Access this class as a stream to a copy of the memory stream,
		// so that later output is still added at its end
		//
		//**************************************************

		public Stream GetStream()
		{
			xml_text_writer.Flush(); // Flush pending output
			return new MemoryStream( ms.ToArray() );
		}

		//**************************************************
		//***** Function:  WriteTo
		//
		// Changes:
		//   08/25/06:  Creation
		//
		//***** Description
		//
		// Output the text to stream
		//
		//**************************************************

		public void WriteTo( Stream s )
		{
			xml_text_writer.Flush();	// Flush pending output
			ms.WriteTo( s );
		}
	}	// class XML_TEXT_TAGLIST

}	// namespace
