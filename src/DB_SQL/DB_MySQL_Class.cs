/*
 * Reads and checks a MySQL database through MySql.Data. The constructor builds the connection
 * string from MainParameters. GetStoredMeasureCounts, GetServerDate and TestDB each open and
 * dispose their own connection. TestDB opens with retries, checks the server and schema versions,
 * may upgrade an older revision, checks that the tables exist and that their auto-increment has
 * headroom, and can then clear old data. The private transaction helpers take an open connection
 * from their caller and make up to four attempts, with a rollback after each failed one. Value
 * helpers convert reader values into int, long, string, Guid or byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using System.Data;
using MySql.Data.MySqlClient;

using System.Threading;
using wline.Views;
using Common;
using static Common.Const_Names;

namespace DB_SQL
{
	partial class DB_MySQL_Class
	{
		#region --  Fields  --
		/// <summary>
		/// Milliseconds that GetServerDate waits for OpenAsync before it gives up and falls back to
		/// local time.
		/// </summary>
		private const int CONNECTION_TIMEOUT = 2000;
		/// <summary>
		/// Seconds, not milliseconds, because it is assigned to MySqlCommand.CommandTimeout.
		/// </summary>
		private const int MANUAL_SCANNER_COMMAND_TIMEOUT_SEC = 5;
		/// <summary>
		/// Used twice by TryOpenConnectionWithRetry: as milliseconds for the Wait on OpenAsync, and
		/// as 8000 / 1000 = 8 seconds for the builder's connection and command timeouts.
		/// </summary>
		private const int INITIAL_CONNECT_TIMEOUT = 8000;
		private const int INITIAL_CONNECT_ATTEMPTS = 5;
		private const int INITIAL_CONNECT_DELAY_MS = 1500;
		private string sql_connection_string = "";
		private string sql_connection_string_target = "";
		private MainParameters mParam;
		private MainWindow mParent;
		private int criptocount_glob;
		private int countprocess_glob;
		#endregion


		#region --  Constructors  --
		/// <summary>
		/// If either the parameters or their SqlInfo is null, the connection string stays empty.
		/// Every later open then fails and is logged instead of running a query.
		/// </summary>
		public DB_MySQL_Class (MainWindow _parent, MainParameters _param)
		{
			mParent = _parent;
			mParam = _param;
			if (_param != null && _param.mSqlInfo != null)
			{
				MYSQL_ConnectString cString = new MYSQL_ConnectString(_param.mSqlInfo.Server, _param.mSqlInfo.DBase, _param.mSqlInfo.Login, _param.mSqlInfo.PWD);
				sql_connection_string = cString.GetConnectionString(4);
			}
		}
		#endregion


		#region --  Public  --

		/// <summary>
		/// Returns the subset of measureCounts already stored for this line and order, found either
		/// as DMatrix.DateProduction or as sReject.MeasureID. An empty set means nothing was asked
		/// or nothing was found. Null means the connection or the query failed, so callers can tell
		/// "none stored" from "unknown".
		/// </summary>
		public HashSet<int> GetStoredMeasureCounts(int lineId, long orderId, List<int> measureCounts)
		{
			if (measureCounts == null || measureCounts.Count == 0)
			{
				return new HashSet<int>();
			}

			try
			{
				using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
				{
					sqConnection.Open();
					if (sqConnection.State != ConnectionState.Open)
					{
						LogCatch(GetConnectionErrorText(sqConnection), "GetStoredMeasureCounts");
						return null;
					}

					// Only positive values are sent, each once. For input [3, 3, 0, 7] this gives
					// [3, 7], bound as @measure0 and @measure1.
					List<int> distinctCounts = measureCounts.Where(item => item > 0).Distinct().ToList();
					if (distinctCounts.Count == 0)
					{
						return new HashSet<int>();
					}

					List<string> parameterNames = new List<string>();
					using (MySqlCommand command = new MySqlCommand())
					{
						command.Connection = sqConnection;
						command.CommandTimeout = MANUAL_SCANNER_COMMAND_TIMEOUT_SEC;
						command.Parameters.AddWithValue("@lineId", lineId);
						command.Parameters.AddWithValue("@orderId", orderId);
						// Each value gets its own named parameter, so the IN list is built from
						// parameter names only. The SQL text holds no data values.
						for (int i = 0; i < distinctCounts.Count; i++)
						{
							string parameterName = "@measure" + i;
							parameterNames.Add(parameterName);
							command.Parameters.AddWithValue(parameterName, distinctCounts[i]);
						}

						string inClause = String.Join(",", parameterNames);
						// UNION removes duplicates between the two tables, so a count present in
						// both comes back once.
						command.CommandText =
							"select DateProduction from DMatrix where LineId = @lineId and OrderId = @orderId and DateProduction in (" + inClause + ") " +
							"union " +
							"select MeasureID from sReject where LineId = @lineId and OrderId = @orderId and MeasureID in (" + inClause + ")";

						HashSet<int> storedCounts = new HashSet<int>();
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							// Reading stops at the first NULL in column 0, and rows after it are
							// not added.
							while (reader.Read() && !reader.IsDBNull(0))
							{
								storedCounts.Add(Convert.ToInt32(reader.GetValue(0)));
							}
						}
						return storedCounts;
					}
				}
			}
			catch (Exception ex)
			{
				LogCatch(ex, "GetStoredMeasureCounts");
				return null;
			}
		}

		#endregion


		#region --  Logging  --
		/// <summary>
		/// Failures are tagged "MySQL: " plus the location so they can be found in the shared SQL
		/// log.
		/// </summary>
		private void LogCatch(Exception ex, string Location)
		{
			Logging.LogSqlCatch(mParam, ex, "MySQL: " + Location);
		}
		/// <summary>
		/// Upper-cases the type name and collapses its spaces, then maps a few synonyms. For
		/// example " character  varying " becomes "VARCHAR", "TIMESTAMP" becomes "TIMESTAMP WITHOUT
		/// TIME ZONE", and any name containing INT except BIGINT (such as "TINYINT") becomes "INT".
		/// A null name becomes an empty string.
		/// </summary>
		private static string NormalizeMySqlTypeName(string typeName)
		{
			string normalizedType = String.Join(" ", (typeName ?? "").ToUpper().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			if (normalizedType == "CHARACTER VARYING")
			{
				return "VARCHAR";
			}
			if (normalizedType == "TIMESTAMP")
			{
				return "TIMESTAMP WITHOUT TIME ZONE";
			}
			if (normalizedType != "BIGINT" && normalizedType.Contains("INT"))
			{
				return "INT";
			}
			return normalizedType;
		}
		private void LogCatch(string cString, string Location)
		{
			Logging.LogSqlCatch(mParam, cString, "MySQL: " + Location);
		}
		/// <summary>
		/// Builds the error text from the connection's DataSource and Database. It puts "unknown"
		/// in place of a null connection or blank values, so the log line always has both fields.
		/// </summary>
		private static string GetConnectionErrorText(MySqlConnection sqConnection)
		{
			string server = sqConnection != null && !String.IsNullOrWhiteSpace(sqConnection.DataSource)
				? sqConnection.DataSource
				: "unknown";
			string database = sqConnection != null && !String.IsNullOrWhiteSpace(sqConnection.Database)
				? sqConnection.Database
				: "unknown";
			return String.Format("Ошибка подключения: server={0}; database={1}", server, database);
		}

		/// <summary>
		/// Makes up to five attempts, each with a fresh connection whose connect and command
		/// timeouts are 8 seconds. It sleeps 1500 ms between attempts, so it waits four times at
		/// most. On success it hands the open connection to the caller, who must dispose it. Every
		/// failed candidate is disposed here.
		/// </summary>
		private bool TryOpenConnectionWithRetry(string connectionString, string source, out MySqlConnection sqConnection, out string errorText)
		{
			sqConnection = null;
			errorText = "Ошибка соединения";
			Exception? lastException = null;
			for (int attempt = 1; attempt <= INITIAL_CONNECT_ATTEMPTS; attempt++)
			{
				MySqlConnection candidateConnection = new MySqlConnection(new MySqlConnectionStringBuilder(connectionString)
				{
					ConnectionTimeout = (uint)Math.Max(1, (int)Math.Ceiling(INITIAL_CONNECT_TIMEOUT / 1000.0)),
					DefaultCommandTimeout = (uint)Math.Max(1, (int)Math.Ceiling(INITIAL_CONNECT_TIMEOUT / 1000.0))
				}.ConnectionString);
				try
				{
					// Wait returns after 8000 ms even if the open has not finished. The State
					// check below then decides whether this attempt counts as success.
					candidateConnection.OpenAsync().Wait(INITIAL_CONNECT_TIMEOUT);
					if (candidateConnection.State == ConnectionState.Open)
					{
						sqConnection = candidateConnection;
						errorText = "";
						return true;
					}
					// This branch covers an open that did not throw but did not reach Open within
					// the wait.
					errorText = GetConnectionErrorText(candidateConnection);
					LogCatch(String.Format("{0}; attempt={1}/{2}", errorText, attempt, INITIAL_CONNECT_ATTEMPTS), source);
				}
				catch (Exception ex)
				{
					lastException = ex;
					errorText = ex.Message;
					LogCatch(ex, String.Format("{0}: attempt {1}/{2}", source, attempt, INITIAL_CONNECT_ATTEMPTS));
				}
				try
				{
					candidateConnection.Dispose();
				}
				catch (Exception disposeEx)
				{
					LogCatch(disposeEx, String.Format("{0}: dispose failed after attempt {1}/{2}", source, attempt, INITIAL_CONNECT_ATTEMPTS));
				}

				if (attempt < INITIAL_CONNECT_ATTEMPTS)
				{
					Thread.Sleep(INITIAL_CONNECT_DELAY_MS);
				}
			}

			// errorText ends up either as the last exception message or as the connection error
			// text. This only fills it from the exception when it is still blank.
			if (lastException != null && String.IsNullOrWhiteSpace(errorText))
			{
				errorText = lastException.Message;
			}
			return false;
		}
		#endregion


		#region --  Helper  --
		/// <summary>
		/// Copies the field into a MemoryStream in 2048-byte chunks, advancing fieldOffset by the
		/// bytes returned, until GetBytes returns 0.
		/// </summary>
		private static byte[] GetBytes(MySqlDataReader reader, int index)
		{
			byte[] buffer = new byte[2048];
			long bytesRead, fieldOffset = 0;

			using (MemoryStream stream = new MemoryStream())
			{
				while ((bytesRead = reader.GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0)
				{
					stream.Write(buffer, 0, (int)bytesRead);
					fieldOffset += bytesRead;
				}
				return stream.ToArray();
			}
		}
		/// <summary>
		/// Returns null for a database NULL. It returns the value directly when the provider
		/// already gives a byte array, and otherwise streams it with GetBytes.
		/// </summary>
		private static byte[]? ReadBlob(MySqlDataReader reader, int index)
		{
			if (reader.IsDBNull(index))
			{
				return null;
			}
			if (reader.GetValue(index) is byte[] bytes)
			{
				return bytes;
			}
			return GetBytes(reader, index);
		}
		/// <summary>
		/// Null becomes DBNull. A Guid is stored as 16 raw bytes from ToByteArray, which
		/// GetValueGuid reverses with new Guid(byte[]) when reading it back. Any other value is
		/// bound with its inferred type.
		/// </summary>
		private static void AddMySqlParameter(MySqlCommand command, string name, object? value)
		{
			if (value == null)
			{
				command.Parameters.AddWithValue(name, DBNull.Value);
				return;
			}
			if (value is Guid)
			{
				Guid guidValue = (Guid)value;
				command.Parameters.Add(name, MySqlDbType.Binary, 16).Value = guidValue.ToByteArray();
				return;
			}
			command.Parameters.AddWithValue(name, value);
		}
		/// <summary>
		/// For INT and BIGINT the value is unboxed directly, so it must be non-null and boxed as
		/// exactly int or long. Other type names go through text parsing, and null or unparsable
		/// text gives 0.
		/// </summary>
		private static long GetValueLong(object? dataValue, string dataType)
		{
			switch (dataType.ToUpper())
			{
				case "INT": return (int)dataValue!;
				case "BIGINT": return (long)dataValue!;
			}
			if (long.TryParse(String.Format("{0}", dataValue), out long longVal))
				return longVal;
			return 0;
		}
		/// <summary>
		/// Same rule as GetValueLong, but a BIGINT value is narrowed from long to int.
		/// </summary>
		private static int GetValueInt(object? dataValue, string dataType)
		{
			switch (dataType.ToUpper())
			{
				case "INT": return (int)dataValue!;
				case "BIGINT": return (int)(long)dataValue!;
			}
			if (int.TryParse(String.Format("{0}", dataValue), out int intVal))
				return intVal;
			return 0;
		}
		/// <summary>
		/// Null and DBNull become an empty string. String columns are returned as the stored
		/// string, and anything else is formatted with String.Format.
		/// </summary>
		private static string GetValueString(object? dataValue, string dataType)
		{
			if (dataValue == null || dataValue == DBNull.Value)
			{
				return "";
			}
			switch (dataType.ToUpper())
			{
				case "VARCHAR":
				case "NVARCHAR":
				case "TEXT":
				case "CHAR":
				case "BPCHAR":
					return dataValue as string ?? String.Format("{0}", dataValue);
				default:
					return String.Format("{0}", dataValue);
			}
		}
		/// <summary>
		/// Reads the column's declared type name from the reader so the matching conversion branch
		/// is chosen for that column.
		/// </summary>
		private static int GetValueInt(MySqlDataReader sqReader, int index)
		{
			var dataType = sqReader.GetDataTypeName(index).ToUpper();
			return GetValueInt(sqReader.GetValue(index), dataType);
		}
		private static long GetValueLong(MySqlDataReader sqReader, int index)
		{
			var dataType = sqReader.GetDataTypeName(index).ToUpper();
			return GetValueLong(sqReader.GetValue(index), dataType);
		}
		/// <summary>
		/// Accepts a Guid, a parsable string, or exactly 16 bytes. Anything else, including a
		/// 15-byte array or bad text, gives Guid.Empty rather than throwing.
		/// </summary>
		private static Guid GetValueGuid(object? dataValue, string dataType)
		{
			if (dataValue == null || dataValue == DBNull.Value)
			{
				return Guid.Empty;
			}
			try
			{
				if (dataValue is Guid rawGuid)
				{
					return rawGuid;
				}
				if (dataValue is string textValue)
				{
					return Guid.TryParse(textValue, out Guid parsedGuid) ? parsedGuid : Guid.Empty;
				}
				if (dataValue is byte[] bytesValue)
				{
					try
					{
						return bytesValue.Length == 16 ? new Guid(bytesValue) : Guid.Empty;
					}
					catch
					{
						return Guid.Empty;
					}
				}
				return Guid.TryParse(dataValue.ToString(), out Guid convertedGuid) ? convertedGuid : Guid.Empty;
			}
			catch
			{
				return Guid.Empty;
			}
		}
		#endregion


		#region --  Query  --

		/// <summary>
		/// Runs the query on the caller's command, so it uses that command's connection and any
		/// transaction already set on it. On error it logs the query text and returns false.
		/// </summary>
		private bool MySQL_Exec(MySqlCommand sqCommand, string query)
		{
			try
			{
				sqCommand.CommandText = query;
				sqCommand.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				LogCatch(ex, "MySQL:" + query);
				return false;
			}
			return true;
		}

		private bool SQL_ExecTransaction(MySqlConnection sqConnection, List<Sql_Pars>? qparams, string query, IsolationLevel iLevel, string source)
		{
			return SQL_ExecTransaction(sqConnection, qparams, query, iLevel, source, out _);
		}
		/// <summary>
		/// Opens a new transaction on every attempt. cnt runs 0, 1, 2, 3, so a statement that keeps
		/// failing is tried four times before the method returns false with iUpdate = -1. A
		/// MySqlException adds a 20 ms pause, and other exceptions retry at once. On success,
		/// iUpdate is the affected-row count from ExecuteNonQuery.
		/// </summary>
		private bool SQL_ExecTransaction(MySqlConnection sqConnection, List<Sql_Pars>? qparams, string query, IsolationLevel iLevel, string source, out int iUpdate)
		{
			DateTime date1 = DateTime.Now;
			int cnt = 0;
			bool isTraced = false;

			for (; ; ++cnt)
			{
				MySqlTransaction sqTransaction = sqConnection.BeginTransaction(iLevel);
				try
				{
					using var sqCommand = new MySqlCommand(query, sqConnection, sqTransaction);
					sqCommand.CommandText = query;
					if (qparams != null)
					{
						foreach (var dpars in qparams)
						{
							AddMySqlParameter(sqCommand, dpars.name, dpars.value);
						}
					}
					iUpdate = sqCommand.ExecuteNonQuery();
					sqTransaction.Commit();
					// isTraced is set only after a MySqlException, so a commit that succeeds after
					// a retry leaves a log entry pairing with the earlier rollback entry.
					if (isTraced)
					{
						LogCatch("Commit", string.Format("Step OK = \"{0}\", Cnt = {1}", source, cnt));
					}
					return true;
				}
				catch (MySqlException ex)
				{
					LogCatch(ex, string.Format("Step RollBack = \"{0}\", Cnt = {1}", source, cnt));
					sqTransaction.Rollback();
					Thread.Sleep(20);
					isTraced = true;
				}
				catch (Exception ex)
				{
					LogCatch(ex, string.Format("SQL_ExecTransaction:{0}:{1}", source, query));
					sqTransaction.Rollback();
					iUpdate = -1;
				}

				if (cnt >= 3)
				{
					break;
				}
			}

			iUpdate = -1;
			return false;
		}
		/// <summary>
		/// Returns the first integer the query read, or -1 when no row parsed. The bool still
		/// reports only whether the transaction succeeded.
		/// </summary>
		private bool SQL_GetSingleIntTransaction(MySqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out int iResult, int? commandTimeoutSec = null)
		{
			bool result = SQL_GetSingleIntTransaction(sqConnection, query, iLevel, source, out var resultList, commandTimeoutSec);
			iResult = resultList != null && resultList.Count > 0 ? resultList[0] : -1;
			return result;
		}
		/// <summary>
		/// Collects column 0 of every row that parses as an int, silently skipping values such as
		/// NULL or text. A MySqlException triggers up to four attempts. Any other exception returns
		/// false at once, without a retry.
		/// </summary>
		private bool SQL_GetSingleIntTransaction(MySqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out List<int> iResult, int? commandTimeoutSec = null)
		{
			int cnt = 0;
			bool isTraced = false;
			iResult = new List<int>();

			for (; ; ++cnt)
			{
				MySqlTransaction sqTransaction = sqConnection.BeginTransaction(iLevel);
				try
				{
					using var sqCommand = new MySqlCommand(query, sqConnection, sqTransaction);
					if (commandTimeoutSec.HasValue)
					{
						sqCommand.CommandTimeout = commandTimeoutSec.Value;
					}
					using (var reader = sqCommand.ExecuteReader())
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								if (int.TryParse(String.Format("{0}", reader.GetValue(0)), out int readedValue))
								{
									iResult.Add(readedValue);
								}
							}
						}
					}
					sqTransaction.Commit();
					if (isTraced)
					{
						LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, cnt));
					}
					return true;
				}
				catch (MySqlException ex)
				{
					LogCatch(ex, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, cnt));
					sqTransaction.Rollback();
					Thread.Sleep(20);
					isTraced = true;
				}
				catch (Exception ex)
				{
					LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
					return false;
				}

				if (cnt >= 3)
				{
					break;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns one list per row with every column parsed as an int. A cell that does not parse,
		/// including NULL (which formats as ""), becomes -1, so each inner list keeps the row's
		/// column positions.
		/// </summary>
		private bool SQL_GetCustomIntTransaction(MySqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out List<List<int>> iResult, int? commandTimeoutSec = null)
		{
			int cnt = 0;
			bool isTraced = false;
			iResult = new List<List<int>>();

			for (; ; ++cnt)
			{
				MySqlTransaction sqTransaction = sqConnection.BeginTransaction(iLevel);
				try
				{
					using var sqCommand = new MySqlCommand(query, sqConnection, sqTransaction);
					if (commandTimeoutSec.HasValue)
					{
						sqCommand.CommandTimeout = commandTimeoutSec.Value;
					}
					using (var reader = sqCommand.ExecuteReader())
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								var rVals = new List<int>();
								int fCount = reader.FieldCount;
								for (int i = 0; i < fCount; i++)
								{
									if (int.TryParse(String.Format("{0}", reader.GetValue(i)), out int readedValue))
									{
										rVals.Add(readedValue);
									}
									else
									{
										rVals.Add(-1);
									}
								}
								iResult.Add(rVals);
							}
						}
					}
					sqTransaction.Commit();
					if (isTraced)
					{
						LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, cnt));
					}
					return true;
				}
				catch (MySqlException ex)
				{
					LogCatch(ex, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, cnt));
					sqTransaction.Rollback();
					Thread.Sleep(20);
					isTraced = true;
				}
				catch (Exception ex)
				{
					LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
					return false;
				}

				if (cnt >= 3)
				{
					break;
				}
			}
			return false;
		}
		/// <summary>
		/// Runs all queries in one transaction, pairing query[i] with qparams[i]. A non-null
		/// qparams whose count differs from the query count returns false before anything runs. The
		/// result is true only if every statement affected at least one row, yet the transaction is
		/// committed either way.
		/// </summary>
		private bool SQL_ExecMultiQueryTransaction(MySqlConnection sqConnection, List<List<Sql_Pars>>? qparams, List<string> query, IsolationLevel iLevel, string source)
		{
			DateTime date1 = DateTime.Now;
			if ((qparams != null) && (qparams.Count != query.Count))
			{
				return false;
			}
			int cnt = 0;
			for (; ; ++cnt)
			{
				MySqlTransaction sqTransaction = sqConnection.BeginTransaction(iLevel);
				try
				{
					bool eRes = true;
					for (int i = 0; i < query.Count; i++)
					{
						var q = query[i];
						using (var sqCommand = new MySqlCommand(q, sqConnection, sqTransaction))
						{
							sqCommand.CommandText = q;
							// A null parameter list for one query, or a null entry inside it, is
							// skipped, so that statement runs with fewer or no parameters.
							if ((qparams != null) && (qparams.Count > 0) && (qparams[i] != null))
							{
								foreach (var dpars in qparams[i])
								{
									if (dpars != null)
									{
										AddMySqlParameter(sqCommand, dpars.name, dpars.value);
									}
								}
							}
							eRes &= sqCommand.ExecuteNonQuery() > 0;
						}
					}

					sqTransaction.Commit();
					return eRes;
				}
				catch (MySqlException ex)
				{
					LogCatch(ex, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, cnt));
					sqTransaction.Rollback();
					Thread.Sleep(20);
				}
				catch (Exception ex)
				{
					LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
					sqTransaction.Rollback();
				}
				if (cnt >= 3)
				{
					break;
				}
			}
			return false;
		}
		/// <summary>
		/// Appends " RETURNING id" to the insert and reads the first column of the first row as the
		/// new id. It returns -1 when no row comes back, when the value is not an int, or when
		/// every attempt fails.
		/// </summary>
		private int SQL_Insert(MySqlConnection sqConnection, string query, IsolationLevel iLevel, string source)
		{
			int cnt = 0;
			bool isTraced = false;
			for (; ; ++cnt)
			{
				MySqlTransaction sqTransaction = sqConnection.BeginTransaction(iLevel);
				try
				{
					int result = -1;
					using (var sqCommand = new MySqlCommand(query + "  RETURNING id", sqConnection, sqTransaction))
					{
						using (var reader = sqCommand.ExecuteReader())
						{
							if (reader.Read())
							{
								if (!int.TryParse(String.Format("{0}", reader.GetValue(0)), out result))
								{
									result = -1;
								}
							}
						}
					}
					sqTransaction.Commit();
					if (isTraced)
					{
						LogCatch("Commit Is", string.Format("Step Is OK = \"{0}\", Cnt = {1}", source, cnt));
					}
					return result;
				}
				catch (MySqlException ex)
				{
					LogCatch(ex, string.Format("Step RollBack Is= \"{0}\", Cnt = {1}", source, cnt));
					sqTransaction.Rollback();
					Thread.Sleep(20);
					isTraced = true;
				}
				catch (Exception ex)
				{
					LogCatch(ex, string.Format("SQL_Insert:{0}:{1}", source, query));
					return -1;
				}

				if (cnt >= 3)
				{
					break;
				}
			}
			return -1;
		}
		/// <summary>
		/// Returns the server's now(). If the connection does not open within 2000 ms, or the query
		/// fails, it falls back to this machine's local time, so a result does not prove the server
		/// was reached.
		/// </summary>
		public DateTime GetServerDate()
		{
			string query = "select now()";
			try
			{
				using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
				{
					sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
					if (sqConnection.State != ConnectionState.Open)
					{
						LogCatch(GetConnectionErrorText(sqConnection), "GetServerDate");
						return DateTime.Now;
					}
					using (var sqCommand = new MySqlCommand(query, sqConnection))
					{
						using (var reader = sqCommand.ExecuteReader())
						{
							if (reader.Read())
							{
								return (DateTime)reader.GetValue(0);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogCatch(ex, "GetServerDate");
			}
			return DateTime.Now;
		}
		/// <summary>
		/// Reads the schema version and revision from the first row of sVer. Both out values are 0
		/// when the table has no rows or the query throws.
		/// </summary>
		private bool GetVersion(MySqlConnection sqConnection, out int version, out int revision)
		{
			string query = "select Version, Revision from sVer";
			try
			{
				using (var sqCommand = new MySqlCommand(query, sqConnection))
				{
					using (var reader = sqCommand.ExecuteReader())
					{
						if (reader.Read())
						{
							version = GetValueInt(reader, 0);
							revision = GetValueInt(reader, 1);
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogCatch(ex, "GetVersion");
			}
			version = revision = 0;
			return false;
		}
		/// <summary>
		/// Takes the version text from the connection, or from "select version()" if that is blank,
		/// and keeps only the part before the first '-' or '+'. For example "8.0.36-log" gives
		/// 8.0.36, and "10.5" is padded to 10.5.0. A text with fewer than two dotted parts fails.
		/// </summary>
		private bool GetServerVersion(MySqlConnection sqConnection, out Version? serverVersion)
		{
			serverVersion = null;
			try
			{
				string serverVersionText = sqConnection.ServerVersion;
				if (String.IsNullOrWhiteSpace(serverVersionText))
				{
					using var versionCommand = new MySqlCommand("select version()", sqConnection);
					object queryResult = versionCommand.ExecuteScalar();
					serverVersionText = queryResult == null || queryResult == DBNull.Value
						? ""
						: String.Format("{0}", queryResult);
				}
				string[] versionParts = serverVersionText
					.Split(new[] { '-', '+' }, 2)[0]
					.Trim()
					.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
				if (versionParts.Length >= 2)
				{
					string normalizedVersionText = versionParts.Length >= 3
						? String.Format("{0}.{1}.{2}", versionParts[0], versionParts[1], versionParts[2])
						: String.Format("{0}.{1}.0", versionParts[0], versionParts[1]);
					if (Version.TryParse(normalizedVersionText, out Version? parsedVersion))
					{
						serverVersion = parsedVersion;
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				LogCatch(ex, "GetServerVersion");
			}
			return false;
		}
		/// <summary>
		/// Opens with retries, checks the schema, and clears old data only when info.DbClearTime is
		/// above zero. The finally block disposes the connection on every path, including early
		/// returns.
		/// </summary>
		public bool TestDB(ref DB_Info_Class info)
		{
			try
			{
				MySqlConnection? sqConnection = null;
				try
				{
					if (TryOpenConnectionWithRetry(sql_connection_string, "TestDB", out sqConnection, out string connectErrorText) && sqConnection != null)
					{
						if (!testDB(sqConnection, true, ref info))
						{
							return false;
						}
						if (info.DbClearTime > 0)
						{
							ClearDatabase(sqConnection, info.DbClearTime);
						}
						return true;
					}
					// When the connection cannot open at all, the message explains that the server
					// may still be starting, followed by the last connect error if one is known.
					info.Message = "Не удалось подключиться к MySQL. Сервер запускается или еще не готов к подключению.";
					if (!String.IsNullOrWhiteSpace(connectErrorText))
					{
						info.Message += String.Format(" {0}", connectErrorText);
					}
					return false;
				}
				finally
				{
					sqConnection?.Dispose();
				}
			}
			catch (Exception ex)
			{
				LogCatch(ex, "TestDB");
				return false;
			}
		}
		/// <summary>
		/// Rejects a server below MIN_MYSQL_SERVER_VERSION, then branches on the schema version.
		/// Version 0 only shows a dialog and returns false without setting info.Message. Version 5
		/// is accepted. Every other version is reported as unsupported.
		/// </summary>
		private bool testDB(MySqlConnection sqConnection, bool isTestStructure, ref DB_Info_Class info)
		{
			int version, revision;
			bool result;
			if (!GetServerVersion(sqConnection, out Version? serverVersion) || serverVersion == null)
			{
				info.Message = "Ошибка подключения к серверу БД";
				return false;
			}
			if (serverVersion < MIN_MYSQL_SERVER_VERSION)
			{
				info.Message = String.Format("Версия сервера MySQL {0} меньше минимальной ({1}).", serverVersion, MIN_MYSQL_SERVER_VERSION);
				return false;
			}
			if (!GetVersion(sqConnection, out version, out revision))
			{
				info.Message = "Ошибка получения версии БД";
				return false;
			}

			info.Version = String.Format("{0}.{1}", version, revision);
			switch (version)
			{
				case 0:
					{
						Common.Common_Class.MessageBoxShow(mParent, String.Format("Версия БД {0} не поддерживается", info.Version), "Ошибка БД");
					}
					return false;
				case 5:
					{
						// For revision below 37, CreateOrTestDB runs and the version is read
						// again, so info.Version shows the revision after the update. Its out flag
						// decides whether the success dialog is shown.
						if (revision < 37)
						{
							if ((!CreateOrTestDB(sqConnection, out result)) || (!GetVersion(sqConnection, out version, out revision)))
							{
								Common.Common_Class.MessageBoxShow(mParent, "Ошибка обновления БД", "Ошибка БД");
								info.Message = "Ошибка обновления БД";
								return false;
							}

							info.Version = String.Format("{0}.{1}", version, revision);
							if (result)
							{
								LogCatch(String.Format("БД обновлена до версии {0}.{1}", version, revision), "TestDB");
								Common.Common_Class.MessageBoxShow(mParent, String.Format("БД обновлена до версии {0}.{1}", version, revision),
									"Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Success);
							}
						}
						// A failed table or index check only shows an informational dialog. The
						// database is still reported as usable, and true is returned.
						if (!TestForIndex(sqConnection, out string errStr))
						{
							Common.Common_Class.MessageBoxShow(mParent, String.Format(errStr, version, revision), "Тест БД",
								K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
						}
						return true;
					}
				default:
					info.Message = String.Format("Версия БД {0} не поддерживается", info.Version);
					return false;
			}
		}
		/// <summary>
		/// For each table in the MySQL table list, checks that it exists in the current schema and
		/// that its next AUTO_INCREMENT value is not above 2145000000, just under Int32.MaxValue
		/// 2147483647. The first failing table sets Info and stops the loop.
		/// </summary>
		public bool TestForIndex(MySqlConnection sqConnection, out string Info)
		{
			try
			{
				foreach (var dTable in SQL_Base_Class.GetSqlTableList(SqlTypes.MySQL))
				{
					string query = string.Format("SELECT * FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = '{0}'", dTable.tName.ToLower());
					MySqlCommand cmd = new MySqlCommand(query, sqConnection);
					bool tExist = false;
					using (var dtReader = cmd.ExecuteReader())
					{
						if (dtReader.HasRows)
						{
							tExist = true;
						}
					}
					if (!tExist)
					{
						Info = String.Format("Ошибка, таблицы '{0}' не существует", dTable.tName);
						return false;
					}

					query = string.Format("SELECT COALESCE(AUTO_INCREMENT, 0) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = '{0}'", dTable.tName.ToLower());
					cmd = new MySqlCommand(query, sqConnection);
					using (MySqlDataReader sqReader = cmd.ExecuteReader())
					{
						if (sqReader.HasRows && sqReader.Read())
						{
							var dataType = sqReader.GetDataTypeName(0).ToUpper();
							var val = GetValueLong(sqReader.GetValue(0), dataType);
							if (val > 2145000000)
							{
								Info = String.Format("Ошибка, превышение индека для таблицы '{0}', произведите очистку БД.", dTable.tName);
								return false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Info = ex.Message;
				LogCatch(ex, "TestForIndex");
				return false;
			}
			Info = "";
			return true;
		}
		/// <summary>
		/// Updates rows in id order, one batch per transaction. For example, with batchSize 1000
		/// and lastId 0, the subquery finds the largest id among the first 1000 matching rows, say
		/// 1523. Rows with 0 &lt; id &lt;= 1523 are then updated and lastId becomes 1523. The loop
		/// ends when no matching id remains above lastId. A failed batch returns false, and earlier
		/// batches stay committed.
		/// </summary>
		private bool MySqlFillColumnByBatches(MySqlConnection sqConnection, string tableName, string setExpression, string whereExpression, int batchSize, string source)
		{
			long lastId = 0;
			while (true)
			{
				object? maxIdObj;
				using (var maxIdCommand = new MySqlCommand(
					String.Format(
						"SELECT max(id) FROM (SELECT id FROM {0} WHERE id > {1} AND {2} ORDER BY id LIMIT {3}) t",
						tableName,
						lastId,
						whereExpression,
						batchSize),
					sqConnection))
				{
					maxIdObj = maxIdCommand.ExecuteScalar();
				}

				if (maxIdObj == null || maxIdObj == DBNull.Value)
				{
					break;
				}

				long batchMaxId = Convert.ToInt64(maxIdObj);
				string updateQuery = String.Format(
					"UPDATE {0} SET {1} WHERE id > {2} AND id <= {3} AND {4}",
					tableName,
					setExpression,
					lastId,
					batchMaxId,
					whereExpression);
				if (!SQL_ExecTransaction(sqConnection, null, updateQuery, IsolationLevel.ReadUncommitted, source))
				{
					return false;
				}
				lastId = batchMaxId;
			}
			return true;
		}
		#endregion
	}
}
