namespace TalriVia
{
	public static class STR_UTIL
	{
		/// <summary>
		/// The string as an int, or default_value when it is null or no number.
		/// </summary>
		public static int GetInt( string str, int default_value )
		{
			int value;
			return int.TryParse( str, out value ) ? value : default_value;
		}
	}	// class STR_UTIL
}
