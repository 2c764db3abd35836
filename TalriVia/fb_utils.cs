using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Xml;


namespace TalriVia
{
	/// <summary>
	/// This class holds all the information for a particular message.
	/// The message is a version of A FB_RESOURCE_MSG with name and class information.
	/// </summary>
	public class FB_MSG : FB_RESOURCE_MSG, ICloneable
	{
		public const string MESSAGES_XML_FILE_NAME   = "Messages.xml";
		public const string RESOURCES_PATH_NAME      = "Resources";

		/// <summary>
		/// Set on the first lookup and never cleared, so the loaded texts last for the life of the
		/// process.
		/// </summary>
		private static bool init_done = false;

		/// <summary>
		/// Represents the class information. It consists of the class number and the string
		/// which represents the class name.
		/// </summary>
		private class CLASS_ENTRY
		{
			public string class_name;
			public uint   class_number;

			public CLASS_ENTRY (string class_name, uint class_number)
			{
				this.class_name   = class_name;
				this.class_number = class_number;
			}
		}

		/// <summary>
		/// A dictionary which maps the class number to the class entry.
		/// </summary>
		private static Dictionary<uint, CLASS_ENTRY> class_list = new Dictionary<uint, CLASS_ENTRY>();

		/// <summary>
		/// A dictionary which maps the message number to the message entry.
		/// </summary>
		private static Dictionary<uint, FB_MSG> message_list = new Dictionary<uint, FB_MSG>();

		/// <summary>
		/// The error numbers returned from the faxserver when a busy condition occurs
		/// </summary>
		private static uint[] busy_error_numbers = {
														30245u, 30248u, 30265u, 28024u, 28027u, 27969u, 29201u, 29218u,
														29231u, 28496u, 28502u, 28503u, 28675u, 28928u, 30007u, 30080u,
														30081u, 30082u, 30083u, 30084u, 30085u, 30086u, 30087u, 30088u,
														30089u, 29502u, 1112u, 1095u, 1620u, 1607u, 21085u, 9729u,
														9730u, 9731u, 9777u, 9476u, 9480u, 9481u, 5702u, 5695u
												   };

		/// <summary>
		/// The error numbers returned from the faxserver when no dial tone is detected.
		/// </summary>
		private static uint[] no_dial_tone_error_numbers = {
																1113u, 1621u, 1283u, 9473u, 9474u, 9219u
															};

		/// <summary>
		/// The error numbers returned from the faxserver when no answer detected.
		/// </summary>
		private static uint[] no_answer_error_numbers = {
															30247u, 30244u, 30237u, 28026u, 28023u, 27977u, 29202u, 29203u,
															1114u, 1622u, 9753u, 9755u, 9759u, 9758u, 9757u, 9732u,
															9733u, 9734u, 9746u, 9762u, 5707u
														};

		/// <summary>
		/// The error numbers returned from the faxserver when a retryable error arises.
		/// </summary>
		private static uint[]  retryable_error_numbers = {
															  30209u, 30211u, 30212u, 30213u, 30214u, 30215u, 30216u, 30217u,
															  30218u, 30219u, 30220u, 30221u, 30222u, 30226u, 30227u, 30228u,
															  30232u, 30236u, 30237u, 30238u, 30239u, 30240u, 30241u, 30242u,
															  30243u, 30233u, 30210u, 30224u, 30230u,
															  27976u, 27977u, 27978u, 27979u, 27980u, 27981u, 27982u, 27983u,
															  27985u, 27988u, 27989u, 27990u, 27991u, 27992u, 27994u, 27995u,
															  27996u, 27997u, 27998u, 27999u, 28003u, 28004u, 28005u, 28010u,
															  29225u, 29187u, 29189u, 29200u, 29205u, 29209u, 29210u, 29215u,
															  29222u, 29227u, 29286u, 29311u,
															  28672u, 28424u, 28507u, 28416u, 28419u, 28420u, 28499u, 28500u,
															  28504u, 28931u, 28934u,
															  1090u, 1115u, 1117u, 1118u, 1119u, 1120u, 1121u, 1122u,
															  1128u, 1129u, 1130u, 1131u, 1132u, 1133u, 1136u, 1139u,
															  1602u, 1625u, 1626u,
															  1281u, 1290u, 1291u, 1300u, 1302u, 1303u, 1304u, 1305u,
															  1306u, 1307u, 1308u, 1320u, 1323u, 1330u, 1331u, 1332u,
															  1333u, 1334u, 1335u, 1336u, 1337u, 1338u,
															  9217u, 9227u, 9236u, 9237u, 9238u, 9239u, 9240u, 9241u,
															  9242u, 9243u, 9244u, 9245u, 9246u, 9250u, 9256u, 9257u,
															  9258u, 9259u, 9260u, 9267u, 9268u, 9269u, 9270u, 9271u,
															  9272u, 9273u, 9276u, 9277u, 9278u, 9279u, 9280u, 9281u,
															  9282u, 9283u, 9284u, 9286u, 9287u, 9288u, 9289u, 9290u,
															  9291u, 9292u, 9293u, 9294u, 9295u, 9317u, 9318u, 9319u,
															  9320u, 9321u, 9322u, 9323u, 9324u, 9456u, 9457u, 9458u,
															  9460u,
															  5701u, 5703u, 5704u, 5706u,
															  30028u, 30029u, 30066u, 30026u, 30051u, 29998u, 30061u,
															  18415619u, 18415620u, 18415622u, 18415621u, 18415627u, 18415628u
													      };

		/// <summary>
		/// The error numbers returned from the faxserver when a document conversion error occurs.
		/// </summary>
		private static uint[]  document_conversion_error_numbers = {
																	   4134u, 4228u, 4229u, 4245u, 4246u, 4247u, 4248u, 4249u,
																	   4250u, 4251u, 4252u, 4253u, 4320u, 4321u, 4322u, 4323u,
																	   4324u, 4325u, 4326u, 4327u, 4328u, 4330u, 4329u, 4331u,
																	   4332u, 4333u, 4334u, 4335u, 4336u, 4337u,
																	   19333154u, 19333155u, 19333157u, 19333156u
															   };


		/// <summary>
		/// Stays null for FB_MSG objects created outside add_msgs, such as the built-in unknown
		/// message.
		/// </summary>
		private FB_MSG.CLASS_ENTRY class_entry;


		public FB_MSG ()
			: base ()
		{
		}


		public FB_MSG (uint msg_number)
			: base (msg_number)
		{
		}


		/// <summary>
		/// Clone this object.
		/// </summary>
		/// <returns>A cloned object of FB_MSG.</returns>
		public object Clone ()
		{
			// Shallow copy: the clone shares class_entry with the cached message. Because strings
			// are immutable, assigning a new brief_str to the clone leaves the cached message
			// unchanged, which get_msg relies on.
			return MemberwiseClone ();
		}


		/// <summary>
		/// Gets the message/class number from a node name in an xml document.
		/// The node name will be in the format class_0x?, where ? is a hex number as the class number
		/// or in the format msg_0x?, where ? is a hex number as the message number.
		/// </summary>
		/// <param name="node_name">The name of the xml node.</param>
		/// <returns>
		/// The message/class number extracted from the node_name param.
		/// If the extraction fails, 0 is returned.
		/// </returns>
		private static uint get_number_from_node_name (string node_name)
		{
			uint number = 0;
			try {
				int index;

				// HexNumber parsing does not accept a "0x" prefix, so only the text after the
				// first 'x' is parsed: "msg_0x1A" gives 26. A name without an 'x' is read as
				// decimal after the six characters of "class_", so "class_13" gives 13.
				if ( (index = node_name.IndexOf ('x')) != -1 ) {
					number = uint.Parse (node_name.Substring (index + 1), NumberStyles.HexNumber);
				}
				else {
					number = uint.Parse (node_name.Substring ("class_".Length));
				}
			}
			catch {}
			// Any parse failure yields 0, so all such nodes share number 0 and only the first of
			// them is kept.
			return number;
		}


		// Gets the string value of a particular xml node.  
		private static string get_node_text (XmlNode node)
		{
			XmlNode text_node;

			// Only a text node that is the element's first child counts. A message whose text
			// starts with a comment, a CDATA section or a child element gets an empty string.
			if ( (text_node = node.FirstChild) != null && text_node.NodeType == XmlNodeType.Text ) {
				return text_node.InnerText;
			}
			else {
				return String.Empty;
			}
		}


		/// <summary>
		/// Takes a class node and adds messages to the message dictionary.
		/// </summary>
		/// <param name="class_node">The xml node being formatted to write messages to the message list.</param>
		/// <param name="class_entry">The xml node being used to link class info and message info.</param>
		/// <returns>None.</returns>
		private static void add_msgs (XmlNode class_node, CLASS_ENTRY class_entry)
		{
			string message_name;
			uint   message_number;
			XmlNode detail;
			FB_MSG new_msg;

			foreach ( XmlNode msg_node in class_node.ChildNodes ) {

				// Comments and other non-element children are skipped; only elements become
				// messages.
				if ( msg_node.GetType () == typeof (XmlElement) ) {

					message_number = get_number_from_node_name (msg_node.Name);

					message_name = ((XmlElement)msg_node).GetAttribute ("name");

					// The first text loaded for a number wins, which is how the caller's file
					// order gives the user's language precedence. Later duplicates are ignored
					// without error.
					if ( !message_list.ContainsKey (message_number) ) {

						new_msg = new FB_MSG (message_number);

						new_msg.msg_name     = message_name;
						new_msg.brief_str    = get_node_text (msg_node);

						// Get the detail child of msg.
						if ( (detail = msg_node.SelectSingleNode ("detail")) != null ) {
							new_msg.detailed_str = get_node_text(detail);
						}

						// All messages of one class share this single CLASS_ENTRY instance.
						new_msg.class_entry = class_entry;

						message_list.Add (new_msg.msg_number, new_msg);
					}
				}
			}
		}


		/// <summary>
		/// Loads the messages of a class from the XML file named after the class.
		/// </summary>
		/// <param name="sub_dir">The directory holding the class XML file.</param>
		/// <param name="class_entry">The class whose messages are loaded.</param>
		/// <remarks>
		/// Messages that have already been read will not be added again.
		/// </remarks>
		/// <returns>None.</returns>
		private static void load_and_add_msgs (string sub_dir, CLASS_ENTRY class_entry)
		{
			XmlDocument xml_doc = new XmlDocument();
			try {
				string xml_file = Path.Combine (Path.Combine (FB_PATH.fb_utils_dir_name, sub_dir), class_entry.class_name) + ".xml";
				// A missing or malformed file leaves the document empty, so this folder adds no
				// messages for the class.
				if ( File.Exists (xml_file) ) {
					xml_doc.Load (xml_file);
				}
			}
			catch {}

			if ( xml_doc.DocumentElement != null ) {

				foreach ( XmlNode in_class_node in xml_doc.DocumentElement.ChildNodes ) {
					// Look for a <class_* /> -- either class_0x* or class_13.
					if ( in_class_node.Name.StartsWith ("class_") && in_class_node.GetType () == typeof (XmlElement) ) {

						string class_name;
						// The file may hold several classes. Only the one whose name matches,
						// ignoring case, is read.
						if ( (class_name = ((XmlElement)in_class_node).GetAttribute ("name")) != null && string.Compare (class_name, class_entry.class_name, true) == 0 ) {

							add_msgs (in_class_node, class_entry);
						}
					}
				}
			}
		}


		/// <summary>
		/// Loads classes and their messages from the messages XML file.
		/// </summary>
		/// <param name="sub_dir">The directory holding the messages XML file.</param>
		/// <param name="language_region_sub_dir">The language and region sub directory, or null.</param>
		/// <param name="language_neutral_sub_dir">The language sub directory, or null.</param>
		/// <remarks>
		/// If a class found in an xml file has already been read, it will not be added again.
		/// The same rule applies to messages belonging to a class.
		/// </remarks>
		/// <returns>None.</returns>
		private static void load_and_add_classes_and_msgs (string sub_dir, string language_region_sub_dir, string language_neutral_sub_dir)
		{
			XmlDocument xml_doc = new XmlDocument();
			// An error while walking one file ends work on that file only. init still goes on to
			// the next folder.
			try {
				try {

					string xml_file = Path.Combine (Path.Combine (FB_PATH.fb_utils_dir_name, sub_dir), MESSAGES_XML_FILE_NAME);
					if ( File.Exists (xml_file) ) {
						xml_doc.Load (xml_file);
					}
				}
				catch {}

				if ( xml_doc.DocumentElement != null ) {

					foreach ( XmlNode in_class_node in xml_doc.DocumentElement.ChildNodes ) {

						CLASS_ENTRY class_entry = null;

						// Look for a <class_* /> -- either class_0x* or class_13.
						if ( in_class_node.Name.StartsWith ("class_") && in_class_node.GetType () == typeof (XmlElement) ) {

							string class_name;
							if ( (class_name = ((XmlElement)in_class_node).GetAttribute ("name")) != null ) {

								uint class_number = get_number_from_node_name (in_class_node.Name);

								// A class number met in an earlier file keeps its first entry and
								// name. The class files below are looked up by that name.
								if ( !class_list.TryGetValue (class_number, out class_entry) ) {
									class_entry = new CLASS_ENTRY (class_name, class_number);
									class_list.Add (class_number, class_entry);
								}

								// Per-class files are read most specific first: the region folder,
								// then the language folder, then the folder itself. The messages
								// written inline in Messages.xml come last. Since add_msgs keeps
								// the first text for a number, an inline message is used only when
								// no class file defines that number.
								if ( language_region_sub_dir != null ) {
									load_and_add_msgs (Path.Combine (Path.Combine (FB_PATH.fb_utils_dir_name, sub_dir), language_region_sub_dir), class_entry);
								}

								if ( language_neutral_sub_dir != null ) {
									load_and_add_msgs (Path.Combine (Path.Combine (FB_PATH.fb_utils_dir_name, sub_dir), language_neutral_sub_dir), class_entry);
								}

								load_and_add_msgs (Path.Combine (FB_PATH.fb_utils_dir_name, sub_dir), class_entry);

								add_msgs (in_class_node, class_entry);
							}
						}
					}
				}
			}
			catch {}
		}


		private static void init ()
		{
			// The dictionaries are written only inside this lock during the first call. Lookups in
			// this class run after init returns and read them without locking.
			lock ( typeof (FB_MSG) ) {

				if ( init_done ) {
					return;
				}

				// The flag is set before loading, but the lock is held until loading ends, so
				// concurrent callers wait and then see filled dictionaries. A load that throws is
				// never retried, and a later change of CurrentUICulture has no effect.
				init_done = true;

				try {
					// Load order sets precedence, because a message or class number that is added
					// first is never replaced. For culture "fr-CA" this reads
					// Resources/fr-CA/Messages.xml first, then Resources/fr/Messages.xml. Last it
					// reads Resources/Messages.xml, with the fr-CA and fr class files taken ahead
					// of the neutral ones.
					load_and_add_classes_and_msgs (RESOURCES_PATH_NAME                      + System.IO.Path.DirectorySeparatorChar + CultureInfo.CurrentUICulture.Name,          null, null);

					// When the culture name is already just the language, as in "en", the second
					// folder would be the first one again, so it is skipped. The same test passes
					// null for the language folder in the last call.
					if ( CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != CultureInfo.CurrentUICulture.Name ) {
						load_and_add_classes_and_msgs (RESOURCES_PATH_NAME                      + System.IO.Path.DirectorySeparatorChar + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, null, null);
					}

					load_and_add_classes_and_msgs (RESOURCES_PATH_NAME,
												   CultureInfo.CurrentUICulture.Name,
												   (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != CultureInfo.CurrentUICulture.Name) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : null);
				}
				catch {}
			}
		}


		/// <summary>
		/// Deserializes the msg_xml and returns a FB_RESOURCE_MSG object.
		/// </summary>
		/// <param name="msg_xml">The xml string to deserialize</param>
		/// <returns>A FB_RESOURCE_MSG object with data populated from the xml.</returns>
		public static FB_RESOURCE_MSG deserialize_msg (string msg_xml)
		{
			MessageData msg_data = new MessageData ();

			XmlReader xml_reader = new XmlTextReader (new StringReader (msg_xml));

			FB_XML_DESERIALIZER.deserialize_from_xml (msg_data, xml_reader);

			// The result is a plain FB_RESOURCE_MSG, so it has no class entry or message name and
			// is not added to the cache.
			FB_RESOURCE_MSG msg = new FB_RESOURCE_MSG ();
			msg.msg_number  = msg_data.MsgNumber;
			msg.brief_str   = msg_data.BriefText;
			msg.detailed_str = msg_data.DetailedText;

			return msg;
		}


		/// <summary>
		/// Reads the xml string from the resource manager and deserializes the xml
		/// returning a FB_RESOURCE_MSG object.
		/// </summary>
		/// <param name="rm">The resource manager to read the string from.</param>
		/// <param name="msg_name">The name of the resource string in the resource manager.</param>
		/// <returns>A FB_RESOURCE_MSG object with data populated from the xml.</returns>
		public static FB_RESOURCE_MSG read_and_deserialize_msg (ResourceManager rm, string msg_name)
		{
			string msg_xml;
			// A missing resource name throws here. A resource that is not a string throws
			// InvalidCastException from the cast.
			if ( (msg_xml = (string) rm.GetObject (msg_name)) == null ) {
				throw new System.Exception ();
			}

			return FB_MSG.deserialize_msg (msg_xml);
		}

		/// <summary>
		/// Gets the class name from a fully-qualified namespace name.
		/// For example, myNamespace.MyClass would return MyClass.
		/// </summary>
		/// <param name="msg_enum">The enum value whose class name will be retrieved.</param>
		/// <returns>The class name.</returns>
		public static string get_class_name_for_msg_enum (Enum msg_enum)
		{
			int    index;
			string class_name = msg_enum.GetType().FullName;

			// For a nested enum, FullName separates the outer type with '+', so
			// "TalriVia.FB_MSG+Codes" gives "FB_MSG+Codes".
			if ( (index = class_name.LastIndexOf ('.')) != -1 ) {
				class_name = class_name.Substring(index + 1);
			}
			return class_name;
		}


		/// <summary>
		/// Gets the corresponding class and message strings from a message number.
		/// Useful when attempting to get a managed constant name from a message number.
		/// File names can be created from the class name field.
		/// </summary>
		/// <param name="msg_number">The message number.</param>
		/// <param name="class_name_str">The class name returned.</param>
		/// <param name="msg_name_str">The message name returned.</param>
		/// <returns>True if a class name and message name could be retrieved from the msg_number passed in.</returns>
		public static bool get_enum_names_for_msg_number (uint msg_number, ref string class_name_str, ref string msg_name_str)
		{
			init ();

			FB_MSG msg;
			if ( message_list.TryGetValue (msg_number, out msg) ) {
				// class_entry is set for every cached message, because add_msgs assigns it before
				// adding.
				class_name_str = msg.class_entry.class_name;
				msg_name_str   = msg.msg_name;

				return true;
			}

			// On a miss both outputs are empty strings, never null.
			class_name_str = String.Empty;
			msg_name_str   = String.Empty;

			return false;
		}


		/// <summary>
		/// Gets a copy of the message for msg_number from the message dictionary.
		/// </summary>
		/// <param name="msg_number">The message number.</param>
		/// <returns>The message, or the unknown message formatted with msg_number.</returns>
		public static FB_RESOURCE_MSG get_msg (uint msg_number)
		{
			MESSAGE_DLL_RETURN msg_dll_return;
			return get_msg (msg_number, out msg_dll_return);
		}


		/// <summary>
		/// Gets a copy of the message for msg_enum from the message dictionary.
		/// </summary>
		/// <param name="msg_enum">The message id.</param>
		/// <returns>The message, or the unknown message formatted with the message number.</returns>
		public static FB_RESOURCE_MSG get_msg (Enum msg_enum)
		{
			// Unboxing to DUMMY_UINT_ENUM succeeds only when msg_enum's underlying type matches
			// that enum's. Any other enum throws InvalidCastException. The other Enum overloads
			// follow the same rule.
			return get_msg ((uint)(DUMMY_UINT_ENUM)(object)msg_enum);
		}


		/// <summary>
		/// Gets a copy of the message for msg_number from the message dictionary.
		/// If the message is not known, msg_dll_return is set to ORES_FOUND_UNKNOWN_RESOURCE_MESSAGE_STR
		/// and the unknown message, formatted with msg_number, is returned.
		/// </summary>
		/// <param name="msg_number">The message number.</param>
		/// <param name="msg_dll_return">Tells whether the requested message was found.</param>
		/// <returns>The message corresponding to msg_number.</returns>
		public static FB_RESOURCE_MSG get_msg (uint msg_number, out MESSAGE_DLL_RETURN msg_dll_return)
		{
			init ();

			FB_MSG msg;
			if ( message_list.TryGetValue (msg_number, out msg) ) {
				msg_dll_return = MESSAGE_DLL_RETURN.ORES_FOUND_REQUESTED_RESOURCE_MESSAGE_STR;

				// Callers get a copy so that formatting or editing brief_str never alters the
				// cached entry.
				msg = (FB_MSG) msg.Clone ();
			}
			else {
				msg_dll_return = MESSAGE_DLL_RETURN.ORES_FOUND_UNKNOWN_RESOURCE_MESSAGE_STR;

				// Unknown numbers fall back to message 16777226 from the XML files, or to the
				// built-in text when the files lack it. That text is formatted with the requested
				// number, so with the built-in text 300 gives "Unknown message number 0x12C".
				if ( message_list.TryGetValue (16777226u, out msg) ) {
					msg = (FB_MSG) msg.Clone ();
				}
				else {
					msg = new FB_MSG(16777226u);
					msg.msg_name   = "UNKNOWN_MESSAGE";
					msg.brief_str = "Unknown message number 0x{0:X}";
				}

				try {
					// A text with a bad placeholder throws FormatException here. The exception is
					// swallowed and the unformatted text returned.
					msg.brief_str = String.Format (msg.brief_str, msg_number);
				}
				catch {}
			}

			return msg;
		}


		/// <summary>
		/// Gets a string from the hash dictionary defined by the msg_number parameter.
		/// </summary>
		/// <param name="msg_number">msg number that corresponds to a record in messages.xml or one of the other message xml files.</param>
		/// <returns>A String corresponding to the text associated with this message.</returns>
		public static string get_brief_msg_string (uint msg_number)
		{
			return get_msg (msg_number).brief_str;
		}


		/// <summary>
		/// Gets a string from the hash dictionary defined by the msg_enum parameter.
		/// </summary>
		/// <param name="msg_enum">msg id that corresponds to a record in a *.xml file.</param>
		/// <returns>A String corresponding to the text associated with this message.</returns>
		public static string get_brief_msg_string (Enum msg_enum)
		{
			return get_brief_msg_string ((uint)(DUMMY_UINT_ENUM)(object)msg_enum);
		}

		/// <summary>
		/// Gets a string from the hash dictionary defined by the msg_enum parameter.
		/// </summary>
		/// <param name="class_enum">message class id (not used).</param>
		/// <param name="msg_enum">msg id that corresponds to a record in a *.xml file.</param>
		/// <returns>A String corresponding to the text associated with this message.</returns>
		public static string get_brief_msg_string (Enum class_enum, Enum msg_enum)
		{
			return get_brief_msg_string (msg_enum);
		}

		/// <summary>
		/// Gets a formatted string from the hash dictionary defined by the msg_number and args parameters.
		/// Unknown messages are returned without formatting with args.
		/// </summary>
		/// <param name="msg_number">the msg number that corresponds to a record in a *.xml file.</param>
		/// <param name="args">formatting objects.</param>
		/// <returns>A string.Format supplied String corresponding to message parameter.</returns>
		public static string get_formatted_brief_msg_str (uint msg_number, params object[] args)
		{
			FB_RESOURCE_MSG msg = get_msg (msg_number);

			// The unknown-message text was already formatted with the requested number inside
			// get_msg, so it is not formatted again with args. A direct request for 16777226 is
			// likewise returned unformatted.
			if ( msg.msg_number != 16777226u ) {
				try {
					// Too few args for the placeholders throws here; the text is then returned as
					// stored.
					msg.brief_str = String.Format (msg.brief_str, args);
				}
				catch {}
			}
			return msg.brief_str;
		}

		/// <summary>
		/// Gets a formatted string from the hash dictionary defined by the msg_enum and args parameters.
		/// </summary>
		/// <param name="class_enum">class id (not used).</param>
		/// <param name="msg_enum">msg id that corresponds to a record in a *.xml file.</param>
		/// <param name="args">formatting objects.</param>
		/// <returns>A string.Format supplied String corresponding to message parameter.</returns>
		public static string get_formatted_brief_msg_str (Enum class_enum, Enum msg_enum, params object[] args)
		{
			return get_formatted_brief_msg_str (msg_enum, args);
		}

		/// <summary>
		/// Gets a formatted string from the hash dictionary defined by the msg_enum and args parameters.
		/// </summary>
		/// <param name="msg_enum">msg id that corresponds to a record in a *.xml file.</param>
		/// <param name="args">formatting objects.</param>
		/// <returns>A string.Format supplied String corresponding to message parameter.</returns>
		public static string get_formatted_brief_msg_str (Enum msg_enum, params object[] args)
		{
			return get_formatted_brief_msg_str ((uint)(DUMMY_UINT_ENUM)(object)msg_enum, args);
		}

		/// <summary>
		/// Gets a string from the hash dictionary defined by the msg_number parameter.
		/// </summary>
		/// <param name="msg_number">MessageDetailed number msg_number is a msg number that corresponds to a record in a *.xml file.</param>
		/// <returns>A String corresponding to the text associated with this MessageDetailed.</returns>
		public static string get_detailed_msg_string (uint msg_number)
		{
			FB_RESOURCE_MSG msg = get_msg (msg_number);

			// Can be null or empty when the message had no <detail> element.
			// get_detailed_or_brief_msg_string covers that case.
			return msg.detailed_str;
		}


		/// <summary>
		/// Gets a string from the hash dictionary defined by the msg_enum parameter.
		/// </summary>
		/// <param name="msg_enum">msg_enum is a msg id that corresponds to a record in a *.xml file.</param>
		/// <returns>A String corresponding to the text associated with this MessageDetailed.</returns>
		public static string get_detailed_msg_string (Enum msg_enum)
		{
			return get_detailed_msg_string ((uint)(DUMMY_UINT_ENUM)(object)msg_enum);
		}

		/// <summary>
		/// Gets a string from the hash dictionary defined by the msg_enum parameter.
		/// </summary>
		/// <param name="class_enum">class_enum is a class id (not used).</param>
		/// <param name="msg_enum">msg_enum is a msg id defined in a *.h.</param>
		/// <returns>A String corresponding to the text associated with this MessageDetailed.</returns>
		public static string get_detailed_msg_string (Enum class_enum, Enum msg_enum)
		{
			return get_detailed_msg_string (msg_enum);
		}

		/// <summary>
		/// Returns the detailed string of a message, or its brief string when there is no detailed string.
		/// </summary>
		/// <param name="msg_number">MessageDetailed number msg_number is a msg number that corresponds to a record in a *.xml file.</param>
		/// <returns>A String corresponding to the text associated with this detailed MessageDetailed.</returns>
		public static string get_detailed_or_brief_msg_string (uint msg_number)
		{
			FB_RESOURCE_MSG resource_msg;

			resource_msg = get_msg (msg_number);

			// Null and empty are treated alike, so a blank <detail> also falls back to the brief
			// text.
			if ( string.IsNullOrEmpty (resource_msg.detailed_str) ) {
				return resource_msg.brief_str;
			}
			else {
				return resource_msg.detailed_str;
			}
		}


		/// <summary>
		/// Returns the detailed string of a message, or its brief string when there is no detailed string.
		/// </summary>
		/// <param name="msg_enum">msg_enum is a msg id that corresponds to a record in a *.xml file.</param>
		/// <returns>A String corresponding to the text associated with this detailed MessageDetailed.</returns>
		public static string get_detailed_or_brief_msg_string (Enum msg_enum)
		{
			return get_detailed_or_brief_msg_string ((uint)(DUMMY_UINT_ENUM)(object)msg_enum);
		}

		/// <summary>
		/// Returns the detailed string of a message, or its brief string when there is no detailed string.
		/// </summary>
		/// <param name="class_enum">class_enum is a class id (not used).</param>
		/// <param name="msg_enum">msg_enum is a msg id defined in a *.h.</param>
		/// <returns>A String corresponding to the text associated with this detailed MessageDetailed.</returns>
		public static string get_detailed_or_brief_msg_string (Enum class_enum, Enum msg_enum)
		{
			return get_detailed_or_brief_msg_string (msg_enum);
		}


		/// <summary>
		/// this function return a FB_SEND_ERROR_TYPE by looking for the error number into each
		/// error_code arrays.
		/// </summary>
		/// <param name="error_number">A value that represent the error code!</param>
		/// <returns>
		/// success, busy, no_dial_tone, no_answer, retryable, document_conversion,
		/// voice_answered, aborted or non_retryable.
		/// </returns>
		/// <remarks>
		/// Everytime a new error code is added this function must be updated!
		/// </remarks>
		public static FB_SEND_ERROR_TYPE get_send_error_type (uint error_number)
		{
			// Zero is the only success code and is checked before any list.
			if ( error_number == 0 )
			{
				return FB_SEND_ERROR_TYPE.SUCCESS;
			}

			//Go thought the group of error code to check if the current error is within that groupe.
			if ( is_send_error_type(FB_SEND_ERROR_TYPE.BUSY, error_number) )
			{
				return FB_SEND_ERROR_TYPE.BUSY;
			}
			else if ( is_send_error_type(FB_SEND_ERROR_TYPE.NO_DIAL_TONE, error_number) )
			{
				return FB_SEND_ERROR_TYPE.NO_DIAL_TONE;
			}
			else if ( is_send_error_type(FB_SEND_ERROR_TYPE.NO_ANSWER, error_number) )
			{
				return FB_SEND_ERROR_TYPE.NO_ANSWER;
			}
			else if ( is_send_error_type(FB_SEND_ERROR_TYPE.RETRYABLE, error_number) )
			{
				return FB_SEND_ERROR_TYPE.RETRYABLE;
			}
			else if ( is_send_error_type(FB_SEND_ERROR_TYPE.DOCUMENT_CONVERSION, error_number) )
			{
				return FB_SEND_ERROR_TYPE.DOCUMENT_CONVERSION;
			}
			else if ( is_send_error_type(FB_SEND_ERROR_TYPE.VOICE_ANSWERED, error_number) )
			{
				return FB_SEND_ERROR_TYPE.VOICE_ANSWERED;
			}
			else if ( is_send_error_type(FB_SEND_ERROR_TYPE.ABORTED, error_number) )
			{
				return FB_SEND_ERROR_TYPE.ABORTED;
			}
			else
				return FB_SEND_ERROR_TYPE.NON_RETRYABLE;
		}


		/// <summary>
		/// Tests membership in one group only. Zero belongs only to SUCCESS. NON_RETRYABLE answers
		/// true for every nonzero number, including numbers listed in another group, so it is not
		/// the complement of the other groups. Use get_send_error_type to get a single
		/// classification.
		/// </summary>
		public static bool is_send_error_type (FB_SEND_ERROR_TYPE error_type, uint error_number)
		{
			if ( error_number == 0 )
			{
				return error_type == FB_SEND_ERROR_TYPE.SUCCESS;
			}


			if ( error_type == FB_SEND_ERROR_TYPE.BUSY )
			{
				// Arrays are searched linearly, so their entries need no particular order.
				return (Array.IndexOf(busy_error_numbers, error_number) >= 0);
			}
			else if ( error_type == FB_SEND_ERROR_TYPE.NO_DIAL_TONE )
			{
				return (Array.IndexOf (no_dial_tone_error_numbers, error_number) >= 0);
			}
			else if ( error_type == FB_SEND_ERROR_TYPE.NO_ANSWER )
			{
				return (Array.IndexOf(no_answer_error_numbers, error_number) >= 0);
			}
			else if ( error_type == FB_SEND_ERROR_TYPE.RETRYABLE )
			{
				return (Array.IndexOf (retryable_error_numbers, error_number) >= 0);
			}
			else if ( error_type == FB_SEND_ERROR_TYPE.DOCUMENT_CONVERSION )
			{
				return (Array.IndexOf (document_conversion_error_numbers, error_number) >= 0);
			}
			else if ( error_type == FB_SEND_ERROR_TYPE.VOICE_ANSWERED )
			{
				return error_number == 28025u || error_number == 30246u;
			}
			else if ( error_type == FB_SEND_ERROR_TYPE.ABORTED )
			{
				switch ( error_number )
				{
					case 311u:
					case 4118u:
					case 30258u:
						return true;

					default:
						return false;
				}
			}
			else
				return error_type == FB_SEND_ERROR_TYPE.NON_RETRYABLE;
		}
	} //public class FB_MSG : FB_RESOURCE_MSG


	[Serializable]
	class MessageData
	{
		public uint   MsgNumber;
		public string BriefText;
		public string DetailedText;
	}
}
