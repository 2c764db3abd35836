/*
 * Runs the DATABASE_UTIL operations against an ODBC source through one System.Data.Odbc
 * connection. It builds SQL text by joining caller strings, runs it, and on failure records
 * last_error_str and last_error_type rather than throwing. connect_to_server must run first
 * because it creates odbc_con. open_connection and close_connection then count nested opens, so
 * only the first open and the last close touch the physical link. Running methods keep their
 * command in current_cmd, which abort and close_connection cancel. Queries pass through
 * make_query_str and execute_reader_and_return_data, while get_tables_and_views calls odbc32.dll
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// ODBC implementation of DATABASE_UTIL. The db_type chosen at construction switches on the
    /// IGNITE_ODBC-only paths: the server version lookup in init_server, and the VARCHAR size and
    /// sys.indexes handling in get_columns.
    /// </summary>
    public class ODBC_UTIL : DATABASE_UTIL
    {
        
        /// <summary>
        /// Created by connect_to_server, which replaces it on each call. Every command method
        /// dereferences it, so connect_to_server has to succeed before any of them can work.
        /// </summary>
        public OdbcConnection odbc_con;
        /// <summary>
        /// The command currently being executed. Methods set it before execution and mostly reset
        /// it to null afterwards, so abort and close_connection cancel only a command that may
        /// still be running.
        /// </summary>
        OdbcCommand current_cmd;
        /// <summary>
        /// The server_name given to connect_to_server. The first open_connection overwrites it with
        /// that call's database_name, and set_connection_string rebuilds the connection string from
        /// it.
        /// </summary>
        String m_odbc_dsn;
        /// <summary>
        /// Kept with m_user_password so set_connection_string can rebuild the connection string
        /// without the caller passing the credentials again.
        /// </summary>
        String m_user_name;
        String m_user_password;
        /// <summary>
        /// Set only by set_connection_string. While it is still null, get_db_info reports the DSN
        /// alone.
        /// </summary>
        String m_database_name;

        

        /// <summary>
        /// Chains through the bool constructor, which in turn passes DATABASE_TYPE.ODBC as the
        /// dialect.
        /// </summary>
        public ODBC_UTIL() : this(true)
        {
        }

        /// <summary>
        ///    Constructor.
        /// <summary>
        /// <param name="use_pooled_connections">TRUE to re-use an open connection.</param param="use_pooled_connections">
        public ODBC_UTIL(bool use_pooled_connections) 
                : this(true, DATABASE_TYPE.ODBC)
        {
        }

        public ODBC_UTIL(bool use_pooled_connections, DATABASE_TYPE db_type) 
        {
            // This constructor is the only one that stores anything. An instance built through the
            // other two always ends up with DATABASE_TYPE.ODBC.
            this.db_type = db_type;
        }

        
        public override System.Data.Common.DbParameter new_db_parameter()
        {
            // Returns the ODBC provider's parameter type, so code that works only with DbParameter
            // still gets a parameter that fits the OdbcCommand objects created here.
            return new System.Data.Odbc.OdbcParameter();
        }

        public override void set_last_error(System.Exception e)
        {
            // ODBC exceptions do not include the entire inner exception so let's create our own string.
            last_error_str = e.ToString();
            // Every catch that calls this reports the exception as Fatal, whatever its kind.
            // Callers therefore cannot tell a transient failure from a permanent one through
            // last_error_type.
            last_error_type = ERROR_TYPE.Fatal;
        }

        /// <summary>
        /// Connect to the database server's master database using DSN and default user name and credentials.
        /// Creates, opens and closes an HSQL ODBC connection while performing its action.
        /// Used to create new databases.
        /// </summary>
        /// <param name="server_name">The data source name (DSN) of the desired connection.</param>
        /// <returns>Database server version on success, null on failure.</returns>
        public override string init_server(string server_name)
        {
            // Passes no credentials and a timeout of 0. The four-argument overload does the work.
            return init_server(server_name, null, null, 0);
        }

        /// <summary>
        /// Connect to the database server's master database using DSN and user name and credentials given.
        /// Creates, opens and closes an HSQL ODBC connection while performing its action.
        /// Used to create new databases.
        /// </summary>
        /// <param name="server_name">The data source name (DSN) of the desired connection.</param>
        /// <param name="user_name">The user name to use for accessing the database.</param>
        /// <param name="user_password">The user password to go with the user name.</param>
        /// <returns>Database server version on success, null on failure.</returns>
        public override string init_server(string server_name, string user_name, string user_password)
        {
            return init_server(server_name, user_name, user_password, 0);
        }

        public override string init_server(string server_name, string user_name, string user_password, int connect_timeout_seconds)
        {
            // Stays null unless the connect, open and schema read all succeed, so null is what the
            // caller sees on any failure.
            string version = null;

            // Sources other than IGNITE_ODBC return an empty string right away, without
            // connecting. An empty string is not null, so the caller does not read it as a
            // failure.
            if (db_type != DATABASE_TYPE.IGNITE_ODBC)
            {
                return string.Empty;
            }

            // The counter before this call lets the catch close only an open made here. A
            // connection the caller already had open keeps its count.
            int previous_connected_count = open_connection_count;
            last_error_type = ERROR_TYPE.Success;

            try
            {
                // Both calls record their own errors and return false. Short-circuiting means a
                // failed connect never attempts the open.
                if (connect_to_server(server_name, user_name, user_password, null, connect_timeout_seconds) &&
                      open_connection(server_name))
                {
                    // The DataSourceInformation schema collection has a single row describing the
                    // data source. Its product name and version are joined with one space.
                    using (DataTable schematable = odbc_con.GetSchema("DataSourceInformation"))
                    {
                        DataRow r = schematable.Rows[0];
                        version = r["DataSourceProductName"] + " " + r["DataSourceProductVersion"];
                    }

                    // Balances the open_connection above, so the counter drops back to
                    // previous_connected_count.
                    close_connection();
                }
            }
            catch (Exception e)
            {
                // The count rises only if open_connection succeeded before the exception, so this
                // close cannot take away an open that belongs to the caller.
                if (open_connection_count > previous_connected_count)
                {
                    close_connection();
                }

                set_last_error(e);
            }

            return version;
        }

        /// <summary>
        ///    Create a new database.
        /// <param name="database_name">Name of database to create.</param>
        /// <param name="database_file_name">Not applicable for ODBC - has no meaning</param>
        /// <param name="initial_size_mb">Not applicable for ODBC - has no meaning</param>
        /// <summary>
        public override bool create_database(string database_name, string database_file_name,
                                             int initial_size_mb)
        {
            // The ODBC source's databases are outside this class's control, so this only records
            // the "Not supported" error and returns false.
            set_Not_Supported_error();
            return false;
        }

        public override bool delete_database(string database_name)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool connect_to_server(string server_name, string database_name)
        {
            // Forwards with no credentials and a timeout of 0.
            return connect_to_server(server_name, null, null, database_name, 0);
        }

        public override bool connect_to_server(string server_name, string user_name, string user_password,
                                               string database_name)
        {
            return connect_to_server(server_name, user_name, user_password, database_name, 0);
        }

        public override bool connect_to_server(string server_name, string user_name, string user_password,
                                               string database_name, int connect_timeout_seconds)
        {
            try
            {
                // Only builds the connection object and does not open it, so a bad DSN or bad
                // credentials show up in open_connection. The assignments inside the argument list
                // store the DSN and credentials that set_connection_string reuses. database_name
                // and connect_timeout_seconds do not reach the connection string.
                odbc_con = new OdbcConnection(get_connection_string(m_odbc_dsn = server_name, m_user_name = user_name, m_user_password = user_password));
                clear_last_errors();
                return true;
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            return false;
        }

        public override bool open_connection(string database_name)
        {
            try
            {
                // Only the first open touches the physical connection. Nested calls just raise the
                // count. Example: open, open, close, close opens once and closes on the second
                // close.
                if (open_connection_count == 0)
                {
                    // The argument becomes the new DSN, so it must be a DSN or connection string
                    // and not a bare database name. init_server follows this by passing
                    // server_name. The ConnectionString of an OdbcConnection can only be set while
                    // it is closed, which this guard ensures.
                    m_odbc_dsn = database_name;
                    set_connection_string(database_name);
                    odbc_con.Open();
                }

                // The count rises only after Open succeeds. A failed open leaves the count
                // unchanged.
                ++open_connection_count;
                clear_last_errors();
                return true;
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            return false;
        }

        public override bool open_connection_with_retries(string database_name, int retry_count)
        {
            // Counts attempts, not retries. Example: retry_count 3 gives at most three open
            // attempts with two one-second sleeps between them. A retry_count of 0 or 1 gives one
            // attempt.
            int try_count = 0;

            try
            {
                // open_connection catches its own exceptions and returns false, so failures land
                // here and not in the catch below.
                while (!open_connection(database_name))
                {
                    if (++try_count >= retry_count)
                    {
                        return false;
                    }

                    Thread.Sleep(1000);
                }

                clear_last_errors();
                return true;
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            return false;
        }

        public override bool close_connection()
        {
            try
            {
                // Only the close that brings the count to zero, or below it, closes the physical
                // link. Example: with count 2, the first close leaves 1 and returns true without
                // touching the connection.
                if (--open_connection_count <= 0)
                {
                    if (current_cmd != null)
                    {
                        try
                        {
                            // Cancels a command that may still be running before Close. Exceptions
                            // from Cancel are swallowed so the physical close still happens.
                            current_cmd.Cancel();
                            current_cmd = null;
                        }
                        catch
                        {
                        }
                    }

                    odbc_con.Close();
                    // Resets the counter after a surplus close. Example: close with count 0 takes
                    // it to -1, closes, then stores 0, so the next open_connection opens the link
                    // again.
                    open_connection_count = 0;
                }

                clear_last_errors();
                return true;
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            return false;
        }


        /// <summary>
        ///    Create a command.
        /// <returns>DbCommand object.</returns>
        /// <summary>
        public override System.Data.Common.DbCommand create_command()
        {
            // The new command is bound to odbc_con but is not stored in current_cmd. The
            // created_command property is the way to make abort and close_connection see it.
            return odbc_con.CreateCommand();
        }

        public override System.Data.Common.DbCommand created_command
        {
            get { return current_cmd; }
            // Values must be OdbcCommand instances or null; any other DbCommand makes the cast
            // throw InvalidCastException.
            set { current_cmd = (OdbcCommand)value; }
        }

        public override string augment_exception_ToString(System.Exception e)
        {
            // Adds nothing beyond ToString, the same text set_last_error stores.
            return e.ToString();
        }


        /// <summary>
        ///    Static function to return the DataAdapter and CommandBuilder from a command_str and connect_str.
        /// <param name="command_str">The command string.</param>
        /// <param name="connect_str">The connection string.</param>
        /// <param name="dataAdapter">The OUT arg DbDataAdapter.</param>
        /// <param name="commandBuilder">The OUT arg DbCommandBuilder.</param>
        /// <summary>
        public static void get_DataAdapter_and_CommandBuilder(string command_str, string connect_str,
                    out DbDataAdapter dataAdapter, out DbCommandBuilder commandBuilder)
        {
            // Both outputs start as null, so when this method throws the caller never holds a
            // half-built adapter.
            dataAdapter = null;
            commandBuilder = null;

            try
            {
                dataAdapter = new OdbcDataAdapter(command_str, connect_str);
                // The command builder derives insert, update and delete commands from the
                // adapter's select text. It needs the concrete OdbcDataAdapter, hence the cast.
                commandBuilder = new OdbcCommandBuilder((OdbcDataAdapter)dataAdapter);
            }
            catch (Exception e)
            {
                // Per http://support.microsoft.com/kb/310107
                // In Visual C#, you must call the Dispose method over the DataAdapter constructor or the database
                // connection is held open unless the garbage collector (GC) calls the Finalize method.
                if (dataAdapter != null)
                {
                    // The existing note explains why the adapter is disposed. The exception is
                    // then rethrown, so the caller gets either both objects or an exception.
                    dataAdapter.Dispose();
                    dataAdapter = null;
                }

                throw e;
            }
        }

        /// <summary>
        /// Make sure there is a navigatable database with the given name.
        /// </summary>
        /// <param name="database_name">Database name without extension.</param>
        /// <returns>TRUE == found existing database.</returns>
        public override bool find_database(string database_name)
        {
            set_Not_Supported_error();
            return false;
        }

        /// <summary>
        /// Get list of databases in the current database server user login.
        /// </summary>
        /// <returns>Array of SMALL_PROPs each containing a prop_Name that is the name of an available database.</returns>
        public override SMALL_PROPS[] get_databases()
        {
            // Returns null after recording "Not supported". Callers have to check for null before
            // using the array.
            set_Not_Supported_error();
            return null;            
        }


        /// <summary>
        /// Retrieve array of tables in the current database.
        /// </summary>
        /// <returns>Array of table names on success, NULL on failure.</returns>
        public override SMALL_PROPS[] get_tables()
        {
            SMALL_PROPS[] tables_array = null;

            // Schema reads run no SQL text, so last_cmd_text is cleared and does not keep the text
            // of an earlier statement.
            last_cmd_text = string.Empty;
            try
            {
                // The Tables schema collection has one row per catalog object. Each row becomes a
                // SMALL_PROPS carrying only prop_Name, in schema row order.
                using (DataTable schematable = odbc_con.GetSchema("Tables"))
                {
                    tables_array = new SMALL_PROPS[schematable.Rows.Count];
                    int x = 0;
                    foreach (DataRow r in schematable.Rows)
                    {
                        SMALL_PROPS props = new SMALL_PROPS();
                        props.Add(prop_Name, r["TABLE_NAME"].ToString());
                        tables_array[x++] = props;
                    }
                }

                clear_last_errors();
            }
            catch (Exception e)
            {
                current_cmd = null;
                set_last_error(e);
            }

            // Null when the schema read fails, with the error recorded. Otherwise one entry per
            // schema row, possibly zero.
            return tables_array;
        }

        public SMALL_PROPS[] get_tables_and_views(bool get_views)
        {
            // Opens its own native ODBC connection from odbc_con.ConnectionString, outside
            // open_connection_count, and lists catalog objects with SQLTables. Any step that fails
            // skips the rest and falls through to the frees, so the result is a partial or empty
            // array, never null, and no last error is recorded.
            List<SMALL_PROPS> tables_and_views = new List<SMALL_PROPS>();

            uint env_handle;
            // Every later handle is a child of this environment handle. Each allocation is freed
            // on the way out, in reverse order.
            if (ODBCDLL.sql_ok(ODBCDLL.SQLAllocHandle(ODBCDLL.SQL_HANDLE_ENV, ODBCDLL.SQL_NULL_HANDLE, out env_handle)))
            {
                // ODBC requires the environment's ODBC version attribute to be set before a
                // connection handle can be allocated from it.
                if (ODBCDLL.sql_ok(ODBCDLL.SQLSetEnvAttr(
                                            env_handle, 
                                            ODBCDLL.SQL_ATTR_ODBC_VERSION, 
                                            ODBCDLL.SQL_OV_ODBC3, 
                                            0)))
                {
                    uint connection_handle;
                    if (ODBCDLL.sql_ok(ODBCDLL.SQLAllocHandle(ODBCDLL.SQL_HANDLE_DBC, env_handle, out connection_handle)))
                    {
                        // Receives the connection string the driver actually used. Its capacity is
                        // passed as the output buffer size, and the text itself is not read
                        // afterwards.
                        StringBuilder sb = new StringBuilder(1024);
                        int conn_str_out_length;
                        // Uses SQL_DRIVER_NOPROMPT with no window handle, so an incomplete
                        // connection string fails rather than showing a dialog.
                        if (ODBCDLL.sql_ok(ODBCDLL.SQLDriverConnect(connection_handle,
                                                                    0/*no main windows handle*/,
                                                                    odbc_con.ConnectionString,
                                                                    odbc_con.ConnectionString.Length + 1,
                                                                    sb,
                                                                    sb.Capacity,
                                                                    out conn_str_out_length,
                                                                    ODBCDLL.SQL_DRIVER_NOPROMPT)))
                        {
                            uint stmt_handle;
                            if (ODBCDLL.sql_ok(ODBCDLL.SQLAllocHandle(ODBCDLL.SQL_HANDLE_STMT, connection_handle, out stmt_handle)))
                            {
                                // Null catalog, schema and table names match every object. The
                                // type filter is "TABLE" or "TABLE,VIEW" depending on get_views.
                                if (ODBCDLL.sql_ok(ODBCDLL.SQLTables(
                                                                stmt_handle,
                                                                null,
                                                                0,
                                                                null,
                                                                0,
                                                                null,
                                                                ODBCDLL.SQL_NTS,
                                                                get_views ? "TABLE,VIEW" : "TABLE",
                                                                ODBCDLL.SQL_NTS)))
                                {

                                    // In the SQLTables result set, columns 3, 4 and 5 are
                                    // TABLE_NAME, TABLE_TYPE and REMARKS. The buffers hold 128,
                                    // 128 and 1024 bytes, and a longer value comes back truncated.
                                    // Truncation returns SQL_SUCCESS_WITH_INFO, which sql_ok
                                    // accepts.
                                    ODBCDLL.BIND_COL n = new ODBCDLL.BIND_COL(stmt_handle,3, 128);
                                    ODBCDLL.BIND_COL t = new ODBCDLL.BIND_COL(stmt_handle,4, 128);
                                    ODBCDLL.BIND_COL r = new ODBCDLL.BIND_COL(stmt_handle,5, 1024);

                                    while (true)
                                    {
                                        // For a NULL column the driver writes only the length
                                        // indicator and leaves the buffer alone. Zeroing the first
                                        // byte before each fetch makes a NULL read as an empty
                                        // string rather than the previous row's value.
                                        n.clear();
                                        t.clear();
                                        r.clear();

                                        // SQLFetch returns SQL_NO_DATA after the last row, or an
                                        // error code. sql_ok rejects both, which ends the loop.
                                        if (!ODBCDLL.sql_ok(ODBCDLL.SQLFetch(stmt_handle)))
                                        {
                                            break;
                                        }

                                        SMALL_PROPS props = new SMALL_PROPS();
                                        props.Add(prop_Name, n.get_str());
                                        props.Add(prop_Type, t.get_str());
                                        props.Add(prop_Remarks, r.get_str());
                                        tables_and_views.Add(props);
                                    }

                                    // The bound buffers are released only after fetching has
                                    // stopped, because each SQLFetch writes into them.
                                    n.free();
                                    t.free();
                                    r.free();
                                }

                                // Children are freed before their parents: statement, then
                                // disconnect, then connection handle, then environment. ODBC does
                                // not allow a connection handle to be freed while it is still
                                // connected.
                                ODBCDLL.SQLFreeHandle(ODBCDLL.SQL_HANDLE_STMT, stmt_handle);
                            }

                            ODBCDLL.SQLDisconnect(connection_handle);
                        }

                        ODBCDLL.SQLFreeHandle(ODBCDLL.SQL_HANDLE_DBC, connection_handle);
                    }

                    ODBCDLL.SQLFreeHandle(ODBCDLL.SQL_HANDLE_ENV, env_handle);

                    // Reached once the version attribute was set, whether or not the connection
                    // and the SQLTables call succeeded.
                    return tables_and_views.ToArray();
                }

                ODBCDLL.SQLFreeHandle(ODBCDLL.SQL_HANDLE_ENV, env_handle);
            }

            // Reached when allocating the environment or setting its version fails. The list is
            // still empty here, so the result is a zero-length array.
            return tables_and_views.ToArray();
        }

        /// <summary>
        /// Change the context of the service to the desired database.
        /// Like 'USE DATABASE ...'
        /// </summary>
        /// <param name="database_name">Name of database without extension.</param>
        /// <returns>TRUE = Successfully changed to desired database.</returns>
        public override bool change_database(string database_name)
        {
            set_Not_Supported_error();
            return false;
        }

        /// <summary>
        /// Create a table in the current database.
        /// </summary>
        /// <param name="table_name">Name of the table.</param>
        /// <param name="columns">Array of column names with appropriate type and optional max number for each.</param>
        /// <returns>TRUE = Successfully created the new table in the current database.</returns>
        public override bool create_table(string table_name, string[] columns)
        {
            // Forwards with no suffix.
            return create_table(table_name, columns, null);
        }

        /// <summary>
        /// Total number of executions, including the first. A value of 3 means at most three CREATE
        /// TABLE attempts with two one-second sleeps.
        /// </summary>
        private const int MAX_TABLE_RETRIES = 3;

        /// <summary>
        /// Create a table in the current database.
        /// </summary>
        /// <param name="table_name">Name of the table.</param>
        /// <param name="columns">Array of column names with appropriate type and optional max number for each.</param>
        /// <param name="suffix">This suffix will be appended to the end of the create table string sent
        /// to the database service. Might be used to create a partitioned table.</param>
        /// <returns>TRUE = Successfully created the new table in the current database.</returns>
        public override bool create_table(string table_name, string[] columns, string suffix)
        {
            // Example: table "T", columns {"A INT","B VARCHAR(10)"} and suffix " X" build "CREATE
            // TABLE T (A INT,B VARCHAR(10)) X". The suffix is appended with no separator, so it
            // must carry its own leading space.
            bool create_success = false;

            last_cmd_text = string.Empty;

            int attempt_count = 0;
            while (true)
            {
                try
                {
                    last_cmd_text = "CREATE TABLE " + table_name + " (" + String.Join(",", columns) + ")";
                    if (!string.IsNullOrEmpty(suffix))
                    {
                        last_cmd_text += suffix;
                    }

                    current_cmd = odbc_con.CreateCommand();
                    current_cmd.CommandText = last_cmd_text;
                    current_cmd.ExecuteNonQuery();
                    current_cmd = null;
                    create_success = true;
                    clear_last_errors();
                    break;
                }
                catch (Exception e)
                {
                    current_cmd = null;
                    set_last_error(e);
                    // Any exception counts as a failed attempt, including one caused by bad SQL.
                    // last_error keeps the final failure, and create_success stays false.
                    if (++attempt_count >= MAX_TABLE_RETRIES) // We've got different instances doing this and colliding.
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }

            return create_success;
        }

        /// <summary>
        /// Deletes a table in the current database.
        /// </summary>
        /// <param name="table_name">Name of the table.</param>
        /// <returns>TRUE = Successfully deleted the table.</returns>
        public override bool delete_table(string table_name)
        {
            // A single DROP TABLE attempt with no retry. False means the error has been recorded.
            bool delete_success = false;

            last_cmd_text = string.Empty;
            try
            {
                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = "DROP TABLE " + table_name;
                current_cmd.ExecuteNonQuery();
                current_cmd = null;
                clear_last_errors();
                delete_success = true;
            }
            catch (Exception e)
            {
                current_cmd = null;
                set_last_error(e);
            }

            return delete_success;
        }

        /// <summary>
        /// Retrieve array of columns in the named table of the current database.
        /// </summary>
        /// <param name="table_name">The name of the table.</param>
        /// <returns>Array of SMALL_PROPs with info about every column in the named table of current connected database.</returns>
        public override SMALL_PROPS[] get_columns(string table_name)
        {
            // Returns one SMALL_PROPS per column with name, type and size, or null on any failure.
            // On IGNITE_ODBC sources it also marks primary-key and indexed columns, and it
            // attaches the index list to the first column's props.
            SMALL_PROPS[] column_props = null;
            // Ignores case so column names taken from the index definitions match the schema names
            // however each side spells them. If two names differ only by case, the later one wins.
            Dictionary<string /*column name*/, SMALL_PROPS> columns = new Dictionary<string, SMALL_PROPS>(StringComparer.OrdinalIgnoreCase);

            last_cmd_text = string.Empty;
            // The schema restriction and the sys.indexes query both use this upper-cased name.
            table_name = table_name.ToUpper();
            try
            {
                // The restriction array is catalog, schema, table. The nulls match any catalog and
                // schema.
                DataTable schematable = odbc_con.GetSchema("Columns", new String[] { null, null, table_name });

                // The -1 values mark a schema column that was not found. If one is missing,
                // ItemArray[-1] throws, and the catch returns null with the error recorded.
                int column_name_index = -1;
                int column_size_index = -1;
                int type_name_index = -1;
                int x = 0;
                foreach (DataColumn dc in schematable.Columns)
                {
                    switch (dc.ColumnName.ToUpper())
                    {
                        case "COLUMN_NAME":
                            column_name_index = x;
                            break;

                        case "COLUMN_SIZE":
                            column_size_index = x;
                            break;

                        case "TYPE_NAME":
                            type_name_index = x;
                            break;
                    }

                    ++x;
                }

                column_props = new SMALL_PROPS[schematable.Rows.Count];
                x = 0;
                foreach (DataRow r in schematable.Rows)
                {
                    SMALL_PROPS props = new SMALL_PROPS();

                    string column_name = r.ItemArray[column_name_index].ToString();
                    props.Add(prop_Name, column_name);

                    string column_type = r.ItemArray[type_name_index].ToString();
                    props.Add(prop_Type, column_type);

                    // The unboxing cast succeeds only when the driver returns COLUMN_SIZE as a
                    // boxed Int32. Any other type throws and the whole result becomes null.
                    int size = (int)r.ItemArray[column_size_index];
                    // On IGNITE_ODBC sources, a negative size reported for a VARCHAR column is
                    // stored as 0.
                    if (db_type == DATABASE_TYPE.IGNITE_ODBC & size < 0 && column_type.Equals("VARCHAR", StringComparison.OrdinalIgnoreCase))
                    {
                        size = 0;
                    }

                    props.Add(prop_Size, size);
                    column_props[x++] = props;

                    // Indexes the same SMALL_PROPS object that sits in column_props, so the flags
                    // added below appear in the returned array too.
                    columns[column_name] = props;
                }

                if (db_type == DATABASE_TYPE.IGNITE_ODBC)
                {
                    // We're only handling single-column indexes.
                    List<DATABASE_UTIL.INDEX> single_column_index_list = null;
                    // Doubling single quotes keeps the table name inside the SQL string literal.
                    // The reader below uses result column 0 for the index name, 1 for the column
                    // list and 2 for the primary-key flag.
                    last_cmd_text = string.Format("SELECT INDEX_NAME,COLUMNS,IS_PK FROM sys.indexes WHERE TABLE_NAME='{0}' AND INLINE_SIZE IS NOT NULL", table_name.Replace("'", "''"));
                    current_cmd = odbc_con.CreateCommand();
                    current_cmd.CommandText = last_cmd_text;
                    using (var reader = current_cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows with a NULL or non-string column list are skipped.
                            string columns_list = reader.GetValue(1) as string;
                            if (columns_list != null)
                            {
                                // Each comma-separated entry is cut down to the text between its
                                // first pair of double quotes. Example: "\"ID\" ASC,\"NAME\" DESC"
                                // becomes ["ID","NAME"]. An entry without a closing quote stays as
                                // it is.
                                string[] columns_array = columns_list.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                int num_columns = columns_array.Length;
                                if (num_columns != 0)
                                {
                                    int col_index = num_columns;
                                    while (--col_index >= 0)
                                    {
                                        string str = columns_array[col_index];
                                        int quote_start = str.IndexOf('"');
                                        if (quote_start >= 0)
                                        {
                                            int quote_end = str.IndexOf('"', quote_start + 1);
                                            if (quote_end > 0)
                                            {
                                                columns_array[col_index] = str.Substring(quote_start + 1, quote_end - (quote_start + 1));
                                            }
                                        }
                                    }

                                    // For a primary-key index, only the column named by the first
                                    // entry gets prop_PrimaryKey.
                                    if (reader.GetBoolean(2))
                                    {
                                        SMALL_PROPS props;
                                        if (columns.TryGetValue(columns_array[0], out props))
                                        {
                                            props.Add(DATABASE_UTIL.prop_PrimaryKey, 1);
                                        }
                                    }
                                    else
                                    {
                                        // Joins every entry except the last. Example:
                                        // ["NAME","ID"] gives "NAME", and a one-entry list gives
                                        // an empty string. prop_Indexed is added only when that
                                        // joined text equals a known column name.
                                        string full_index_str = String.Join(",", columns_array, 0, num_columns - 1);
                                        SMALL_PROPS props;
                                        if (columns.TryGetValue(full_index_str, out props))
                                        {
                                            props.Add(prop_Indexed, 1);
                                        }

                                        // The list starts as null and is passed by ref. It is
                                        // attached below only if it is non-null after the reader
                                        // finishes.
                                        output_index(ref single_column_index_list,
                                            new INDEX(
                                                reader.GetString(0),
                                                full_index_str));
                                    }
                                }
                            }
                        }
                    }

                    if (single_column_index_list != null && column_props.Length > 0)
                    {
                        // Table-wide index data rides on the first column's props, so consumers
                        // read it from column_props[0].
                        column_props[0].Add(prop_TableIndexes, single_column_index_list);
                    }
                }

                clear_last_errors();
            }
            catch (Exception e)
            {
                set_last_error(e);
                column_props = null;
            }

            // Cleared on both success and failure, since the index query may have left its command
            // here.
            current_cmd = null;
            return column_props;
        }

        public override bool add_column(string table_name, string column)
        {
            // ADD type
            return common_column_util(table_name, "ADD", column);
        }

        public override bool modify_column(string table_name, string column)
        {
            // Uses ALTER COLUMN syntax. The column argument holds the name and new definition
            // exactly as the SQL needs them.
            return common_column_util(table_name, "ALTER COLUMN", column);
        }

        public override bool delete_column(string table_name, string column)
        {
            return common_column_util(table_name, "DROP COLUMN", column);
        }

        public override bool add_unique_to_column(string table_name, string column)
        {
            // Wraps the name in parentheses. Example: ("T","A") runs "ALTER TABLE T ADD UNIQUE
            // (A)".
            return common_column_util(table_name, "ADD UNIQUE", "(" + column + ")");
        }

        bool common_column_util(string table_name, string function, string column)
        {
            // Joins table, keyword and column text with single spaces and executes once. Returns
            // false with the error recorded when it throws.
            bool successful = false;

            last_cmd_text = string.Empty;
            try
            {
                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = "ALTER TABLE " + table_name + " " + function + " " + column;
                current_cmd.ExecuteNonQuery();
                clear_last_errors();
                successful = true;
            }
            catch (Exception e)
            {
                current_cmd = null;
                set_last_error(e);
            }

            return successful;
        }

        /// <summary>
        /// Add a record to a table.
        /// </summary>
        /// <param name="table_name">Table in the current database that the new record should be added to.</param>
        /// <param name="columns">Array of columns in this table that this new record will have values set for.</param>
        /// <param name="values">Array of values to be associated with the columns above.</param>
        /// <param name="identity">Output arg - primary key of new row, often automatic.</param>
        /// <returns>TRUE = New record successfully added to the named table in the current database.</returns>
        ///
        public override bool add_record(string table_name, string[] columns, string[] values,
                                        out object identity)
        {
            // The values are pasted in as SQL literals, so text values must already be quoted.
            // Example: columns {"A","B"} and values {"1","'x'"} give "INSERT INTO T (A,B) VALUES
            // (1,'x')".
            bool add_success;

            last_cmd_text = string.Empty;
            try
            {
                StringBuilder cmd_str = new StringBuilder(2048);

                cmd_str.Append("INSERT INTO ");
                cmd_str.Append(table_name);
                cmd_str.Append(" (");
                cmd_str.Append(String.Join(",", columns));
                cmd_str.Append(") VALUES (");
                cmd_str.Append(String.Join(",", values));
                cmd_str.Append(")");

                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = cmd_str.ToString();
                // rows_affected holds the INSERT's count, before the identity query runs.
                rows_affected = current_cmd.ExecuteNonQuery();

                current_cmd = odbc_con.CreateCommand();
                // Runs on the same connection straight after the insert, so the server reports the
                // identity of that insert. If this query throws, the method returns false even
                // though the row was already inserted.
                current_cmd.CommandText = "SELECT @@Identity";
                identity = current_cmd.ExecuteScalar();
                add_success = true;
            }
            catch (Exception e)
            {
                set_last_error(e);
                identity = null;
                add_success = false;
            }

            current_cmd = null;
            return add_success;
        }

        public override Int32 add_record(string table_name, string[] columns, string[] values)
        {
            object identity;
            if (add_record(table_name, columns, values, out identity))
            {
                // Failure returns -1. A null identity converts to 0 through Convert.ToInt32.
                return Convert.ToInt32(identity);
            }

            return -1;
        }

        /// <summary>
        /// Add a record to a table that does not have an Identity column.
        /// </summary>
        /// <param name="table_name">Table in the current database that the new record should be added to.</param>
        /// <param name="columns">Array of columns in this table that this new record will have values set for.</param>
        /// <param name="values">Array of values to be associated with the columns above.</param>
        /// <returns>TRUE = New record successfully added to the named table in the current database.</returns>
        public override bool add_record_no_identity_column(string table_name, string[] columns, string[] values)
        {
            // Same INSERT building as add_record, but it skips the identity query. Unlike
            // add_record, it clears the last errors on success.
            bool add_success = false;

            last_cmd_text = string.Empty;
            try
            {
                StringBuilder cmd_str = new StringBuilder(2048);

                cmd_str.Append("INSERT INTO ");
                cmd_str.Append(table_name);
                cmd_str.Append(" (");
                cmd_str.Append(String.Join(",", columns));
                cmd_str.Append(") VALUES (");
                cmd_str.Append(String.Join(",", values));
                cmd_str.Append(")");

                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = cmd_str.ToString();
                rows_affected = current_cmd.ExecuteNonQuery();
                add_success = true;
                clear_last_errors();
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            current_cmd = null;
            return add_success;
        }

        public override object[] add_record_many(DATABASE_ADD_MANY add_many)
        {
            // Bulk inserts record "Not supported" and return null.
            set_Not_Supported_error();
            return null;
        }

        public override bool add_record_many_no_identity_column(DATABASE_ADD_MANY add_many)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool modify_record(string table_name, string where_str, string[] columns, string[] values)
        {
            // Pairs columns[i] with values[i], so values needs at least as many entries as
            // columns. Example: {"A","B"}, {"1","'x'"}, "ID=5" gives "UPDATE T SET A=1,B='x' WHERE
            // ID=5". A null where_str updates every row.
            bool modify_success = false;

            last_cmd_text = string.Empty;
            try
            {
                StringBuilder cmd_str = new StringBuilder(2048);

                cmd_str.Append("UPDATE ");
                cmd_str.Append(table_name);
                cmd_str.Append(" SET ");
                for (int i = 0; i < columns.Length; ++i)
                {
                    if (i > 0)
                    {
                        cmd_str.Append(',');
                    }

                    cmd_str.Append(columns[i]);
                    cmd_str.Append('=');
                    cmd_str.Append(values[i]);
                }

                if (where_str != null)
                {
                    cmd_str.Append(" WHERE ");
                    cmd_str.Append(where_str);
                }

                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = cmd_str.ToString();
                rows_affected = current_cmd.ExecuteNonQuery();
                modify_success = true;
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            current_cmd = null;
            return modify_success;
        }

        public override bool modify_record_many(DATABASE_MODIFY_MANY modify_many)
        {
            set_Not_Supported_error();
            return false;
        }



        /// <summary>
        /// Query records from a table.
        /// </summary>
        /// <param name="table_name">Table in current database to query.</param>
        /// <param name="count">Max number of records to return.</param>
        /// <param name="columns">Columns in the table to return data from.</param>
        /// <param name="where">Optional WHERE string to filter records returned.</param>
        /// <param name="order_by">Optional Order By so records can be sorted.</param>
        /// <returns></returns>
        public override object[] query(string table_name, Int32 count, string[] columns,
                                       string where, string[] order_by)
        {
            // Forwards with no WITH clause.
            return query(table_name, count, columns, null, where, order_by);
        }

        /// <summary>
        /// Query records from a table.
        /// </summary>
        /// <param name="table_name">Table in current database to query.</param>
        /// <param name="count">Max number of records to return.</param>
        /// <param name="columns">Columns in the table to return data from.</param>
        /// <param name="with">Optional WITH string specifying tables to lock during select.</param>
        /// <param name="where">Optional WHERE string to filter records returned.</param>
        /// <param name="order_by">Optional Order By so records can be sorted.</param>
        /// <returns></returns>
        public override object[] query(string table_name, Int32 count, string[] columns, 
                                       string with, string where, string[] order_by)
        {
            // Builds the SELECT with make_query_str and reads every row. Returns null when
            // building or reading fails; execute_reader_and_return_data records its own errors and
            // returns null too.
            last_cmd_text = string.Empty;
            try
            {
                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = make_query_str(table_name, false, count, columns, with, where, order_by);
                return execute_reader_and_return_data(null);
            }
            catch (Exception e)
            {
                current_cmd = null;
                set_last_error(e);
            }

            return null;
        }

        /// <summary>
        /// Query records from a table.
        /// </summary>
        /// <param name="query_str">SQL string.</param>
        /// <returns></returns>
        public override object[] query(string query_str)
        {
            // Runs the caller's SQL unchanged. The date-time rewriting of make_query_str does not
            // apply here.
            last_cmd_text = string.Empty;
            try
            {
                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = query_str;
                return execute_reader_and_return_data(null);
            }
            catch (Exception e)
            {
                current_cmd = null;
                set_last_error(e);
            }

            return null;
        }

        /// <summary>
        /// Query groups of multiple records with distinct values from a subtable.
        /// </summary>
        /// <param name="table_name">This is the name after the FROM in the TSQL command string.
        /// It can be joined tables or a query's alias.</param>
        /// <param name="count">Max number of records to return.</param>
        /// <param name="columns">Columns in the table to return data from.</param>
        /// <param name="where">Optional WHERE string to filter records returned.</param>
        /// <param name="order_by">Optional Order By so records can be sorted.</param>
        /// <returns></returns>
        public override object[] query_distinct(string table_name, Int32 count, string[] columns,
                                       string where, string[] order_by)
        {
            // DISTINCT queries record "Not supported" here, although make_query_str can build
            // them.
            set_Not_Supported_error();
            return null;
        }

        public override object[] query_distinct(string table_name, Int32 count, string[] columns,
                                       string with, string where, string[] order_by)
        {
            set_Not_Supported_error();
            return null;
        }


        /// <summary>
        /// Characters that begin a comparison. make_query_str inspects the operand after each one
        /// to find quoted date-time literals.
        /// </summary>
        static char[] compare_tokens = new char[] { '=', '>', '<' };
        /// <summary>
        /// Used to trim the trailing 'Z' that the "u" DateTime format appends.
        /// </summary>
        static char[] Z_array = new char[] { 'Z' };

        string make_query_str(string table_name, bool distinct, Int32 count, string[] columns,
                                       string with, string where, string[] order_by)
        {
            // Example: table "T", count 10, columns {"A"}, where "D>'2010-02-11 15:25:36'",
            // order_by {"A"} gives "SELECT TOP 10 A FROM T WHERE D>{ts '2010-02-11 15:25:36' }
            // ORDER BY A".
            StringBuilder cmd_str = new StringBuilder("SELECT", 1024);

            if (distinct)
            {
                cmd_str.Append(" DISTINCT");
            }

            // A count of zero or less adds no TOP clause, so all matching rows come back.
            if (count > 0)
            {
                cmd_str.Append(" TOP ");
                cmd_str.Append(count);
            }

            cmd_str.Append(" ");
            cmd_str.Append(String.Join(",", columns));
            cmd_str.Append(" FROM ");
            cmd_str.Append(table_name);
            if (with != null)
            {
                cmd_str.Append(" WITH ");
                cmd_str.Append(with);
            }

            if (where != null)
            {
                cmd_str.Append(" WHERE ");
                int idx;
                int end = 0;

                // Each pass starts at end, which lies past the operand already examined, so every
                // comparison is inspected once and a rewritten literal is not scanned again.
                while ((idx = where.IndexOfAny(compare_tokens, end)) != -1)
                {
                    StringBuilder date_time_str = new StringBuilder();
                    bool inside_quote = false;
                    int after_compare_idx = idx;
                    int quote_start = -1;
                    int quote_end = -1;
                    // Outside quotes, leading spaces are skipped. A space after collected text, or
                    // a ')', ends the operand, and further operator characters are dropped, so
                    // ">=" counts as one operator. Inside quotes every character is collected,
                    // spaces included.
                    while (++after_compare_idx < where.Length)
                    {
                        char c = where[after_compare_idx];

                        if (!inside_quote)
                        {
                            if (c == ' ')
                            {
                                if (date_time_str.Length > 0)
                                {
                                    break;
                                }

                                continue;
                            }

                            if (c == ')')
                            {
                                break;
                            }

                            if (c == '\'')
                            {
                                quote_start = after_compare_idx;
                                inside_quote = true;
                            }
                            else if (!(c == '=' || c == '<' || c == '>'))
                            {
                                date_time_str.Append(c);
                            }
                        }
                        else if (c == '\'')
                        {
                            quote_end = after_compare_idx;
                            inside_quote = false;
                        }
                        else
                        {
                            // We are not checking here for invalid characters.  This is string checking.
                            // Checking is being done elsewhere.
                            date_time_str.Append(c);
                        }
                    }

                    // The next search for an operator resumes where this operand's scan stopped.
                    end = after_compare_idx;
                    // Only an operand with a closing quote and at least 19 collected characters,
                    // the length of the unquoted example, is considered for rewriting.
                    if (quote_end != -1 && date_time_str.Length > 18/*'2010-02-11 15:25:36'*/)
                    {
                        // We get a potentially valid quoted string.
                        int dashes = 0;
                        int colons = 0;
                        int spaces = 0;
                        foreach (char c in date_time_str.ToString().ToCharArray())
                        {
                            switch (c)
                            {
                                case ' ':
                                    ++spaces;
                                    break;

                                case ':':
                                    ++colons;
                                    break;

                                case '-':
                                    ++dashes;
                                    break;
                            }
                        }

                        // The check only counts characters: exactly one space, two colons and two
                        // dashes. The digits themselves are not checked.
                        if (spaces == 1 && colons == 2 && dashes == 2)
                        {

                            // Reassemble the where string with any potential ODBC quotes.
                            where = where.Substring(0, quote_start) + "{ts '" + date_time_str.ToString() + "' }" + where.Substring(quote_end + 1);
                            // The escape is 6 characters longer than the two quotes it replaces:
                            // "{ts '" is 5 and "' }" is 3, minus 2. Example: "D>'2010-02-11
                            // 15:25:36'" grows from 23 to 29 characters, and end moves from 23 to
                            // 29, the new end of the string.
                            end += 6;
                        }
                    }
                }

                cmd_str.Append(where);
            }

            if (order_by != null)
            {
                cmd_str.Append(" ORDER BY ");
                cmd_str.Append(String.Join(",", order_by));
            }

            return cmd_str.ToString();
        }

        /// <summary>
        /// Return count of database table.
        /// </summary>
        /// <param name="table_name">Table in current database.</param>
        /// <returns>Count of records in the table.</returns>
        public override int get_record_count(string table_name)
        {
            // Forwards with no filter.
            return get_record_count(table_name, null);
        }

        /// <summary>
        /// Return count of database table with optional WHERE clause.
        /// </summary>
        /// <param name="table_name">Table in current database.</param>
        /// <param name="where">Optional WHERE string to filter records counted.</param>
        /// <returns>Count of records in the table.</returns>
        public override int get_record_count(string table_name, string where)
        {
            // Stays -1 on failure. On that path only last_error_str is set, and last_error_type
            // keeps its previous value.
            int record_count = -1;

            last_cmd_text = string.Empty;
            try
            {
                StringBuilder cmd_str = new StringBuilder("SELECT COUNT(*) FROM ");
                cmd_str.Append(table_name);
                // A null or empty where counts every row.
                if (!string.IsNullOrEmpty(where))
                {
                    cmd_str.Append(" WHERE ");
                    cmd_str.Append(where);
                }

                current_cmd = odbc_con.CreateCommand();
                current_cmd.CommandText = last_cmd_text = cmd_str.ToString();
                Object count = current_cmd.ExecuteScalar();
                // Some drivers return COUNT(*) as Int64, which is narrowed to int here. Any other
                // type has to be a boxed Int32, or the cast throws and -1 is returned.
                if (count.GetType() == typeof(Int64))
                {
                    record_count = (int)((Int64)count);
                }
                else
                {
                    record_count = (int)count;
                }
            }
            catch (Exception e)
            {
                last_error_str = e.Message;
            }

            current_cmd = null;
            return record_count;
        }

        /// <summary>
        /// Delete a set of records.
        /// </summary>
        /// <param name="table_name">The table name.</param>
        /// <param name="where_str">The where str.</param>
        /// <returns>Returns True when the records are successfully deleted.</returns>
        public override bool delete_record(string table_name, int count, string where_str)
        {
            bool del_success = false;

            last_cmd_text = string.Empty;
            try
            {
                current_cmd = odbc_con.CreateCommand();
                // build_tsql_delete turns the count and filter into the DELETE text. rows_affected
                // reports how many rows went.
                current_cmd.CommandText = last_cmd_text = build_tsql_delete(table_name, count, where_str);
                rows_affected = current_cmd.ExecuteNonQuery();
                del_success = true;
            }
            catch (Exception e)
            {
                set_last_error(e);
            }

            current_cmd = null;
            return del_success;
        }

        public override bool delete_record(string table_name, string where_str)
        {
            // Passes a count of 0, which build_tsql_delete receives unchanged.
            return delete_record(table_name, 0, where_str);
        }

        public override bool delete_ordered_records(string table_name, string column, int count, string where_str)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool delete_record_many(DATABASE_DELETE_MANY delete_many)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool save_file_to_column(string table_name, string where_str, string column_name,
                                                 string file_name)
        {
            // Returns false without recording an error, so last_error_str keeps whatever it held
            // before.
            return false;
        }



        public override bool save_base64_string_to_column(string table_name, string where_str,
                                                          string column_name, StringReader sr)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool save_base64_string_to_column(string table_name, string where_str,
                                                          string column_name, XmlTextReader tr)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool read_file_from_column(string table_name, string where_str, string column_name,
                                                   string file_name)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool read_base64_string_from_column(string table_name, string where_str,
                                                            string column_name, StringWriter sw)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool read_base64_string_from_column(string table_name, string where_str,
                                                            string column_name, XmlTextWriter tw)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool read_base64_string_from_column(string table_name, string where_str,
                                                            string column_name, XmlTextWriter tw, byte[] ignore_first_bytes)
        {
            set_Not_Supported_error();
            return false;
        }

        public override bool begin_transaction()
        {
            bool completed = false;

            last_cmd_text = string.Empty;
            try
            {
                // Sends the transaction statement as SQL text on the open connection, not through
                // OdbcConnection.BeginTransaction. On failure only last_error_str is set.
                current_cmd = (OdbcCommand)create_command();
                current_cmd.CommandText = last_cmd_text = "BEGIN TRANSACTION";
                current_cmd.ExecuteNonQuery();
                clear_last_errors();
                completed = true;
            }
            catch (Exception e)
            {
                last_error_str = e.Message;
            }

            current_cmd = null;
            return completed;
        }

        public override bool end_transaction(bool commit)
        {
            bool completed = false;

            last_cmd_text = string.Empty;
            try
            {
                current_cmd = (OdbcCommand)create_command();
                // The commit flag picks COMMIT TRANSACTION or ROLLBACK TRANSACTION. Failure
                // handling matches begin_transaction.
                current_cmd.CommandText = last_cmd_text = commit ? "COMMIT TRANSACTION" : "ROLLBACK TRANSACTION";
                current_cmd.ExecuteNonQuery();
                clear_last_errors();
                completed = true;
            }
            catch (Exception e)
            {
                last_error_str = e.Message;
            }

            current_cmd = null;
            return completed;
        }

        public override string get_dbg()
        {
            return string.Empty;
        }

        public override void abort()
        {
            // Cancels only what current_cmd still holds. execute_reader_and_return_data clears it
            // once the reader opens, so reading rows cannot be cancelled from here. Exceptions
            // from Cancel are ignored, and current_cmd is left as it is.
            if (current_cmd != null)
            {
                try
                {
                    current_cmd.Cancel();
                }
                catch (Exception)
                {
                }
            }
        }

        public override string get_db_info()
        {
            // Before the first open, only the DSN is known. After open_connection("Sales"), both
            // fields hold "Sales" and the result is "Sales on Sales".
            if (m_database_name == null)
            {
                return m_odbc_dsn;
            }

            return m_database_name + " on " + m_odbc_dsn;
        }


        /// <summary>
        /// Return the ODBC connection string given a DSN, user name and user password.
        /// </summary>
        /// <param name="odbc_dsn"></param>
        /// <param name="user_name"></param>
        /// <param name="user_password"></param>
        /// <returns></returns>
        public static string get_connection_string(string odbc_dsn, string user_name, string user_password)
        {
            // Adds the "DSN=" prefix unless the text already starts, in any case, with DSN= or
            // DRIVER=. Example: ("Src","usr","pw") gives "DSN=Src;UID=usr;PWD=pw;", and
            // ("Src",null,null) gives "DSN=Src;UID=;PWD=;".
            if (!odbc_dsn.ToUpper().StartsWith("DSN=") && !odbc_dsn.ToUpper().StartsWith("DRIVER="))
            {
                odbc_dsn = "DSN=" + odbc_dsn;
            }

            // This test is case-sensitive, so a string containing "UID=" keeps its own credentials
            // and the arguments are ignored. A lower-case "uid=" gets a second UID appended.
            if (odbc_dsn.IndexOf("UID=") == -1)
            {
                if (!string.IsNullOrEmpty(user_name))
                {
                    odbc_dsn += ";UID=" + user_name + ";PWD=";
                    // A null password still produces "PWD=;", so the PWD key is written whenever a
                    // user name is given.
                    if (user_password != null)
                    {
                        odbc_dsn += user_password;
                    }

                    odbc_dsn += ";";
                }
                else
                {
                    // OdbcConsole blows up if we don't provide a UID or PWD.
                    odbc_dsn += ";UID=;PWD=;";
                }
            }

            return odbc_dsn;
        }


        void set_connection_string(string database_name)
        {
            // Always rebuilds from the stored DSN and credentials. open_connection calls it only
            // while the connection is closed, the one state in which ConnectionString may change.
            odbc_con.ConnectionString = get_connection_string(m_odbc_dsn, m_user_name, m_user_password);
            m_database_name = database_name;
        }


        /// <summary>
        /// If first_record is NULL then there are no records in the current ODBC result.
        /// If there are records then first_record is already a copy of the first record.
        /// Read into string array and return objects/values reads a.
        /// </summary>
        /// <param name="first_record"></param>
        /// <returns></returns>
        object[] execute_reader_and_return_data(object[] first_record)
        {
            // Reads every result set of current_cmd into a list of object arrays, one per row.
            // Each value is converted according to its driver type name. Returns null when a value
            // has an unhandled type or reading fails.
            object[] objects_reads_array = null;

            try
            {
                List<object[]> list = new List<object[]>();

                // Set when the first row has no fields and nothing came before it. Once set, every
                // later row of this reader is skipped.
                bool do_not_add_another_empty_record = false;

                if (first_record != null)
                {
                    // A supplied first record is placed ahead of the rows read here, and it also
                    // stops the empty-first-row rule above.
                    list.Add(first_record);
                }

                using (OdbcDataReader d = current_cmd.ExecuteReader())
                {
                    // Cleared as soon as the reader opens, so abort and close_connection leave the
                    // command alone while rows are read.
                    current_cmd = null;

                    List<object> objects_read = new List<object>();

                    do
                    {
                        while (d.Read())
                        {
                            for (Int32 i = 0; i < d.FieldCount; ++i)
                            {
                                // DBNull comes back as a null entry, keeping each value at its
                                // column's position.
                                if (d.IsDBNull(i))
                                {
                                    objects_read.Add(null);
                                    continue;
                                }
                                
                                string type_name = d.GetDataTypeName(i);
                                // Matching is done on the lower-cased driver type name. Any name
                                // not listed throws, and the catch turns the whole result into
                                // null.
                                switch (type_name.ToLower())
                                {
                                    case "nvarchar":
                                    case "varchar":
                                    case "ntext":
                                    case "text":
                                    case "char":
                                    case "nchar":
                                        objects_read.Add(d.GetString(i));
                                        break;

                                    case "int":
                                    case "integer":
                                    case "counter":
                                        objects_read.Add(d.GetInt32(i));
                                        break;

                                    // With datetime_is_native the DateTime is returned as is.
                                    // Otherwise it is formatted with "u". Example, 2010-02-11
                                    // 15:25:36.045: "2010-02-11 15:25:36Z" by default, no Z when
                                    // local, and "2010-02-11 15:25:36.045Z" or "...36.045" with
                                    // milliseconds.
                                    case "timestamp":
                                    case "datetime":
                                        DateTime dt_value = d.GetDateTime(i);
                                        if (datetime_is_native)
                                        {
                                            objects_read.Add(dt_value);
                                        }
                                        else if (!include_milliseconds)
                                        {
                                            if (!datetime_is_local)
                                            {
                                                objects_read.Add(dt_value.ToString("u"));
                                            }
                                            else
                                            {
                                                objects_read.Add(dt_value.ToString("u").TrimEnd(Z_array));
                                            }
                                        }
                                        else
                                        {
                                            if (!datetime_is_local)
                                            {
                                                objects_read.Add(dt_value.ToString("u").TrimEnd(Z_array) + "." + dt_value.Millisecond.ToString("D3") + "Z");
                                            }
                                            else
                                            {
                                                objects_read.Add(dt_value.ToString("u").TrimEnd(Z_array) + "." + dt_value.Millisecond.ToString("D3"));
                                            }
                                        }

                                        break;

                                    case "bigint":
                                        objects_read.Add(d.GetInt64(i));
                                        break;

                                    case "smallint":
                                        objects_read.Add(d.GetInt16(i));
                                        break;

                                    case "tinyint":
                                        objects_read.Add(d.GetByte(i));
                                        break;

                                    case "decimal":
                                        objects_read.Add(d.GetDecimal(i));
                                        break;

                                    case "image":
                                        // Image columns return the text "Image" in place of their
                                        // bytes.
                                        objects_read.Add("Image");
                                        break;

                                    default:
                                        throw new Exception("Unhandled type: " + type_name);
                                }
                            }

                            if (!do_not_add_another_empty_record)
                            {
                                // A row counts as empty only if it has zero fields. Rows with only
                                // NULL fields are kept.
                                if (list.Count == 0 && objects_read.Count == 0)
                                {
                                    do_not_add_another_empty_record = true;
                                }
                                else
                                {
                                    list.Add(objects_read.ToArray());
                                }
                            }

                            // The buffer is reused for the next row. ToArray above has already
                            // copied the values out.
                            objects_read.Clear();
                        }
                    } while (d.NextResult());

                    d.Close();
                }

                objects_reads_array = list.ToArray();
            }
            catch (Exception e)
            {
                current_cmd = null;
                set_last_error(e);
            }

            return objects_reads_array;
        }

        void set_Not_Supported_error()
        {
            // Shared by every unsupported operation: a fixed message marked Fatal.
            last_error_str = "Not supported";
            last_error_type = ERROR_TYPE.Fatal;
        }

        public override DATABASE_UTIL.ERROR_TYPE get_error_type(Exception e)
        {
            // Any non-null exception counts as Fatal and null counts as Success, matching what
            // set_last_error records.
            return (e != null) ? ERROR_TYPE.Fatal : ERROR_TYPE.Success;
        }

        /// <summary>
        /// Direct odbc32.dll entry points and ODBC constants, used only by get_tables_and_views.
        /// All handles are passed as uint values.
        /// </summary>
        static class ODBCDLL
        {
            public const uint SQL_NULL_HANDLE = 0;
            public const uint SQL_HANDLE_ENV = 1;
            public const uint SQL_HANDLE_DBC = 2;
            public const uint SQL_HANDLE_STMT = 3;
            public const uint SQL_HANDLE_DESC = 4;

            public const uint SQL_ATTR_ODBC_VERSION = 200;
            public const uint SQL_OV_ODBC3 = 3;

            public const uint SQL_DRIVER_NOPROMPT = 0;

            /// <summary>
            /// Length value telling the driver that the string argument ends with a null
            /// terminator.
            /// </summary>
            public const int SQL_NTS = -3;

            /// <summary>
            /// Asks the driver to convert bound columns to narrow character data. BIND_COL.get_str
            /// reads that data back as ANSI.
            /// </summary>
            public const int SQL_C_CHAR = 1;

            /// <summary>
            /// The only return codes sql_ok accepts.
            /// </summary>
            public const ushort SQL_SUCCESS = 0;
            public const ushort SQL_SUCCESS_WITH_INFO = 1;

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLAllocHandle(uint HandleType, uint InputHandle, out uint OutputHandle);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLFreeHandle(uint HandleType, uint Handle);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLSetEnvAttr(uint EnvironmentHandle, uint Attribute, uint Value, uint StringLength);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLDriverConnect(uint hdbc, uint hwnd, string szConnStrIn, int cbConnStrIn,
                        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
                            System.Text.StringBuilder szConnStrOut,
                        int cbConnStrOutMax, out int pcbConnStrOut, uint fDriverCompletion);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLDisconnect(uint ConnectionHandle);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLTables(uint StatementHandle, string CatalogName, int NameLength1, string SchemaName, int NameLength2,
                                                  string TableName, int NameLength3, string TableType, int NameLength4);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLBindCol(uint StatementHandle, uint ColumnNumber, int TargetType, IntPtr TargetValue, int BufferLength, IntPtr StrLen_or_Ind);

            [System.Runtime.InteropServices.DllImport("odbc32.dll")]
            public static extern ushort SQLFetch(uint StatementHandle);

            /// <summary>
            /// Accepts success and success-with-info. Any other code, including SQL_NO_DATA at the
            /// end of a fetch, counts as failure.
            /// </summary>
            public static bool sql_ok(ushort rc)
            {
                return rc == SQL_SUCCESS || rc == SQL_SUCCESS_WITH_INFO;
            }

            /// <summary>
            /// Unmanaged buffers bound to one result column. The driver writes into them at each
            /// SQLFetch, so they have to outlive the last fetch. They are released only through
            /// free(), since the class has no finalizer or Dispose.
            /// </summary>
            public class BIND_COL
            {
                public IntPtr ptr;
                public IntPtr len; // SQLLEN the driver writes at each fetch, so it stays allocated until free()

                public BIND_COL(uint statement_handle, uint column_index, int size)
                {
                    // size is both the bytes allocated and the buffer length given to the driver,
                    // so the null terminator the driver writes always fits.
                    SQLBindCol(statement_handle, column_index, SQL_C_CHAR, ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size),
                                size, len = System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size));
                }

                public void free()
                {
                    // After this call, ptr and len point at released memory, so no further fetch
                    // or get_str may run on this column.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(len);
                }

                public void clear()
                {
                    // A single zero byte at the start makes the buffer read as an empty string.
                    System.Runtime.InteropServices.Marshal.WriteByte(ptr, 0);
                }

                public string get_str()
                {
                    // Reads bytes up to the first zero as ANSI text, matching the SQL_C_CHAR
                    // binding.
                    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr);
                }
            }
        }
    }
}
