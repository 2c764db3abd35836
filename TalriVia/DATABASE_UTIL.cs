/*
 * Defines the abstract contract that each database backend implements: connecting, listing and
 * changing databases, tables and columns, adding, modifying, querying and deleting records, moving
 * files or base64 text in and out of columns, and transactions. Shared public fields hold settings
 * such as the command timeout and date/time handling. They also hold the outcome of the last
 * operation in last_error_str and last_error_type, which callers read after a method returns false
 * or null. The few concrete members build on that contract: compare_columns_on_open_connection
 * calls the abstract get_columns and records any mismatch in the error fields. format_data and
 * build_tsql_delete produce SQL text from raw strings, and output_index grows an index list that
 * may start out null.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace TalriVia
{
	/// <summary>
    /// created_command should always be non-null in the sub-classes when we enter the main body of a method.
	/// Also, make sure you call set_last_error in all your catch all handlers
	/// </summary>
	public abstract class DATABASE_UTIL
	{
        /// <summary>
        /// Pairs an index name with its column list, kept as one unparsed string; output_index
        /// gathers these into a list.
        /// </summary>
        public class INDEX
        {
            public string index_name;
            public string columns;

            public INDEX(string index_name, string columns)
            {
                this.index_name = index_name;
                this.columns = columns;
            }
        }

        public const string prop_Name = "Name";
        public const string prop_Type = "Type";
        public const string prop_Remarks = "Remarks";
        public const string prop_Size = "Size";
        public const string prop_Default = "Default";
        public const string prop_PrimaryKey = "PrimaryKey";
        public const string prop_PrimaryKeyName = "PrimaryKeyName";
        public const string prop_Unique = "Unique";
        public const string prop_UniqueName = "UniqueName";
        public const string prop_Indexed = "Indexed"; // The column has been indexed 
        public const string prop_TableIndexes = "TableIndexes";
        public const string prop_CharSet = "CharSet";
        public const int DEFAULT_COMMAND_TIMEOUT_SECONDS = -1;

        
		public enum DATABASE_TYPE {MSSQL, OLEDB, SQLCE, ODBC, MYSQL, SQLCE4, IGNITE_ODBC};
		/// <summary>
		/// clear_last_errors is the only method in this class that sets Success, and the concrete
		/// methods here set only Fatal when they fail.
		/// </summary>
		public enum ERROR_TYPE {Success, Fatal, Failover, Retry};
        public delegate ERROR_TYPE GET_ERROR_TYPE_CALLBACK(int error_number);
        public delegate void ResultRowReadCallback(List<string> column_names, List<Object> row);

        /// <summary> A timeout may be specified, but be sure to call try/catch around operations that make SQL calls for the timeout exception.
        /// </summary>
        public int command_timeout_seconds = DEFAULT_COMMAND_TIMEOUT_SECONDS;
		public string last_error_str;
		/// <summary>
		/// Starts at Fatal, so until clear_last_errors runs the object reports a failed state even
		/// if nothing has been called yet.
		/// </summary>
		public ERROR_TYPE last_error_type = ERROR_TYPE.Fatal;
        public string last_cmd_text; // for almost all commands, this will simply be the contents of the last executed ado.net command              
        public DATABASE_TYPE db_type;
        public bool include_milliseconds; // some code isn't able to cope with milliseconds included in date/time columns
		public int open_connection_count; // allows you to check connection count before closing and opening connection
        public int rows_affected; // counts for many delete/insert/modify
        public bool datetime_is_local;
        public bool datetime_is_native; // retrieve datetime fields as native datetime data types (allows for cross-platform support of timestamps)
        /// <summary>
        /// Used to cut a column definition down to its first word, the column name, when comparing
        /// table layouts.
        /// </summary>
        private char[] space_delimiter = { ' ' };

        protected DATABASE_UTIL ()
        {
        }

        /// <summary>
        /// Initialisation functions
        /// </summary>
        public abstract string init_server (string server_name);
        public abstract string init_server (string server_name, string user_name, string user_password);
        public abstract string init_server(string server_name, string user_name, string user_password, int connect_timeout_seconds);
        public abstract bool connect_to_server (string server_name, string database_name);
        public abstract bool connect_to_server (string server_name, string user_name, 
			string user_password, string database_name);
        public abstract bool connect_to_server(string server_name, string user_name, string user_password, string database_name, int connect_timeout_seconds);
        public abstract bool open_connection (string database_name);
        public abstract bool open_connection_with_retries(string database_name, int retry_count);
		public abstract bool close_connection ();

        /// <summary>
        /// Serecting/defining databases
        /// </summary>
        public abstract SMALL_PROPS[] get_databases();
        public abstract SMALL_PROPS[] get_tables();
        public abstract bool find_database (string database_name);
		public abstract bool create_database (string database_name, string database_file_name, 
			int initial_size_mb);
        public abstract bool delete_database (string database_name);
        public abstract bool change_database (string database_name);

        /// <summary>
        /// Defining/managing database columns
        /// </summary>
		public abstract bool create_table (string table_name, string[] columns);
		public abstract bool create_table (string table_name, string[] columns, string suffix);
		public abstract bool delete_table (string table_name);
        public abstract SMALL_PROPS[] get_columns (string table_name);
        public abstract bool add_column(string table_name, string column);
        public abstract bool modify_column (string table_name, string column);
        public abstract bool delete_column(string table_name, string column);
        public abstract bool add_unique_to_column (string table_name, string column);       

        /// <summary>
        /// Returns true only when the table's current columns match cols_in_init_form in count and,
        /// position by position, in their first space-separated word, so types, sizes and
        /// constraints are ignored; a current column named "id" matches the definition "id INT NOT
        /// NULL". A mismatch records a "have changed" message with Fatal, a null result from
        /// get_columns returns false without touching the error fields, and an exception such as
        /// one from a null cols_in_init_form is caught and stored as Fatal.
        /// </summary>
        public bool compare_columns_on_open_connection (string table_name, string[] cols_in_init_form)
		{
			try 
			{
				SMALL_PROPS[] current_cols = get_columns(table_name);

                if (current_cols != null)
                {
                    if (current_cols.Length == cols_in_init_form.Length)
                    {
                        // Walks from the last column to the first; i reaches -1 only if no pair
                        // differed, otherwise the break leaves it at the first differing index
                        // counted from the end.
                        int i = current_cols.Length;

                        while (--i >= 0)
                        {
                            SMALL_PROPS col = current_cols[i];
                            string name = col.get_str(DATABASE_UTIL.prop_Name);

                            if (name.Split(space_delimiter)[0] != cols_in_init_form[i].Split(space_delimiter)[0])
                                break;
                        }

                        if (i < 0)
                            return true;
                    }

                    // Reached both when the column counts differ and when a name differs.
                    last_error_str = "Columns for table '" + table_name + "' have changed";
                    last_error_type = DATABASE_UTIL.ERROR_TYPE.Fatal;
                }
			} 
			catch (Exception e) {
				last_error_str = e.Message;
				last_error_type = DATABASE_UTIL.ERROR_TYPE.Fatal;
			}
			return false;
        }

        /// <summary>
        /// Leaves last_error_str as an empty string rather than null, with last_error_type at
        /// Success.
        /// </summary>
        public void clear_last_errors ()
		{
			last_error_str = string.Empty;
			last_error_type = DATABASE_UTIL.ERROR_TYPE.Success;
		}
        
        
        /// <summary>
        /// Turns text into a quoted SQL string literal by doubling each single quote, so O'Brien
        /// becomes 'O''Brien'; a null data throws NullReferenceException from Replace.
        /// </summary>
        public string format_data(string data)
        {
            return "'" + data.Replace("'", "''") + "'";           
        }
        /// <summary>
        /// Same quoting as format_data, usable without an instance.
        /// </summary>
        public static string static_format_data(string data)
        {
            return "'" + data.Replace("'", "''") + "'";
        }
        /// <summary>
        /// Passes a null with_str, so the statement gets no WITH clause.
        /// </summary>
        protected string build_tsql_delete(string table_name, int count, string where_str)
        {
            return build_tsql_delete(table_name, count, null, where_str);
        }
        /// <summary>
        /// Builds T-SQL DELETE text by appending the pieces verbatim, so where_str must already
        /// hold quoted values, for example from format_data. With table t, count 5, with_str
        /// "ROWLOCK" and where_str "id = 1" the result is DELETE TOP(5) FROM t WITH ROWLOCK WHERE
        /// id = 1. A count of zero or less omits TOP, so every matching row is deleted; WITH is
        /// dropped when with_str is null or empty, but WHERE only when where_str is null.
        /// </summary>
        protected string build_tsql_delete (string table_name, int count, string with_str, string where_str)
        {
            System.Text.StringBuilder buf = new System.Text.StringBuilder("DELETE");
            if (count > 0)
            {
                buf.Append(" TOP(");
                buf.Append(count);
                buf.Append(")");
            }

            buf.Append(" FROM ");
            buf.Append(table_name);

            if (!string.IsNullOrEmpty(with_str))
            {
                buf.Append(" WITH ");
                buf.Append(with_str);
            }

            if (where_str != null)
            {
                buf.Append(" WHERE ");
                buf.Append(where_str);
            }

            return buf.ToString();
        }
        /// <summary>
        /// Takes the list by ref so that a null list is created here and handed back to the caller;
        /// later calls with the same variable append to it.
        /// </summary>
        protected void output_index(ref List<DATABASE_UTIL.INDEX> index_list, DATABASE_UTIL.INDEX index)
        {
            if (index_list == null)
            {
                index_list = new List<DATABASE_UTIL.INDEX>();
            }

            index_list.Add(index);
        }
        
        /// <summary>
        /// All IO functions
        /// </summary>
        
        // Add functions

        public abstract bool add_record (string table_name, string[] columns, 			
			string[] values, out object identity);

		public abstract int add_record (string table_name, string[] columns, 			
			string[] values);

        public abstract bool add_record_no_identity_column (string table_name, string[] columns, string[] values);
        public abstract object[] add_record_many(DATABASE_ADD_MANY add_many);
        public abstract bool add_record_many_no_identity_column(DATABASE_ADD_MANY add_many);
        
        // Modify functions
        public abstract bool modify_record (string table_name, string where_str,            
			string[] columns, string[] values);
        public abstract bool modify_record_many(DATABASE_MODIFY_MANY modify_many);

        // Get functions
	    public abstract object[] query (string table_name, int count,
            string[] columns, string where, string[] order_by);
        public abstract object[] query(string table_name, int count,
            string[] columns, string with, string where, string[] order_by);
        /// <summary>
        /// Parameterised query forms: one returns rows as lists with the column names as an out
        /// value, the other returns nothing and hands rows to a ResultRowReadCallback.
        /// </summary>
        public abstract List<List<Object>> query (string query_str, Dictionary<string, Object> parameters, out List<string> column_names);
        public abstract void query(string query_str, Dictionary<string, Object> parameters, ResultRowReadCallback rowReadCallback);
        public abstract object[] query(string query_str);
        public abstract object[] query_distinct(string table_name, int count,
            string[] columns, string where, string[] order_by);
        public abstract object[] query_distinct(string table_name, int count,
            string[] columns, string with, string where, string[] order_by);
        public abstract int get_record_count (string table_name);
        public abstract int get_record_count(string table_name, string where_str);

        // Delete functions
        public abstract bool delete_record (string table_name, string where_str);
        public abstract bool delete_record(string table_name, int count, string where_str);
        /// <summary>
        /// The base version ignores with_str and forwards to the three-argument overload; backends
        /// that support table hints can override it.
        /// </summary>
        public virtual bool delete_record(string table_name, int count, string with_str, string where_str)
        {
            return delete_record(table_name, count, where_str);
        }
        public abstract bool delete_ordered_records (string table_name, string column, int count, string where_str);
        public abstract bool delete_record_many(DATABASE_DELETE_MANY delete_many);

        // Working with files
        public abstract bool save_file_to_column (string table_name, string where_str,
			string column_name, string file_name);
        public abstract bool save_base64_string_to_column(string table_name,
            string where_str, string column_name, StringReader sr);
        public abstract bool save_base64_string_to_column(string table_name,
            string where_str, string column_name, XmlTextReader tr);
        public abstract bool read_file_from_column (string table_name, string where_str,
			string column_name, string file_name);
        public abstract bool read_base64_string_from_column (string table_name,
			string where_str, string column_name, StringWriter sw);
        public abstract bool read_base64_string_from_column (string table_name,
			string where_str, string column_name, XmlTextWriter tw);
        public abstract bool read_base64_string_from_column (string table_name,
			string where_str, string column_name, XmlTextWriter tw, byte[] ignore_first_bytes);

        // Misc. things to do with sql server 
        public abstract bool begin_transaction ();
        public abstract bool end_transaction (bool commit);
        public abstract string get_dbg ();
        public abstract void abort ();
        public abstract string get_db_info ();
        public abstract DbCommand created_command { get; set; }

        public abstract string augment_exception_ToString(Exception e);
        public abstract void set_last_error (Exception e);
        public abstract DATABASE_UTIL.ERROR_TYPE get_error_type (Exception e);
        public abstract DbParameter new_db_parameter();
    }
}
