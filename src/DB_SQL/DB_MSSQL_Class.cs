/*
 * Reads and writes a production line's data in a SQL Server database. This covers the schema check
 * and upgrade, line state, orders and products, labels and fonts, the reservation of marking codes
 * in sCripto, and the results, rejects, boxes and pallets the line produces, plus later
 * corrections and deletions. Most public methods open their own SqlConnection from the string
 * built once in the constructor, wait up to CONNECTION_TIMEOUT for it, and hand it to private
 * readers or writers; failures are logged through LogCatch and usually turned into null, false or
 * a negative code. Many writes and some reads go through transaction helpers that retry on
 * SqlException, rolling back and pausing 20 ms between at most four attempts. Code reservation
 * rests on state kept in the database: sCripto.isUsed is 0 for a free code, LineID + 2 while this
 * line holds it between steps, and 1 once handed out; most deletion methods negate box and pallett
 * references rather than clearing them.
 */
using Collate;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using wline;

namespace DB_SQL
{
    class DB_MSSQL_Class
    {
        #region Parameters
        /// <summary>
        /// Milliseconds passed to Task.Wait after OpenAsync. If the connection has not reached the
        /// Open state within this time, the calling method logs a connection error and returns its
        /// failure value instead of waiting longer.
        /// </summary>
        private const int CONNECTION_TIMEOUT = 2000;

        /// <summary>
        /// Source of LineID, which filters most queries and forms the reservation marker LineID +
        /// 2, and of the switches the delete methods read (isBoxEnable, isPallettEnable,
        /// GS_FreeType). Several public write methods take their own MainParameters argument with
        /// the same name, which hides this field inside those methods.
        /// </summary>
        Common.MainParameters mParam;
        /// <summary>
        /// Owner window for the message boxes that testDB shows when a database version is refused
        /// or an upgrade finished or failed.
        /// </summary>
        private wline.Views.MainWindow mParent;

        /// <summary>
        /// Built once in the constructor and reused for every new SqlConnection. It stays empty
        /// when the constructor got no parameters or no SQL info, and then every later open attempt
        /// fails.
        /// </summary>
        private string sql_connection_string = "";
        /// <summary>
        /// Per-instance call counters, bumped by GetCriptoCodes and WriteResultProcess only to tag
        /// their log messages, so the lines written by one call can be told apart from those of
        /// another.
        /// </summary>
        private int criptocount_glob = 0, countprocess_glob = 0;
        #endregion // Parameters

        #region MSSQL private 

        /// <summary>
        /// Stores the window and the parameters. When SQL info is present, it builds the connection
        /// string from server, database, login, password and line id. Without SQL info, the object
        /// still constructs but cannot connect.
        /// </summary>
        public DB_MSSQL_Class(wline.Views.MainWindow _parent, Common.MainParameters _param)
        {
            mParent = _parent;
            mParam = _param;
            if (_param != null && _param.mSqlInfo != null)
            {
                MSSQL_ConnectString mSQLCS =
                     new MSSQL_ConnectString(_param.mSqlInfo.Server, _param.mSqlInfo.DBase, _param.mSqlInfo.Login, _param.mSqlInfo.PWD, _param.LineID);
                sql_connection_string = mSQLCS.GetConnectionString(4);
            }
        }

        /// <summary>
        /// Both overloads prefix the location with "MSSQL: " and pass it to the shared SQL log. The
        /// string overload below is used for events that have no exception, such as failed opens
        /// and retries that recovered.
        /// </summary>
        private void LogCatch(Exception ex, string Location)
        {
            Common.Logging.LogSqlCatch(mParam, ex, "MSSQL: " + Location);
        }

        private void LogCatch(string cString, string Location)
        {
            Common.Logging.LogSqlCatch(mParam, cString, "MSSQL: " + Location);
        }

        /// <summary>
        /// Copies a binary column into one array by reading 2 KB chunks at an advancing offset
        /// until GetBytes returns 0. For a 5000-byte value, the reads return 2048, 2048 and 904
        /// bytes, then 0 at offset 5000, and the stream yields all 5000 bytes in order.
        /// </summary>
        private static byte[] GetBytes(SqlDataReader reader, int index)
        {
            const int CHUNK_SIZE = 2 * 1024;
            byte[] buffer = new byte[CHUNK_SIZE];
            long bytesRead;
            long fieldOffset = 0;
            using (MemoryStream stream = new MemoryStream())
            {
                // bytesRead is shorter than the buffer only on the last chunk. Writing exactly
                // bytesRead bytes keeps leftover bytes of the previous chunk out of the result.
                while ((bytesRead = reader.GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, (int)bytesRead);
                    fieldOffset += bytesRead;
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Formats the column through "{0}", so DBNull becomes an empty string. Anything that does
        /// not parse as a plain int gives 0: NULL, a decimal such as 12.5, or a number beyond int
        /// range.
        /// </summary>
        private int GetIntFromDB(SqlDataReader r, int i)
        {
            if (int.TryParse(string.Format("{0}", r.GetValue(i)), out int value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// The same conversion for a value already read: ToString, then TryParse, with 0 for DBNull
        /// (empty text) or non-integer text. A bit column arrives as bool, formats as True or
        /// False, and so also becomes 0.
        /// </summary>
        private int GetInt(object value)
        {
            if (!int.TryParse(value.ToString(), out int tmp))
            {
                return 0;
            }
            return tmp;
        }

        /// <summary>
        /// Reuses the caller's command by swapping its text, so one command object can run a
        /// sequence of statements. Any exception is logged together with the query text and
        /// reported as false, and the caller decides whether to go on.
        /// </summary>
        private bool SQL_Exec(SqlCommand sqCommand, string query)
        {
            try
            {
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogCatch(ex, "MSSQL:" + query);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one parameterized non-query in its own transaction at the given isolation level. A
        /// SqlException rolls back, sleeps 20 ms and retries; any other exception ends the call at
        /// once. On success, iUpdate is the affected-row count and the result is true. After four
        /// failed attempts or a non-SQL error, iUpdate is -1 and the result is false.
        /// </summary>
        private bool SQL_ExecTransaction(SqlConnection sqConnection, List<Sql_Pars> qparams, string query, IsolationLevel iLevel, string source, out int iUpdate)
        {
            int Cnt = 0;
            // Set after the first failed attempt, so that a later success is also written to the
            // log and shows that a retry recovered.
            bool isLog = false;
            do
            {
                // A new transaction is started on every pass, because the one from a failed pass
                // has been rolled back and cannot be used again.
                SqlTransaction transaction = sqConnection.BeginTransaction(iLevel);

                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        sqCommand.CommandText = query;
                        if (qparams != null)
                        {
                            foreach (Sql_Pars s in qparams)
                            {
                                // Parameters are bound by name through AddWithValue, so their SQL
                                // type follows the .NET type of the value. Every @name used in the
                                // query text needs a matching entry here.
                                sqCommand.Parameters.AddWithValue(s.name, s.value);
                            }
                        }
                        iUpdate = sqCommand.ExecuteNonQuery();
                    }
                    transaction.Commit();
                    if (isLog)
                    {
                        LogCatch("Commit", string.Format("Step OK = \"{0}\", Cnt = {1}", source, Cnt));
                    }
                    return true;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step RollBack = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    // The pause gives a conflicting transaction time to finish before the next
                    // try. Four failed attempts spend 80 ms sleeping in total.
                    Thread.Sleep(20);
                    isLog = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_ExecTransaction:{0}:{1}", source, query));
                    iUpdate = -1;
                    return false;
                }
            } while (Cnt++ < 3);
            iUpdate = -1;
            return false;
        }

        /// <summary>
        /// Uses the same four-attempt retry pattern, but hands back the reader opened inside the
        /// transaction. Null means four SQL failures or another error.
        /// </summary>
        private SqlDataReader SQL_ExecTransactionReader(SqlConnection sqConnection, string query, IsolationLevel iLevel, string source)
        {
            int Cnt = 0;
            SqlDataReader reader;
            bool isLog = false;
            do
            {
                SqlTransaction transaction = sqConnection.BeginTransaction(iLevel);

                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        sqCommand.CommandText = query;
                        reader = sqCommand.ExecuteReader();
                    }
                    transaction.Commit();
                    if (isLog)
                    {
                        LogCatch("Commit", string.Format("Step OK = \"{0}\", Cnt = {1}", source, Cnt));
                    }
                    return reader;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step SQL_ExecTransactionReader RollBack = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    Thread.Sleep(20);
                    isLog = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_ExecTransactionReader:{0}:{1}", source, query));
                    return null;
                }
            } while (Cnt++ < 3);
            return null;
        }

        /// <summary>
        /// Single-value form: takes the first integer the query produced, or -1 when no row yields
        /// one. The bool is the list overload's success flag, so true together with -1 means the
        /// query ran but found nothing usable, for example an empty result.
        /// </summary>
        private bool SQL_GetSingleIntTransaction(SqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out int iResult)
        {
            bool isLog = SQL_GetSingleIntTransaction(sqConnection, query, iLevel, source, out List<int> data);

            iResult = data != null && data.Count > 0 ? data[0] : -1;
            return isLog;
        }

        /// <summary>
        /// Convenience form for queries that take no parameters.
        /// </summary>
        private bool SQL_GetSingleIntTransaction(SqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out List<int> iResult)
        {
            return SQL_GetSingleIntTransaction(sqConnection, null, query, iLevel, source, out iResult);
        }

        /// <summary>
        /// Collects the first column of every row that parses as an int. NULL or non-numeric values
        /// are skipped rather than stored, so the list can be shorter than the row count. Retries
        /// and the return value follow SQL_ExecTransaction; iResult is a list, never null, even on
        /// failure.
        /// </summary>
        private bool SQL_GetSingleIntTransaction(SqlConnection sqConnection, List<Sql_Pars> qparams, string query, IsolationLevel iLevel, string source, out List<int> iResult)
        {
            int Cnt = 0;
            bool isLog = false;
            iResult = new List<int>();
            do
            {
                SqlTransaction transaction = sqConnection.BeginTransaction(iLevel);

                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        if (qparams != null)
                        {
                            foreach (Sql_Pars s in qparams)
                            {
                                sqCommand.Parameters.AddWithValue(s.name, s.value);
                            }
                        }
                        using (SqlDataReader reader = sqCommand.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Formatting through "{0}" lets bigint, smallint or numeric
                                    // values without a fraction parse as well, as long as they fit
                                    // in an int; DBNull gives empty text and is dropped.
                                    if (int.TryParse(string.Format("{0}", reader.GetValue(0)), out int value))
                                    {
                                        iResult.Add(value);
                                    }
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    if (isLog)
                    {
                        LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, Cnt));
                    }
                    return true;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    Thread.Sleep(20);
                    isLog = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
                    return false;
                }
            } while (Cnt++ < 3);

            return false;
        }

        /// <summary>
        /// Reads every column of every row as ints, one inner list per row. A cell that does not
        /// parse is stored as -1, so positions stay aligned with the SELECT list: a row (5, NULL,
        /// 'x') becomes [5, -1, -1]. Callers read the inner list by column position.
        /// </summary>
        private bool SQL_GetCustomIntTransaction(SqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out List<List<int>> iResult)
        {
            int Cnt = 0;
            bool isLog = false;
            iResult = new List<List<int>>();
            do
            {
                SqlTransaction transaction = sqConnection.BeginTransaction(iLevel);

                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        using (SqlDataReader reader = sqCommand.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    List<int> iList = new List<int>();
                                    int c = reader.FieldCount;
                                    for (int i = 0; i < c; i++)
                                    {
                                        if (int.TryParse(string.Format("{0}", reader.GetValue(i)), out int value))
                                        {
                                            iList.Add(value);
                                        }
                                        else
                                        {
                                            // -1 keeps the inner list as long as the column list,
                                            // so later columns keep their index when an earlier
                                            // one is NULL.
                                            iList.Add(-1);
                                        }
                                    }
                                    iResult.Add(iList);
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    if (isLog)
                    {
                        LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, Cnt));
                    }
                    return true;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    Thread.Sleep(20);
                    isLog = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
                    return false;
                }
            } while (Cnt++ < 3);

            return false;
        }

        /// <summary>
        /// Runs several statements in one transaction so they commit or roll back together. When
        /// qparams is given, it must have one entry per query (null entries are allowed), or the
        /// call returns false before touching the database. The result is true only if every
        /// statement affected at least one row, but the transaction commits either way. So false
        /// after a commit means some statement matched nothing, not that work was undone. Retries
        /// follow the four-attempt pattern, without logging a later success.
        /// </summary>
        private bool SQL_ExecMultiQueryTransaction(SqlConnection sqConnection, List<List<Sql_Pars>> qparams, List<string> query, IsolationLevel iLevel, string source)
        {
            if (qparams != null && qparams.Count != query.Count)
            {
                return false;
            }
            int Cnt = 0;

            do
            {
                SqlTransaction transaction = sqConnection.BeginTransaction(iLevel);

                try
                {
                    bool isok = true;
                    for (int i = 0; i < query.Count; i++)
                    {
                        string q = query[i];
                        using (SqlCommand sqCommand = new SqlCommand(q, sqConnection, transaction))
                        {
                            sqCommand.CommandText = q;
                            // The parameter list for query i is applied only to that command; null
                            // lists and null entries inside a list are passed over.
                            if (qparams != null && qparams.Count > 0)
                            {
                                if (i < qparams.Count && qparams[i] != null)
                                {
                                    foreach (Sql_Pars s in qparams[i])
                                    {
                                        if (s != null)
                                        {
                                            sqCommand.Parameters.AddWithValue(s.name, s.value);
                                        }
                                    }
                                }
                            }
                            // &= keeps running the remaining statements after one affects zero
                            // rows; that single statement is enough to make the final result
                            // false.
                            isok &= sqCommand.ExecuteNonQuery() > 0;
                        }
                    }
                    transaction.Commit();
                    return isok;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    Thread.Sleep(20);
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
                    return false;
                }
            } while (Cnt++ < 3);
            return false;
        }

        /// <summary>
        /// Runs an insert and then reads Scope_Identity on the same connection and transaction. It
        /// returns that value parsed as an int, or -1 when it does not parse, when all four
        /// attempts fail, or on any other error.
        /// </summary>
        private int SQL_Insert(SqlConnection sqConnection, string query, IsolationLevel iLevel, string source)
        {
            int Cnt = 0;
            bool isLog = false;
            do
            {
                SqlTransaction transaction = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        sqCommand.ExecuteNonQuery();
                    }
                    query = string.Format("select Scope_Identity()");
                    int iID = -1;
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                        {
                            if (sqRead.Read())
                            {
                                if (!int.TryParse(string.Format("{0}", sqRead.GetValue(0)), out iID))
                                {
                                    iID = -1;
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    if (isLog)
                    {
                        LogCatch("Commit Is", string.Format("Step Is OK = \"{0}\", Cnt = {1}", source, Cnt));
                    }
                    return iID;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step RollBack Is= \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    Thread.Sleep(20);
                    isLog = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_Insert:{0}:{1}", source, query));
                    return -1;
                }
            } while (Cnt++ < 3);
            return -1;
        }

        /// <summary>
        /// Возвращает локальную дату сервера
        /// </summary>
        /// <returns>Локальная дата/время сервера</returns>
        public DateTime GetServerDate()
        {
            string query = "select GetDate()";
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "GetServerDate");
                        // On a failed open, an empty result or any exception, the client's local
                        // DateTime.Now is returned instead. Callers cannot tell this fallback from
                        // a value read from the server.
                        return DateTime.Now;
                    }
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection))
                    {
                        using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                        {
                            if (sqRead.Read())
                            {
                                return (DateTime)sqRead.GetValue(0);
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
        /// A database without sVer is new: the shipped script gives it the version table.
        /// </summary>
        private bool CreateNewDatabase(SqlConnection sqConnection)
        {
            using SqlCommand sqCommand = new SqlCommand("", sqConnection);
            // The statements come from the shared MSSQL schema definition and run in order on one
            // reused command. The first failure stops the loop and returns false, leaving the
            // earlier statements applied; SQL_Exec has already logged the error.
            foreach (string query in SQL_Base_Class.GetNewDatabaseQueries(SqlTypes.MSSQL))
                if (!SQL_Exec(sqCommand, query)) return false;
            return true;
        }

        /// <summary>
        /// Reads Version and Revision from the first row of sVer. Both must be int columns, because
        /// GetInt32 does not convert. A missing table or an empty sVer gives false with both
        /// outputs 0, which testDB answers by running the new-database script.
        /// </summary>
        private bool GetVersion(SqlConnection sqConnection, out int version, out int revision)
        {
            String Ver = "select Version, Revision from sVer";

            try
            {
                using (SqlCommand sqCommand = new SqlCommand(Ver, sqConnection))
                {
                    using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                    {
                        if (sqRead.Read())
                        {
                            version = sqRead.GetInt32(0);
                            revision = sqRead.GetInt32(1);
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

        #endregion

        #region Базы данных

        //===============SQL_Data_Base_Class========================================

        public bool TestDB(ref Common.DB_Info_Class info)
        {
            // Opens a connection, checks or upgrades the schema through testDB, and, when
            // DbClearTime is positive, purges rows older than that many days. info.Version carries
            // the version read and info.Message a short reason on some failures. False means no
            // connection, a refused version or an exception.
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "TestDB");
                        info.Message = "Ошибка соединения";
                        return false;
                    }

                    if (!testDB(sqConnection, true, ref info))
                    {
                        return false;
                    }
                    // The purge runs only after testDB has accepted the database, so no rows are
                    // deleted from a database whose version was refused.
                    if (info.DbClearTime > 0)
                    {
                        ClearDatabase(sqConnection, info.DbClearTime);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "TestDB");
                return false;
            }
        }

        /// <summary>
        /// Decides what to do from the version stored in sVer. Version 4 needs revision 11 or later
        /// and then runs CreateOrTestDB every time. Version 5 runs it only below revision 19.
        /// Version 0 and every other number are refused. After a structure pass, the version is
        /// read again and reported to the user if CreateOrTestDB signalled a change.
        /// </summary>
        private bool testDB(SqlConnection sqConnection, bool isTestStructure, ref Common.DB_Info_Class info)
        {
            // For an empty database, the first GetVersion fails, CreateNewDatabase runs the
            // script, and the second GetVersion reads the new sVer row; the condition is then
            // false and checking continues with that version. The check gives up only when the
            // script or the second read also fails.
            if (!GetVersion(sqConnection, out int version, out int revision) && !(CreateNewDatabase(sqConnection) && GetVersion(sqConnection, out version, out revision)))
            {
                info.Message = "Ошибка получения версии БД";
                return false;
            }
            info.Version = string.Format("{0}.{1}", version, revision);
            switch (version)
            {
                case 0:
                    Common.Common_Class.MessageBoxShow(mParent, "Версия БД {0} не поддерживается", "Ошибка БД");
                    return false;
                case 4:
                    {
                        // 4.x below revision 11 is refused without a message box and without
                        // setting info.Message; only info.Version has been filled.
                        if (revision < 11)
                        {
                            return false;
                        }
                        else
                        {
                            bool isUpd = false;
                            // The version is read again after the structure pass, so info.Version
                            // and the message show what the pass left in sVer rather than the
                            // value read before it.
                            if (!CreateOrTestDB(sqConnection, out isUpd) || !GetVersion(sqConnection, out version, out revision))
                            {
                                Common.Common_Class.MessageBoxShow(mParent, "Ошибка обновления БД", "Ошибка БД");
                                info.Message = "Ошибка обновления БД";
                                return false;
                            }
                            else
                            {
                                // CreateOrTestDB sets isUpdate for every table it walks, so this
                                // message appears after every pass that had at least one table to
                                // check, whether or not a column changed.
                                if (isUpd)
                                {
                                    info.Version = string.Format("{0}.{1}", version, revision);
                                    Common.Common_Class.MessageBoxShow(mParent, string.Format("БД обновлена до версии {0}.{1}", version, revision), "Обновление БД", wline.Views.K_MessageBox.MessageBoxButtons.Ok, wline.Views.K_MessageBox.MessageBoxType.Information);
                                }
                            }
                            break;
                        }
                    }
                case 5:
                    {
                        // Revision 19 and later of version 5 is accepted as is, without touching
                        // the structure.
                        if (revision < 19)
                        {
                            bool isUpd = false;
                            if (!CreateOrTestDB(sqConnection, out isUpd) || !GetVersion(sqConnection, out version, out revision))
                            {
                                Common.Common_Class.MessageBoxShow(mParent, "Ошибка обновления БД", "Ошибка БД");
                                info.Message = "Ошибка обновления БД";
                                return false;
                            }
                            else
                            {
                                if (isUpd)
                                {
                                    info.Version = string.Format("{0}.{1}", version, revision);
                                    Common.Common_Class.MessageBoxShow(mParent, string.Format("БД обновлена до версии {0}.{1}", version, revision), "Обновление БД", wline.Views.K_MessageBox.MessageBoxButtons.Ok, wline.Views.K_MessageBox.MessageBoxType.Information);
                                }
                            }
                        }
                        break;
                    }
                // Any version other than 0, 4 and 5 ends here, and info.Message names the version
                // that was read.
                default:
                    info.Message = string.Format("Версия БД {0} не поддерживается", info.Version);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Создание или тестирование структуры БД. Запрос на создание или актуализацию структуры
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="isUpdate"></param>
        /// <returns></returns>
        public bool CreateOrTestDB(SqlConnection sqConnection, out bool isUpdate)
        {
            isUpdate = false;

            try
            {
                // Brings every table of the shared MSSQL definition up to its listed columns. A
                // missing table is created with its identity column, and then each field is added
                // by ALTER TABLE. An existing table gets missing fields added and fields of a
                // different type rebuilt. Failures of single statements are logged by SQL_Exec and
                // do not stop the pass; only an exception outside SQL_Exec, such as one from a
                // metadata read, ends it with false.
                foreach (SQL_TableClass tData in SQL_Base_Class.GetSqlTableList(SqlTypes.MSSQL))
                {
                    string query = string.Format("SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}'", tData.tName);
                    SqlCommand sqCommand = new SqlCommand(query, sqConnection);
                    bool isTableExist = false;
                    using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                    {
                        if (sqRead.HasRows)
                        {
                            isTableExist = true;
                        }
                    }
                    if (!isTableExist)
                    {
                        isUpdate = true;
                        // The table starts with only its identity column, so the same ADD
                        // statement used for upgrades can add the remaining fields one at a time.
                        // With tName T and tIdentity ID, this runs CREATE TABLE T(ID int
                        // IDENTITY).
                        query = string.Format("CREATE TABLE {0}({1} int IDENTITY)", tData.tName, tData.tIdentity);
                        bool isLog = SQL_Exec(sqCommand, query);
                        foreach (SQL_FieldClass item in tData.listFields)
                        {
                            // An empty fDefault leaves the default clause out. Otherwise the text
                            // is appended after "default ", so fDefault must already be a valid
                            // SQL expression, including any quotes a string default needs.
                            isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                tData.tName, item.fName, item.fType, item.fNull, item.fDefault == "" ? "" : "default " + item.fDefault));
                        }
                        foreach (string initquery in tData.listFieldInitQuery)
                        {
                            isLog = SQL_Exec(sqCommand, initquery);
                        }
                    }
                    else
                    {
                        foreach (SQL_FieldClass item in tData.listFields)
                        {
                            // sys.columns reports max_length in bytes, with -1 for MAX, which is
                            // why the two string types are rebuilt below before they are compared
                            // with fType.
                            query = string.Format("SELECT type_name(user_type_id), max_length FROM sys.columns WHERE Name like '{1}'AND Object_ID = Object_ID('{0}') ", tData.tName, item.fName);
                            sqCommand = new SqlCommand(query, sqConnection);
                            bool isFieldExist = false;
                            string type_t = "";
                            int max_ln = 0;
                            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                            {
                                if (sqRead.HasRows)
                                {
                                    if (sqRead.Read())
                                    {
                                        type_t = (string)sqRead.GetValue(0);
                                        max_ln = int.Parse(string.Format("{0}", sqRead.GetValue(1)));
                                        if (type_t.ToUpper() == "NVARCHAR")
                                        {
                                            // NVARCHAR uses two bytes per character, so max_length
                                            // 100 becomes NVARCHAR(50) and -1 becomes
                                            // NVARCHAR(MAX). VARCHAR keeps the byte count as is.
                                            // Types other than these two are compared by the bare
                                            // name type_name returns, for example INT.
                                            type_t = string.Format("NVARCHAR({0})", max_ln >= 0 ? (max_ln / 2).ToString() : "MAX");
                                        }
                                        else if (type_t.ToUpper() == "VARCHAR")
                                        {
                                            type_t = string.Format("VARCHAR({0})", max_ln >= 0 ? (max_ln).ToString() : "MAX");
                                        }
                                        isFieldExist = true;
                                    }
                                }
                            }
                            if (isFieldExist)
                            {
                                // A type change is done by copying rather than by ALTER COLUMN.
                                // Add temp_cl with the new type, copy the data into it, drop the
                                // default constraint, drop the old column, re-add it with the new
                                // definition, copy the data back, and drop temp_cl. Each step runs
                                // only if the previous one succeeded. The final drop of temp_cl
                                // is skipped only when the old column is already dropped and the
                                // data was not copied back, since temp_cl then holds the only copy.
                                if (item.fType.ToUpper() != type_t.ToUpper())
                                {
                                    isUpdate = true;
                                    bool isDropped = false;
                                    bool isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} ", tData.tName, "temp_cl", item.fType));
                                    if (isLog)
                                    {
                                        isLog = SQL_Exec(sqCommand, string.Format("Update {0} set temp_cl = {1}  ", tData.tName, item.fName));
                                    }
                                    if (isLog)
                                    {
                                        // SQL Server refuses to drop a column that still has a
                                        // default constraint, so the constraint's generated name
                                        // is looked up here and dropped first. When the column has
                                        // none, cName stays empty, the drop is skipped and isLog
                                        // keeps its value.
                                        query = string.Format("SELECT dc.Name FROM sys.tables t INNER JOIN sys.default_constraints dc ON t.object_id = dc.parent_object_id INNER JOIN sys.columns c ON dc.parent_object_id = c.object_id AND c.column_id = dc.parent_column_id  and t.Name = '{0}' and c.name = '{1}'",
                                                    tData.tName, item.fName);
                                        sqCommand = new SqlCommand(query, sqConnection);

                                        string cName = "";

                                        using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                                        {
                                            if (sqRead.HasRows)
                                            {
                                                if (sqRead.Read())
                                                {
                                                    cName = (string)sqRead.GetValue(0);
                                                }
                                            }
                                        }
                                        if (cName != "")
                                        {
                                            isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0}   DROP CONSTRAINT {1}", tData.tName, cName));
                                        }
                                    }
                                    if (isLog)
                                    {
                                        isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} drop column {1}  ", tData.tName, item.fName));
                                        isDropped = isLog;
                                    }
                                    if (isLog)
                                    {
                                        isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                        tData.tName, item.fName, item.fType, item.fNull, item.fDefault == "" ? "" : "default " + item.fDefault));
                                    }
                                    if (isLog)
                                    {
                                        isLog = SQL_Exec(sqCommand, string.Format("Update {0}  set {1}=temp_cl   ", tData.tName, item.fName));
                                    }
                                    if (isLog || !isDropped)
                                    {
                                        isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} drop column {1}  ", tData.tName, "temp_cl"));
                                    }
                                }
                            }
                            else
                            {
                                isUpdate = true;
                                bool isLog = SQL_Exec(sqCommand, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                    tData.tName, item.fName, item.fType, item.fNull, item.fDefault == "" ? "" : "default " + item.fDefault));
                            }

                        }
                    }
                    // These init queries run for every listed table on every call, whether the
                    // table is new or existing; for a table created above, they have already run
                    // once in the create branch.
                    foreach (string initquery in tData.listFieldInitQuery)
                    {
                        bool isLog = SQL_Exec(sqCommand, initquery);
                    }

                    isUpdate = true;
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining tables from being checked; isUpdate keeps
                // whatever earlier tables set.
                LogCatch(ex, "CreateOrTestDB");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Очистка БД. Удаляет данные из таблиц DMatrix, sOrders, sBoxes, sPallett, sBoxCodes, sReject, sCripto.
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="Days">Кол-во дней до текущей даты</param>
        /// <returns></returns>
        public bool ClearDatabase(SqlConnection sqConnection, int Days)
        {
            // Each table is aged by its own date column (CodeDate, CreateDate or RejectDate)
            // against the server clock. With Days = 30, every row dated more than 30 days before
            // GETDATE() is removed. The seven deletes are independent and run outside a
            // transaction. A failure is logged by SQL_Exec, the rest still run, and the method
            // reports true regardless.
            string query = string.Format("DELETE FROM DMatrix WHERE CodeDate<DATEADD(day, -{0}, GETDATE());", Days);
            SqlCommand sqCommand = new SqlCommand(query, sqConnection);
            bool isLog = SQL_Exec(sqCommand, query);

            query = string.Format("DELETE FROM sOrders WHERE CreateDate<DATEADD(day, -{0}, GETDATE());", Days);
            sqCommand = new SqlCommand(query, sqConnection);
            isLog = SQL_Exec(sqCommand, query);

            query = string.Format("DELETE FROM sBoxes WHERE CreateDate<DATEADD(day, -{0}, GETDATE());", Days);
            sqCommand = new SqlCommand(query, sqConnection);
            isLog = SQL_Exec(sqCommand, query);

            query = string.Format("DELETE FROM sPallett WHERE CreateDate<DATEADD(day, -{0}, GETDATE());", Days);
            sqCommand = new SqlCommand(query, sqConnection);
            isLog = SQL_Exec(sqCommand, query);

            query = string.Format("DELETE FROM sBoxCodes WHERE CreateDate<DATEADD(day, -{0}, GETDATE());", Days);
            sqCommand = new SqlCommand(query, sqConnection);
            isLog = SQL_Exec(sqCommand, query);

            query = string.Format("DELETE FROM sReject WHERE RejectDate<DATEADD(day, -{0}, GETDATE());", Days);
            sqCommand = new SqlCommand(query, sqConnection);
            isLog = SQL_Exec(sqCommand, query);

            query = string.Format("DELETE FROM sCripto WHERE CodeDate<DATEADD(day, -{0}, GETDATE());", Days);
            sqCommand = new SqlCommand(query, sqConnection);
            isLog = SQL_Exec(sqCommand, query);

            return true;
        }

        #endregion // Data_Base

        #region Линия

        /// <summary>
        /// Opens a connection and reads this line's sLines row, creating the row if it is missing.
        /// Null means no connection, an exception, or a failed insert.
        /// </summary>
        public Common.LineInfo_Class GetLineInfo(int LineID)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "GetLineInfo");
                        return null;
                    }
                    return GetLineInfo(sqConnection, LineID);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetLineInfo");
                return null;
            }
        }

        /// <summary>
        /// Fills a LineInfo_Class from the first sLines row for LineID by matching upper-cased
        /// column names, so column order does not matter and unknown columns are ignored. A
        /// conversion failure in one column is logged and leaves that property at its default while
        /// the other columns are still read. When no row exists, one is inserted and an object
        /// holding only the line id is returned, so the first call for a new line yields empty
        /// counters.
        /// </summary>
        private Common.LineInfo_Class GetLineInfo(SqlConnection sqConnection, int LineID)
        {
            Common.LineInfo_Class lineInfo = new Common.LineInfo_Class();
            SqlCommand sqCommand = new SqlCommand(string.Format("SELECT * FROM sLines where LineID = {0}", LineID), sqConnection);

            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
            {
                if (sqRead.HasRows)
                {
                    int count = sqRead.FieldCount;

                    if (sqRead.Read())
                    {
                        for (int i = 0; i < count; i++)
                        {
                            string valueType = sqRead.GetDataTypeName(i).ToUpper();
                            object value = sqRead.GetValue(i);
                            string valueName = sqRead.GetName(i).ToUpper();
                            try
                            {
                                switch (valueName)
                                {
                                    case "ID":
                                        // Only ID uses int.Parse, so a NULL id throws and is
                                        // logged here instead of becoming 0 as it would through
                                        // GetInt.
                                        lineInfo.ID = int.Parse(string.Format("{0}", value));
                                        break;
                                    case "LINEID":
                                        lineInfo.LineID = GetInt(value);
                                        break;
                                    case "CURRENTORDERID":
                                        lineInfo.CurrentOrderId = GetInt(value);
                                        break;
                                    case "CURRENTBOXID":
                                        lineInfo.CurrentBoxId = GetInt(value);
                                        break;
                                    case "CURRENTBOXCNT":
                                        lineInfo.CurrentBoxCnt = GetInt(value);
                                        break;
                                    case "CURRENTPALLETTID":
                                        lineInfo.CurrentPallettId = GetInt(value);
                                        break;
                                    case "CURRENTPALLETTCNT":
                                        lineInfo.CurrentPallettCnt = GetInt(value);
                                        break;
                                    case "CURRENTSTAFFID":
                                        lineInfo.CurrentStaffId = GetInt(value);
                                        break;
                                    case "CURRENTWEIGHT":
                                        lineInfo.CurrentWeight = GetInt(value);
                                        break;
                                    case "LINEINFO":
                                        // The direct cast throws on NULL; the catch below logs it
                                        // and leaves LineInfo at its default.
                                        lineInfo.LineInfo = ((string)value);
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogCatch(ex, "GetLineInfo: field = " + valueName);
                            }
                        }
                        return lineInfo;
                    }
                }
            }

            // Reached when no row matches LineID. The reader has been disposed by now, so the
            // insert can run on the same connection.
            if (CreateLineInfo(sqConnection, LineID))
            {
                // return empty line info
                return new Common.LineInfo_Class(LineID);
            }
            return null;
        }

        /// <summary>
        /// Writes the running counters for one line. It returns false when the line has no sLines
        /// row, because the update then affects nothing; unlike GetLineInfo, it does not create the
        /// row.
        /// </summary>
        public bool SetLineInfo(int LineID, Common.LineInfo_Class lineInfo)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "SetLineInfo");
                        return false;
                    }
                    return UpdateLine(sqConnection, LineID, lineInfo);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "SetLineInfo");
                return false;
            }
        }

        /// <summary>
        /// Only the seven counters in the statement are written. CurrentStaffId, LineInfo and the
        /// other sLines columns keep their stored values.
        /// </summary>
        private bool UpdateLine(SqlConnection sqConnection, int LineId, Common.LineInfo_Class lineInfo)
        {
            string sqQ = string.Format("update sLines set CurrentWeight = {1}, CurrentBoxCnt = {2},CurrentPallettCnt = {3}, CurrentItemsCnt = {4}," +
                            "CurrentOrderID = {5}, CurrentBoxID = {6},CurrentPallettID = {7} where Lineid = {0}",
                            LineId, lineInfo.CurrentWeight, lineInfo.CurrentBoxCnt, lineInfo.CurrentPallettCnt, lineInfo.CurrentItemsCnt,
                            lineInfo.CurrentOrderId, lineInfo.CurrentBoxId, lineInfo.CurrentPallettId);
            using (SqlCommand sqCommand = new SqlCommand(sqQ, sqConnection))
            {
                return sqCommand.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Inserts a row that holds only LineID and leaves every other column to its database
        /// default. Returns true when the insert affected a row.
        /// </summary>
        public bool CreateLineInfo(SqlConnection sqConnection, int LineID)
        {
            Common.LineInfo_Class lineInfo = new Common.LineInfo_Class();
            SqlCommand sqCommand = new SqlCommand(string.Format("Insert into sLines (LineID) values ( {0})", LineID), sqConnection);

            return sqCommand.ExecuteNonQuery() > 0;
        }

        #endregion // Линия

        #region Продукты & Заказы
        /// <summary>
        /// Формиурет список ProductionOrderInfo (order & production)
        /// </summary>
        /// <param name="LineID"></param>
        /// <param name="OrderId"> -1 - read all orders </param>
        /// <param name="ignoreOrders"></param>
        /// <returns></returns>
        public List<Common.ProductionOrderInfo> GetProductsWithOrders(int LineID, int OrderId, bool ignoreOrders)
        {
            try
            {
                List<Common.ProductionOrderInfo> lists = new List<Common.ProductionOrderInfo>();
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "GetProductsWithOrders");
                        return null;
                    }
                    // Without orders, the result is one entry that pairs an empty order (id 0)
                    // with the first product of the whole table. When sProduction is empty, the
                    // list is empty.
                    if (ignoreOrders)
                    {
                        List<Common.ProductionClass> productions = ReadProduction(sqConnection, 0);
                        if (productions.Count > 0)
                        {
                            Common.ProductionOrderInfo order = new Common.ProductionOrderInfo();
                            order.order = new Common.OrderClass(0);
                            order.production = productions[0];
                            lists.Add(order);
                        }
                    }
                    else
                    {
                        // Only open orders are read here (isAll false). A positive OrderId must
                        // match exactly one order, and its product exactly one row, or the method
                        // returns null. OrderId 0 or below reads every open order of the line and
                        // every product.
                        List<Common.OrderClass> listorders = ReadOrders(sqConnection, OrderId, LineID, false);
                        if ((OrderId > 0) && listorders.Count != 1)
                        {
                            return null;
                        }
                        // listorders[0] is read only when OrderId is positive, and the count check
                        // above has then guaranteed exactly one element.
                        List<Common.ProductionClass> listproductions = ReadProduction(sqConnection, OrderId > 0 ? listorders[0].ProductionId : 0);
                        if ((OrderId > 0) && listproductions.Count != 1)
                        {
                            return null;
                        }
                        foreach (Common.OrderClass order in listorders)
                        {
                            if (listproductions.Count > 0)
                            {
                                Common.ProductionOrderInfo pro_ord = new Common.ProductionOrderInfo();
                                pro_ord.order = order;
                                // Orders are joined to products by ProductionId in memory. An
                                // order whose product is missing is left out rather than returned
                                // half-filled. With orders for products 3 and 8 and only product 3
                                // in sProduction, one pair comes back.
                                foreach (Common.ProductionClass prod in listproductions)
                                {
                                    if (pro_ord.order.ProductionId == prod.ID)
                                    {
                                        pro_ord.production = prod;
                                    }
                                }
                                if (pro_ord.production != null)
                                {
                                    lists.Add(pro_ord);
                                }
                            }
                        }
                    }
                }
                return lists;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        // Read All products
        public List<Common.ProductionClass> GetListProducts()
        {
            // Returns every sProduction row, whatever its isUse flag or line. Its log messages
            // reuse the GetProductsWithOrders label.
            try
            {
                List<Common.ProductionClass> lists = new List<Common.ProductionClass>();
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "GetProductsWithOrders");
                        return null;
                    }
                    lists = ReadProduction(sqConnection, 0);
                }

                return lists;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        //Применить заказ
        public bool UpdateOrder(int OrderId, int LineId, bool isWork, bool isClosed)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "UpdateOrder");
                        return false;
                    }

                    string qC = isClosed ? string.Format("isClosed = CASE WHEN id = {0} THEN 1 ELSE isClosed END ,", OrderId) : "";
                    // Without isWork, only the one order's inWork is cleared, and its isClosed is
                    // set when asked; no other order changes.
                    string query = isWork ?
                        string.Format("UPDATE sOrders SET {2} inWork = CASE WHEN id = {1} THEN 1 ELSE 0 END WHERE lineId = {0}", LineId, OrderId, qC) :
                         string.Format("update sOrders set {2} inWork = 0 where lineid={0} and id = {1}", LineId, OrderId, qC);

                    // The result is the transaction's success, not a row count, so an order id
                    // that matches no row still returns true.
                    return SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "UpdateOrder", out int iResult);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateOrder");
                return false;
            }
        }

        /// <summary>
        /// Считывает информиацию о заказе
        /// </summary>
        /// <param name="OrderId">Id заказа</param>
        /// <param name="LineId">Id линии, для которой возникла необходимость переключения на заказ. 
        /// Если равен -1, то линия не по источнику ShtrihSource и чтение заказа происходит по маске Lines</param>
        /// <param name="isAll">Посик по всем (true) или только по открытым (false) заказам</param>
        /// <returns></returns>
        public Common.OrderClass ReadOrder(int OrderId, int LineId, bool isAll)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "ReadOrder");
                        return null;
                    }

                    // Exactly one match is required. A positive OrderId filters on ID, so at most
                    // one row is expected; OrderId 0 or below reads every qualifying order and
                    // returns null unless exactly one exists.
                    List<Common.OrderClass> orders = ReadOrders(sqConnection, OrderId, LineId, isAll);
                    if (orders != null && orders.Count == 1)
                    {
                        return orders[0];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadOrder");
                return null;
            }
        }

        /// <summary>
        /// Builds OrderClass objects from sOrders by column name and, for a line read, keeps only
        /// the orders that line may run. A negative LineId reads one order by ID, with no isUse,
        /// isClosed or line filter. The method returns an empty list instead of null after four
        /// SqlExceptions or any other exception.
        /// </summary>
        private List<Common.OrderClass> ReadOrders(SqlConnection sqConnection, int OrderId, int LineId, bool isAll)
        {
            string query;
            if (LineId >= 0)
            {
                if (isAll)
                {
                    query = OrderId <= 0 ? string.Format("SELECT * FROM sOrders where  isUse=1 and  (LineId={0} or LineId=0) order by inWork desc, CreateDate desc", LineId) :
                                        string.Format("SELECT * FROM sOrders where  isUse=1 and ID = {0} and (LineId={1} or LineId=0)", OrderId, LineId);
                }
                else
                {
                    query = OrderId <= 0 ? string.Format("SELECT * FROM sOrders where isClosed=0 and isUse=1 and  (LineId={0} or LineId=0)  order by inWork desc, CreateDate desc", LineId) :
                                    string.Format("SELECT * FROM sOrders where isClosed=0 and isUse=1 and ID = {0} and  (LineId={1} or LineId=0)", OrderId, LineId);
                }
            }
            else
            {
                query = string.Format("SELECT * FROM sOrders where ID = {0}", OrderId);
            }

            // The transaction is started once before the loop and replaced after each rolled-back
            // attempt. A line read runs at read committed; a lookup by id alone runs at read
            // uncommitted.
            SqlTransaction transaction = sqConnection.BeginTransaction(LineId >= 0 ? IsolationLevel.ReadCommitted : IsolationLevel.ReadUncommitted);
            int Cnt = 0;
            do
            {
                try
                {
                    List<Common.OrderClass> lOrders = new List<Common.OrderClass>();
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                        {
                            int count = sqRead.FieldCount;
                            while (sqRead.Read())
                            {
                                Common.OrderClass order = new Common.OrderClass(0);
                                for (int i = 0; i < count; i++)
                                {
                                    string valueType = sqRead.GetDataTypeName(i).ToUpper();
                                    object value = sqRead.GetValue(i);
                                    string valueName = sqRead.GetName(i).ToUpper();
                                    try
                                    {
                                        switch (valueName)
                                        {
                                            case "ID":
                                                order.ID = GetInt(value);
                                                break;
                                            case "ORDERNUM":
                                                order.OrderNum = GetInt(value);
                                                break;
                                            case "ISUSE":
                                                order.isUse = GetInt(value);
                                                break;
                                            case "ORDERNAME":
                                                // Text columns use direct casts, so a NULL there
                                                // throws, is logged, and leaves the property at
                                                // whatever OrderClass(0) set.
                                                order.OrderName = ((string)value);
                                                break;
                                            case "PRODUCTION":
                                                order.ProductionId = GetInt(value);
                                                break;
                                            case "WEIGTHTOTAL":
                                                order.WeightTotal = GetInt(value);
                                                break;
                                            case "WEIGTHCURRENT":
                                                order.WeightCurrent = GetInt(value);
                                                break;
                                            case "WEIGTHBOX":
                                                order.WeightBox = GetInt(value);
                                                break;
                                            case "INWORK":
                                                order.inWork = GetInt(value);
                                                break;
                                            case "ISPRINT":
                                                order.isPrint = GetInt(value);
                                                break;
                                            case "ISCLOSED":
                                                order.isClosed = GetInt(value);
                                                break;
                                            case "ISUSESCALE":
                                                order.isUseScale = GetInt(value);
                                                break;
                                            case "ISUSEPRINTERLOCAL":
                                                order.isUsePrinterLocal = GetInt(value);
                                                break;
                                            case "ITEMSINBOX":
                                                order.ItemsInBox = GetInt(value);
                                                break;
                                            case "ITEMSCOUNT":
                                                order.ItemsCount = GetInt(value);
                                                break;
                                            case "BOXCOUNT":
                                                order.BoxCount = GetInt(value);
                                                break;
                                            case "BOXTOTAL":
                                                order.BoxTotal = GetInt(value);
                                                break;
                                            case "ITEMSINPALLETT":
                                                order.ItemsInPallett = GetInt(value);
                                                break;
                                            case "BOXINPALLETT":
                                                order.BoxInPallett = GetInt(value);
                                                break;
                                            case "LINEID":
                                                order.LineID = GetInt(value);
                                                break;
                                            case "LISTLINES":
                                                order.ListLines = ((string)value);
                                                break;
                                            // OrderDate is also stored as text through
                                            // ToShortDateString, which follows the current
                                            // culture, so its format depends on the machine's
                                            // regional settings.
                                            case "ORDERDATE":
                                                order.OrderDateDT = ((DateTime)value);
                                                order.OrderDate = order.OrderDateDT.ToShortDateString();
                                                break;
                                            case "ISUSEORDERDATE":
                                                order.isUseOrderDate = GetInt(value);
                                                break;
                                            case "CUSTOMER":
                                                order.Customer = ((string)value);
                                                break;
                                            case "SERIAL":
                                                order.Serial = ((string)value);
                                                break;
                                            case "FIELD1":
                                                order.OrderFld1 = ((string)value);
                                                break;
                                            case "FIELD2":
                                                order.OrderFld2 = ((string)value);
                                                break;
                                            case "FIELD3":
                                                order.OrderFld3 = ((string)value);
                                                break;
                                            case "FIELD4":
                                                order.OrderFld4 = ((string)value);
                                                break;
                                            case "FIELD5":
                                                order.OrderFld5 = ((string)value);
                                                break;
                                            case "BATCH":
                                                order.Batch = ((string)value);
                                                break;
                                            case "CUSTOMEAN13":
                                                order.CustomEAN13 = ((string)value);
                                                break;
                                            case "CUSTOMEAN128":
                                                order.CustomEAN128 = ((string)value);
                                                break;
                                            case "CUSTOMITF14":
                                                order.CustomITF14 = ((string)value);
                                                break;
                                            case "WEIGHTPALLETT":
                                                order.WeightPallett = GetInt(value);
                                                break;
                                            case "PALLETTCOUNT":
                                                order.PallettCount = GetInt(value);
                                                break;
                                            case "ITEMSPALLETTCOUNT":
                                                order.ItemsPallettCount = GetInt(value);
                                                break;
                                            case "BOXPALLETTCOUNT":
                                                order.BoxPallettCount = GetInt(value);
                                                break;
                                            case "STORLIFE":
                                                order.StorLife = (int)value;
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogCatch(ex, "ReadOrders: field = " + valueName);
                                    }
                                }
                                if (LineId >= 0)
                                {
                                    //Проверяем может ли заказ выполняться на данной линии
                                    List<int> lineAccess = new List<int>();
                                    if (order.LineID == 0 && order.ListLines != "")
                                    {
                                        foreach (string item in order.ListLines.Split(" ,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            if (int.TryParse(item, out int val))
                                            {
                                                lineAccess.Add(val);
                                            }
                                        }
                                    }
                                    else if (order.LineID != 0)
                                    {
                                        lineAccess.Add(order.LineID);
                                    }
                                    else
                                    {
                                        lineAccess.Add(LineId);
                                    }
                                    foreach (int item in lineAccess)
                                    {
                                        if (LineId == item)
                                        {
                                            lOrders.Add(order);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    lOrders.Add(order);
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    return lOrders;
                }
                catch (SqlException ex2)
                {
                    LogCatch(ex2, "ReadOrders");
                    transaction.Rollback();
                    // No new transaction is opened after the last attempt, because the loop is
                    // about to end.
                    if (Cnt < 3)
                        transaction = sqConnection.BeginTransaction(LineId >= 0 ? IsolationLevel.ReadCommitted : IsolationLevel.ReadUncommitted);
                }
                catch (Exception ex)
                {
                    LogCatch(ex, "ReadOrders");
                    // A non-SQL error forces the loop to end: Cnt++ < 3 then tests 4, fails, and
                    // the empty list below is returned.
                    Cnt = 4;
                }
            } while (Cnt++ < 3);
            return new List<Common.OrderClass>();
        }

        /// <summary>
        /// Reads every product for 0 or below, or the one with that ID, mapping columns by
        /// upper-cased name as ReadOrders does; a failure in one column is logged and skipped. It
        /// runs without a transaction or retry, and an exception from the query itself goes to the
        /// caller's catch.
        /// </summary>
        private List<Common.ProductionClass> ReadProduction(SqlConnection sqConnection, int ProductionId)
        {
            SqlCommand sqCommand = new SqlCommand(ProductionId <= 0 ? string.Format("SELECT * FROM sProduction ") :
                                                                      string.Format("SELECT * FROM sProduction where ID={0} ", ProductionId), sqConnection);
            List<Common.ProductionClass> lProducts = new List<Common.ProductionClass>();
            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
            {
                int count = sqRead.FieldCount;
                while (sqRead.Read())
                {
                    Common.ProductionClass prod = new Common.ProductionClass(0);
                    for (int i = 0; i < count; i++)
                    {
                        string valueType = sqRead.GetDataTypeName(i).ToUpper();
                        object value = sqRead.GetValue(i);
                        string valueName = sqRead.GetName(i).ToUpper();
                        try
                        {
                            switch (valueName)
                            {
                                case "ID":
                                    prod.ID = GetInt(value);
                                    break;
                                case "SHILDNUM":
                                    prod.ShildID = GetInt(value);
                                    break;
                                case "ISUSE":
                                    prod.isUse = GetInt(value);
                                    break;
                                case "PRODNAME":
                                    prod.Name = ((string)value);
                                    break;
                                case "CAPTION":
                                    prod.Caption = ((string)value);
                                    break;
                                case "COMPOUND":
                                    prod.Compound = ((string)value);
                                    break;
                                case "COMMENT":
                                    prod.Comment = ((string)value);
                                    break;
                                case "PRICE":
                                    prod.Price = GetInt(value);
                                    break;
                                case "TARE":
                                    prod.Tare = GetInt(value);
                                    break;
                                case "BOXTARE":
                                    prod.BoxTare = GetInt(value);
                                    break;
                                case "PLU":
                                    prod.PLU = GetInt(value);
                                    break;
                                // DAYSOFOUT fills StorLife, and CAMERAPOSITION further down fills
                                // ParametrGroup; in these two cases the property names differ from
                                // the column names.
                                case "DAYSOFOUT":
                                    prod.StorLife = GetInt(value);
                                    break;
                                case "PREF":
                                    prod.Prefix = GetInt(value);
                                    break;
                                case "GTIN":
                                    prod.GTIN = ((string)value);
                                    break;
                                case "GTIN_2":
                                    prod.GTIN_2 = ((string)value);
                                    break;
                                case "NAMEFORSHILD":
                                    prod.NameForShild = ((string)value);
                                    break;
                                case "SERTDATE":
                                    prod.SertDate = ((string)value);
                                    break;
                                case "SERTNAME":
                                    prod.SerName = ((string)value);
                                    break;
                                case "SERTNUM":
                                    prod.SertNum = ((string)value);
                                    break;
                                case "TNVD":
                                    prod.Tnvd = ((string)value);
                                    break;
                                case "VSD":
                                    prod.VSD = ((string)value);
                                    break;
                                case "CODE1C":
                                    prod.Code1C = ((string)value);
                                    break;
                                case "ISUSEQS":
                                    prod.isUseQS = GetInt(value);
                                    break;
                                case "ISUSEUUID":
                                    prod.isUseUuid = GetInt(value);
                                    break;
                                case "SHILDRESUMEID":
                                    prod.ShildResumeID = GetInt(value);
                                    break;
                                case "SHILDPALLETID":
                                    prod.ShildPalletID = GetInt(value);
                                    break;
                                case "WINMAX":
                                    prod.WinMax = GetInt(value);
                                    break;
                                case "WINMIN":
                                    prod.WinMin = GetInt(value);
                                    break;
                                case "FIELD1":
                                    prod.Field1 = ((string)value);
                                    break;
                                case "FIELD2":
                                    prod.Field2 = ((string)value);
                                    break;
                                case "FIELD3":
                                    prod.Field3 = ((string)value);
                                    break;
                                case "FIELD4":
                                    prod.Field4 = ((string)value);
                                    break;
                                case "FIELD5":
                                    prod.Field5 = ((string)value);
                                    break;
                                case "FIELD6":
                                    prod.Field6 = ((string)value);
                                    break;
                                case "FIELD7":
                                    prod.Field7 = (string)value;
                                    break;
                                case "FIELD8":
                                    prod.Field8 = (string)value;
                                    break;
                                case "FIELD9":
                                    prod.Field9 = (string)value;
                                    break;
                                case "FIELD10":
                                    prod.Field10 = ((string)value);
                                    break;
                                case "FIELD11":
                                    prod.Field11 = ((string)value);
                                    break;
                                case "FIELD12":
                                    prod.Field12 = ((string)value);
                                    break;
                                case "FIELD13":
                                    prod.Field13 = ((string)value);
                                    break;
                                case "FIELD14":
                                    prod.Field14 = ((string)value);
                                    break;
                                case "FIELD15":
                                    prod.Field15 = (string)value;
                                    break;
                                case "LINEID":
                                    prod.LineId = GetInt(value);
                                    break;
                                case "FIXWEIGHT":
                                    prod.FixWeight = GetInt(value);
                                    break;
                                case "FIXBOXWEIGHT":
                                    prod.FixBoxWeight = GetInt(value);
                                    break;
                                case "ISSTATICMEASURE":
                                    prod.isStaticWeigth = GetInt(value);
                                    break;
                                case "INN":
                                    prod.INN = ((string)value);
                                    break;
                                case "GSP":
                                    prod.GSP = ((string)value);
                                    break;
                                case "ISNOTCHECKBARCODE":
                                    prod.isNotCheckBarCode = GetInt(value);
                                    break;
                                case "CAMERAPOSITION":
                                    prod.ParametrGroup = GetInt(value);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogCatch(ex, "ReadProduction: field = " + valueName);
                        }
                    }
                    lProducts.Add(prod);
                }
            }
            return lProducts;
        }

        #endregion

        #region CRIPTO & SCANNER
        /// <summary>
        /// Returns the DMatrix rows recorded for one code id, excluding rows marked isError and
        /// choosing deleted or live rows by isDeleted. Columns are read by position with direct int
        /// casts, so a NULL in any of them makes the whole call log and return null rather than
        /// skip that row.
        /// </summary>
        public List<Common.Results> GetInfoFromGS(int CriptoID, bool isDeleted)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetInfoFromGS");
                        return null;
                    }

                    string query = string.Format("select  id,Prod,OrderID,Weight, LineID,Box,BoxNum, Pallett,PallettNum, DateWork, CodeDate"
                                                    + " FROM DMatrix where Cripto={0} and isError=0 and isDeleted={1}", CriptoID, isDeleted ? 1 : 0);

                    List<Common.Results> results = new List<Common.Results>();
                    int Cnt = 0;
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection))
                    {
                        using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                        {
                            if (!sqRead.HasRows && CriptoID > 0)
                            {
                                return new List<Common.Results>();
                            }
                            while (sqRead.Read())
                            {
                                Common.Results result = new Common.Results();
                                // Positions follow the SELECT list above: 0 id, 1 Prod, 2 OrderID,
                                // 3 Weight, 4 LineID, 5 Box, 6 BoxNum, 7 Pallett, 8 PallettNum, 9
                                // DateWork, 10 CodeDate. Reordering that list means renumbering
                                // these reads.
                                result.ID = (int)sqRead.GetValue(0);
                                result.ProdId = (int)sqRead.GetValue(1);
                                result.OrderId = (int)sqRead.GetValue(2);
                                result.Weigth = (int)sqRead.GetValue(3);
                                result.LineId = (int)sqRead.GetValue(4);
                                result.BoxID = (int)sqRead.GetValue(5);
                                result.BoxNum = (int)sqRead.GetValue(6);
                                result.PallettID = (int)sqRead.GetValue(7);
                                result.PallettNum = (int)sqRead.GetValue(8);
                                // DateWork is stored as text. It must match one of these five
                                // day-first layouts exactly, for example 24.12.2021 or 24-12-2021
                                // 13:05:00; otherwise ParseExact throws and the call returns null.
                                string d = (string)sqRead.GetValue(9);
                                string[] formats = { "dd-MM-yyyy", "dd/MM/yyyy", "dd.MM.yyyy", "dd-MM-yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss" };
                                result.rDate = DateTime.ParseExact(d, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                result.createDate = (DateTime)sqRead.GetValue(10);
                                result.CriptoId = CriptoID;
                                Cnt++;
                                results.Add(result);
                            }
                        }
                    }
                    return results;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetInfoFromGS");
                return null;
            }
        }


        /// <summary>
        /// Метод вернет коды криптопровайдера без разбора на коммисионные
        /// GS1_Content не инициализируется и не парсится
        /// </summary>
        /// <param name="sProd"></param>
        /// <param name="CNT"></param>
        /// <returns></returns>
        public List<Common.GS1_Content> GetCriptoCodes(Common.ProductionOrderInfo sProd, int CNT)
        {
            // StepCount records how far the call got, so the log shows whether it failed while
            // creating or opening the connection (1) or inside the reservation (2).
            int StepCount = 0;
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    StepCount = 1;
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "GetCroptoCodes");
                        return null;
                    }

                    StepCount = 2;
                    // The inner method's bool is ignored; the out list decides. An empty list (no
                    // free codes, or missing order or product) is returned as is, and null comes
                    // back only when a reservation step failed or the open failed.
                    GetCriptoCodes(sqConnection, sProd, CNT, out List<Common.GS1_Content> lResult);

                    StepCount = 3;

                    if (lResult != null)
                    {
                        return lResult;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCroptoCodes" + StepCount);
            }
            return null;
        }

        /// <summary>
        /// Gives back codes the stack still holds but never checked. Codes already marked isCheck
        /// in the database stay used even if they appear in the list. Returns the number of rows
        /// freed, 0 when there was nothing to release, or -1 for a missing stack, a failed open or
        /// a database error.
        /// </summary>
        public int ReleaseCriptoCodes(Common.ProductionOrderInfo sProd)
        {
            if (sProd.mCriptoStack == null)
            {
                return -1;
            }
            try
            {
                List<int> ids = sProd.mCriptoStack.GetNotChecketIDs(false);
                if (ids.Count > 0)
                {
                    using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                    {
                        sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (sqConnection.State != ConnectionState.Open)
                        {
                            LogCatch("Ошибка подключения: " + sqConnection.DataSource, "ReleaseCriptoCodes");
                            return -1;
                        }
                        // The ids are joined as text: [4, 9] gives "4,9," and TrimEnd removes the
                        // final comma, producing id in (4,9).
                        string idlist = "";
                        for (int i = 0; i < ids.Count; i++)
                        {
                            idlist += string.Format("{0},", ids[i]);
                        }
                        string query;
                        query = string.Format("update sCripto set isUsed = 0 where isCheck= 0 and id in ({0})", idlist.TrimEnd(','));
                        return SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "", out int iResult) ? iResult : -1;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReleaseCriptoCodes");
                return -1;
            }
        }

        /// <summary>
        /// Looks up one code by id and returns it in a list: empty when the id is unknown, null
        /// when the open or the read fails.
        /// </summary>
        public List<Common.GS1_Content> GetCroptoCodes(int CriptoId)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetCroptoCodes");
                        return null;
                    }

                    List<Common.GS1_Content> lResult = GetCriptoCodes(sqConnection, CriptoId);

                    if (lResult != null)
                    {
                        return lResult;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCroptoCodes id");
            }
            return null;
        }

        /// <summary>
        /// Reads the stored code parts for that id. Each result is flagged as coming from the code
        /// table, with isCheck and isUsed cleared on the client object. uuid is cast directly, so a
        /// NULL uuid makes the read fail and return null.
        /// </summary>
        private List<Common.GS1_Content> GetCriptoCodes(SqlConnection sqConnection, int CriptoId)
        {
            List<Common.GS1_Content> lResult = new List<Common.GS1_Content>();
            try
            {
                string query = string.Format("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, uuid " +
                    " from sCripto where ID ={0}", CriptoId);

                SqlCommand sqCommand = new SqlCommand(query, sqConnection);
                using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                {
                    if (sqRead.HasRows)
                    {
                        while (sqRead.Read())
                        {
                            Common.GS1_Content gS1 = new Common.GS1_Content();
                            gS1.CriptoEn = true;
                            gS1.CriptoID = sqRead.GetInt32(0);
                            gS1.s01_GTIN = sqRead.GetString(1);
                            gS1.s21_SN = sqRead.GetString(2);
                            gS1.s91_CriptoKey = sqRead.GetString(3);
                            gS1.s92_CriptoTail = sqRead.GetString(4);
                            gS1.s93_CriptoCode = sqRead.GetString(5);
                            gS1.s99_uuid = (int)(sqRead.GetValue(6));
                            gS1.isCheck = gS1.isUsed = 0;
                            lResult.Add(gS1);
                        }
                    }
                }
                return lResult;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCroptoCode");
            }
            return null;
        }

        /// <summary>
        /// Reserves up to CNT free codes for the product's GTIN and the order in three database
        /// steps and returns them. First the ids are selected and stamped with the marker LineID +
        /// 2, but only where isUsed is still 0, so a row another line claimed in between keeps that
        /// line's marker. Then every row carrying this line's marker is read, with up to four
        /// attempts. Last, the marker is turned into 1, which hands the codes out. With LineID 3
        /// the marker is 5; if 10 ids were found but one was claimed meanwhile, 9 rows carry 5 and
        /// 9 codes are returned.
        /// </summary>
        private bool GetCriptoCodes(SqlConnection sqConnection, Common.ProductionOrderInfo sProd, int CNT, out List<Common.GS1_Content> lResult)
        {
            if (sProd == null || sProd.production == null || sProd.order == null)
            {
                lResult = new List<Common.GS1_Content>();
                return false;
            }
            int iCr = criptocount_glob++;
            bool isLog = false;
            bool isDone = false;
            List<Common.GS1_Content> lGscStack = new List<Common.GS1_Content>();
            int Cnt = 0;
            int StepCount = 0;
            try
            {
                // Получем список Id и сразу резервируем:
                string query = string.Format("SELECT TOP ({1}) id  from sCripto where GTIN like @gtin and isUsed=0 and isCheck=0 and isSend=0 and isEnable=1" +
                        " and (OrderID={3} or OrderID=0) order by id",
                        mParam.LineID + 2, CNT, sProd.production.GTIN, sProd.order.ID);
                // GTIN is passed as @gtin and compared with LIKE, so % or _ inside a GTIN would
                // act as wildcards; a null GTIN is sent as an empty string. Codes with OrderID 0
                // qualify for any order, alongside those tied to this order.
                List<Sql_Pars> gtinPars = new List<Sql_Pars> { new Sql_Pars("@gtin", sProd.production.GTIN ?? "") };
                if (!SQL_GetSingleIntTransaction(sqConnection, gtinPars, query, IsolationLevel.ReadUncommitted, "GetCriptoCodes (4)", out List<int> ids))
                {
                    lResult = null;
                    return false;
                }
                // Finding no free codes is not an error here: the caller gets an empty list with
                // false, unlike the null returned when a query fails.
                if (ids == null || ids.Count <= 0)
                {
                    lResult = new List<Common.GS1_Content>();
                    return false;
                }
                // The selected ids are joined into a comma list, for example 101,102,103, for the
                // IN clause of the stamp below.
                string idlist = "";
                foreach (int i in ids)
                {
                    idlist += i.ToString() + ",";
                }
                idlist = idlist.TrimEnd(',');
                // The isUsed = 0 guard makes the stamp conditional: between the select and this
                // update another caller may have claimed some ids, and those rows are left alone.
                // The affected-row count in ii is not checked; the read below decides what this
                // call owns.
                query = string.Format("update sCripto set isUsed = {0} where isUsed = 0 and id in (  {1})",
                    mParam.LineID + 2, idlist);
                SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetCriptoCodes (4)", out int ii);

                // Берем наши id
                Cnt = 0;
                isDone = false;
                do
                {
                    // Read uncommitted lets the read see the stamps without waiting for other
                    // lines' open transactions. Since the filter is this line's own marker, rows
                    // stamped by other lines do not enter the result.
                    SqlTransaction transaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    try
                    {
                        // Cleared at the start of every attempt, so a retry after a partial read
                        // does not return duplicate codes.
                        lGscStack.Clear();
                        // The read goes by marker, not by the id list, so rows left marked by an
                        // earlier call on this line that stopped before the final update are
                        // picked up again here.
                        query = string.Format("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93 " +
                            " from sCripto where isUsed ={0}", mParam.LineID + 2);

                        using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                        {
                            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                            {
                                if (sqRead != null && sqRead.HasRows)
                                {
                                    while (sqRead.Read())
                                    {
                                        Common.GS1_Content gS1 = new Common.GS1_Content();
                                        gS1.CriptoEn = true;
                                        gS1.CriptoID = sqRead.GetInt32(0);
                                        gS1.s01_GTIN = sqRead.GetString(1);
                                        gS1.s21_SN = sqRead.GetString(2);
                                        gS1.s91_CriptoKey = sqRead.GetString(3);
                                        gS1.s92_CriptoTail = sqRead.GetString(4);
                                        gS1.s93_CriptoCode = sqRead.GetString(5);
                                        gS1.isCheck = gS1.isUsed = 0;
                                        lGscStack.Add(gS1);
                                    }
                                }
                            }
                        }
                        StepCount = 2;
                        transaction.Commit();
                        if (isLog)
                        {
                            LogCatch(string.Format("{0}  ;count =  {1}; Cnt = {2} ", "Release  GetCroptoCodes (3) OK ", StepCount, iCr), "GetCroptoCodes (3)");
                        }
                        isDone = true;
                    }
                    catch (SqlException ex2)
                    {
                        // On a SQL error the attempt is rolled back and repeated after 20 ms.
                        // lResult is assigned here only because it is an out parameter; it is
                        // overwritten on success.
                        transaction.Rollback();
                        LogCatch(ex2, string.Format("GetCriptoCodes (3) Step RollBack = {0}, Cnt = {1}", StepCount, iCr));
                        isLog = true;
                        lResult = null;
                        Thread.Sleep(20);
                    }
                    catch (Exception ex)
                    {
                        LogCatch(ex, "GetCriptoCodes (3) Error Step = " + StepCount.ToString() + $", Cnt = {iCr}");
                        isLog = true;
                        lResult = null;
                        transaction.Rollback();
                        return false;
                    }
                } while (Cnt++ < 3 && !isDone);

                // After four failed reads, the stamped rows keep LineID + 2 and the caller gets
                // null.
                if (!isDone)
                {
                    lResult = null;
                    return false;
                }

                // The reserved rows are marked 1 only after a successful read. If this update
                // fails, the call returns null and the rows keep the marker, so the next call on
                // this line reads them again.
                query = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                if (!SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetCriptoCodes (4)", out ii))
                {
                    lResult = null;
                    return false;
                }

                StepCount = 3;


                lResult = lGscStack;
                return true;
            }
            catch (Exception ex)
            {
                LogCatch(ex, $"GetCriptoCodes_2 Error Step = {StepCount}" + $", Cnt = {iCr}");
                isLog = true;
                lResult = null;
                return false;
            }

        } // 1 Попытка получить Коды из локального хранилища (Из Базы данных Локальной)

        /// <summary>
        /// Метод вернет коды из номерного ролика без разбама на коммисионные.
        /// GS1_Content не инициализируется и не парсится !  
        /// </summary>
        /// <param name="sProd"></param>
        /// <param name="CNT"></param>
        /// <returns></returns>
        public List<Common.GS1_Content> GetUuidCodes(Common.ProductionOrderInfo sProd, int CNT)
        {
            // Tries up to four times, each with a new connection, and returns the first non-null
            // list; an empty list counts as a result. A connection that does not open ends the
            // call at once with null instead of retrying.
            int Cnt = 0;
            int StepCount = 0;
            try
            {
                do
                {
                    using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                    {
                        sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (sqConnection.State != ConnectionState.Open)
                        {
                            LogCatch("Ошибка подключения: " + sqConnection.DataSource, "GetUuidCodes");
                            return null;
                        }

                        List<Common.GS1_Content> lResult = GetUuidCodes(sqConnection, sProd, CNT, ref StepCount);

                        if (lResult != null)
                        {
                            return lResult;
                        }
                    }
                } while (Cnt++ < 3);
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetUuidCodes");
            }
            return null;
        }

        /// <summary>
        /// Generates sequentially numbered codes (uuid) for this line and order instead of taking
        /// them from a pool. It reads the highest uuid used so far and the number of free rows, and
        /// inserts enough new rows to bring the free count up to CNT. It then stamps every free row
        /// with LineID + 2, reads the stamped rows, marks them 1, and stores the last uuid read in
        /// sOrders.LastUuid. Missing order or product data gives an empty list; a failed step gives
        /// null, which makes the public wrapper try again.
        /// </summary>
        private List<Common.GS1_Content> GetUuidCodes(SqlConnection sqConnection, Common.ProductionOrderInfo sProd, int CNT, ref int StepCount)
        {
            List<Common.GS1_Content> lResult = new List<Common.GS1_Content>();
            if (sProd == null || sProd.order == null || sProd.production == null)
            {
                return lResult;
            }
            try
            {
                //Уточняем последнюю запись
                string query = String.Format("select  isnull(max(uuid),0) from sCripto where LineId = {1} and OrderId = {0}  ", sProd.order.ID, mParam.LineID);
                // isnull turns an order with no rows on this line into 0, so the first generated
                // uuid is 1.
                if (!SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetUuidCodes", out int iLastUID))
                {
                    return null;
                }
                //Существующие записи
                query = String.Format("select isnull(count(id),0) from sCripto where OrderId = {0} and LineId = {1} and isUsed=0 ",
                                        sProd.order.ID, mParam.LineID);
                // Counts only free rows (isUsed 0) of this line and order, the ones this call
                // claims below.
                if (!SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (1)", out int iCur))
                {
                    return null;
                }
                //Дополняем записи
                string vList = "";
                // With the highest uuid at 40, 2 free rows and CNT 5, three rows are added with
                // uuid 41, 42 and 43. When free rows already reach CNT, for example 7 free with
                // CNT 5, nothing is inserted and all 7 are reserved below, so the result can be
                // longer than CNT.
                for (int i = 0; i < CNT - iCur; i++)
                {
                    // New rows are inserted already carrying the marker LineID + 2, so they are
                    // never visible as free to another caller. Every row shares the one @gtin
                    // parameter, Plu receives the product id, and isEnable is 1.
                    vList += (string.Format(",({0},@gtin,{2},{3},{4}, {5}, 1)",
                            sProd.production.ID, sProd.production.GTIN, mParam.LineID, sProd.order.ID, mParam.LineID + 2, ++iLastUID));
                }
                if (vList != "")
                {
                    query = string.Format("insert into sCripto (Plu, GTIN,LineId, OrderId, isUsed, uuid, isEnable) values {0}", vList.Trim(' ', ','));
                    List<Sql_Pars> gtinPars = new List<Sql_Pars> { new Sql_Pars("@gtin", sProd.production.GTIN ?? "") };
                    // The insert's outcome is not checked; the marker read below returns whatever
                    // rows actually exist.
                    SQL_ExecTransaction(sqConnection, gtinPars, query, IsolationLevel.ReadUncommitted, "GetUuidCodes(2)", out int iInserted);
                }
                StepCount = 1;
                // Резервируем генерированные коды
                query = string.Format("update sCripto set isUsed={0} where isUsed =0 and LineId = {1} and OrderId = {2}", mParam.LineID + 2, mParam.LineID, sProd.order.ID);
                if (!SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (3)", out int iResult))
                {
                    return null;
                }

                // Берем наши id
                int Cnt = 0;
                bool isDone = false;
                // Starts at 1, so an empty read stores 1; otherwise it ends as the uuid of the
                // last row the reader returned.
                int LastUuid = 1;
                do
                {
                    SqlTransaction transaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    try
                    {
                        lResult.Clear();
                        query = string.Format("select id, GTIN, uuid  from sCripto where isUsed ={0}", mParam.LineID + 2);
                        using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                        {
                            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                            {
                                if (sqRead.HasRows)
                                {
                                    while (sqRead.Read())
                                    {
                                        Common.GS1_Content gS1 = new Common.GS1_Content();
                                        gS1.CriptoEn = true;
                                        // GetIntFromDB turns NULL or a non-int value into 0 here,
                                        // where the pool reader uses GetInt32 and would throw.
                                        gS1.CriptoID = GetIntFromDB(sqRead, 0);
                                        gS1.s01_GTIN = (string)sqRead.GetValue(1);
                                        LastUuid = gS1.s99_uuid = GetIntFromDB(sqRead, 2);
                                        gS1.isCheck = gS1.isUsed = 0;
                                        lResult.Add(gS1);
                                    }
                                }
                            }
                        }
                        transaction.Commit();

                        StepCount = 3;
                        isDone = true;
                    }
                    catch (SqlException ex2)
                    {
                        //Запись неудачная пробуем еще раз
                        LogCatch(ex2, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetUuidCodes (5)", StepCount));
                        transaction.Rollback();
                        Thread.Sleep(20);
                    }
                    catch (Exception ex)
                    {
                        LogCatch(ex, string.Format("SQL_ExecTransaction:{0}:{1}", "GetUuidCodes (6)", query));
                        return null;
                    }
                } while (Cnt++ < 3 && !isDone);

                if (!isDone)
                {
                    return null;
                }

                // As in the pool reservation, the marker becomes 1 only after a successful read;
                // on failure the call returns null with the rows still stamped.
                query = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                if (!SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (3)", out iResult))
                {
                    LogCatch("Error GetUuidCodes (3)", string.Format("SQL_ExecTransaction:{0}:{1}", "GetUuidCodes (6)", query));
                    return null;
                }
                //Записываем последний Uuid в Заказ
                query = string.Format("update sOrders set LastUuid = {1} where id = {0}", sProd.order.ID, LastUuid);
                // Storing LastUuid in the order is not checked; the codes are returned whatever
                // the update did.
                SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (4)", out iResult);
                return lResult;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetUuidCodes_2");
            }
            return null;
        }

        #endregion
        #region Этикетка
        //========================ShildClass=====================================================
        public List<Common.ShildClass> ReadShilds(int ShildID)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "ReadShilds");
                        return null;
                    }
                    return ReadShilds(sqConnection, ShildID);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadShilds");
                return null;
            }
        }

        /// <summary>
        /// Reads all labels for an id of 0 or below, or the one label with that id, then loads each
        /// label's fields. The field lookups start only after the label reader is disposed, so at
        /// most one reader is open on the connection at a time.
        /// </summary>
        private List<Common.ShildClass> ReadShilds(SqlConnection sqConnection, int ShildID)
        {
            SqlCommand sqCommand = new SqlCommand(ShildID <= 0 ? string.Format("SELECT * FROM sShilds") :
                                                                          string.Format("SELECT * FROM sShilds where ID={0}", ShildID), sqConnection);

            List<Common.ShildClass> lShild = new List<Common.ShildClass>();

            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
            {
                int count = sqRead.FieldCount;
                while (sqRead.Read())
                {
                    Common.ShildClass shild = new Common.ShildClass();
                    for (int i = 0; i < count; i++)
                    {
                        string valueType = sqRead.GetDataTypeName(i).ToUpper();
                        object value = sqRead.GetValue(i);
                        string valueName = sqRead.GetName(i).ToUpper();
                        try
                        {
                            switch (valueName)
                            {
                                case "ID":
                                    shild.id = GetInt(value);
                                    break;
                                case "ISUSE":
                                    shild.isUse = GetInt(value);
                                    break;
                                case "SHILDNAME":
                                    shild.shildName = ((string)value);
                                    break;
                                case "SIZEXMM":
                                    shild.shildWidth = GetInt(value);
                                    break;
                                case "SIZEYMM":
                                    shild.shildHeight = GetInt(value);
                                    break;
                                case "GAP":
                                    shild.shildGap = GetInt(value);
                                    break;
                                case "PRINTERID":
                                    shild.PrinterID = GetInt(value);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogCatch(ex, "ReadShilds: field = " + valueName);
                        }
                    }
                    lShild.Add(shild);
                }
            }

            for (int i = 0; i < lShild.Count; i++)
            {
                lShild[i].Fields = ReadFields(sqConnection, lShild[i].id);
            }

            return lShild;
        }

        /// <summary>
        /// Reads a label's fields in id order, or every field when ShildID is 0 or below. It then
        /// loads image data for image fields whose Addin holds a positive sImage id, again only
        /// after the field reader is closed.
        /// </summary>
        private List<Common.FieldClass> ReadFields(SqlConnection sqConnection, int ShildID)
        {
            SqlCommand sqCommand = new SqlCommand(ShildID <= 0 ? string.Format("SELECT * FROM sFields  order by id") :
                                                                          string.Format("SELECT * FROM sFields where ShildNum = {0}  order by id", ShildID), sqConnection);

            List<Common.FieldClass> lFields = new List<Common.FieldClass>();

            using (SqlDataReader sqRead = sqCommand.ExecuteReader())
            {
                int count = sqRead.FieldCount;
                while (sqRead.Read())
                {
                    Common.FieldClass field = new Common.FieldClass();
                    for (int i = 0; i < count; i++)
                    {
                        string valueType = sqRead.GetDataTypeName(i).ToUpper();
                        object value = sqRead.GetValue(i);
                        string valueName = sqRead.GetName(i).ToUpper();
                        try
                        {
                            switch (valueName)
                            {
                                case "ID":
                                    field.id = GetInt(value);
                                    break;
                                case "SHILDNUM":
                                    field.ShildID = GetInt(value);
                                    break;
                                case "ISUSE":
                                    field.isUse = GetInt(value);
                                    break;
                                case "TYPE":
                                    // TYPE is cast to the FieldTypes enum without a range check,
                                    // so an unknown number yields an undefined enum value rather
                                    // than an error.
                                    field.fType = (Common.FieldTypes)GetInt(value);
                                    break;
                                case "ADDIN":
                                    field.Addin = GetInt(value);
                                    break;
                                case "FIELDNAME":
                                    field.Name = ((string)value);
                                    break;
                                case "X":
                                    field.Xmm = GetInt(value);
                                    break;
                                case "Y":
                                    field.Ymm = GetInt(value);
                                    break;
                                case "W":
                                    field.Wmm = GetInt(value);
                                    break;
                                case "H":
                                    field.Hmm = GetInt(value);
                                    break;
                                case "ANGLE":
                                    field.Angle = GetInt(value);
                                    break;
                                case "SFORMAT":
                                    field.sFormat = ((string)value);
                                    break;
                                case "SFONTSIZE":
                                    field.FontSize = GetInt(value);
                                    break;
                                case "SFONTNAME":
                                    field.FontName = ((string)value);
                                    break;
                                case "CONTENT":
                                    field.Content = ((string)value);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogCatch(ex, "ReadFields: field = " + valueName);
                        }
                    }
                    lFields.Add(field);
                }
            }
            for (int i = 0; i < lFields.Count; i++)
            {
                if (lFields[i].fType == Common.FieldTypes.Image && lFields[i].Addin > 0)
                {
                    // out writes straight into the field's image member. A missing image leaves
                    // imageName as "" and image as null.
                    lFields[i].imageName = ReadImage(sqConnection, lFields[i].Addin, out lFields[i].image);
                }
            }
            return lFields;
        }

        /// <summary>
        /// Fetches the image's file name and then its bytes, in two separate queries. The name is
        /// returned only together with the data; "" with null bytes means the id was missing or a
        /// read failed. The blob is copied in chunks by GetBytes.
        /// </summary>
        private string ReadImage(SqlConnection sqConnection, int dbIndex, out byte[] b_image)
        {
            string query;
            string imageFile = "";
            b_image = null;
            query = string.Format("select fileName from sImage where id = {0}", dbIndex);

            try
            {
                using (SqlDataReader sqRead = new SqlCommand(query, sqConnection).ExecuteReader())
                {
                    if (sqRead.Read())
                    {
                        imageFile = sqRead.GetString(0);
                    }
                    else
                    {
                        return "";
                    }
                }

                query = string.Format("select imgData from sImage where id = {0}", dbIndex);
                using (SqlDataReader sqRead = new SqlCommand(query, sqConnection).ExecuteReader())
                {
                    if (sqRead.Read())
                    {
                        b_image = GetBytes(sqRead, 0);
                        return imageFile;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadImage");
                return "";
            }
        }

        //========================GFonts=====================================================
        public List<Common.GFonts> ReadGFonts()
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.DataSource, "ReadGFonts");
                        return null;
                    }
                    return ReadGFonts(sqConnection);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadGFonts");
                return null;
            }
        }

        /// <summary>
        /// Reads every font row and derives FontName as the upper-cased file name without
        /// extension: "Arial Bold.ttf" becomes "ARIAL BOLD". Errors in single columns are swallowed
        /// without a log line, leaving that property at its default. Typefaces are built from the
        /// stored bytes after all rows are read.
        /// </summary>
        private List<Common.GFonts> ReadGFonts(SqlConnection sqConnection)
        {
            try
            {
                SqlCommand sqCommand = new SqlCommand(string.Format("SELECT * FROM sGFonts"), sqConnection);

                List<Common.GFonts> lGFonts = new List<Common.GFonts>();

                using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                {
                    int count = sqRead.FieldCount;
                    while (sqRead.Read())
                    {
                        Common.GFonts field = new Common.GFonts();
                        for (int i = 0; i < count; i++)
                        {
                            string valueType = sqRead.GetDataTypeName(i).ToUpper();
                            object value = sqRead.GetValue(i);
                            string valueName = sqRead.GetName(i).ToUpper();
                            try
                            {
                                switch (valueName)
                                {
                                    case "ID":
                                        field.id = GetInt(value);
                                        break;
                                    case "FILENAME":
                                        field.FileName = ((string)value);
                                        field.FontName = Path.GetFileNameWithoutExtension(field.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        field.TscName = ((string)value);
                                        break;
                                    case "GODEX_NAME":
                                        field.GodexName = ((string)value);
                                        break;
                                    case "ISUSER":
                                        field.isUser = GetInt(value);
                                        break;
                                    case "FONTDATA":
                                        // The font bytes are copied in chunks from column i while
                                        // the reader is still on this row.
                                        field.fontData = GetBytes(sqRead, i);
                                        break;
                                }
                            }
                            catch { }
                        }
                        lGFonts.Add(field);
                    }
                }

                for (int i = 0; i < lGFonts.Count; i++)
                {
                    // Building a typeface needs the font bytes, so it runs only after every row
                    // has been read and the reader is closed.
                    lGFonts[i].skTypeface = Common.GFonts.FillTypeFace(lGFonts[i]);
                }

                return lGFonts;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadGFonts");
                return null;
            }
        }
        #endregion

        #region Write Results
        /// <summary>
        /// Записывает кода из резолт в БД
        /// </summary>
        /// <param name="mParam"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public int WriteResultProcess(Common.MainParameters mParam, List<Common.Results> results)
        {
            // Return codes: 1 written, -7 nothing to write, -1 connection not open, -2 exception
            // while opening, -4 the transaction failed or one of its statements matched no rows,
            // -3 any other exception.
            int StepCount = 0;
            string query = "";
            int iCnt = countprocess_glob++;
            if ((results == null) || (results.Count == 0))
            {
                return -7;
            }

            using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
            {
                try
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "WriteResultProcess");
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    LogCatch(ex, "WriteResultProcess Connect Error");
                    return -2;
                }
                StepCount = 1;
                try
                {
                    // Сначала создаем список основных значение и заталкиваем картирджный код в хороним
                    string bqString = "";
                    int pos = 0;
                    List<Sql_Pars> mm = new List<Sql_Pars>();
                    // Builds one multi-row INSERT. Numbers go into the text directly, while the
                    // date, index and camera code go in as @dmDate{n}, @dmIndex{n} and @dmCode{n},
                    // with n the row position, so rows never share a parameter. Box and Pallett
                    // start at 0 and are filled later by the box and pallet writers' link updates.
                    // SQL Server takes at most 2100 parameters per command, so at three per row
                    // one call can carry at most 700 results.
                    foreach (Common.Results r in results)
                    {
                        bqString += string.Format("({4},{0},{1},{5},@dmDate{12},@dmIndex{12},@dmCode{12},1,0,0, {7}, {8}, {9}, {10}, {11}, {13}),",
                            r.ProdId, r.OrderId, r.DateWork, r.GlobalIndex, mParam.LineID, 0, r.OrderId, r.Weigth, 0, r.BoxNum, r.PallettNum, r.CriptoId, pos, r.isPrinted);
                        mm.Add(new Sql_Pars(string.Format("@dmDate{0}", pos), string.Format("{0}", r.DateWork)));
                        mm.Add(new Sql_Pars(string.Format("@dmIndex{0}", pos), string.Format("{0}", r.GlobalIndex)));
                        mm.Add(new Sql_Pars(string.Format("@dmCode{0}", pos), r.CameraData));
                        pos++;
                    }
                    bqString = bqString.TrimEnd(',');

                    // The column list and the value template above must stay in the same order: 16
                    // columns and 16 values per row.
                    query = string.Format("insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted ) values {0}", bqString);

                    List<List<Sql_Pars>> lList = new List<List<Sql_Pars>>();
                    List<string> qList = new List<string>();
                    lList.Add(mm);
                    qList.Add(query);

                    string idlist = "";
                    // Only positive code ids are flagged. A result without a code (0) or with a
                    // negated id is written to DMatrix but marks nothing in sCripto.
                    foreach (Common.Results r in results)
                    {
                        if (r.CriptoId > 0)
                        {
                            idlist += r.CriptoId.ToString() + ",";
                        }
                    }
                    idlist = idlist.TrimEnd(',');
                    if (idlist != "")
                    {
                        // isCheck=1 records the code as applied. The reservation query and
                        // ReleaseCriptoCodes both exclude codes with this flag set.
                        query = string.Format("update sCripto set isCheck=1 where id in ({0})", idlist);
                        qList.Add(query);
                        // The null entry keeps lList aligned with qList; the helper binds no
                        // parameters for it.
                        lList.Add(null);
                    }

                    // The insert and the code flags commit together, so a code is not flagged
                    // without its DMatrix rows. -4 can also mean the rows were written but the
                    // flag update matched nothing.
                    if (!SQL_ExecMultiQueryTransaction(sqConnection, lList, qList, IsolationLevel.ReadUncommitted, "WriteResultProcess (1)"))
                    {
                        return -4;
                    }
                    return 1;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, $"Error WriteResultProcess_2 = {StepCount}" + $", Cnt = {iCnt}");
                    return -3;
                }
            }
        }

        /// <summary>
        /// Записывает отбракованные в БД
        /// </summary>
        /// <param name="mParam"></param>
        /// <param name="rejectings"></param>
        /// <returns></returns>
        public int WriteRejectProcess(Common.MainParameters mParam, List<Common.Rejecting> rejectings)
        {
            // Builds one multi-row insert into sReject: the work date as short-date text and
            // GlobalIndex as text go in as parameters, the rest inline. ErrorCode fills
            // RejectCode, outWeigth fills Weight, and isClosed is 0. Returns the number of rows
            // inserted, -1 when the open or the transaction fails, and -7 for an empty list.
            string query;

            int Cnt = 0;

            if ((rejectings == null) || (rejectings.Count == 0))
            {
                return -7;
            }
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "WriteRejectingInfo");
                        return -1;
                    }
                    //Паттерн: insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed) VALUES (1,1,1,'2021-12-24','17',0);
                    string vList = "";
                    List<Sql_Pars> rejectPars = new List<Sql_Pars>();
                    int pos = 0;
                    foreach (Common.Rejecting r in rejectings)
                    {
                        vList += string.Format("({0},{1},{2},@rjDate{8},{4},0,{5},@rjCode{8}, {7}),", mParam.LineID, r.ProdId, r.OrderId,
                            r.WorkDate.ToShortDateString(),
                        r.ErrorCode, r.outWeigth, r.GlobalIndex, r.isPrinted, pos);
                        // Two parameters per row keep one call within SQL Server's 2100-parameter
                        // limit for up to 1050 rows, but the 1000-row limit of a VALUES list is
                        // reached first.
                        rejectPars.Add(new Sql_Pars(string.Format("@rjDate{0}", pos), r.WorkDate.ToShortDateString()));
                        rejectPars.Add(new Sql_Pars(string.Format("@rjCode{0}", pos), string.Format("{0}", r.GlobalIndex)));
                        pos++;
                    }
                    vList = vList.TrimEnd(',');
                    query = string.Format("insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted) values {0}", vList);
                    // The affected-row count becomes the return value; a failed transaction leaves
                    // Cnt at -1.
                    SQL_ExecTransaction(sqConnection, rejectPars, query, IsolationLevel.ReadUncommitted, "WriteRejectingInfo (1)", out Cnt);

                    return Cnt;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteRejectingInfo");
            }
            return -1;
        }

        /// <summary>
        /// Boxes with an id are updated one at a time, each followed by its own link step. Boxes
        /// with id 0 are inserted in one statement and linked once. The link sets DMatrix.box for
        /// rows still at box 0 on this line whose BoxNum and OrderId match a box row: a DMatrix row
        /// with BoxNum 15 on order 7 gets the id of box 15 of order 7. Transaction results are
        /// ignored, so the method returns 0 whenever the open succeeds and nothing throws, -7 for
        /// an empty list and -1 otherwise.
        /// </summary>
        public int WriteResultBoxProcess(Common.MainParameters mParam, List<Common.ResultBox> resultBoxes)
        {
            List<string> query = new List<string>();
            int Qnt = 0;
            if ((resultBoxes == null) || (resultBoxes.Count == 0))
            {
                return -7;
            }
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "WriteResultBoxProcess");
                        return -1;
                    }
                    string vList = "";
                    foreach (Common.ResultBox r in resultBoxes)
                    {
                        if (r.ID != 0)
                        {
                            // The statement list is reused for each box; clearing it keeps the
                            // previous box's statements from running again.
                            query.Clear();
                            query.Add(string.Format(" Update  sBoxes set WeigthBox = {1} ,Quantity={2},isClosed = {3} , isPrinted = {4}, BoxDate= GetDate() where id = {0}",
                                 r.ID, r.Weigth, r.itemsCount, r.isClosed ? 1 : 0, r.isPrinted ? 1 : 0));
                            query.Add(string.Format("UPDATE DMatrix SET box = sBoxes.id " +
                                "FROM DMatrix " +
                                "JOIN SBoxes " +
                                "ON DMatrix.box =0 and DMatrix.LineId = {0} and DMatrix.boxNum = sBoxes.boxNum and sBoxes.LineId ={0} and DMatrix.OrderId=sBoxes.OrderId", mParam.LineID));

                            // The link update matches no rows when no DMatrix rows await this box,
                            // which makes the helper return false even though both statements were
                            // committed; the result is not used.
                            SQL_ExecMultiQueryTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (1)");
                        }
                        else
                        {
                            // New boxes are collected into one VALUES list: line, product, order,
                            // box number, pallet number, weight, item count, closed and printed
                            // flags, and the server time for BoxDate.
                            vList += string.Format("( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7}, {8}, getDate()),",
                            mParam.LineID, r.ProdId, r.OrderId, r.BoxNum, r.PallettNum, r.Weigth, r.itemsCount, r.isClosed ? 1 : 0, r.isPrinted ? 1 : 0);
                        }
                    }
                    vList = vList.TrimEnd(',');
                    if (vList != "")
                    {
                        query.Clear();
                        // The link runs after the insert in the same transaction, so the new box
                        // ids exist when the join looks them up.
                        query.Add(string.Format(" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate) values  {0}", vList));
                        query.Add(string.Format("UPDATE DMatrix SET box = sBoxes.id " +
                            "FROM DMatrix " +
                            "JOIN SBoxes " +
                            "ON DMatrix.box =0 and DMatrix.LineId = {0} and DMatrix.boxNum = sBoxes.boxNum and sBoxes.LineId ={0} and DMatrix.OrderId=sBoxes.OrderId", mParam.LineID));
                        SQL_ExecMultiQueryTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (2)");
                    }

                    return Qnt;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteResultBoxProcess (3)");
            }
            return -1;
        }

        /// <summary>
        /// Stores the seven code strings of each box, with null codes saved as empty text. BoxId
        /// receives the box number, and GetBoxesFromScannerData joins it back to sBoxes.BoxNum. At
        /// seven parameters per row, one call holds at most 300 boxes under the 2100-parameter
        /// limit. Returns 0 when nothing throws, -1 when the open fails or an exception occurs, and
        /// -7 for an empty list.
        /// </summary>
        public int WriteBoxCodesProcess(Common.MainParameters mParam, List<Common.BoxBarCodes> resultBoxCodes)
        {
            List<string> query = new List<string>();
            int Qnt = 0;
            if ((resultBoxCodes == null) || (resultBoxCodes.Count == 0))
            {
                return -7;
            }
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "WriteResultBoxProcess");
                        return -1;
                    }
                    string vList = "";
                    List<Sql_Pars> codePars = new List<Sql_Pars>();
                    int pos = 0;
                    foreach (Common.BoxBarCodes r in resultBoxCodes)
                    {
                        vList += string.Format("  ({0},@ean{1},@itf{1},@gs{1},@bar{1},@sscc{1},@qr{1},@c128{1}),", r.BoxNum, pos);
                        codePars.Add(new Sql_Pars(string.Format("@ean{0}", pos), r.EAN13 ?? ""));
                        codePars.Add(new Sql_Pars(string.Format("@itf{0}", pos), r.ITF14 ?? ""));
                        codePars.Add(new Sql_Pars(string.Format("@gs{0}", pos), r.GS1_128 ?? ""));
                        codePars.Add(new Sql_Pars(string.Format("@bar{0}", pos), r.GS1DataBar ?? ""));
                        codePars.Add(new Sql_Pars(string.Format("@sscc{0}", pos), r.SSCC ?? ""));
                        codePars.Add(new Sql_Pars(string.Format("@qr{0}", pos), r.QRCode ?? ""));
                        codePars.Add(new Sql_Pars(string.Format("@c128{0}", pos), r.Code_128 ?? ""));
                        pos++;
                    }
                    vList = vList.TrimEnd(',');
                    if (vList != "")
                    {
                        query.Clear();
                        query.Add(string.Format("insert into sBoxCodes   (BoxId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128) values  {0}", vList));
                        SQL_ExecMultiQueryTransaction(sqConnection, new List<List<Sql_Pars>> { codePars }, query, IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (2)");
                    }
                    return Qnt;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteBoxCodesProcess (3)");
            }
            return -1;
        }

        /// <summary>
        /// Follows the box writer's pattern for pallets: pallets with an ID are updated and linked
        /// one at a time, and new pallets are inserted together and linked once. Linking fills
        /// DMatrix.pallett and sBoxes.pallettId where they are still 0 and the pallet number, line
        /// and order match. Returns 0, -7 or -1 in the same cases as the box writer.
        /// </summary>
        public int WriteResultPallettProcess(Common.MainParameters mParam, List<Common.ResultPallett> resultPallett)
        {
            List<string> query = new List<string>();
            int Qnt = 0;
            if ((resultPallett == null) || (resultPallett.Count == 0))
            {
                return -7;
            }
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "WriteResultPallettProcess");
                        return -1;
                    }
                    string vList = "";
                    foreach (Common.ResultPallett r in resultPallett)
                    {
                        if (r.ID != 0)
                        {
                            query.Clear();
                            query.Add(string.Format(" Update  sPallett set Weight = {1} ,BoxCount={2},isClosed = {3} ,isPrinted = {4}, PallettDate= GetDate() where id = {0}",
                                 r.ID, r.Weigth, r.BoxCount, r.isClosed ? 1 : 0, r.isPrinted ? 1 : 0));
                            // For an existing pallet, the link is also restricted to that pallet's
                            // order through r.OrderId; for new pallets, the join's order equality
                            // is the only order condition.
                            query.Add(string.Format("UPDATE DMatrix SET pallett = sPallett.id " +
                                                    "FROM DMatrix " +
                                                    "JOIN sPallett " +
                                                    "ON DMatrix.pallett =0 and DMatrix.LineId = {0} and DMatrix.OrderId= {1} and DMatrix.pallettNum = sPallett.pallettNum and sPallett.LineId ={0} and DMatrix.OrderId=sPallett.OrderId"
                                                    , mParam.LineID, r.OrderId));
                            // Boxes are linked through sBoxes.pallettId, the column
                            // DeletePallettById later uses to find a pallet's boxes.
                            query.Add(string.Format("UPDATE sBoxes SET pallettId = sPallett.id " +
                                                    "FROM sBoxes " +
                                                    "JOIN sPallett " +
                                                    "ON sBoxes.pallettId =0 and sBoxes.LineId = {0} and sBoxes.OrderId= {1} and sBoxes.pallettNum = sPallett.pallettNum and sPallett.LineId ={0} and sBoxes.OrderId=sPallett.OrderId"
                                                    , mParam.LineID, r.OrderId));

                            SQL_ExecMultiQueryTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)");
                        }
                        else
                        {
                            vList += string.Format("( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7}, getDate()),",
                                mParam.LineID, r.ProdId, r.OrderId, r.PallettNum, r.Weigth, r.BoxCount, r.isClosed ? 1 : 0, r.isPrinted ? 1 : 0);
                        }
                    }
                    vList = vList.TrimEnd(',');
                    if (vList != "")
                    {
                        query.Clear();
                        query.Add(string.Format(" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate) values  {0}", vList));
                        query.Add(string.Format("UPDATE DMatrix SET pallett = sPallett.id " +
                                                "FROM DMatrix " +
                                                "JOIN sPallett " +
                                                "ON DMatrix.pallett =0 and DMatrix.LineId = {0} and DMatrix.pallettNum = sPallett.pallettNum and sPallett.LineId ={0} and DMatrix.OrderId=sPallett.OrderId"
                                                , mParam.LineID));
                        query.Add(string.Format("UPDATE sBoxes SET pallettId = sPallett.id " +
                                                                "FROM sBoxes " +
                                                                "JOIN sPallett " +
                                                                "ON sBoxes.pallettId =0 and sBoxes.LineId = {0} and sBoxes.pallettNum = sPallett.pallettNum and sPallett.LineId ={0} and sBoxes.OrderId=sPallett.OrderId"
                                                                , mParam.LineID));
                        SQL_ExecMultiQueryTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)");
                    }
                    return Qnt;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteResultPallettProcess");
            }
            return -1;
        }

        /// <summary>
        /// Overwrites the order's running totals with the given values and returns the number of
        /// rows updated, -1 on failure, or -7 for a null argument. CreateDate is set to the server
        /// time on every call, so ClearDatabase ages an order from its last update rather than from
        /// when it was created.
        /// </summary>
        public int WriteUpdateOrderProcess(Common.MainParameters mParam, Common.ResultOrderUpdate resultOrder)
        {
            string query;

            int Cnt = 0;

            if (resultOrder == null)
            {
                return -7;
            }
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "WriteUpdateOrderProcess");
                        return -1;
                    }
                    query = string.Format(" Update  sOrders set ItemsCount = {1} ,WeigthCurrent={2},BoxCount = {3} ,PallettCount = {5},  CreateDate = GetDate() where id = {0}",
                        resultOrder.Id,
                        resultOrder.ItemsTotal,
                        resultOrder.WeightTotal,
                        resultOrder.BoxTotal,
                        resultOrder.WeightBox,
                        resultOrder.PallettTotal,
                        resultOrder.WeightPallett);
                    SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "WriteUpdateOrderProcess (1)", out Cnt);

                    return Cnt;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteUpdateOrderProcess");
            }
            return -1;
        }

        #endregion

        # region Information
        /// <summary>
        /// Builds the counters a line needs to resume an order: totals from DMatrix, the current
        /// box and pallet with their contents, and reject counts by kind. There is no catch here,
        /// so an exception from the open or from this code reaches the caller. The query helpers
        /// catch their own errors and leave empty lists, which the code below turns into zeros.
        /// </summary>
        public OrderStatisticClass GetOrderStatistic(int OrderId)
        {
            using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != ConnectionState.Open)
                {
                    LogCatch(sqConnection.DataSource, "WriteRejectingInfo");
                    return null;
                }

                // Live rows only: item count, weight sum, number of distinct box and pallet
                // numbers, and the printed sum. isnull turns an order without rows into zeros.
                string query = string.Format("select  count(id), isnull(sum(weight),0), isnull(count(distinct(boxnum)),0), isnull(count(distinct(pallettnum)),0), isnull(sum(isprinted),0) from DMatrix where LineId={0} and OrderId={1} and isDeleted=0", mParam.LineID, OrderId);
                SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out List<List<int>> values);
                OrderStatisticClass orderStatistics = new OrderStatisticClass();
                // If the query failed, a zero-filled list stands in, so every counter of this step
                // reads 0.
                List<int> v = values != null && values.Count > 0 ? values[0] : new List<int>(new int[5]);
                orderStatistics.items_full_readed = v.Count > 0 ? v[0] : 0;
                orderStatistics.items_full_weight = v.Count > 1 ? v[1] : 0;
                orderStatistics.box_count = v.Count > 2 ? v[2] : 0;
                orderStatistics.pallett_count = v.Count > 3 ? v[3] : 0;
                orderStatistics.items_full_printed = v.Count > 4 ? v[4] : 0;

                // Counts every row, including deleted ones, and finds the highest box and pallet
                // numbers used. The difference to the live count becomes items_full_deleted at the
                // end.
                query = string.Format("select  count(id), isnull(max(boxnum),0), isnull(max(pallettnum),0) from DMatrix where LineId={0} and OrderId={1}", mParam.LineID, OrderId);
                SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out values);
                v = values != null && values.Count > 0 ? values[0] : new List<int>(new int[3]);
                orderStatistics.items_full_count = v.Count > 0 ? v[0] : 0;
                orderStatistics.box_num = v.Count > 1 ? v[1] : 0;
                orderStatistics.pallett_num = v.Count > 2 ? v[2] : 0;

                // A negative maximum, including -1 from a cell that did not parse, is treated as
                // 0: no box or pallet yet.
                if (orderStatistics.box_num < 0) orderStatistics.box_num = 0;
                if (orderStatistics.pallett_num < 0) orderStatistics.pallett_num = 0;

                // isPrinted receives the isClosed column of sBoxes and then of sPallett, so in
                // both steps it means closed.
                int isPrinted = 0;
                // With box_num 12: if box 12 is closed, box_num becomes 13 and the current box
                // starts empty. If it is open, box_count drops by one and box 12 continues with
                // its stored quantity and weight. If no sBoxes row exists, box_count drops by one
                // and box 12 is reused from empty. With box_num 0 no query runs, and while box_ID
                // is still 0 the box number moves to 1.
                if (orderStatistics.box_num > 0)
                {
                    // The columns are selected in this order because the code below reads
                    // positions 0 to 3: id, Quantity, WeigthBox, isClosed.
                    query = string.Format("select id, Quantity, WeigthBox, isClosed from sBoxes where LineId = {0} and OrderID = {1}  and BoxNum = {2} ", mParam.LineID, OrderId, orderStatistics.box_num);
                    SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (2)", out values);
                    v = values != null && values.Count > 0 ? values[0] : new List<int>(new int[4]);
                    orderStatistics.box_ID = v.Count > 0 ? v[0] : 0;
                    orderStatistics.box_items_count = v.Count > 1 ? v[1] : 0;
                    orderStatistics.box_items_weight = v.Count > 2 ? v[2] : 0;
                    isPrinted = v.Count > 3 ? v[3] : 0;
                    if (isPrinted == 0)
                    {
                        orderStatistics.box_count--;
                    }
                }
                if (orderStatistics.box_ID == 0 || isPrinted > 0)
                {
                    if (isPrinted > 0 || orderStatistics.box_num == 0)
                    {
                        orderStatistics.box_num++;
                    }
                    orderStatistics.box_items_count = 0;
                    orderStatistics.box_items_weight = 0;
                    orderStatistics.box_ID = 0;
                }

                // The pallet step repeats the box logic. When pallett_num is 0 the query is
                // skipped, and isPrinted keeps its value from the box step for the test below.
                if (orderStatistics.pallett_num > 0)
                {
                    query = string.Format("select id,BoxCount,Weight,isClosed from sPallett where LineId = {0} and OrderID = {1}  and PallettNum = {2}  ", mParam.LineID, OrderId, orderStatistics.pallett_num);
                    SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (3)", out values);
                    v = values != null && values.Count > 0 ? values[0] : new List<int>(new int[4]);
                    orderStatistics.pallett_ID = v.Count > 0 ? v[0] : 0;
                    orderStatistics.pallett_boxes_count = v.Count > 1 ? v[1] : 0;
                    orderStatistics.pallett_boxes_weight = v.Count > 2 ? v[2] : 0;
                    isPrinted = v.Count > 3 ? v[3] : 0;
                    if (isPrinted == 0)
                    {
                        orderStatistics.pallett_count--;
                    }
                }
                if (orderStatistics.pallett_ID == 0 || isPrinted == 1)
                {
                    if (isPrinted > 0 || orderStatistics.pallett_num == 0)
                    {
                        orderStatistics.pallett_num++;
                    }
                    orderStatistics.pallett_boxes_count = 0;
                    orderStatistics.pallett_boxes_weight = 0;
                    orderStatistics.pallett_ID = 0;
                }

                // Full rejects
                query = string.Format("select count(id),RejectCode, isnull(sum(isprinted),0)  from sReject where LineId={0} and OrderId={1} group by RejectCode", mParam.LineID, OrderId);
                SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (4)", out values);
                orderStatistics.items_full_reject = 0;
                orderStatistics.items_cameraread_reject = 0;
                int printedcameraread = 0;
                foreach (var t in values)
                {
                    if (t.Count == 3)
                    {
                        orderStatistics.items_full_reject += t[0];
                        // The stored RejectCode number is cast straight to ScaleErrors.
                        Common.ScaleErrors type = (Common.ScaleErrors)t[1];
                        if (type == Common.ScaleErrors.ErrorCameraRead)
                        {
                            orderStatistics.items_cameraread_reject += t[0];
                            printedcameraread += t[2];
                            continue;
                        }
                        if (type == Common.ScaleErrors.ErrorProdInfoEmpty || type == Common.ScaleErrors.ErrorCameraCheck)
                        {
                            orderStatistics.items_gate_reject += t[0];
                            continue;
                        }
                    }
                }
                orderStatistics.items_full_printed += printedcameraread;

                // With 120 rows in all, 115 live and 6 rejects, items_full_deleted is 5 and
                // items_full_count becomes 126. The deleted count uses items_full_count before the
                // rejects are added, so these two lines must stay in this order.
                orderStatistics.items_full_deleted = orderStatistics.items_full_count - orderStatistics.items_full_readed;
                orderStatistics.items_full_count = orderStatistics.items_full_count + orderStatistics.items_full_reject;

                return orderStatistics;
            }
        }
        #endregion

        #region Corrrection
        /// <summary>
        /// Возвращает список ID кодов криптопровайдера по Data-строке полученной со сканера<br />
        /// Если Isuse, то строка разбирается на гс1 и по серийному номеру и кодам поиск осуществляется в указанном заказе<br />
        /// Если не IsSUse, то поиск осуществляется по маске кода в указанном заказе<br />
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="isUseQS"></param>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        public List<int> GetCriptoIdFromScannerData(string Data, bool isUseQS, int OrderId)
        {
            try
            {
                List<int> ids = new List<int>();
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetCriptoIdFromScannerData");
                        return null;
                    }

                    // In the QS mode, a code matches when its Serial, GTIN and CRIPTO93 all occur
                    // somewhere in the scanned text, compared case-sensitively through the
                    // Latin1_General_CS_AS collation. Only codes already handed out (isUsed = 1)
                    // for this order or for no order are searched.
                    if (isUseQS)
                    {
                        SqlCommand Command = new SqlCommand(
                            string.Format("select id from sCripto where isUsed = 1 and (OrderId=0 or OrderId = {0})" +
                            "  and CHARINDEX(Serial,@RData COLLATE Latin1_General_CS_AS )> 0 " +
                            " and CHARINDEX(GTIN,@RData COLLATE Latin1_General_CS_AS )> 0" +
                            " and CHARINDEX(CRIPTO93, @RData COLLATE Latin1_General_CS_AS )> 0", OrderId), sqConnection);

                        // CommandTimeout is in seconds, so this scan may run up to 1000 s, far
                        // longer than the 2 s allowed for opening the connection.
                        Command.CommandTimeout = 1000;
                        SqlParameter dataTXT = new SqlParameter();

                        // GS characters (U+001D), which separate GS1 elements in scanned data, are
                        // removed before matching, so only the element text is compared.
                        dataTXT.ParameterName = "@RData"; dataTXT.Value = Data.Replace("\u001d", ""); dataTXT.DbType = DbType.String; dataTXT.Direction = ParameterDirection.Input;
                        Command.Parameters.Add(dataTXT);
                        using (SqlDataReader r = Command.ExecuteReader())
                        {
                            if (!r.HasRows)
                            {
                                return ids;
                            }
                            while (r.Read())
                            {
                                int id = GetIntFromDB(r, 0);
                                ids.Add(id);
                            }
                        }
                        return ids;
                    }

                    // Otherwise Data is used as a LIKE pattern on DMatrix.code for the order, so %
                    // and _ in it act as wildcards. The result is the Cripto column of each
                    // matching row, which can be 0 where a row carries no code.
                    SqlCommand byMask = new SqlCommand(
                        string.Format("select cripto from dmatrix where orderId = {0} and code like @RData  COLLATE Latin1_General_CS_AS ",
                            OrderId), sqConnection);

                    byMask.CommandTimeout = 1000;
                    SqlParameter dataTXTByMask = new SqlParameter();

                    dataTXTByMask.ParameterName = "@RData"; dataTXTByMask.Value = Data.Replace("\u001d", ""); dataTXTByMask.DbType = DbType.String; dataTXTByMask.Direction = ParameterDirection.Input;
                    byMask.Parameters.Add(dataTXTByMask);
                    using (SqlDataReader read = byMask.ExecuteReader())
                    {
                        // No match gives an empty list and a failure gives null, so callers can
                        // tell the two apart.
                        if (!read.HasRows)
                        {
                            return ids;
                        }
                        while (read.Read())
                        {
                            int id = GetIntFromDB(read, 0);
                            ids.Add(id);
                        }
                    }
                    return ids;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCriptoIdFromScannerData");
            }
            return null;
        }

        /// <summary>
        /// Finds boxes of an order whose stored codes match the scanned pattern in any of the seven
        /// code columns, joining sBoxCodes.BoxId to sBoxes.BoxNum. One id is returned per matching
        /// code row and box pair. As above, GS characters are removed and the text acts as a LIKE
        /// pattern.
        /// </summary>
        public List<int> GetBoxesFromScannerData(string Data, int OrderId)
        {
            try
            {
                List<int> ids = new List<int>();
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetBoxesFromScannerData");
                        return null;
                    }

                    SqlCommand byMask = new SqlCommand(
                        string.Format("select b.id from sBoxCodes c, sBoxes b where (c.EAN13 like @RData or c.ITF14 like @RData or c.GS1_128 like @RData or c.GS1_DataBar like @RData or c.SSCC like @RData  or c.QRCode like @RData or c.Code_128 like @RData) and b.BoxNum = c.BoxId and b.OrderID = {0}",
                            OrderId), sqConnection);

                    byMask.CommandTimeout = 1000;
                    SqlParameter dataTXTByMask = new SqlParameter();

                    dataTXTByMask.ParameterName = "@RData"; dataTXTByMask.Value = Data.Replace("\u001d", ""); dataTXTByMask.DbType = DbType.String; dataTXTByMask.Direction = ParameterDirection.Input;
                    byMask.Parameters.Add(dataTXTByMask);
                    using (SqlDataReader read = byMask.ExecuteReader())
                    {
                        if (!read.HasRows)
                        {
                            return ids;
                        }
                        while (read.Read())
                        {
                            int id = GetIntFromDB(read, 0);
                            ids.Add(id);
                        }
                    }
                    return ids;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxesFromScannerData");
            }
            return null;
        }

        /// <summary>
        /// Rewrites one DMatrix row's box, pallet, code and deleted state from result, then
        /// optionally releases the code; a result.ID of 0 or below is refused. The release uses the
        /// absolute code id, so a negated id such as -42 frees code 42. GS_FreeType 0 retires the
        /// code (isUsed 1, isEnable 0), so the reservation query skips it; any other value returns
        /// it to the pool (isUsed 0, isEnable 1). The statements run without a transaction, and the
        /// result reflects the last one run.
        /// </summary>
        public bool UpdateDMatrix(Common.Results result, bool isDelete, bool releaseCripto)
        {
            try
            {
                if (result.ID <= 0) return false;

                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "UpdateDMatrix");
                        return false;
                    }
                    int iResult = 0;
                    // Box, pallet, code and isDeleted are all overwritten from result, so a caller
                    // changing one of them must pass the others as currently stored.
                    using (SqlCommand sqCommand = new SqlCommand(string.Format("update DMatrix set Box = {1}, BoxNum = {5}, Pallett = {2},PallettNum = {6}, Cripto = {3}, isDeleted = {4} where id = {0}",
                        result.ID, result.BoxID, result.PallettID, result.CriptoId, isDelete ? 1 : 0, result.BoxNum, result.PallettNum), sqConnection))
                    {
                        iResult = sqCommand.ExecuteNonQuery();
                    }
                    // When no DMatrix row matched, the code is left as it is and false is
                    // returned.
                    if (iResult <= 0)
                    {
                        return false;
                    }

                    if (releaseCripto)
                    {
                        int id = result.CriptoId > 0 ? result.CriptoId : -result.CriptoId;
                        string qu = mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id = {0}", id) :
                                                                             string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id = {0}", id);
                        using (SqlCommand sqCommand = new SqlCommand(qu, sqConnection))
                        {
                            iResult = sqCommand.ExecuteNonQuery();
                        }
                    }
                    return iResult > 0;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateDMatrix");
                return false;
            }
        }

        /// <summary>
        /// A BoxID of 0 or below returns null without a query. Otherwise the box is returned, only
        /// if still open when isNotClosed is set, or null when no row matches.
        /// </summary>
        public Common.BoxInfo_Class GetBoxInfo(int BoxID, bool isNotClosed)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetBoxInfo");
                        return null;
                    }
                    Common.BoxInfo_Class box = null;

                    if (BoxID > 0)
                    {
                        box = GetBoxInfo(sqConnection, BoxID, isNotClosed);
                    }
                    return box;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxInfo");
                return null;
            }
        }

        /// <summary>
        /// Columns are mapped by name with direct int casts. A NULL or non-int column throws inside
        /// the per-column catch and is skipped silently, leaving its default. Returns null when no
        /// row matches.
        /// </summary>
        private Common.BoxInfo_Class GetBoxInfo(SqlConnection sqConnection, int BoxID, bool isNotClosed)
        {
            Common.BoxInfo_Class outBox = new Common.BoxInfo_Class();

            string query = isNotClosed ? string.Format("SELECT * FROM sBoxes where isClosed=0 and id = {0}", BoxID) :
                                         string.Format("SELECT * FROM sBoxes where id = {0}", BoxID);

            using (SqlDataReader sqRead = new SqlCommand(query, sqConnection).ExecuteReader())
            {
                int count = sqRead.FieldCount;
                if (sqRead.Read())
                {
                    for (int i = 0; i < count; i++)
                    {
                        string valueType = sqRead.GetDataTypeName(i).ToUpper();
                        object value = sqRead.GetValue(i);
                        string valueName = sqRead.GetName(i).ToUpper();
                        try
                        {
                            switch (valueName)
                            {
                                case "ID":
                                    outBox.ID = sqRead.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    outBox.OrderId = (int)value;
                                    break;
                                case "LINEID":
                                    outBox.LineId = (int)value;
                                    break;
                                case "BOXNUM":
                                    outBox.BoxNum = (int)value;
                                    break;
                                case "WEIGTHBOX":
                                    outBox.WeightBox = (int)value;
                                    break;
                                case "QUANTITY":
                                    outBox.Quantity = (int)value;
                                    break;
                                case "PALLETTID":
                                    outBox.PallettId = (int)value;
                                    break;
                                case "PALLETTNUM":
                                    outBox.PallettNum = (int)value;
                                    break;
                                case "ISPRINTED":
                                    outBox.isPrinted = (int)value;
                                    break;
                                case "ISCLOSED":
                                    outBox.isClosed = (int)value;
                                    break;
                                case "ISUSED":
                                    outBox.isUsed = (int)value;
                                    break;
                            }
                        }
                        catch { }
                    }
                    return outBox;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the pallet that holds the given box, or null for a box id of 0 or below, a
        /// failed open or no match.
        /// </summary>
        public Common.PallettInfo_Class GetPallettInfoByBoxId(int ItemID)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetPallettInfo (1)");
                        return null;
                    }
                    Common.PallettInfo_Class pallettInfo = null;

                    if (ItemID > 0)
                    {
                        pallettInfo = GetPallettInfo(sqConnection, ItemID);
                    }
                    return pallettInfo;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetPallettInfo (2)");
                return null;
            }
        }

        /// <summary>
        /// Passes the order info to the private reader, so an unprinted pallet comes back with a
        /// pallet number assigned if it had none. StepCount tags the log with the stage reached.
        /// </summary>
        public Common.PallettInfo_Class GetPallettInfo(int PallettID, Common.ProductionOrderInfo prod, Common.MainParameters mParam, bool isCreateNewPallett)
        {
            int StepCount = 0;
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetPallettInfo (3)");
                        return null;
                    }
                    StepCount = 1;

                    Common.PallettInfo_Class pallettInfo = null;

                    StepCount = 2;
                    if (PallettID > 0)
                    {
                        pallettInfo = GetPallettInfo(sqConnection, prod, PallettID, isCreateNewPallett, false);
                    }

                    StepCount = 3;

                    return pallettInfo;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, $"GetPallettInfo (4) = {StepCount}");
                return null;
            }
        }

        /// <summary>
        /// isNotClosed false limits the read to pallets with isPrinted = 1; true reads the pallet
        /// in any state. No numbering happens on this path, because no order info is passed.
        /// </summary>
        public Common.PallettInfo_Class GetPallettInfo(int PallettID, bool isNotClosed)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetPallettInfo (3)");
                        return null;
                    }
                    Common.PallettInfo_Class pallettInfo = null;

                    if (PallettID > 0)
                    {
                        pallettInfo = GetPallettInfo(sqConnection, null, PallettID, false, !isNotClosed);
                    }
                    return pallettInfo;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetPallettInfo (4)");
                return null;
            }
        }

        /// <summary>
        /// Finds the pallet whose number and order equal those of the given box, through two
        /// subqueries on sBoxes. Only the first matching row is read; a box id that does not exist
        /// matches nothing and gives null.
        /// </summary>
        private Common.PallettInfo_Class GetPallettInfo(SqlConnection sqConnection, int BoxID)
        {
            Common.PallettInfo_Class outInfo = new Common.PallettInfo_Class();

            string query = string.Format("SELECT * FROM sPallett where  PallettNum = (select PallettNum from sBoxes where Id = {0}) and OrderId = (select OrderId from sBoxes where Id = {0})", BoxID);

            using (SqlDataReader sqRead = new SqlCommand(query, sqConnection).ExecuteReader())
            {
                int count = sqRead.FieldCount;
                if (sqRead.Read())
                {
                    for (int i = 0; i < count; i++)
                    {
                        string valueType = sqRead.GetDataTypeName(i).ToUpper();
                        object value = sqRead.GetValue(i);
                        string valueName = sqRead.GetName(i).ToUpper();
                        try
                        {
                            switch (valueName)
                            {
                                case "ID":
                                    outInfo.ID = sqRead.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    outInfo.OrderId = (int)value;
                                    break;
                                case "LINEID":
                                    outInfo.LineId = (int)value;
                                    break;
                                case "PALLETTNUM":
                                    outInfo.PallettNum = (int)value;
                                    break;
                                case "WEIGHT":
                                    outInfo.PallettWeight = (int)value;
                                    break;
                                case "ITEMSCOUNT":
                                    outInfo.Items = (int)value;
                                    break;
                                case "BOXCOUNT":
                                    outInfo.BoxQuantity = (int)value;
                                    break;
                                case "ISPRINTED":
                                    outInfo.isPrinted = (int)value;
                                    break;
                                case "ISCLOSED":
                                    outInfo.isClosed = (int)value;
                                    break;
                            }
                        }
                        catch { }
                    }
                    return outInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads one pallet, retrying up to four times on SqlException, and then acts on sProd.
        /// Without order info, the row, or null, is returned as read. With order info, a missing or
        /// printed pallet gives null, and a pallet with PallettNum 0 gets the next number in its
        /// order: if the order's highest PallettNum is 4, it becomes 5, and the value is read back
        /// into the object.
        /// </summary>
        private Common.PallettInfo_Class GetPallettInfo(SqlConnection sqConnection, Common.ProductionOrderInfo sProd, int PallettID, bool isCreateNext, bool isClosed)
        {
            Common.PallettInfo_Class pallettInfo = null;

            // The printed filter is added only when isClosed is true.
            string isc = isClosed ? "and isPrinted = 1" : "";
            string query = string.Format("SELECT * FROM sPallett where  id = {0} {1}", PallettID, isc);
            int Cnt = 0;
            bool isDone = false;
            do
            {
                SqlTransaction transaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                try
                {
                    using (SqlCommand sqCommand = new SqlCommand(query, sqConnection, transaction))
                    {
                        using (SqlDataReader sqRead = sqCommand.ExecuteReader())
                        {
                            int count = sqRead.FieldCount;
                            if (sqRead.Read())
                            {
                                pallettInfo = new Common.PallettInfo_Class();
                                for (int i = 0; i < count; i++)
                                {
                                    string valueType = sqRead.GetDataTypeName(i).ToUpper();
                                    object value = sqRead.GetValue(i);
                                    string valueName = sqRead.GetName(i).ToUpper();
                                    try
                                    {
                                        switch (valueName)
                                        {
                                            case "ID":
                                                pallettInfo.ID = sqRead.GetInt32(i);
                                                break;
                                            case "ORDERID":
                                                pallettInfo.OrderId = (int)value;
                                                break;
                                            case "LINEID":
                                                pallettInfo.LineId = (int)value;
                                                break;
                                            case "PALLETTNUM":
                                                pallettInfo.PallettNum = (int)value;
                                                break;
                                            case "WEIGHT":
                                                pallettInfo.PallettWeight = (int)value;
                                                break;
                                            case "ITEMSCOUNT":
                                                pallettInfo.Items = (int)value;
                                                break;
                                            case "BOXCOUNT":
                                                pallettInfo.BoxQuantity = (int)value;
                                                break;
                                            case "ISPRINTED":
                                                pallettInfo.isPrinted = (int)value;
                                                break;
                                            case "ISCLOSED":
                                                pallettInfo.isClosed = (int)value;
                                                break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    isDone = true;
                }
                catch (SqlException ex2)
                {
                    //Запись неудачная пробуем еще раз
                    LogCatch(ex2, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetPallettInfo (1)", Cnt));
                    transaction.Rollback();
                    Thread.Sleep(20);
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_ExecTransaction:{0}:{1}", "GetPallettInfo (1)", query));
                    return null;
                }
            } while (Cnt++ < 3 && !isDone);

            if (sProd != null)
            {
                if (pallettInfo == null || pallettInfo.isPrinted > 0)
                {
                    return null;
                }
            }
            else
            {
                return pallettInfo;
            }
            if (pallettInfo == null)
            {
                return null;
            }

            if (pallettInfo.PallettNum == 0)
            {
                // Определяем его номер для сохранения в БД
                query = string.Format("update sPallett set PallettNum =1+ (Select  isnull( max(PallettNum),0) from sPallett where OrderId = {0}) where id = {1} ",
                    sProd.order.ID, pallettInfo.ID);
                // The maximum and the update are one statement, so the number is taken from the
                // maximum at the moment of the update. The result is not checked, and the read
                // below stores -1 if the number cannot be read back.
                SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadCommitted, "GetPallettInfo (7)", out int iResult);

                query = string.Format("select PallettNum from sPallett where id = {0} ", pallettInfo.ID);
                SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetPallettInfo (8)", out pallettInfo.PallettNum);
            }

            return pallettInfo;
        }

        /// <summary>
        /// Removes one item identified by its code id. With boxes enabled, the item's box must
        /// exist, be open and be in use: -21 no box found, -30 no valid box id, -33 box closed, -32
        /// box not in use. The DMatrix row is then marked deleted with its box and pallet ids
        /// negated, the code is optionally released according to GS_FreeType, and the box loses one
        /// item and Weight. The statements run one at a time without a transaction, and their
        /// counts are not checked; 1 means they all ran, and -1 means a failed open or an
        /// exception.
        /// </summary>
        public int DeleteItemByCryptoId(int CriptoId, int Weight, bool releaseCripto)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "DeleteItemByCryptoId");
                        return -1;
                    }

                    int BoxID = -1;
                    int isClosed = 0;
                    int isUsed = 0;
                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        // The subquery must yield a single box id. If the code appears in more
                        // than one DMatrix row, SQL Server raises an error, which ends here as -1.
                        using (SqlDataReader sqRead = new SqlCommand(
                            string.Format("select id, isClosed, isUsed from sBoxes  where id = (select box from dMatrix where Cripto = {0})", CriptoId), sqConnection).ExecuteReader())
                        {
                            if (!sqRead.HasRows)
                            {
                                return -21;
                            }
                            if (sqRead.Read())
                            {
                                BoxID = (int)(sqRead.GetValue(0));
                                isClosed = (int)(sqRead.GetValue(1));
                                isUsed = (int)(sqRead.GetValue(2));
                            }
                            else
                            {
                                return -21;
                            }
                        }
                        if (BoxID <= 0)
                        {
                            return -30;
                        }
                        if (isClosed > 0)
                        {
                            return -33;
                        }
                        if (isUsed == 0)
                        {
                            return -32;
                        }
                    }

                    // Negating instead of zeroing keeps the former id recoverable as its absolute
                    // value. It also takes the row out of lookups by positive box or pallet id and
                    // out of the link updates, which only match 0.
                    string boxString = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                    string pallettString = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";

                    if (releaseCripto)
                    {
                        new SqlCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id ={0}", CriptoId) :
                                                                                 string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id ={0}", CriptoId), sqConnection).ExecuteNonQuery();
                        // Cripto is set to 0 on the DMatrix row after the code is freed, so the
                        // row no longer refers to a code that can be handed out again.
                        new SqlCommand(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where Cripto = {0}", CriptoId, boxString, pallettString), sqConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        new SqlCommand(string.Format("update DMatrix set isDeleted=1  {1} {2} where Cripto = {0}", CriptoId, boxString, pallettString), sqConnection).ExecuteNonQuery();
                    }
                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        // Only the box totals are adjusted; removing a single item does not change
                        // pallet totals.
                        new SqlCommand(string.Format("update sBoxes set Quantity = Quantity -1, WeigthBox = WeigthBox - {1} where id = {0}", BoxID, Weight), sqConnection).ExecuteNonQuery();
                    }
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteItemByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Removes a whole closed box, found through one of its items' code id. Checks: -21 no box,
        /// -30 bad id, -31 box still open, -32 box already unused. Then, in one transaction, the
        /// box is marked unused, its weight and one box are taken off the pallet with the same
        /// number in the order, its codes are optionally released, and its DMatrix rows are marked
        /// deleted with references negated. The transaction's outcome is not checked; 1 is returned
        /// once it has run.
        /// </summary>
        public int DeleteBoxByCryptoId(int CriptoId, bool releaseCripto)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "DeleteBoxByCryptoId");
                        return -1;
                    }
                    int BoxID = 0;
                    int isClosed = 0;
                    int isUsed = 0;
                    int weigthbox = 0;
                    int OrderId = 0;
                    int PallettID = 0;

                    using (SqlDataReader sqRead = new SqlCommand(
                        string.Format("select id, isClosed, isUsed, WeigthBox, OrderId, PallettNum from sBoxes  where id = (select box from dMatrix where Cripto = {0})", CriptoId), sqConnection).ExecuteReader())
                    {
                        if (!sqRead.HasRows)
                        {
                            return -21;
                        }
                        if (sqRead.Read())
                        {
                            BoxID = (int)(sqRead.GetValue(0));
                            isClosed = (int)(sqRead.GetValue(1));
                            isUsed = (int)(sqRead.GetValue(2));
                            weigthbox = (int)(sqRead.GetValue(3));
                            OrderId = (int)(sqRead.GetValue(4));
                            // PallettID holds the box's PallettNum here, which matches the
                            // sPallett update below, since that update selects by PallettNum and
                            // OrderId.
                            PallettID = (int)(sqRead.GetValue(5));
                        }
                        else
                        {
                            return -21;
                        }
                    }
                    if (BoxID <= 0)
                    {
                        return -30;
                    }
                    // A closed box is required here, the opposite of DeleteItemByCryptoId, which
                    // refuses closed boxes.
                    if (isClosed == 0)
                    {
                        return -31;
                    }
                    if (isUsed == 0)
                    {
                        return -32;
                    }
                    string boxString = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";

                    string pallettString = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";

                    List<string> query = new List<string>();
                    if (releaseCripto)
                    {
                        query.Add(string.Format("update sBoxes set isUsed = 0 where id = {0}", BoxID));
                        query.Add(string.Format("update sPallett set Weight = Weight -{0}, BoxCount = BoxCount-1  where PallettNum = {1} and  OrderId = {2}", weigthbox, PallettID, OrderId));
                        // The code release must come before the DMatrix update in this list: it
                        // finds the codes through DMatrix box and Cripto, which the next statement
                        // negates and sets to 0.
                        query.Add(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where box = (select box from DMatrix where Cripto={0}))", CriptoId) :
                                                                                                             string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where box = (select box from DMatrix where Cripto={0}))", CriptoId));
                        query.Add(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where box = {0}", BoxID, boxString, pallettString));

                        SQL_ExecMultiQueryTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "DeleteBoxByCryptoId (1)");
                    }
                    else
                    {
                        query.Add(string.Format("update sBoxes set isUsed = 0 where id = {0}", BoxID));
                        query.Add(string.Format("update sPallett set Weight = Weight -{0}, BoxCount = BoxCount-1  where PallettNum = {1} and  OrderId = {2}", weigthbox, PallettID, OrderId));
                        query.Add(string.Format("update DMatrix set isDeleted=1  {1} {2} where box = {0}", BoxID, boxString, pallettString));

                        SQL_ExecMultiQueryTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "DeleteBoxByCryptoId (2)");
                    }
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteBoxByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Removes a box by id if it is printed and still in use: -30 missing, -31 not printed, -32
        /// unused. Unlike DeleteBoxByCryptoId, it leaves pallet totals unchanged and runs each
        /// statement on its own, without a transaction.
        /// </summary>
        public int DeleteBoxById(int BoxId, bool releaseCripto)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "DeleteBoxByCryptoId");
                        return -1;
                    }
                    Common.BoxInfo_Class boxInfo = GetBoxInfo(sqConnection, BoxId, false);
                    if (boxInfo == null)
                    {
                        return -30;
                    }
                    // This path checks isPrinted, where DeleteBoxByCryptoId checks isClosed.
                    if (boxInfo.isPrinted == 0)
                    {
                        return -31;
                    }
                    if (boxInfo.isUsed == 0)
                    {
                        return -32;
                    }
                    new SqlCommand(string.Format("update sBoxes set isUsed = 0 where id = {0}", BoxId), sqConnection).ExecuteNonQuery();

                    string boxString = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";

                    string pallettString = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                    if (releaseCripto)
                    {
                        // Runs before the DMatrix update, because the subquery selects codes by
                        // box = BoxId, which that update then negates when boxes are enabled.
                        new SqlCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where box = {0})", BoxId) :
                                                                                     string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where box = {0})", BoxId), sqConnection).ExecuteNonQuery();
                        new SqlCommand(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where box = {0}", BoxId, boxString, pallettString), sqConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        new SqlCommand(string.Format("update DMatrix set isDeleted=1  {1} {2} where box = {0}", BoxId, boxString, pallettString), sqConnection).ExecuteNonQuery();
                    }
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteBoxByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Minimal removal: marks the box unused and its DMatrix rows deleted, without negating
        /// references, releasing codes or checking the box state. Returns 1 when both statements
        /// ran.
        /// </summary>
        public int DeleteBoxById(int BoxID)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "DeleteBoxById");
                        return -1;
                    }
                    new SqlCommand(string.Format("update sBoxes set isUsed = 0 where id = {0}", BoxID), sqConnection).ExecuteNonQuery();
                    new SqlCommand(string.Format("update DMatrix set  isDeleted=1 where box = {0}", BoxID), sqConnection).ExecuteNonQuery();
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteBoxById");
                return -1;
            }
        }

        /// <summary>
        /// Reads an open box, limited to the order when order info is given. With order info, a box
        /// already printed is rejected with null, as is a missing box.
        /// </summary>
        private Common.BoxInfo_Class GetBoxInfo(SqlConnection sqConnection, Common.ProductionOrderInfo sProd, int BoxID)
        {
            Common.BoxInfo_Class outInfo = null;
            // s1 is empty without order info, so any open box with that id qualifies.
            string s1 = sProd != null && sProd.order != null ? string.Format("and  orderId = {0}", sProd.order.ID) : "";
            using (SqlDataReader sqRead = new SqlCommand(string.Format("SELECT * FROM sBoxes where isClosed=0 and id = {0}  {1}", BoxID, s1), sqConnection).ExecuteReader())
            {
                int count = sqRead.FieldCount;
                if (sqRead.Read())
                {
                    outInfo = new Common.BoxInfo_Class();
                    for (int i = 0; i < count; i++)
                    {
                        string valueType = sqRead.GetDataTypeName(i).ToUpper();
                        object value = sqRead.GetValue(i);
                        string valueName = sqRead.GetName(i).ToUpper();
                        try
                        {
                            switch (valueName)
                            {
                                case "ID":
                                    outInfo.ID = sqRead.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    outInfo.OrderId = (int)value;
                                    break;
                                case "LINEID":
                                    outInfo.LineId = (int)value;
                                    break;
                                case "BOXNUM":
                                    outInfo.BoxNum = (int)value;
                                    break;
                                case "WEIGTHBOX":
                                    outInfo.WeightBox = (int)value;
                                    break;
                                case "QUANTITY":
                                    outInfo.Quantity = (int)value;
                                    break;
                                case "PALLETTID":
                                    outInfo.PallettId = (int)value;
                                    break;
                                case "PALLETTNUM":
                                    outInfo.PallettNum = (int)value;
                                    break;
                                case "ISPRINTED":
                                    outInfo.isPrinted = (int)value;
                                    break;
                                case "ISCLOSED":
                                    outInfo.isClosed = (int)value;
                                    break;
                                case "ISUSED":
                                    outInfo.isUsed = (int)value;
                                    break;
                            }
                        }
                        catch { }
                    }
                    if (sProd != null && outInfo.isPrinted > 0)
                    {
                        return null;
                    }
                }
            }
            if (outInfo == null)
            {
                return null;
            }
            return outInfo;
        }

        /// <summary>
        /// Applies signed deltas in SQL rather than absolute values: Weight -250 and Quantity 1
        /// give WeigthBox = WeigthBox-250, Quantity = Quantity+1. Returns rows affected, or -1 on
        /// failure.
        /// </summary>
        public int UpdateBox(int BoxId, int Weight, int Quantity)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetInfoFromGS");
                        return -1;
                    }
                    string quW = Weight >= 0 ? string.Format("WeigthBox+{0}", Weight) : string.Format("WeigthBox-{0}", -Weight);
                    string quQ = Quantity >= 0 ? string.Format("Quantity+{0}", Quantity) : string.Format("Quantity-{0}", -Quantity);
                    return new SqlCommand(string.Format("update sBoxes set WeigthBox = {1}, Quantity = {2} where id = {0} ", BoxId, quW, quQ), sqConnection).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateBox");
                return -1;
            }
        }

        /// <summary>
        /// Uses the same delta scheme for a pallet's Weight and BoxCount; Quantity here is the
        /// change in box count.
        /// </summary>
        public int UpdatePallett(int PallettId, int Weight, int Quantity)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "GetInfoFromGS");
                        return -1;
                    }
                    string quW = Weight >= 0 ? string.Format("Weight+{0}", Weight) : string.Format("Weight-{0}", -Weight);
                    string quQ = Quantity >= 0 ? string.Format("BoxCount+{0}", Quantity) : string.Format("BoxCount-{0}", -Quantity);
                    return new SqlCommand(string.Format("update sPallett set Weight = {1}, BoxCount = {2} where id = {0} ", PallettId, quW, quQ), sqConnection).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateBox");
                return -1;
            }
        }

        /// <summary>
        /// Marks the pallet and its boxes unused, negating the boxes' pallettId when pallets are
        /// enabled. It then optionally releases every code on the pallet and marks the pallet's
        /// DMatrix rows deleted with references negated. No state check is made, and 1 is returned
        /// once the statements ran.
        /// </summary>
        public int DeletePallettById(int PallettID, bool isReleaseCripto)
        {
            try
            {
                using (SqlConnection sqConnection = new SqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(sqConnection.DataSource, "DeletePallettById");
                        return -1;
                    }

                    string boxString = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";

                    string pallettString = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                    new SqlCommand(string.Format("update sPallett set isUsed = 0 where id = {0}", PallettID), sqConnection).ExecuteNonQuery();
                    // The negation of pallettId happens in the same statement that selects boxes
                    // by PallettId, so the WHERE clause still sees the positive id.
                    string pallettboxString = mParam.mCommonParameters.isPallettEnable ? ", pallettId = -pallettId" : "";
                    new SqlCommand(string.Format("update sBoxes set isUsed = 0 {1}  where PallettId = {0}", PallettID, pallettboxString), sqConnection).ExecuteNonQuery();

                    if (isReleaseCripto)
                    {
                        // Runs before the DMatrix update, because the subquery finds codes by
                        // Pallett = PallettID, which that update negates when pallets are enabled.
                        new SqlCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where Pallett = {0})", PallettID) :
                                                                                     string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where Pallett = {0})", PallettID), sqConnection).ExecuteNonQuery();
                        new SqlCommand(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where Pallett = {0}", PallettID, boxString, pallettString), sqConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        new SqlCommand(string.Format("update DMatrix set isDeleted=1  {1} {2} where Pallett = {0}", PallettID, boxString, pallettString), sqConnection).ExecuteNonQuery();
                    }

                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeletePallettById");
                return -1;
            }
        }
        #endregion // Off databaseUsage
    }
}
