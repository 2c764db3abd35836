using System.Xml;

namespace TalriVia
{
	/// <summary>
	/// Reads and writes the text of a node's child elements.
	/// </summary>
	public static class XmlDoc
	{
		/// <summary>
		/// The text of the child element named name, or null when there is none.
		/// </summary>
		public static string GetElementText( XmlNode node, string name )
		{
			return GetElementText( node, name, null );
		}

		/// <summary>
		/// The text of the child element named name, or default_text when there is none.
		/// </summary>
		public static string GetElementText( XmlNode node, string name, string default_text )
		{
			XmlNode element = (node == null) ? null : node.SelectSingleNode( name );
			return (element == null) ? default_text : element.InnerText;
		}

		/// <summary>
		/// The child element's text as an int, or default_value when it is missing or no number.
		/// </summary>
		public static int GetElementInt( XmlNode node, string name, int default_value )
		{
			return STR_UTIL.GetInt( GetElementText( node, name ), default_value );
		}

		/// <summary>
		/// Sets the text of the child element named name, adding the element when there is none.
		/// </summary>
		public static void SetElementText( XmlNode node, string name, string text )
		{
			XmlNode element = node.SelectSingleNode( name );
			if( element == null )
			{
				element = node.AppendChild( node.OwnerDocument.CreateElement( name ) );
			}
			element.InnerText = text;
		}
	}	// class XmlDoc
}
