namespace TalriVia
{
	/// <summary>
	/// Batches several delete statements into one command text.
	/// </summary>
	
	public class SQL_DELETE_MANY: DATABASE_DELETE_MANY
	{
		#region Public Functions


		//**************************************************
		//***** Function:  Delete
		//
		// Changes:
		//   10/16/01:  Creation
		//   11/15/01:  Ported
		//   09/15/03:  Converted to SQL
		//
		//***** Description
		//
		// Delete a set of data - Implementing the abstract
		//
		//**************************************************

		public override void delete( string table_name, string where_str )
		{
			// Semicolons go only between statements, so the first delete in a batch gets no
			// leading separator.
			if ( m_sb.Length > 0 )
				m_sb.Append( ';' );
			
			// Both arguments are appended as given; an empty where_str leaves a bare WHERE.
			m_sb.Append( "DELETE FROM " );
			m_sb.Append( table_name );
			m_sb.Append( " WHERE " );
			m_sb.Append( where_str );

		}		// delete()
		
		#endregion	// Public Functions
	}

}
