/*
 * Provides SQL Server access for the database layer. It builds T-SQL text, runs it on one
 * SqlConnection per instance, and reports most failures through the last-error fields rather than
 * by throwing. Opening is reference-counted: the physical connection is opened only when
 * open_connection_count is zero, and it is closed only when close_connection brings the count back
 * to zero. Most operations put a fresh command from create_command into current_cmd, run it, and
 * then reset current_cmd to null, so abort and close_connection can cancel whatever is in flight.
 * Large binary columns are streamed in chunks by two nested helper classes, which use
 * TEXTPTR/UPDATETEXT/READTEXT or .write/substring depending on a cached sp_columns type check.
 * SqlException numbers are mapped to retry, failover or fatal categories through static tables or
 * a callback.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
namespace TalriVia
{
	public class SQL_UTIL : DATABASE_UTIL
	{
		// Error 1205=deadlock victim, 4060=database unavailable, 10928..10929=excessive pool/session, 40197..40501=SL errors
		// 40613=Database currently unavailable
		public static int[] errors_for_retry = new int[] { 1205, 4060, 10928, 10929, 40197, 40501, 40613 };
		// Error -2=Witing too long, -1=severed connection, 2,5,64,65,67=db not available, 121,230,231,232,233=network problems, 1225=Target computer refused, 1229,1234,1236=connection abort or
		// 40615,40532,40620,40627=client not allowed on DB/table, 40640..40648=Session problems, 40671=SL errors, 45168..45169=blocked by firewall, 1232,40544,40549,10053..10067=conn issues,
		// 53=not found, 54,66=not enough resourse, 59=internal err, 8,55,65=not enough mem, 64=conn closed, 65=doesn't match expected, 88=login timeout, 11001..11004=SQL_CHECK_HOST (sql ce)
		public static int[] errors_for_failover = new int[] { -1, -2, 2, 5, 53, 54, 55, 59, 64, 65, 66, 67, 88, 121, 230, 231, 232, 233, 1222, 1225, 1229, 1231, 1232, 1233, 1234, 1236, 10035, 10051, 10052, 10053, 10054, 10060, 10061, 10064, 10065, 10091, 10108, 10112, 11001, 11002, 11004, 18452, 18456, 18470, 40532, 40615, 40620, 40627, 40640, 40641, 40642, 40648, 40671, 45168, 45169, 40544, 40549 };
		/// <summary>
		/// Applies to SqlException numbers found in neither retry nor failover table and with no
		/// callback set. Success and Fatal both end up as Fatal; any other value is used as is,
		/// unless errors_are_fatal lists the number.
		/// </summary>
		public static DATABASE_UTIL.ERROR_TYPE unhandled_error_type = DATABASE_UTIL.ERROR_TYPE.Fatal;
		/// <summary>
		/// When set, this callback decides the error type for every SqlException, and the retry and
		/// failover tables and unhandled_error_type are not consulted at all.
		/// </summary>
		public static DATABASE_UTIL.GET_ERROR_TYPE_CALLBACK get_error_type_callback;
		/// <summary>
		/// Only consulted when unhandled_error_type is neither Success nor Fatal; null means no
		/// number is singled out as fatal.
		/// </summary>
		public static int[] errors_are_fatal = null;

		/// <summary>
		/// Cached file name of the executable, filled on the first read of process_name and reused
		/// afterwards.
		/// </summary>
		static string _process_name;

		/// <summary>
		/// Used with TrimEnd to strip the trailing 'Z' that the "u" DateTime format appends, for
		/// values that are meant to read as local time.
		/// </summary>
		static char[] Z_array = { 'Z' };

		//Name of the executable, used as the default application name
		//in the connection strings that identifies this process.
		private static string process_name
		{
			get
			{
				// Computed lazily on the first access; the executable path does not change while
				// the process runs, so the cached value stays correct.
				if (_process_name == null)
					_process_name = Path.GetFileName(Application.ExecutablePath);
				return _process_name;
			}
		}

		//Helper function on initial write to image to determine if the
		//database is configured on SQL_SERVER 2000, in which case
		//the UPDATETEXT command must be used.
		private static readonly Dictionary<ulong, bool> image_column_cache = new Dictionary<ulong, bool>();

		/// <summary>
		/// Looks up the column with sp_columns and treats it as an image column when the byte at
		/// result ordinal 18 equals 34. The outcome is cached in image_column_cache under a hash of
		/// table name, connection string and column name, so each combination is queried once per
		/// process. The connection string is part of the key, so the same table on another server
		/// or database gets its own entry. Any exception returns false, which sends callers down
		/// the .write/substring path, and that failed outcome is not cached.
		/// </summary>
		private static bool get_is_old_image_column(SqlConnection sql_con, string table_name, string column_name)
		{
			bool result;
			try
			{
				ulong key = Utils.ulong_hash(table_name + sql_con.ConnectionString + column_name);
				bool cached;
				// The cache is static and shared by all instances, so both the read and the write
				// are locked. The lookup and the query are not one atomic step, so two threads may
				// both run sp_columns; they store the same value.
				lock (image_column_cache)
					cached = image_column_cache.TryGetValue(key, out result);
				// On a miss TryGetValue has already set result to false, so only the image type
				// code flips it to true; a false outcome is cached just like a true one.
				if (!cached)
				{
					SqlCommand sql_cmd;
					using (sql_cmd = sql_con.CreateCommand())
					{
						sql_cmd.CommandText = "EXEC sp_columns @table_name=@table_name,@column_name=@column_name";
						sql_cmd.Parameters.AddWithValue("@table_name", table_name ?? string.Empty);
						sql_cmd.Parameters.AddWithValue("@column_name", column_name ?? string.Empty);
						using (SqlDataReader dr = sql_cmd.ExecuteReader())
						{
							// The return value of Read is not checked; when no row comes back,
							// GetByte throws and the catch below returns false.
							dr.Read();
							if (dr.GetByte(18) == 34) //Read the 19th column, 34=image
								result = true;
						}
					}
					lock (image_column_cache)
						image_column_cache[key] = result;
				}
			}
			catch
			{
				// Because this path skips the cache write, a lookup that failed is attempted again
				// on the next call.
				result = false;
			}
			return result;
		}

		//When calling the write_to_image, the data is written in buffers
		//of about 64k in size.  Because a two-pass update is performed
		//(once to get the DATALENGTH and a second to change the data itself)
		//the init call here runs the DATALENGTH once and, if supported, 
		//the TEXTPTR command.  
		class WRITE_TO_IMAGE
		{
			/// <summary>
			/// Chooses whether callers fill a byte[] or a char[]; init allocates only the buffer of
			/// the chosen kind.
			/// </summary>
			public enum BUFFER_TYPE
			{
				CHAR,
				BYTE
			}

			/// <summary>
			/// The connection must already be open when init and the flushes run; this class never
			/// opens or closes it.
			/// </summary>
			SqlConnection m_sql_con;
			/// <summary>
			/// When true, the buffer holds base64 text that is decoded into bytes at each flush
			/// before it is sent.
			/// </summary>
			bool m_cvt_from_base64;
			/// <summary>
			/// Number of elements filled at the start of the active buffer; after a base64 flush it
			/// holds the characters carried over to the next flush.
			/// </summary>
			int m_buffer_offset;
			byte[] m_byte_buffer;
			char[] m_char_buffer;
			BUFFER_TYPE m_bt;
			/// <summary>
			/// After init this holds the chunk command (UPDATETEXT append or .write) that every
			/// flush reuses, refilling only its parameter values.
			/// </summary>
			private SqlCommand sql_cmd;
			/// <summary>
			/// Output parameter receiving the 16-byte text pointer of the row; its value is copied
			/// into every UPDATETEXT command.
			/// </summary>
			private SqlParameter m_text_ptr;
			/// <summary>
			/// Byte offset in the column where the next .write starts; it begins at 0 and only the
			/// non-image path advances it.
			/// </summary>
			long position;
			bool is_old_image_column;

			/// <summary>
			/// Only stores settings. init must run before any buffer method, since the buffers and
			/// the chunk command are created there.
			/// </summary>
			public WRITE_TO_IMAGE(SqlConnection sql_con, BUFFER_TYPE bt, bool cvt_from_base64)
			{
				this.m_sql_con = sql_con;
				this.m_cvt_from_base64 = cvt_from_base64;
				this.m_bt = bt;
			}

			public void init(string table_name, string where_str, string column_name, ref string last_cmd_text_on_exception)
			{
				try
				{
					SqlParameter p;
					using (sql_cmd = m_sql_con.CreateCommand())
					{
						sql_cmd.CommandText = "SELECT @len = DATALENGTH(" + column_name + ") FROM " + table_name + " WHERE " + where_str;
						p = sql_cmd.Parameters.Add("@len", SqlDbType.Int);
						p.Direction = ParameterDirection.Output;
						sql_cmd.ExecuteNonQuery();
					}
					// The output stays NULL both when no row matches where_str and when the column
					// value is NULL, so either case stops the write before anything is changed.
					if (p.Value.GetType() == typeof(DBNull))
						throw new Exception("DBNull not allowed for binary column");

					// The assignment stores the result for the flushes, which branch on
					// is_old_image_column.
					if (is_old_image_column = get_is_old_image_column(m_sql_con, table_name, column_name))
					{
						using (sql_cmd = m_sql_con.CreateCommand())
						{
							sql_cmd.CommandText = "SELECT @ptr = TEXTPTR(" + column_name + ") FROM " + table_name + " WHERE " + where_str;
							m_text_ptr = sql_cmd.Parameters.Add("@ptr", SqlDbType.Binary, 16);
							m_text_ptr.Direction = ParameterDirection.Output;
							sql_cmd.ExecuteNonQuery();
						}
						using (sql_cmd = m_sql_con.CreateCommand())
						{
							// Insert offset 0 with a NULL delete length removes everything from
							// the start, leaving an empty value for the appends that follow.
							sql_cmd.CommandText = "UPDATETEXT " + table_name + "." + column_name + " @ptr 0 NULL";
							sql_cmd.Parameters.Add("@ptr", SqlDbType.Binary, 16).Value = (byte[])m_text_ptr.Value;
							sql_cmd.ExecuteNonQuery();
						}
						// This command is not in a using block because it has to outlive init:
						// every flush_write_buffer call executes it again.
						sql_cmd = m_sql_con.CreateCommand();
						// A NULL insert offset appends at the end and a delete length of 0 removes
						// nothing, so each flush adds @bytes after the data already written.
						sql_cmd.CommandText = "UPDATETEXT " + table_name + "." + column_name + " @ptr NULL 0 @bytes";
						sql_cmd.Parameters.Add("@ptr", SqlDbType.Binary, 16).Value = (byte[])m_text_ptr.Value;
						sql_cmd.Parameters.Add("@bytes", SqlDbType.Image);
					}
					else
					{
						using (sql_cmd = m_sql_con.CreateCommand())
						{
							// table_name and column_name are wrapped in brackets on this path,
							// unlike the TEXTPTR path, so callers must pass bare names. .write
							// with a NULL value and offset 0 truncates the value to empty.
							sql_cmd.CommandText = $"update [{table_name}] set [{column_name}].write(NULL, 0, 0) where {where_str}";
							sql_cmd.ExecuteNonQuery();
						}
						sql_cmd = m_sql_con.CreateCommand();
						// Each flush writes @length bytes at byte offset @offset; position
						// supplies the offset so the chunks land one after another.
						sql_cmd.CommandText = $"update [{table_name}] set [{column_name}].write(@buffer, @offset, @length) where {where_str}";
						// A placeholder only; every flush sets the real array and size before
						// executing.
						sql_cmd.Parameters.Add("@buffer", SqlDbType.VarBinary).Value = null;
						sql_cmd.Parameters.Add("@offset", SqlDbType.BigInt);
						sql_cmd.Parameters.Add("@length", SqlDbType.BigInt);
					}
					m_buffer_offset = 0;

					// 65536 elements per buffer; a flush happens only once this fills, plus the
					// final flush.
					if (m_bt == BUFFER_TYPE.BYTE)
						m_byte_buffer = new byte[65536];
					else
						m_char_buffer = new char[65536];
				}
				catch
				{
					// sql_cmd holds the command created last, so its text names the step that was
					// running when the failure happened.
					if (sql_cmd != null)
						last_cmd_text_on_exception = sql_cmd.CommandText;
					throw;
				}
			}

			/// <summary>
			/// Returns the shared buffer together with the free region after the filled part.
			/// Callers loop: get the buffer, read into it at write_offset for up to write_size
			/// elements, then report the count to put_write_buffer. For example, with 65000 bytes
			/// already filled the free region is offset 65000 and size 536.
			/// </summary>
			public byte[] get_byte_buffer(out int write_offset, out int write_size)
			{
				write_offset = m_buffer_offset;
				write_size = m_byte_buffer.Length - m_buffer_offset;
				return m_byte_buffer;
			}
			public char[] get_char_buffer(out int write_offset, out int write_size)
			{
				write_offset = m_buffer_offset;
				write_size = m_char_buffer.Length - m_buffer_offset;
				return m_char_buffer;
			}

			/// <summary>
			/// Adds the count reported by the caller and flushes only once the buffer is full;
			/// partial data waits for later reads or the final flush.
			/// </summary>
			public void put_write_buffer(int size)
			{
				int max_size = m_bt == BUFFER_TYPE.BYTE ? m_byte_buffer.Length : m_char_buffer.Length;
				if ((m_buffer_offset += size) >= max_size)
					flush_write_buffer(false);
			}

			/// <summary>
			/// Must be called once after the last put_write_buffer, so the remaining tail is
			/// written and base64 decoding may use every character left, including a final group
			/// with padding.
			/// </summary>
			public void flush_write_buffer()
			{
				flush_write_buffer(true);
			}

			/// <summary>
			/// Does nothing when the buffer is empty. On the image path it appends the chunk
			/// through UPDATETEXT. Otherwise it writes the chunk with .write at position and then
			/// advances position by the number of bytes sent.
			/// </summary>
			void flush_write_buffer(bool final_flush)
			{
				if (m_buffer_offset > 0)
				{
					Array arr;
					if (is_old_image_column)
					{
						if (!m_cvt_from_base64)
						{
							if (m_bt == BUFFER_TYPE.BYTE)
								arr = m_byte_buffer;
							else
								arr = m_char_buffer;
							SqlParameter p = sql_cmd.Parameters["@bytes"];
							p.Value = arr;
							// Size limits the parameter to the filled part, so the unused tail of
							// the 64k array is not sent.
							p.Size = m_buffer_offset;
							m_buffer_offset = 0;
						}
						else
						{
							// Base64 decodes in groups of four characters, so an intermediate
							// flush converts only the largest multiple of 4 and carries the rest
							// over. For example, 10 buffered characters convert 8 and keep 2; the
							// final flush converts everything.
							int base64_conv_size = final_flush ? m_buffer_offset : (m_buffer_offset & ~3);
							if (m_bt == BUFFER_TYPE.BYTE)
							{
								// In byte mode the buffered bytes are first turned into characters
								// with UTF-8, since Convert expects base64 characters.
								char[] chars = new char[m_byte_buffer.Length];
								Encoding.UTF8.GetChars(m_byte_buffer, 0, base64_conv_size, chars, 0);
								arr = Convert.FromBase64CharArray(chars, 0, base64_conv_size);
							}
							else
								arr = Convert.FromBase64CharArray(m_char_buffer, 0, base64_conv_size);
							if (base64_conv_size == m_buffer_offset)
								m_buffer_offset = 0;
							else
							{	//move the data that will be converted in the next cycle to the start of the input buffer
								// Example: with 10 buffered and 8 converted, the 2 characters at
								// indices 8 and 9 move to 0 and 1, and m_buffer_offset becomes 2,
								// so the next read appends after them.
								int size_remaining = m_buffer_offset - base64_conv_size;
								if (m_bt == BUFFER_TYPE.BYTE)
									Array.Copy(m_byte_buffer, m_buffer_offset - size_remaining, m_byte_buffer, 0, size_remaining);
								else
									Array.Copy(m_char_buffer, m_buffer_offset - size_remaining, m_char_buffer, 0, size_remaining);
								m_buffer_offset = size_remaining;
							}
							SqlParameter p = sql_cmd.Parameters["@bytes"];
							p.Value = arr;
							p.Size = arr.Length; //wrong in UTF8, but doesn't matter because that's not used.
						}
						// Each flush on this path is one UPDATETEXT append of the prepared chunk.
						sql_cmd.ExecuteNonQuery();
					}
					else
					{
						int tx_bytes;
						if (!m_cvt_from_base64)
						{
							if (m_bt == BUFFER_TYPE.BYTE)
								arr = m_byte_buffer;
							else
								arr = m_char_buffer;
							// In raw mode the number of bytes sent equals the element count filled
							// by the caller.
							tx_bytes = m_buffer_offset;
							m_buffer_offset = 0;
						}
						else
						{
							int base64_conv_size = final_flush ? m_buffer_offset : (m_buffer_offset & ~3);
							if (m_bt == BUFFER_TYPE.BYTE)
							{
								char[] chars = new char[m_byte_buffer.Length];
								Encoding.UTF8.GetChars(m_byte_buffer, 0, base64_conv_size, chars, 0);
								arr = Convert.FromBase64CharArray(chars, 0, base64_conv_size);
							}
							else
								arr = Convert.FromBase64CharArray(m_char_buffer, 0, base64_conv_size);
							// The decoded length is used, not the count of input characters,
							// because position must advance by the bytes actually stored.
							tx_bytes = arr.Length;
							if (base64_conv_size == m_buffer_offset)
								m_buffer_offset = 0;
							else
							{	//move the data that will be converted in the next cycle to the start of the input buffer
								int size_remaining = m_buffer_offset - base64_conv_size;
								if (m_bt == BUFFER_TYPE.BYTE)
									Array.Copy(m_byte_buffer, m_buffer_offset - size_remaining, m_byte_buffer, 0, size_remaining);
								else
									Array.Copy(m_char_buffer, m_buffer_offset - size_remaining, m_char_buffer, 0, size_remaining);
								m_buffer_offset = size_remaining;
							}
						}
						SqlParameter p = sql_cmd.Parameters["@buffer"];
						p.Value = arr;
						p.Size = tx_bytes;
						sql_cmd.Parameters["@length"].Value = tx_bytes;
						// Example: the first full flush writes 65536 bytes at offset 0, and the
						// second at offset 65536.
						sql_cmd.Parameters["@offset"].Value = position;

						sql_cmd.ExecuteNonQuery();
						// position advances only after ExecuteNonQuery succeeds, so a failed write
						// leaves the offset where it was.
						position += tx_bytes;
					}
				}
			}
		}

		//Reads the contents of an image column in buffers of about 64k in size.
		class READ_FROM_IMAGE
		{
			/// <summary>
			/// 64512 is divisible by 3, so a full chunk encodes to exactly 64512 / 3 * 4 = 86016
			/// base64 characters with no padding; consecutive chunks therefore concatenate into one
			/// valid base64 text.
			/// </summary>
			const int m_buffer_size = 64512;
			SqlConnection m_sql_con;
			bool m_cvt_to_base64;
			/// <summary>
			/// Bytes still to read on the READTEXT path, starting from the DATALENGTH value.
			/// </summary>
			int m_bytes_remaining;
			/// <summary>
			/// Byte offset passed to READTEXT for the next chunk; it grows by each chunk's size.
			/// </summary>
			int m_offset_into_image;
			int m_buffer_offset;
			byte[] m_byte_buffer;
			char[] m_char_buffer;
			public enum BUFFER_TYPE
			{
				CHAR,
				BYTE
			}
			BUFFER_TYPE m_bt;
			/// <summary>
			/// When the first chunk equals these bytes exactly, reading stops at once and returns
			/// 0, so a value made only of these bytes produces no output.
			/// </summary>
			byte[] m_ignore_first_bytes;
			private SqlCommand sql_cmd;
			private SqlParameter m_text_ptr;
			/// <summary>
			/// Count of bytes already read on the substring path; SUBSTRING is 1-based, so the next
			/// start is position + 1.
			/// </summary>
			long position;
			bool is_old_image_column;

			/// <summary>
			/// Only stores settings; init must run before read_next_buffer.
			/// </summary>
			public READ_FROM_IMAGE(SqlConnection sql_con, BUFFER_TYPE bt, bool cvt_to_base64, byte[] ignore_first_bytes)
			{
				this.m_sql_con = sql_con;
				this.m_cvt_to_base64 = cvt_to_base64;
				this.m_bt = bt;
				this.m_ignore_first_bytes = ignore_first_bytes;
			}

			/// <summary>
			/// Allocates the character buffer only for base64 output, then reads DATALENGTH and
			/// throws when it is NULL, which covers both a missing row and a NULL value. On the
			/// image path it fetches the text pointer and prepares a READTEXT command; otherwise it
			/// prepares a SUBSTRING select. On failure the last command text goes to
			/// last_cmd_text_on_exception and the exception is rethrown.
			/// </summary>
			public void init(string table_name, string where_str, string column_name, ref string last_cmd_text_on_exception)
			{
				try
				{
					if (m_cvt_to_base64)
						m_char_buffer = new char[m_buffer_size / 3 * 4];

					sql_cmd = m_sql_con.CreateCommand();
					sql_cmd.CommandText = "SELECT @len = DATALENGTH(" + column_name + ") FROM " + table_name + " WHERE " + where_str;
					SqlParameter p = sql_cmd.Parameters.Add("@len", SqlDbType.Int);
					p.Direction = ParameterDirection.Output;
					sql_cmd.ExecuteNonQuery();
					if (p.Value.GetType() == typeof(DBNull))
						throw new Exception("Record not found");
					m_bytes_remaining = (int)p.Value;
					if (is_old_image_column = get_is_old_image_column(m_sql_con, table_name, column_name))
					{
						sql_cmd = m_sql_con.CreateCommand();
						sql_cmd.CommandText = "SELECT @ptr = TEXTPTR(" + column_name + ") FROM " + table_name + " WHERE " + where_str;
						m_text_ptr = sql_cmd.Parameters.Add("@ptr", SqlDbType.Binary, 16);
						m_text_ptr.Direction = ParameterDirection.Output;
						sql_cmd.ExecuteNonQuery();
						m_bytes_remaining = (int)p.Value;
						m_buffer_offset = m_offset_into_image = 0;
						// Only this path keeps a fixed byte buffer; on the substring path each
						// ExecuteScalar supplies a new array.
						m_byte_buffer = new byte[m_buffer_size];

						sql_cmd = m_sql_con.CreateCommand();
						// READTEXT returns @size bytes starting at @off from the value the text
						// pointer names.
						sql_cmd.CommandText = "READTEXT " + table_name + "." + column_name + " @ptr @off @size";
						sql_cmd.Parameters.Add("@ptr", SqlDbType.Binary, 16);
						sql_cmd.Parameters.Add("@off", SqlDbType.Int);
						sql_cmd.Parameters.Add("@size", SqlDbType.Int);
					}
					else
					{
						sql_cmd = m_sql_con.CreateCommand();
						// The column name is not bracketed here while the table name is, so
						// callers pass the table name bare.
						sql_cmd.CommandText = $"select substring({column_name}, @offset, @length) from [{table_name}] where {where_str}";
						sql_cmd.Parameters.Add("@offset", SqlDbType.BigInt);
						sql_cmd.Parameters.Add("@length", SqlDbType.BigInt);
					}
				}
				catch
				{
					if (sql_cmd != null)
						last_cmd_text_on_exception = sql_cmd.CommandText;
					throw;
				}
			}

			/// <summary>
			/// Returns how many elements of the returned buffer are valid, or 0 to signal the end.
			/// Callers loop until 0 comes back. The returned arrays are shared and are overwritten
			/// by the next call, so each chunk must be consumed before asking for another. A 0 on
			/// the first call may also mean the whole value matched m_ignore_first_bytes.
			/// </summary>
			public int read_next_buffer(out byte[] byte_buffer, out char[] char_buffer)
			{
				int bytes = 0;
				if (is_old_image_column)
				{
					// Takes the smaller of what remains and the buffer size. Example: 100000 bytes
					// are read as 64512, then 35488, then 0.
					int size = m_bytes_remaining > m_buffer_size ? m_byte_buffer.Length : m_bytes_remaining;
					if (size == 0)
					{
						byte_buffer = null;
						char_buffer = null;
						return 0;
					}
					sql_cmd.Parameters["@ptr"].Value = (byte[])m_text_ptr.Value;
					sql_cmd.Parameters["@off"].Value = m_offset_into_image;
					sql_cmd.Parameters["@size"].Value = size;
					// SequentialAccess lets GetBytes copy the value without buffering the whole
					// row first.
					using (SqlDataReader dr = sql_cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						if (dr.Read())
						{
							string type = dr.GetDataTypeName(0);
							// Any other column type leaves bytes at 0, which ends the caller's
							// loop.
							if (type == "image" || type == "text")
							{
								if ((bytes = (int)dr.GetBytes(0, 0, m_byte_buffer, 0, size)) > 0)
								{
									// The comparison only happens when this chunk has exactly the
									// length of the ignore array. A 4-byte value equal to a 4-byte
									// ignore array returns 0, while a longer value reads normally
									// because its first chunk differs in length.
									if (m_ignore_first_bytes != null && m_ignore_first_bytes.Length == bytes)
									{
										int i;
										for (i = bytes - 1; i >= 0; --i)
											if (m_byte_buffer[i] != m_ignore_first_bytes[i]) break;
										if (i < 0)
										{ //if all bytes match
											dr.Close();
											byte_buffer = null;
											char_buffer = null;
											return 0;
										}
									}
									// Cleared after the first non-empty chunk, so later chunks are
									// never compared.
									m_ignore_first_bytes = null;
									m_offset_into_image += bytes;
									m_bytes_remaining -= bytes;
								}
							}
						}
						dr.Close();
					}
				}
				else
				{//++position otherwise the first byte is repeated
					// Example: the first call reads from 1 for 64512 bytes, position becomes
					// 64512, and the next call starts at 64513.
					sql_cmd.Parameters["@offset"].Value = position + 1;
					sql_cmd.Parameters["@length"].Value = m_buffer_size;
					// ExecuteScalar gives null when no row matches; past the end SUBSTRING yields
					// an empty array, so bytes becomes 0 and the caller's loop ends.
					if ((m_byte_buffer = (byte[])sql_cmd.ExecuteScalar()) == null)
					{
						byte_buffer = null;
						char_buffer = null;
						return 0;
					}
					bytes = m_byte_buffer.Length;
					// The first chunk is compared with the given bytes as in the image path above.
					if (position == 0 && m_ignore_first_bytes != null && System.Linq.Enumerable.SequenceEqual(m_ignore_first_bytes, m_byte_buffer))
					{
						// The first chunk equalled the ignore bytes in both length and content, so
						// the read reports nothing.
						byte_buffer = null;
						char_buffer = null;
						return 0;
					}
					// Advances by the bytes actually returned, so a short last chunk ends the
					// offsets exactly at the value's length.
					position += m_byte_buffer.Length;
				}
				if (m_bt == BUFFER_TYPE.BYTE)
				{
					// Byte mode hands back the shared byte array unchanged.
					byte_buffer = m_byte_buffer;
					char_buffer = null;
					return bytes;
				}
				//must be a buffer of characters;
				byte_buffer = null;
				if (m_byte_buffer == null)
				{
					char_buffer = null;
				}
				else
				{
					if (!m_cvt_to_base64)
						Encoding.UTF8.GetChars(m_byte_buffer, 0, bytes, m_char_buffer, 0);
					else
						bytes = Convert.ToBase64CharArray(m_byte_buffer, 0, bytes, m_char_buffer, 0);
					char_buffer = m_char_buffer;
				}
				return bytes;
			}
		}

		/// <summary>
		/// One connection per instance. connect_to_server creates it, and open_connection rewrites
		/// its ConnectionString when a different database is requested.
		/// </summary>
		public SqlConnection sql_con;
		/// <summary>
		/// The command in progress. It is set before execution and cleared afterwards so abort and
		/// close_connection can cancel it.
		/// </summary>
		public SqlCommand current_cmd;
		public XmlNode dbDef;
		/// <summary>
		/// The server, credentials and timeout are saved so open_connection can rebuild the
		/// connection string for another database.
		/// </summary>
		private string m_server_name;
		private string m_user_name;
		private string m_user_password;
		/// <summary>
		/// Database named in the current connection string; null means no database name has been
		/// applied by open_connection.
		/// </summary>
		private string m_database_name;
		private bool m_use_pooled_connections;
		private int m_connect_timeout_seconds;

		public SQL_UTIL()
		{
			// The parameterless form uses pooled connections.
			this.init(true);
		}
		public SQL_UTIL(bool use_pooled_connections)
		{
			this.init(use_pooled_connections);
		}
		//return a new database specific input parameter class
		public override DbParameter new_db_parameter()
		{
			return new SqlParameter();
		}
		/// <summary>
		/// Resets the open count and the current database, so the first open_connection that names
		/// a database rebuilds the connection string.
		/// </summary>
		private void init(bool use_pooled_connections)
		{
			db_type = DATABASE_TYPE.MSSQL;
			m_use_pooled_connections = use_pooled_connections;
			open_connection_count = 0;
			m_database_name = null;
			current_cmd = null;
		}

		//Application name to pass to the SQL driver during connection
		public string application_name;

		//Initialize connection to the current SQL Server (not to any
		//particular database
		public override string init_server(string server_name)
		{
			// Windows authentication and the default connect timeout.
			return init_server(server_name, null, null, 0);
		}
		public override string init_server(string server_name, string user_name, string user_password)
		{
			return init_server(server_name, user_name, user_password, 0);
		}
		public override string init_server(string server_name, string user_name, string user_password, int connect_timeout_seconds)
		{
			string server_info = null;// only set if succeeds
			int initial_open_connection_count = open_connection_count;
			last_error_type = DATABASE_UTIL.ERROR_TYPE.Success;

			try
			{
				if (this.connect_to_server(server_name, user_name, user_password, null, connect_timeout_seconds))
				{
					// create_command needs sql_con, which connect_to_server has just created.
					this.current_cmd = this.create_command() as SqlCommand;
					this.current_cmd.CommandText = "SELECT @@VERSION";
					if (this.open_connection(null))
					{
						using (SqlDataReader dr = current_cmd.ExecuteReader())
						{
							// Cleared as soon as the reader is open, so close_connection below
							// does not try to cancel it.
							this.current_cmd = null;
							if (dr.Read())
							{
								server_info = dr.GetString(0);
							}
							dr.Close();
						}
						this.close_connection();
					}
				}
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				// Closes only if this call raised the count, leaving a caller's own open
				// connection untouched.
				if (open_connection_count > initial_open_connection_count)
					this.close_connection();
				this.set_last_error(e);
			}
			return server_info;
		}
		//
		public override bool connect_to_server(string server_name, string database_name)
		{
			// Windows authentication and the default connect timeout.
			return connect_to_server(server_name, null, null, database_name, 0);
		}
		public override bool connect_to_server(string server_name, string user_name, string user_password, string database_name)
		{
			return connect_to_server(server_name, user_name, user_password, database_name, 0);
		}
		/// <summary>
		/// Only builds the SqlConnection and records the parameters through assignments inside the
		/// argument list; nothing is opened here. m_database_name is not updated, so a later
		/// open_connection(null) keeps whatever database this connection string names. A malformed
		/// string makes the constructor throw, which returns false with the error recorded.
		/// </summary>
		public override bool connect_to_server(string server_name, string user_name, string user_password, string database_name, int connect_timeout_seconds)
		{
			try
			{
				// Falls back to the executable name when no application name was given.
				if (string.IsNullOrEmpty(this.application_name))
					this.application_name = process_name;
				this.sql_con = new SqlConnection(
						get_connection_string(this.m_server_name = server_name,
						this.m_user_name = user_name, this.m_user_password = user_password, database_name,
						this.m_use_pooled_connections, this.m_connect_timeout_seconds = connect_timeout_seconds, application_name));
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
		/// Opens the physical connection only when the count is zero, and always increments the
		/// count on success. Example: two calls leave the count at 2; the first close_connection
		/// only lowers it to 1, and the second really closes.
		/// </summary>
		public override bool open_connection(string database_name)
		{
			last_error_type = DATABASE_UTIL.ERROR_TYPE.Success;
			try
			{
				if (open_connection_count == 0)
				{
					// The connection string is rewritten only at count zero, because
					// ConnectionString can only be changed on a closed connection. Passing null
					// while a database is set switches back to a string without a database.
					if (database_name != m_database_name)
					{
						if (string.IsNullOrEmpty(this.application_name))
							this.application_name = process_name;
						this.sql_con.ConnectionString = get_connection_string(m_server_name, m_user_name, m_user_password, database_name, m_use_pooled_connections, m_connect_timeout_seconds, application_name);
						this.m_database_name = database_name;
					}

					// A connection that is not closed, for example a broken one, is closed before
					// reopening, since Open fails on a connection that is not closed.
					if (sql_con.State != ConnectionState.Closed)
						this.sql_con.Close();
					this.sql_con.Open();
				}
				this.open_connection_count += 1;
				clear_last_errors();
				return true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return false;
		}
		/// <summary>
		/// Tries open_connection up to retry_count times with a one-second sleep between attempts.
		/// Example: 3 means three attempts and two sleeps. Values of 0 or 1 mean a single attempt.
		/// The last error is that of the final failed attempt.
		/// </summary>
		public override bool open_connection_with_retries(string database_name, int retry_count)
		{
			int count = 0;
			try
			{
				while (!open_connection(database_name))
				{
					if (++count >= retry_count)
						return false;
					Thread.Sleep(1000);
				}
				clear_last_errors();
				return true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return false;
		}
		//close the current database and server connection.
		public override bool close_connection()
		{
			try
			{
				// Only the close that brings the count to zero or below really closes. Resetting
				// to 0 means an extra close, from -1, still leaves a valid count.
				if (--open_connection_count <= 0)
				{
					if (current_cmd != null)
					{
						try
						{
							// A failing Cancel is ignored so the connection still gets closed.
							this.current_cmd.Cancel();
							this.current_cmd = null;
						}
						catch { }
					}
					this.sql_con.Close();
					this.open_connection_count = 0;
				}
				clear_last_errors();
				return true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return false;
		}
		//**************************************************
		//Server operations:
		//**************************************************
		public object[] get_server_option(string option_name)
		{
			// Runs sp_configure for one option and returns its rows as object[] arrays. The
			// connection must be open. The reader step records its own errors and returns null, so
			// this catch only covers building the command.
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				this.current_cmd.CommandText = "EXEC sp_configure @name";
				this.current_cmd.Parameters.AddWithValue("@name", option_name ?? string.Empty);
				return this.execute_reader_and_return_data(null);
			}
			catch (Exception e)
			{
				last_cmd_text = current_cmd.CommandText;
				this.current_cmd = null;
				this.set_last_error(e);
			}
			return null;
		}

		public bool set_server_option(string[] option_names, string[] option_values)
		{
			bool result = false;
			last_cmd_text = "";
			try
			{
				if (option_names.Length != option_values.Length)
				{
					throw new Exception("Names and Values arrays must be same length");
				}
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < option_names.Length; ++i)
				{
					sb.Append("EXEC sp_configure @name" + i + ", @value" + i + ";");
				}
				sb.Append("RECONFIGURE WITH OVERRIDE");
				this.current_cmd = this.create_command() as SqlCommand;
				this.current_cmd.CommandText = sb.ToString();
				for (int i = 0; i < option_names.Length; ++i)
				{
					this.current_cmd.Parameters.AddWithValue("@name" + i, option_names[i] ?? string.Empty);
					// Values are bound as strings; null names or values become empty strings.
					this.current_cmd.Parameters.AddWithValue("@value" + i, option_values[i] ?? string.Empty);
				}
				last_cmd_text = current_cmd.CommandText;
				this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			current_cmd = null;
			return result;
		}

		public override DbCommand create_command()
		{
			//Adding a timeout to the Select can help performance
			SqlCommand cmd = sql_con.CreateCommand();
			// The timeout is set only when it differs from the default, so otherwise the
			// SqlCommand default applies.
			if (this.command_timeout_seconds != DEFAULT_COMMAND_TIMEOUT_SECONDS)
				cmd.CommandTimeout = this.command_timeout_seconds;
			return cmd;
		}

		public override DbCommand created_command
		{
			get
			{
				return this.current_cmd;
			}
			set
			{
				// The cast accepts null and SqlCommand; any other DbCommand type throws
				// InvalidCastException.
				this.current_cmd = (SqlCommand)value;
			}
		}

		//Set the Last_Error_str and Last_Error_type
		//to the error from the SQL driver.
		public override void set_last_error(Exception e)
		{
			// Fills last_error_str with the extended text and last_error_type with the
			// classification.
			get_error_info(e, true, out this.last_error_str, out this.last_error_type);
		}
		/// <summary>
		/// A null exception gives Success and an empty string. A non-SQL exception gives Fatal and
		/// its ToString text. For a SqlException whose inner exception is also a SqlException, the
		/// inner one's number is classified, while the text still comes from the outer exception's
		/// ToString, which includes the inner one. The classification order is: callback, retry
		/// table, failover table, then the unhandled-type rules.
		/// </summary>
		void get_error_info(Exception e, bool augment_error_str, out string error_str, out ERROR_TYPE error_type)
		{
			if (e == null)
			{
				error_str = string.Empty;
				error_type = ERROR_TYPE.Success;
				return;
			}

			SqlException se = e as SqlException;

			if (se != null)
			{
				Exception outer = e;
				if (e.InnerException is SqlException)
					se = (SqlException)(e = e.InnerException);

				int err = se.Number;
				// The callback wins outright. Without it the retry table is searched before the
				// failover table, so a number listed in both would be Retry. Example: 1205 with no
				// callback gives Retry.
				if (get_error_type_callback != null)
					error_type = get_error_type_callback(err);
				else if (Array.IndexOf(errors_for_retry, err) >= 0)
					error_type = ERROR_TYPE.Retry;
				else if (Array.IndexOf(errors_for_failover, err) >= 0)
					error_type = ERROR_TYPE.Failover;
				else
				{
					// Example: with unhandled_error_type set to Retry, a number listed in
					// errors_are_fatal gives Fatal, and any other unlisted number gives Retry.
					if (unhandled_error_type == ERROR_TYPE.Success || unhandled_error_type == ERROR_TYPE.Fatal)
						error_type = ERROR_TYPE.Fatal;
					else
						error_type = (errors_are_fatal != null && Array.IndexOf(errors_are_fatal, err) >= 0) ? ERROR_TYPE.Fatal : unhandled_error_type;
				}

				// get_error_type passes false, so only the type is computed and no text is built.
				if (!augment_error_str)
					error_str = null;
				else
					error_str = outer.ToString() + Environment.NewLine +
						string.Format("ErrorCode={1} (0x{1:X}){0}Number={2} (0x{2:X}){0}ErrorType={3}",
					Environment.NewLine, se.ErrorCode, err, error_type);
			}
			else
			{
				error_str = e.ToString();
				error_type = ERROR_TYPE.Fatal;
			}
		}
		/// <summary>
		/// A null array counts as containing nothing, instead of letting Array.IndexOf throw.
		/// </summary>
		bool is_error_in_array(int[] array, int value)
		{
			if (array == null)
				return false;
			return Array.IndexOf(array, value) >= 0;
		}
		public override string augment_exception_ToString(Exception e)
		{
			// Returns the exception text extended with the error code, number and classification.
			get_error_info(e, true, out string error_str, out ERROR_TYPE error_type);
			return error_str;
		}
		public override ERROR_TYPE get_error_type(Exception e)
		{
			// Returns only the classification; no text is built.
			get_error_info(e, false, out string error_str, out ERROR_TYPE error_type);
			return error_type;
		}

		//  Driver specific calls that create objects to be sent to the caller.
		//  The caller is them required to dispose the objects.
		//  return a new DbDataAdapter class
		//  return a new DbCommanBuilder class
		public static void get_DataAdapter_and_CommandBuilder(string command_str, string connect_str, out DbDataAdapter dataAdapter, out DbCommandBuilder commandBuilder)
		{
			// Both outputs start null, so on failure the caller sees nulls. The caller owns and
			// must dispose both objects on success.
			dataAdapter = null;
			commandBuilder = null;
			try
			{
				dataAdapter = new SqlDataAdapter(command_str, connect_str);
				// The builder is bound to this adapter and derives its insert, update and delete
				// commands from the adapter's select command.
				commandBuilder = new SqlCommandBuilder((SqlDataAdapter)dataAdapter);
			}
			catch
			{
				// If building the command builder fails, the adapter is disposed and cleared
				// before rethrowing, so nothing is leaked to the caller.
				if (dataAdapter != null)
				{
					dataAdapter.Dispose();
					dataAdapter = null;
				}
				throw;
			}
		}
		public static DbParameter get_Parameter(string parameterName, SqlDbType dbType, int size)
		{
			return new SqlParameter(parameterName, dbType, size);
		}

		//
		// Only works when connect on server (not using any particular database
		//
		public override bool find_database(string database_name)
		{
			// Runs a parameterised lookup in sys.databases and returns true when a row comes back.
			// The connection must be open; sys.databases can be read from any database.
			bool result = false;
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				this.current_cmd.CommandText = "SELECT [name] FROM sys.databases WHERE [name]=@name";
				this.current_cmd.Parameters.AddWithValue("@name", database_name ?? string.Empty);
				using (SqlDataReader dr = current_cmd.ExecuteReader())
				{
					result = dr.Read();
					dr.Close();
				}
				clear_last_errors();
				return result;
			}
			catch (Exception e)
			{
				if (current_cmd != null)
					last_cmd_text = current_cmd.CommandText;
				this.current_cmd = null;
				set_last_error(e);
			}
			return result;
		}
		/// <summary>
		/// Tries two queries in turn. Pass 1 runs sp_databases and returns names plus sizes in
		/// kilobytes. If pass 1 returns no rows or throws, pass 2 reads names only from
		/// sysdatabases. An empty pass 2 returns an empty array. A throwing pass 2 returns null
		/// with the error recorded.
		/// </summary>
		public override SMALL_PROPS[] get_databases()
		{
			//This command gets the size of the databse in kb
			SMALL_PROPS[] result = null;
			for (uint cmd_pass = 1; ; )
			{
				try
				{
					List<SMALL_PROPS> list = new List<SMALL_PROPS>();
					this.current_cmd = this.create_command() as SqlCommand;
					if (cmd_pass == 1)
						this.current_cmd.CommandText = "EXEC sp_databases";
					else
						this.current_cmd.CommandText = "SELECT [name] FROM master.dbo.sysdatabases";
					last_cmd_text = current_cmd.CommandText;
					using (SqlDataReader dr = this.current_cmd.ExecuteReader())
					{
						// Cleared once the reader is open, so a later close_connection does not
						// cancel a finished command.
						this.current_cmd = null;
						while (dr.Read())
						{
							SMALL_PROPS db = new SMALL_PROPS();
							db.Add(prop_Name, dr.GetString(0));
							// Ordinal 1 of the sp_databases result is read as the size; the
							// sysdatabases query has only the name column.
							if (cmd_pass == 1) //only available on first pass
								db.Add(prop_Size, dr.GetInt32(1)); // returned in kilobytes
							list.Add(db);
						}
						dr.Close();
					}
					// Trace: pass 1 empty makes cmd_pass 2 and the loop repeats; pass 2 empty
					// makes cmd_pass 3, the condition fails, and the empty list is returned.
					if (list.Count == 0 && ++cmd_pass <= 2)
					{
						clear_last_errors();
						//Work around load balancer problem where the unit being editted has a 'dead' DB.
						continue;
					}
					result = list.ToArray();
					break;
				}
				catch (Exception e)
				{
					this.current_cmd = null;
					// A failing first pass silently falls back to the second; the error is kept
					// only if the second pass fails as well.
					if (++cmd_pass > 2)
					{
						this.set_last_error(e);
						break;
					}
				}
			}
			return result;
		}
		public override SMALL_PROPS[] get_tables()
		{
			// Returns one SMALL_PROPS with just the name for each row of INFORMATION_SCHEMA.TABLES
			// in schema dbo; views are listed there too and are kept. Returns null on failure.
			SMALL_PROPS[] result = null;
			last_cmd_text = "";
			try
			{
				List<SMALL_PROPS> list = new List<SMALL_PROPS>();
				this.current_cmd = this.create_command() as SqlCommand;
				this.current_cmd.CommandText = "SELECT * FROM INFORMATION_SCHEMA.TABLES;";
				last_cmd_text = current_cmd.CommandText;
				using (SqlDataReader dr = this.current_cmd.ExecuteReader())
				{
					// Now read all lines returned.
					while (dr.Read())
					{
						SMALL_PROPS t = new SMALL_PROPS();
						// Ordinal 1 is the schema; the comparison ignores case, so DBO matches as
						// well.
						if (dr.GetString(1).Equals("dbo", StringComparison.OrdinalIgnoreCase))
						{
							//columns are db_name, schema_name, table_name, table_type
							t.Add(prop_Name, dr.GetString(2));
							list.Add(t);
						}
					}
					dr.Close();
				}
				result = list.ToArray();
				this.current_cmd = null;
				clear_last_errors();
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
			return result;
		}

		public override bool create_database(string database_name, string database_file_name, int initial_size_mb)
		{
			// Up to three attempts with a one-second sleep between them; last error holds the
			// reason for the final failure. Example: database x with file data.mdf and size 10
			// gives "CREATE DATABASE x ON (name='data',filename='data.mdf',size=10)", because the
			// logical name is the file name without its extension.
			bool result = false;
			int retry_count = 0;
			for (; ; )
			{
				try
				{
					last_cmd_text = "CREATE DATABASE " + database_name;
					if (!string.IsNullOrEmpty(database_file_name))
						last_cmd_text += string.Format(" ON (name='{0}',filename='{1}',size={2})",
								Path.GetFileNameWithoutExtension(database_file_name), database_file_name, initial_size_mb);
					this.current_cmd = this.create_command() as SqlCommand;
					this.current_cmd.CommandText = last_cmd_text;
					this.current_cmd.ExecuteNonQuery();
					this.current_cmd = null;
					result = true;
					clear_last_errors();
					break;
				}
				catch (Exception e)
				{
					this.set_last_error(e);
					this.current_cmd = null;
				}
				if (++retry_count >= 3)
					break;
				Thread.Sleep(1000);
			}
			return result;
		}

		public bool alter_database_set(string database_name, Dictionary<string, string> options)
		{
			// Joins the options as "key value" pairs separated by commas and retries up to five
			// times, one second apart. Example: {RECOVERY: SIMPLE} on db gives "ALTER DATABASE db
			// SET RECOVERY SIMPLE". Pairs follow the dictionary's enumeration order. An empty
			// dictionary leaves nothing after SET, so every attempt fails.
			bool result = false;
			last_cmd_text = "";
			int retry_count = 0;
			for (; ; )
			{
				try
				{
					StringBuilder sb = new StringBuilder();
					// "ROLLBACK IMMEDIATE"
					// "RECOVERY SIMPLE"       
					foreach (var key in options.Keys)
					{
						if (sb.Length == 0)
							sb.AppendFormat("{0} {1}", key, options[key]);
						else
							sb.AppendFormat(", {0} {1}", key, options[key]);
					}
					this.current_cmd = this.create_command() as SqlCommand;
					this.current_cmd.CommandText = "ALTER DATABASE " + database_name + " SET " + sb.ToString();
					last_cmd_text = current_cmd.CommandText;
					this.current_cmd.ExecuteNonQuery();
					this.current_cmd = null;
					result = true;
					clear_last_errors();
					break;
				}
				catch (Exception e)
				{
					this.set_last_error(e);
					this.current_cmd = null;
				}
				if (++retry_count >= 5)
					break;
				Thread.Sleep(1000);
			}
			return result;
		}
		public override bool delete_database(string database_name)
		{
			//Database mustn't be open or the delete will fail
			//Open a connection to the application database; 
			//KILL all SPID's, which have database_name as DBName;
			//reopen the server and delete the database.
			bool result = false;
			// Runs in three steps: clear pooled connections to the database, kill the sessions
			// using it, then drop it. Only a failure of the DROP itself is reported; the first two
			// steps swallow their errors.
			try
			{
				release_pooled_connections_to_db(database_name);

				//Get the SPID's of any open processes
				last_cmd_text = "";
				try
				{
					this.current_cmd = this.create_command() as SqlCommand;
					this.current_cmd.CommandText = "EXEC sp_who";
					// The rows come from row_from_reader, so a NULL database column arrives as
					// null; the string cast then succeeds and the null check skips the row.
					object[] data = execute_reader_and_return_data(null);
					if (data != null)
					{
						string cmd = "";
						foreach (object[] row in data)
						{
							//0=SPID, 6=DBName
							string db_name = (string)row[6];
							// The database name from sp_who is trimmed and compared ignoring case,
							// and each matching SPID from ordinal 0 adds one KILL statement.
							if (db_name != null && string.Compare(db_name.Trim(), database_name, true) == 0)
								cmd += "KILL " + row[0].ToString() + ";";
						}
						this.current_cmd = this.create_command() as SqlCommand;
						// When no session matched, the batch is empty; ExecuteNonQuery then throws
						// for an uninitialised CommandText, and the inner catch absorbs it.
						last_cmd_text = this.current_cmd.CommandText = cmd;
						this.current_cmd.ExecuteNonQuery();
					}
				}
				catch { }

				current_cmd = create_command() as SqlCommand;
				// The drop runs on this connection, so it must not itself be using the database
				// being dropped.
				current_cmd.CommandText = "DROP DATABASE " + database_name;
				current_cmd.ExecuteNonQuery();
				clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		// change the database so commands that does not end in Server can be executed.
		public override bool change_database(string database_name)
		{
			try
			{
				// Switches the database of the open connection without updating m_database_name,
				// so get_db_info and the next open_connection still see the previous name.
				this.sql_con.ChangeDatabase(database_name);
				clear_last_errors();
				return true;
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			return false;
		}

		//
		// Table operations:
		//
		public override bool create_table(string table_name, string[] columns)
		{
			// No suffix after the column list.
			return create_table(table_name, columns, null);
		}
		public override bool create_table(string table_name, string[] columns, string suffix)
		{
			// Up to three attempts, one second apart. Example: table t with columns {"a int","b
			// int"} gives "CREATE TABLE t (a int,b int)". A suffix is appended directly after the
			// closing parenthesis with no space added, so it must carry its own leading space.
			bool result = false;
			int retry_count = 0;
			last_cmd_text = "";
			for (; ; )
			{
				try
				{
					this.current_cmd = this.create_command() as SqlCommand;
					string sql = "CREATE TABLE " + table_name + " (" + string.Join(",", columns) + ")";
					if (!string.IsNullOrEmpty(suffix))
					{
						sql += suffix;
					}
					last_cmd_text = this.current_cmd.CommandText = sql;
					this.current_cmd.ExecuteNonQuery();
					this.clear_last_errors();
					result = true;
					break;
				}
				catch (Exception e)
				{
					this.current_cmd = null;
					this.set_last_error(e);
				}
				if (++retry_count >= 3)
					break;
				Thread.Sleep(1000);
			}
			this.current_cmd = null;
			return result;
		}

		public override bool delete_table(string table_name)
		{
			// Runs one DROP TABLE; the name is inserted as given.
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				this.current_cmd.CommandText = last_cmd_text = "DROP TABLE " + table_name;
				this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		//Each property/value pair returned in the result array is 
		//specific to the table_name; each item in the array is a column
		//in the specified table.
		public override SMALL_PROPS[] get_columns(string table_name)
		{
			// Builds one SMALL_PROPS per column from sp_columns: name, type name, size and
			// default. It then runs sp_helpindex and marks primary key, unique and indexed
			// columns, and collects the other indexes into a list attached to the first column.
			// Returns null on any failure.
			SMALL_PROPS[] result = null;
			last_cmd_text = "";
			try
			{
				List<SMALL_PROPS> list = new List<SMALL_PROPS>();
				//Fetch the table columns
				Dictionary<string, SMALL_PROPS> name_to_column = new Dictionary<string, SMALL_PROPS>(StringComparer.OrdinalIgnoreCase);
				using (SqlCommand cmd = this.current_cmd = this.create_command() as SqlCommand)
				{
					//columns: 3=Column_name, 5=Type, 6=Length, 7=Precision, 8=Scale, 15=Ordinal_Position 
					last_cmd_text = this.current_cmd.CommandText = "EXEC sp_columns @table_name = @name";
					// UnquoteIdentifier strips brackets, so "[t]" is looked up as t; a name
					// without brackets passes unchanged.
					this.current_cmd.Parameters.AddWithValue("@name", new SqlCommandBuilder().UnquoteIdentifier(table_name));
					using (SqlDataReader dr = this.current_cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							SMALL_PROPS s = new SMALL_PROPS();
							s.Add(prop_Name, dr.GetString(3));
							string type = dr.GetString(5);
							s.Add(prop_Type, type);
							// Ordinal 7 is the byte length, so nchar and nvarchar are halved to
							// characters. Example: nvarchar(50) reports 100 and is stored as 50.
							int len = dr.GetInt32(7);
							if (type == "nchar" || type == "nvarchar")
								len /= 2;
							s.Add(prop_Size, len);
							// Ordinal 12 is the column default; DBNull.Value is stored when there
							// is none.
							s.Add(prop_Default, dr.GetValue(12));
							list.Add(s);
							// Keyed case-insensitively so sp_helpindex column names match
							// regardless of case.
							name_to_column[s.get_str(prop_Name)] = s;
						}
						dr.Close();
					}
				}
				List<INDEX> indexes = null;
				//Fetch the index
				using (SqlCommand cmd = this.current_cmd = this.create_command() as SqlCommand)
				{
					//The second and third column are:
					//The index name and property: primary key, unique
					last_cmd_text = this.current_cmd.CommandText = "EXEC sp_helpindex @name";
					this.current_cmd.Parameters.AddWithValue("@name", table_name ?? string.Empty);
					using (SqlDataReader dr = this.current_cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							// sp_helpindex returns the index name, a comma-separated description,
							// and the key columns. Several key columns come as one text, so the
							// lookup below finds no single column and only the index entry is
							// kept.
							string index_name = dr.GetString(0);
							string props = dr.GetString(1);
							string column_name = dr.GetString(2);
							SMALL_PROPS index_props = null;
							bool is_primary_or_unique = false;

							if (column_name != null)
								name_to_column.TryGetValue(column_name, out index_props);

							// Each description item is tested on its own. When a primary key's
							// description also lists unique as a separate item, the column gets
							// both the primary-key and the unique properties.
							foreach (string p in props.Split(','))
							{
								if (p.IndexOf("primary key", StringComparison.OrdinalIgnoreCase) >= 0)
								{
									if (index_props != null)
									{
										try
										{
											index_props.Add(prop_PrimaryKey, 1);
											index_props.Add(prop_PrimaryKeyName, index_name);
										}
										catch { }
										is_primary_or_unique = true;
									}
								}
								else if (p.IndexOf("unique", StringComparison.OrdinalIgnoreCase) >= 0)
								{
									if (index_props != null)
									{
										try
										{
											index_props.Add(prop_Unique, 1);
											index_props.Add(prop_UniqueName, index_name);
										}
										catch { }
										is_primary_or_unique = true;
									}
								}
							}
							if (!is_primary_or_unique)
							{
								// Add throws when the column is already in another such index.
								if (index_props != null)
								{
									try
									{
										index_props.Add(prop_Indexed, 1);
									}
									catch { }
								}
								// The index name is cut at the first space or tab. For example,
								// "ix a" is stored as "ix".
								int i = index_name.IndexOfAny(new char[] { ' ', '\t' });
								// output_index receives the list by ref, so it can create it on
								// the first index.
								output_index(ref indexes, new INDEX(i < 0 ? index_name : index_name.Substring(0, i), column_name));
							}
						}
					}
				}
				result = list.ToArray();
				// The non-key index list is attached only to the first column's props; the other
				// columns do not carry it.
				if (indexes != null && result.Length > 0)
					result[0].Add(prop_TableIndexes, indexes);
				this.clear_last_errors();
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override bool add_column(string table_name, string column)
		{
			// Example: "ALTER TABLE t ADD c int" when column is "c int".
			return common_column_util(table_name, "ADD", column);
		}
		public override bool modify_column(string table_name, string column)
		{
			// The column text must hold the new full definition, as in "c bigint NULL".
			return common_column_util(table_name, "ALTER COLUMN", column);
		}
		/// <summary>
		/// Drops, in order: the key constraints and the default constraint found for the column,
		/// then any primary key or unique constraint named in get_columns, and finally the column.
		/// Failures of the constraint drops are only recorded in the last error and do not stop the
		/// column drop. A constraint found by both lookups is dropped once and then fails
		/// harmlessly the second time. The return value reflects only DROP COLUMN.
		/// </summary>
		public override bool delete_column(string table_name, string column)
		{
			//SQL Server will not delete a column that has a default value constraint, so get the contraints and 
			//delete them first.
			var contraints = get_column_contraints(table_name, column);
			// null means no constraints were found or the lookup failed; either way this step is
			// skipped.
			if (contraints != null)
				foreach (var cst in contraints)
					common_column_util(table_name, "DROP CONSTRAINT", cst);


			//Is this a primary key or unique?  If so the constraint must first be deleted.
			foreach (SMALL_PROPS s in get_columns(table_name) ?? new SMALL_PROPS[0])
			{
				// The stored name is compared case-sensitively with the unbracketed column name,
				// and the loop stops at the first match.
				if (s.get_str(prop_Name) == new SqlCommandBuilder().UnquoteIdentifier(column))
				{
					string primary_key_name = s.get_str(prop_PrimaryKeyName);
					if (primary_key_name != null)
						common_column_util(table_name, "DROP CONSTRAINT", primary_key_name);

					string unique_key_name = s.get_str(prop_UniqueName);
					if (unique_key_name != null)
						common_column_util(table_name, "DROP CONSTRAINT", unique_key_name);

					break;
				}
			}
			return common_column_util(table_name, "DROP COLUMN", column);
		}
		public override bool add_unique_to_column(string table_name, string column)
		{
			// Adds an unnamed unique constraint, as in "ALTER TABLE t ADD UNIQUE (c)".
			return common_column_util(table_name, "ADD UNIQUE", "(" + column + ")");
		}
		private bool common_column_util(string table_name, string function, string column)
		{
			// Example: table t, function "DROP COLUMN", column c gives "ALTER TABLE t DROP COLUMN
			// c".
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = "ALTER TABLE " + table_name + " " + function + " " + column;
				if (this.command_timeout_seconds != DEFAULT_COMMAND_TIMEOUT_SECONDS)
					this.current_cmd.CommandTimeout = this.command_timeout_seconds;
				this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}

		//get the (user defined) constraint name from the INFORMATION_SCHEMA.
		//Return a list, which may be null if no constraints found.
		List<string> get_column_contraints(string table_name, string column_name)
		{
			// Returns the names of key constraints from KEY_COLUMN_USAGE plus the default
			// constraint from syscolumns, or null when there are none or a query fails. The table
			// name is compared as given, so it must be unbracketed.
			List<string> res = null;
			last_cmd_text = string.Empty;
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				//1) Get key constraints (from INFORMATION_SCHEMA)
				last_cmd_text = this.current_cmd.CommandText =
					"SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_NAME=@table_name AND COLUMN_NAME=@column_name";
				this.current_cmd.Parameters.AddWithValue("@table_name", table_name ?? string.Empty);
				this.current_cmd.Parameters.AddWithValue("@column_name", column_name ?? string.Empty);

				using (SqlDataReader dr = this.current_cmd.ExecuteReader())
				{
					this.current_cmd = null;
					while (dr.Read())
					{
						if (res == null)
							res = new List<string>();
						res.Add(dr.GetString(0));
					}
					dr.Close();
				}

				this.current_cmd = this.create_command() as SqlCommand;
				//2) Get default constraints (from syscolumns)
				this.current_cmd.CommandText = "SELECT object_name(cdefault) FROM syscolumns WHERE id=object_id(@table_name) AND name=@column_name";
				// cdefault is 0 for a column without a default, so object_name yields NULL, and
				// that row is skipped below.
				this.current_cmd.Parameters.AddWithValue("@table_name", table_name ?? string.Empty);
				this.current_cmd.Parameters.AddWithValue("@column_name", column_name ?? string.Empty);
				using (SqlDataReader dr = this.current_cmd.ExecuteReader())
				{
					this.current_cmd = null;
					while (dr.Read())
					{
						if (dr.IsDBNull(0))
							continue;
						if (res == null)
							res = new List<string>();
						res.Add(dr.GetString(0));
					}
					dr.Close();
				}
				clear_last_errors();
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
				res = null;
			}
			return res;
		}
		//
		// Access to record operations:
		//
		public override bool add_record(string table_name, string[] columns, string[] values, out object identity)
		{
			// Values must already be SQL literals with any quotes. Example: columns {a,b} and
			// values {1,'x'} give "INSERT INTO t (a,b) VALUES (1,'x');SELECT SCOPE_IDENTITY()".
			// identity receives the scalar: the new identity as a decimal, or DBNull for a table
			// without one.
			last_cmd_text = "";
			bool result;
			try
			{
				StringBuilder sb = new StringBuilder(2048);
				sb.Append("INSERT INTO "); sb.Append(table_name);
				sb.Append(" ("); sb.Append(string.Join(",", columns)); sb.Append(") VALUES (");
				sb.Append(string.Join(",", values)); sb.Append(");");
				sb.Append("SELECT SCOPE_IDENTITY()");
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = sb.ToString();
				identity = this.current_cmd.ExecuteScalar();
				result = true;
				this.clear_last_errors();
			}
			catch (Exception e)
			{
				set_last_error(e);
				identity = null;
				result = false;
			}
			this.current_cmd = null;
			return result;
		}
		public override int add_record(string table_name, string[] columns, string[] values)
		{
			object identity;
			// Convert.ToInt32 turns the decimal identity into an int. DBNull from a table without
			// an identity column is not accepted by Convert.ToInt32, so such tables use
			// add_record_no_identity_column. -1 means the insert failed.
			if (add_record(table_name, columns, values, out identity))
				return Convert.ToInt32(identity);
			return -1;
		}
		/// <summary>
		/// Same INSERT without the SCOPE_IDENTITY query; rows_affected receives the count.
		/// </summary>
		public override bool add_record_no_identity_column(string table_name, string[] columns, string[] values)
		{
			bool result = false;
			last_cmd_text = "";
			try
			{
				StringBuilder sb = new StringBuilder(2048);
				sb.Append("INSERT INTO "); sb.Append(table_name);
				sb.Append(" ("); sb.Append(string.Join(",", columns)); sb.Append(") VALUES (");
				sb.Append(string.Join(",", values)); sb.Append(")");

				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = sb.ToString();
				this.rows_affected = this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				last_cmd_text = current_cmd.CommandText;
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override object[] add_record_many(DATABASE_ADD_MANY add_many)
		{
			// Runs the batch text from add_many and returns whatever rows it selects, or null on
			// failure.
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = add_many.get_str();
				this.clear_last_errors();
				return execute_reader_and_return_data(null);
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
			return null;
		}
		public override bool add_record_many_no_identity_column(DATABASE_ADD_MANY add_many)
		{
			// Runs the batch text from add_many and stores the affected count in rows_affected.
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = add_many.get_str();
				this.rows_affected = this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		//Update table record(s) where specified criteria is met     
		public override bool modify_record(string table_name, string where_str, string[] columns, string[] values)
		{
			// Pairs columns[i] with values[i] in order, so values needs at least as many entries
			// as columns. A null where_str updates every row. Zero affected rows returns false
			// with "Record not found" and Fatal, even though nothing threw. Example: {a} and {1}
			// with "id=5" give "UPDATE t SET a=1 WHERE id=5".
			bool result = false;
			last_cmd_text = "";
			try
			{
				StringBuilder sb = new StringBuilder(2048);
				sb.Append("UPDATE "); sb.Append(table_name);
				sb.Append(" SET ");
				for (int i = 0; i < columns.Length; ++i)
				{
					if (i > 0) sb.Append(',');
					sb.Append(columns[i]);
					sb.Append('=');
					sb.Append(values[i]);
				}
				if (where_str != null)
				{
					sb.Append(" WHERE ");
					sb.Append(where_str);
				}
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = sb.ToString();
				if ((result = (this.rows_affected = this.current_cmd.ExecuteNonQuery()) > 0) == false)
				{
					last_error_str = "Record not found";
					last_error_type = ERROR_TYPE.Fatal;
				}
				else
				{
					this.clear_last_errors();
				}
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override bool modify_record_many(DATABASE_MODIFY_MANY modify_many)
		{
			// Like modify_record: zero affected rows counts as a failure reported as "Record not
			// found".
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = modify_many.get_str();
				if ((result = (this.rows_affected = this.current_cmd.ExecuteNonQuery()) > 0) == false)
				{
					last_error_str = "Record not found";
					last_error_type = ERROR_TYPE.Fatal;
				}
				else
					this.clear_last_errors();
			}
			catch (Exception e)
			{
				last_cmd_text = current_cmd.CommandText;
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}

		public override object[] query(string table_name, int count, string[] columns, string where, string[] order_by)
		{
			// No table hint.
			return query(table_name, count, columns, null, where, order_by);
		}
		public override object[] query(string table_name, int count, string[] columns, string with, string where, string[] order_by)
		{
			// Builds the SELECT with make_query_str and returns each row as an object[], or null
			// on failure.
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = make_query_str(table_name, false, count, columns, with, where, order_by);
				this.clear_last_errors();
				return execute_reader_and_return_data(null);
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
			return null;
		}
		public override object[] query(string query_str)
		{
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = query_str;
				this.clear_last_errors();
				return execute_reader_and_return_data(null);
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
			return null;
		}
		override public void query(string query_str, Dictionary<string, object> parameters, ResultRowReadCallback rowReadCallback)
		{
			// Binds each dictionary entry as a named parameter, with null sent as DBNull. Each row
			// is then passed to the callback together with the column names of the first result
			// set. An exception from the callback stops the read and lands in the last error.
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = query_str;
				if (parameters != null)
				{
					foreach (var parm in parameters)
					{
						this.current_cmd.Parameters.AddWithValue(parm.Key, parm.Value == null ? DBNull.Value : parm.Value);
					}
				}
				this.clear_last_errors();
				execute_reader_with_callback(true, true, rowReadCallback);
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
		}
		override public List<List<object>> query(string query_str, Dictionary<string, object> parameters, out List<string> column_names)
		{
			// Returns all rows with the first result set's column names. If reading fails halfway,
			// the rows collected so far are still returned and the error is recorded.
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = query_str;
				if (parameters != null)
				{
					foreach (var parm in parameters)
					{
						this.current_cmd.Parameters.AddWithValue(parm.Key, parm.Value == null ? DBNull.Value : parm.Value);
					}
				}
				this.clear_last_errors();
				return execute_reader_and_return_data_and_columns(true, true, out column_names);
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
			// Reached only when building the command failed, so column_names is an empty list
			// rather than unassigned.
			column_names = new List<string>();
			return null;
		}

		public override object[] query_distinct(string table_name, int count, string[] columns, string where, string[] order_by)
		{
			// No table hint.
			return query_distinct(table_name, count, columns, null, where, order_by);
		}
		public override object[] query_distinct(string table_name, int count, string[] columns, string with, string where, string[] order_by)
		{
			// Same as query but with SELECT DISTINCT.
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = make_query_str(table_name, true, count, columns, with, where, order_by);
				this.clear_last_errors();
				return execute_reader_and_return_data(null);
			}
			catch (Exception e)
			{
				this.current_cmd = null;
				this.set_last_error(e);
			}
			return null;
		}
		string make_query_str(string table_name, bool distinct, int count, string[] columns, string with, string where,
			  string[] order_by)
		{
			// Example: table t, distinct, count 5, columns {a,b}, with "(NOLOCK)", where "a>1",
			// order_by {b} gives "SELECT DISTINCT TOP 5 a,b FROM t WITH (NOLOCK) WHERE a>1 ORDER
			// BY b". A count of 0 or less omits TOP.
			StringBuilder sb = new StringBuilder("SELECT", 1024);
			if (distinct)
				sb.Append(" DISTINCT");
			if (count > 0)
			{
				sb.Append(" TOP "); sb.Append(count);
			}
			sb.Append(" "); sb.Append(string.Join(",", columns));
			sb.Append(" FROM "); sb.Append(table_name);
			if (with != null && with != "")
			{
				sb.Append(" WITH "); sb.Append(with);
			}
			if (where != null && where != "")
			{
				sb.Append(" WHERE "); sb.Append(where);
			}
			// Only null omits the clause; an empty array still adds ORDER BY with nothing after
			// it, so callers pass null instead.
			if (order_by != null)
			{
				sb.Append(" ORDER BY "); sb.Append(string.Join(",", order_by));
			}
			return sb.ToString();
		}

		public override int get_record_count(string table_name)
		{
			// Counts every row.
			return get_record_count(table_name, null);
		}
		public override int get_record_count(string table_name, string where)
		{
			return get_record_count(table_name, where, null);
		}
		public override int get_record_count(string table_name, string where, string distinct_column)
		{
			// Returns the COUNT result, or -1 on failure. Example: distinct_column c and where
			// "x=1" give "SELECT COUNT(DISTINCT c) FROM t WHERE x=1".
			int result = -1;
			last_cmd_text = "";
			try
			{
				StringBuilder sb = new StringBuilder();
				if (string.IsNullOrEmpty(distinct_column))
					sb.Append("SELECT COUNT(*) FROM ");
				else
					sb.Append("SELECT COUNT(DISTINCT " + distinct_column + ") FROM ");
				sb.Append(table_name);
				if (!string.IsNullOrEmpty(where))
				{
					sb.Append(" WHERE "); sb.Append(where);
				}
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = sb.ToString();
				// COUNT returns int, so the boxed value unboxes directly to int.
				result = (int)this.current_cmd.ExecuteScalar();
				this.clear_last_errors();
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}

		public override bool delete_record(string table_name, int count, string with_str, string where_str)
		{
			// The statement text comes from build_tsql_delete; rows_affected receives the count,
			// and zero deleted rows still returns true.
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = build_tsql_delete(table_name, count, with_str, where_str);
				this.rows_affected = this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override bool delete_record(string table_name, int count, string where_str)
		{
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = build_tsql_delete(table_name, count, where_str);
				this.rows_affected = this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override bool delete_record(string table_name, string where_str)
		{
			// A count of 0 is passed through to build_tsql_delete.
			return delete_record(table_name, 0, where_str);
		}
		public override bool delete_ordered_records(string table_name, string column, int count, string where_str)
		{
			// Example: table t, column id, count 10, where "x=1" gives "DELETE t FROM (SELECT TOP
			// 10 * FROM t WHERE x=1 ORDER BY id) AS t1 WHERE t.id = t1.id". Rows are matched by
			// column value, so when that value repeats, every row sharing a selected value is
			// deleted.
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = "DELETE " + table_name + " FROM "
					+ "(SELECT TOP " + count + " * FROM " + table_name
					+ (where_str != null ? " WHERE " + where_str : "") + " ORDER BY " + column + ") AS t1 WHERE "
					+ table_name + "." + column + " = t1." + column;
				this.rows_affected = this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override bool delete_record_many(DATABASE_DELETE_MANY delete_many)
		{
			// Runs the batch text from delete_many and stores the affected count in rows_affected.
			bool result = false;
			this.last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = delete_many.get_str();
				this.rows_affected = this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}
		public override bool save_file_to_column(string table_name, string where_str, string column_name, string file_name)
		{
			// The steps must run in this order: init empties the column, then chunks read from the
			// file are passed through get_byte_buffer and put_write_buffer, and a final flush
			// writes the tail. No transaction wraps the steps, so a failure midway leaves the
			// column partly written. The file is opened with FileShare.ReadWrite so another writer
			// does not block the read, and it is closed on both paths.
			bool result = false;
			FileStream fs = null;
			last_cmd_text = "";
			try
			{
				fs = new FileStream(file_name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				WRITE_TO_IMAGE write_to_column = new WRITE_TO_IMAGE(this.sql_con, WRITE_TO_IMAGE.BUFFER_TYPE.BYTE, false);
				write_to_column.init(table_name, where_str, column_name, ref last_cmd_text);

				// Write of 64KB buffer of data
				int read_size, buff_offset, buff_size;
				while ((read_size = fs.Read(write_to_column.get_byte_buffer(out buff_offset, out buff_size), buff_offset, buff_size)) > 0)
				{
					write_to_column.put_write_buffer(read_size);
				}
				write_to_column.flush_write_buffer();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			if (fs != null)
				fs.Close();
			return result;
		}
		public bool save_stream_to_column(string table_name, string where_str, string column_name, Stream fs)
		{
			// Same sequence as save_file_to_column; the stream is read to its end and left open
			// for the caller.
			bool result = false;
			last_cmd_text = "";
			try
			{
				WRITE_TO_IMAGE write_to_column = new WRITE_TO_IMAGE(this.sql_con, WRITE_TO_IMAGE.BUFFER_TYPE.BYTE, false);
				write_to_column.init(table_name, where_str, column_name, ref last_cmd_text);

				// Write of 64KB buffer of data
				int read_size, buff_offset, buff_size;
				while ((read_size = fs.Read(write_to_column.get_byte_buffer(out buff_offset, out buff_size), buff_offset, buff_size)) > 0)
				{
					write_to_column.put_write_buffer(read_size);
				}
				write_to_column.flush_write_buffer();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return result;
		}

		public override bool save_base64_string_to_column(string table_name, string where_str, string column_name, StringReader sr)
		{
			// The reader's characters are base64 text that the writer decodes chunk by chunk
			// before storing.
			bool result = false;
			last_cmd_text = "";
			try
			{
				WRITE_TO_IMAGE write_to_column = new WRITE_TO_IMAGE(this.sql_con, WRITE_TO_IMAGE.BUFFER_TYPE.CHAR, true);
				write_to_column.init(table_name, where_str, column_name, ref last_cmd_text);

				// Write of 64KB buffer of data
				int read_size, buff_offset, buff_size;
				while ((read_size = sr.Read(write_to_column.get_char_buffer(out buff_offset, out buff_size), buff_offset, buff_size)) > 0)
				{
					write_to_column.put_write_buffer(read_size);
				}
				write_to_column.flush_write_buffer();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return result;
		}
		public override bool save_base64_string_to_column(string table_name, string where_str, string column_name, XmlTextReader tr)
		{
			bool result = false;
			last_cmd_text = "";
			try
			{
				WRITE_TO_IMAGE write_to_column = new WRITE_TO_IMAGE(this.sql_con, WRITE_TO_IMAGE.BUFFER_TYPE.CHAR, true);
				write_to_column.init(table_name, where_str, column_name, ref last_cmd_text);

				// Write of 64KB buffer of data
				int read_size, buff_offset, buff_size;
				// ReadChars returns the element's text content a block at a time, and 0 at its
				// end, which stops the loop.
				while ((read_size = tr.ReadChars(write_to_column.get_char_buffer(out buff_offset, out buff_size), buff_offset, buff_size)) > 0)
				{
					write_to_column.put_write_buffer(read_size);
				}
				write_to_column.flush_write_buffer();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return result;
		}
		public override bool read_file_from_column(string table_name, string where_str, string column_name, string file_name)
		{
			// FileMode.Create truncates or creates the file before any read, so a failed read
			// leaves an empty or partial file behind.
			bool result = false;
			FileStream fs = null;
			last_cmd_text = "";
			try
			{
				fs = new FileStream(file_name, FileMode.Create);
				READ_FROM_IMAGE read_from_image = new READ_FROM_IMAGE(this.sql_con, READ_FROM_IMAGE.BUFFER_TYPE.BYTE, false, null);
				read_from_image.init(table_name, where_str, column_name, ref last_cmd_text);

				// Read of 64KB buffer of data
				for (int read_size = read_from_image.read_next_buffer(out byte[] byte_buffer, out char[] char_buffer); read_size != 0; read_size = read_from_image.read_next_buffer(out byte_buffer, out char_buffer))
				{
					// Only the first read_size bytes of the shared buffer are valid for each
					// chunk.
					fs.Write(byte_buffer, 0, read_size);
				}
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			if (fs != null)
				fs.Close();
			return result;
		}
		public bool read_stream_from_column(string table_name, string where_str, string column_name, Stream fs)
		{
			// Writes the column bytes into the caller's stream and flushes it; the stream is left
			// open.
			bool result = false;
			last_cmd_text = "";
			try
			{
				READ_FROM_IMAGE read_from_image = new READ_FROM_IMAGE(this.sql_con, READ_FROM_IMAGE.BUFFER_TYPE.BYTE, false, null);
				read_from_image.init(table_name, where_str, column_name, ref last_cmd_text);

				// Read of 64KB buffer of data
				for (int read_size = read_from_image.read_next_buffer(out byte[] byte_buffer, out char[] char_buffer); read_size != 0; read_size = read_from_image.read_next_buffer(out byte_buffer, out char_buffer))
				{
					fs.Write(byte_buffer, 0, read_size);
				}
				fs.Flush();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return result;
		}
		public override bool read_base64_string_from_column(string table_name, string where_str, string column_name, StringWriter sw)
		{
			// Writes the column as base64 text into the StringWriter.
			bool result = false;
			last_cmd_text = "";
			try
			{
				READ_FROM_IMAGE read_from_image = new READ_FROM_IMAGE(this.sql_con, READ_FROM_IMAGE.BUFFER_TYPE.CHAR, true, null);
				read_from_image.init(table_name, where_str, column_name, ref last_cmd_text);
				// Read of 64KB buffer of data
				for (int read_size = read_from_image.read_next_buffer(out byte[] byte_buffer, out char[] char_buffer); read_size != 0; read_size = read_from_image.read_next_buffer(out byte_buffer, out char_buffer))
				{
					sw.Write(char_buffer, 0, read_size);
				}
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return result;
		}
		public override bool read_base64_string_from_column(string table_name, string where_str, string column_name, XmlTextWriter tw)
		{
			// No leading bytes are skipped.
			return read_base64_string_from_column(table_name, where_str, column_name, tw, null);
		}
		public override bool read_base64_string_from_column(string table_name, string where_str, string column_name, XmlTextWriter tw, byte[] ignore_first_bytes)
		{
			// When the whole value equals ignore_first_bytes, nothing is written and the method
			// still returns true.
			bool result = false;
			last_cmd_text = "";
			try
			{
				READ_FROM_IMAGE read_from_image = new READ_FROM_IMAGE(this.sql_con, READ_FROM_IMAGE.BUFFER_TYPE.CHAR, true, ignore_first_bytes);
				read_from_image.init(table_name, where_str, column_name, ref last_cmd_text);
				// Read of 64KB buffer of data
				for (int read_size = read_from_image.read_next_buffer(out byte[] byte_buffer, out char[] char_buffer); read_size != 0; read_size = read_from_image.read_next_buffer(out byte_buffer, out char_buffer))
				{
					// WriteRaw writes the characters without escaping; base64 characters need
					// none.
					tw.WriteRaw(char_buffer, 0, read_size);
				}
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				this.set_last_error(e);
			}
			return result;
		}

		//
		//
		//
		public override bool begin_transaction()
		{
			// Runs BEGIN TRAN as a plain batch, so the transaction belongs to the session of
			// sql_con. The connection has to stay open from here until end_transaction.
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = "BEGIN TRAN";
				this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}

		public override bool end_transaction(bool commit)
		{
			// Commits or rolls back the transaction begun on this same connection.
			bool result = false;
			last_cmd_text = "";
			try
			{
				this.current_cmd = this.create_command() as SqlCommand;
				last_cmd_text = this.current_cmd.CommandText = (commit) ? "COMMIT TRAN" : "ROLLBACK TRAN";
				this.current_cmd.ExecuteNonQuery();
				this.clear_last_errors();
				result = true;
			}
			catch (Exception e)
			{
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}

		public override string get_dbg()
		{
			// Opens the connection (nested if already open), reads the session id, runs DBCC
			// OUTPUTBUFFER for it, and renders every result set as text lines. Exceptions are
			// written into the returned text, so this never throws.
			StringBuilder sb = new StringBuilder(4096);
			int initial_open_connection_count = this.open_connection_count;
			try
			{
				if (open_connection(null))
				{
					current_cmd = create_command() as SqlCommand;
					current_cmd.CommandText = "SELECT @@SPID";
					// @@SPID is smallint, so the scalar unboxes as short.
					short spid = (short)current_cmd.ExecuteScalar();
					current_cmd = create_command() as SqlCommand;
					current_cmd.CommandText = "SELECT @@ERROR;DBCC OUTPUTBUFFER (" + spid.ToString() + ")";
					sb.Append("DEBUG -------------------------\r\n");
					long off, read_size;
					using (SqlDataReader dr = current_cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						this.current_cmd = null;
						do
						{
							while (dr.Read())
							{
								for (int i = 0; i < dr.FieldCount; i++)
								{
									if (i > 0)
										sb.Append(",  ");
									string str_type = dr.GetDataTypeName(i);
									switch (str_type)
									{
									case "text":
									case "char":
									case "nchar":
									case "nvarchar":
									case "varchar":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(dr.GetString(i));
										break;
									case "int":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(dr.GetInt32(i).ToString());
										break;
									case "bigint":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(dr.GetInt64(i).ToString());
										break;
									case "smallint":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(dr.GetInt16(i).ToString());
										break;
									case "tinyint":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(dr.GetByte(i).ToString());
										break;
									case "image":
									case "varbinary":
									case "binary":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
										{
											byte[] buffer = new byte[8192];
											off = 0;
											// Example: a 20000-byte value is read as 8192, 8192
											// and 3616 bytes. Each chunk prints its first 16 bytes
											// in hex followed by "...", the short last chunk ends
											// the loop, and "Binary: 20000" follows.
											while ((read_size = dr.GetBytes(i, off, buffer, 0, buffer.Length)) > 0)
											{
												for (int j = 0; j < (read_size > 16 ? 16 : (int)read_size); ++j)
												{
													sb.Append(buffer[j].ToString("X2") + " ");
												}
												if (read_size > 16)
													sb.Append("...");
												off += read_size;
												if (read_size < buffer.Length)
													break;
											}
											sb.Append("\r\nBinary: " + off.ToString());
										}
										break;
									case "float":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(dr.GetFloat(i).ToString());
										break;
									case "bit":
										if (dr.IsDBNull(i))
											sb.Append("<no data>");
										else
											sb.Append(Convert.ToInt16(dr.GetBoolean(i)));
										break;
									default:
										sb.Append("Unhandled type: " + str_type);
										break;
									}
								}
								sb.Append("\r\n");
							}
						} while (dr.NextResult());
						dr.Close();
					}
					close_connection();
				}
			}
			catch (Exception e)
			{
				if (open_connection_count > initial_open_connection_count)
					this.close_connection();
				sb.Append("EXCEPTION -----------------------\r\n" + e.ToString() + "\r\n");
			}
			return sb.ToString();
		}

		public override void abort()
		{
			// Meant to be called from another thread while a command runs; it does nothing when no
			// command is in flight, and Cancel failures are ignored.
			if (this.current_cmd != null)
				try { this.current_cmd.Cancel(); }
				catch (Exception) { }
		}

		public override string get_db_info()
		{
			// Returns "database on server", or the server alone when no database has been applied.
			if (this.m_database_name == null)
				return m_server_name;
			return this.m_database_name + " on " + this.m_server_name;
		}


		public void release_pooled_connections_to_db(string database_name)
		{
			try
			{
				// Opens a pooled connection to the database and clears its pool, which closes idle
				// pooled connections to it. The pool is chosen by connection string, and this
				// string uses a timeout of 0, so pools opened with a different timeout are not
				// cleared. All errors are ignored.
				if (m_use_pooled_connections)
				{
					using (SqlConnection sql_con = new SqlConnection(
						get_connection_string(m_server_name, m_user_name, m_user_password, database_name, true, 0, application_name)))
					{
						//to release connections to a database to allow a DB operation (such as dropping)
						//open a connection and immediately clear it from the pool.
						sql_con.Open();
						if (m_use_pooled_connections)
							SqlConnection.ClearPool(sql_con);
						sql_con.Close();
					}
				}
			}
			catch { }
		}

		public static string get_connection_string(string server_name, string user_name, string user_password, string database_name)
		{
			// Pooled, with the default timeout, and the executable name as the application name.
			return get_connection_string(server_name, user_name, user_password, database_name, true, 0);
		}

		public static string get_connection_string(string server_name, string user_name, string user_password, string database_name,
			bool pooling, int connect_seconds)
		{
			// Uses the executable name as the application name.
			return get_connection_string(server_name, user_name, user_password, database_name, pooling, connect_seconds, process_name);
		}

		public static string get_connection_string(string server_name, string user_name, string user_password, string database_name, bool pooling, int connect_seconds, string app_name)
		{
			// refer to : http://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnection.connectionstring(v=vs.110).aspx
			string connection_string = "Persist Security Info=False";
			// Example: server srv, no user, database d, pooling off, 30 seconds, app a.exe gives
			// "Persist Security Info=False;Integrated
			// Security=SSPI;Server=srv;Database=d;Pooling=False;Connect Timeout=30;App=a.exe".
			// Values are appended as given. A user with a null password gets no Pwd, while an
			// empty password adds "Pwd=".
			if (!string.IsNullOrEmpty(user_name))
			{
				connection_string += ";User ID=" + user_name;
				if (user_password != null)
					connection_string += ";Pwd=" + user_password;
			}
			else
				connection_string += ";Integrated Security=SSPI";
			connection_string += ";Server=" + (server_name);
			if (!string.IsNullOrEmpty(database_name))
				connection_string += ";Database=" + (database_name);
			if (pooling == false)
				connection_string += ";Pooling=False";
			if (connect_seconds != 0)
				connection_string += ";Connect Timeout=" + connect_seconds;
			if (!string.IsNullOrEmpty(app_name))
				connection_string += ";App=" + app_name;
			return connection_string;
		}

		private object[] execute_reader_and_return_data(object[] first_record)
		{
			// Reads every row of every result set into object[] arrays, after first_record when
			// one is given. Returns null on failure with the error and command text recorded, and
			// always clears current_cmd.
			object[] result = null;
			try
			{
				List<object[]> records = new List<object[]>();
				bool no_results = false;
				if (first_record != null)
					records.Add(first_record);

				using (SqlDataReader dr = this.current_cmd.ExecuteReader())
				{
					// Now read all lines returned.
					List<object> row = new List<object>();
					do
					{
						while (dr.Read())
						{
							row = row_from_reader(datetime_is_native, false, dr);
							if (no_results == false)
							{
								// A row with zero columns as the very first row switches
								// collection off for the rest of the read, leaving an empty array.
								if (records.Count == 0 && row.Count == 0)
									no_results = true;
								else
									records.Add(row.ToArray());
							}
							// ToArray has already copied the values, so clearing the list does not
							// affect stored rows.
							row.Clear();
						}
					} while (dr.NextResult());
					dr.Close();
				}
				result = records.ToArray();
				clear_last_errors();
			}
			catch (Exception e)
			{
				last_cmd_text = current_cmd.CommandText;
				set_last_error(e);
			}
			this.current_cmd = null;
			return result;
		}

		private void execute_reader_with_callback(bool native_time, bool guid_as_string, ResultRowReadCallback rowReadCallback)
		{
			List<string> columns = new List<string>();
			try
			{
				// Column names come from the first result set only; later result sets reuse the
				// same list.
				using (SqlDataReader dr = this.current_cmd.ExecuteReader())
				{
					//Get name of each column in the result set.
					for (var i = 0; i < dr.FieldCount; i++)
					{
						columns.Add(dr.GetName(i));
					}
					// Now read all lines returned.
					do
					{
						while (dr.Read())
						{
							List<object> row = row_from_reader(native_time, guid_as_string, dr);
							rowReadCallback(columns, row);
						}
					} while (dr.NextResult());
					dr.Close();
				}
			}
			catch (Exception e)
			{
				last_cmd_text = current_cmd.CommandText;
				set_last_error(e);
			}
			this.current_cmd = null;
		}

		private List<List<object>> execute_reader_and_return_data_and_columns(bool native_time, bool guid_as_string, out List<string> ColumnNames)
		{
			List<List<object>> dataRows = new List<List<object>>();
			ColumnNames = new List<string>();
			try
			{
				// Errors during reading leave dataRows holding the rows read so far, and that list
				// is returned.
				using (SqlDataReader dr = this.current_cmd.ExecuteReader())
				{
					//Get name of each column in the result set.
					for (var i = 0; i < dr.FieldCount; i++)
					{
						ColumnNames.Add(dr.GetName(i));
					}
					// Now read all lines returned.
					do
					{
						while (dr.Read())
						{
							List<object> dataRow = row_from_reader(native_time, guid_as_string, dr);
							dataRows.Add(dataRow);
						}
					} while (dr.NextResult());
					dr.Close();
				}
			}
			catch (Exception e)
			{
				last_cmd_text = current_cmd.CommandText;
				set_last_error(e);
			}
			this.current_cmd = null;
			return dataRows;
		}

		private List<object> row_from_reader(bool native_time, bool guid_as_string, SqlDataReader reader)
		{
			// Converts each column of the current row by its SQL type name, with NULL becoming
			// null. Dates are returned either as DateTime or as text, following native_time and
			// the inherited date settings, and GUIDs optionally as strings. A type not listed
			// throws, which ends the whole read in the calling method.
			List<object> result = new List<object>();
			DateTime DT;
			for (int column_index = 0; column_index < reader.FieldCount; column_index++)
			{
				if (!reader.IsDBNull(column_index))
				{
					String column_type = reader.GetDataTypeName(column_index);
					switch (column_type)
					{
					case "nvarchar":
					case "varchar":
					case "ntext":
					case "text":
					case "char":
					case "nchar":
						result.Add(reader.GetString(column_index));
						break;
					case "int":
						result.Add(reader.GetInt32(column_index));
						break;
					case "date":
					case "smalldatetime":
					case "datetime":
					case "datetime2":
						DT = reader.GetDateTime(column_index);
						if (native_time)
							result.Add(DT);
						else
						{
							// The "u" format gives yyyy-MM-dd HH:mm:ssZ. Local values drop the Z.
							// With milliseconds, ".mmm" is added after the seconds, and for
							// non-local values the Z is put back after the milliseconds.
							if (!include_milliseconds)
							{
								if (datetime_is_local)
									result.Add(DT.ToString("u").TrimEnd(Z_array));
								else
									result.Add(DT.ToString("u"));
							}
							else
							{
								if (datetime_is_local)
									result.Add(DT.ToString("u").TrimEnd(Z_array) + "." + DT.Millisecond.ToString("D3"));
								else
									result.Add(DT.ToString("u").TrimEnd(Z_array) + "." + DT.Millisecond.ToString("D3") + "Z");
							}
						}
						break;
					case "guid":
					case "uniqueidentifier":
						Guid guid = reader.GetGuid(column_index);
						if (guid_as_string)
							result.Add(guid.ToString());
						else
							result.Add(guid);
						break;
					case "bigint":
						result.Add(reader.GetInt64(column_index));
						break;
					case "smallint":
						result.Add(reader.GetInt16(column_index));
						break;
					case "tinyint":
						result.Add(reader.GetByte(column_index));
						break;
					case "decimal":
					case "numeric":
						result.Add(reader.GetDecimal(column_index));
						break;
					case "image":
						// Image data is not read here; the string "Image" stands in, and the
						// read_*_from_column methods fetch the bytes.
						result.Add("Image");
						break;
					case "float":
						result.Add(reader.GetDouble(column_index));
						break;
					case "bit":
						// bit becomes the Int16 value 0 or 1, not a bool.
						result.Add(Convert.ToInt16(reader.GetBoolean(column_index)));
						break;
					default:
						throw new Exception("Unhandled type: " + column_type);
					}
				}
				else
				{
					result.Add(null);
				}
			}
			return result;
		}
	}
}
