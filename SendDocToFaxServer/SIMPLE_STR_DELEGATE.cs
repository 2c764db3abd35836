namespace TalriVia {
    /// <summary>
    /// Takes an XML string and returns a string result.
    /// </summary>
    delegate string SIMPLE_STR_DELEGATE(string input_xml_string);
} //namespace TalriVia
