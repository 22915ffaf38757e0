/*
 * Stores and reads a line's production data in a local SQLite database: schema check and upgrade,
 * orders, products, labels, fonts, marking codes, item, box, pallet and reject records, order
 * statistics, and deletions. Each public method opens its own connection from the stored
 * connection string, waits up to CONNECTION_TIMEOUT for it, and delegates to a private overload
 * that takes the open connection; failures are logged and come back as null, false or a negative
 * code rather than as exceptions. Most writes go through transaction helpers that roll back and
 * retry on SqliteException, four attempts in all with a 20 ms pause. Marking codes are claimed in
 * steps by moving sCripto.isUsed from 0 to the line's marker LineID + 2 and then to 1. TestDB
 * creates or upgrades the tables that every other query reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Common;
using Microsoft.Data.Sqlite;
using wline.Views;

namespace DB_SQL
{
    /// <summary>
    /// Holds no open connection between calls: only the connection string, the parameters, the
    /// owner window and two call counters persist, and every connection is disposed before its
    /// method returns.
    /// </summary>
    class DB_SQLite_Class
    {
        /// <summary>
        /// Milliseconds each public method waits on OpenAsync; Wait returns false instead of
        /// throwing when the time runs out, so every caller then checks State and treats anything
        /// other than Open as a failed connection.
        /// </summary>
        private const int CONNECTION_TIMEOUT = 2000;

        /// <summary>
        /// Built once in the constructor as "Data Source=" plus the configured local database path;
        /// it stays empty when no parameters or SQL info were supplied.
        /// </summary>
        string sql_connection_string = "";
        /// <summary>
        /// Supplies the line number used in queries and as the reservation marker, the box and
        /// pallet enable switches, the code release mode GS_FreeType, and is passed to every log
        /// call.
        /// </summary>
        MainParameters mParam;
        /// <summary>
        /// Owner of the message boxes that the database version check shows.
        /// </summary>
        MainWindow mParent;

        /// <summary>
        /// Incremented on each code reservation call; the captured value is written into that
        /// call's log lines so that retries from one call can be told apart from those of another.
        /// </summary>
        private int criptocount_glob = 0;
        /// <summary>
        /// Same call counter as above, used only by WriteResultProcess.
        /// </summary>
        private int countprocess_glob = 0;

        public DB_SQLite_Class(MainWindow _parent, MainParameters _param)
        {
            mParent = _parent;
            mParam = _param;
            // Leaves the connection string empty when the parameters or their SQL info are
            // missing.
            if (_param != null && _param.mSqlInfo != null)
            {
                sql_connection_string = "Data Source=" + mParam.mSqlInfo.LocalDBase;
            }
        }

        /// <summary>
        /// Both overloads prefix the location with the backend name, so entries in the shared SQL
        /// log show that this class raised them.
        /// </summary>
        private void LogCatch(Exception ex, string Location)
        {
            Logging.LogSqlCatch(mParam, ex, "SQLite: " + Location);
        }

        private void LogCatch(string cString, string Location)
        {
            Logging.LogSqlCatch(mParam, cString, "SQLite: " + Location);
        }

        /// <summary>
        /// Copies a BLOB column into a byte array in 2048-byte chunks, advancing the data offset by
        /// the amount each call returned until the reader reports 0 bytes; a 5000-byte blob is read
        /// as 2048, 2048 and 904 bytes, and the following 0 ends the loop.
        /// </summary>
        private static byte[] GetBytes(SqliteDataReader reader, int index)
        {
            byte[] buffer = new byte[2048]; // read in 2048 bytes at a time
            long read;
            long start = 0;
            using var stream = new MemoryStream();
            while ((read = reader.GetBytes(index, start, buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, (int)read);
                start += read;
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Formats the column value as text and parses it. An integer or numeric text that fits an
        /// int comes back as that number. DBNull formats as an empty string, so it yields 0, as do
        /// reals such as 2.5 and values beyond the int range.
        /// </summary>
        private int GetIntFromDB(SqliteDataReader r, int i)
        {
            if (int.TryParse(string.Format("{0}", r.GetValue(i)), out var result))
                return result;
            return 0;
        }

        /// <summary>
        /// Same parsing as GetIntFromDB, but for a value already taken from the reader. The
        /// column-mapping loops use it, so a bad or empty value becomes 0 and the rest of the row
        /// is still read.
        /// </summary>
        private int GetInt(object value)
        {
            if (!int.TryParse(value.ToString(), out var result))
                return 0;

            return result;
        }

        // выполнение запроса
        private bool Sqlite_Exec(SqliteCommand sqCommand, string query)
        {
            // Reuses the caller's command object by replacing its text, so one command can run a
            // whole series of schema statements. A failure is logged together with the statement
            // text and comes back as false, never as an exception.
            try
            {
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
            }
            catch (Exception ex) { LogCatch(ex, "Sqlite:" + query); return false; }
            return true;
        }

        // выполнение запроса с транзакцией
        private bool SQL_ExecTransaction(SqliteConnection sqConnection, List<Sql_Pars> qparams, string query, System.Data.IsolationLevel iLevel, string source, out int iUpdate)
        {
            // Runs one non-query in its own transaction and retries on SqliteException. Count
            // starts at 0, and the test Count++ < 3 passes after attempts with Count 0, 1 and 2,
            // so there are four attempts in all. On success iUpdate receives the affected-row
            // count; after any failure it receives -1. Exceptions other than SqliteException end
            // the call at once without a retry.
            int Count = 0;
            // Set after a rolled-back attempt, so that a later successful commit is logged and
            // each retry in the log is paired with its outcome.
            bool Error_Sql = false;


            do
            {
                // A new transaction is needed on each attempt because the previous one has already
                // been rolled back.
                SqliteTransaction trans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using var sqCommand = new SqliteCommand(query, sqConnection, trans);
                    sqCommand.CommandText = query;

                    // Parameter names must match the placeholders in the query text; a null list
                    // means the statement has none to bind.
                    if (qparams != null)
                        foreach (var p in qparams)
                        {
                            sqCommand.Parameters.AddWithValue(p.name, p.value);
                        }

                    iUpdate = sqCommand.ExecuteNonQuery();

                    trans.Commit();
                    if (Error_Sql)
                        LogCatch("Commit", string.Format("Step OK = \"{0}\", Cnt = {1}", source, Count));
                    return true;
                }
                catch (SqliteException sqex)
                {
                    LogCatch(sqex, string.Format("Step RollBack = \"{0}\", Cnt = {1}", source, Count));
                    // The rollback closes this attempt's transaction before the 20 ms pause and
                    // the next BeginTransaction.
                    trans.Rollback();
                    Thread.Sleep(20);
                    Error_Sql = true;
                }
                catch (Exception ex)
                {
                    // A non-SQLite error, such as a bad parameter value, is not retried; the query
                    // text goes to the log for diagnosis.
                    LogCatch(ex, string.Format("SQL_ExecTransaction:{0}:{1}", source, query));
                    iUpdate = -1;
                    return false;
                }
            }
            while (Count++ < 3);
            // Reached only after the fourth rolled-back attempt.
            iUpdate = -1;
            return false;
        }
        // получение данных
        private bool SQL_GetSingleIntTransaction(SqliteConnection sqConnection, string query, System.Data.IsolationLevel iLevel, string source, out int iResult)
        {
            // Delegates to the list overload and keeps only the first parsed value, or -1 when no
            // row gave an integer. The boolean still reports whether the transaction succeeded, so
            // true together with -1 means the result was empty, not that the query failed.
            List<int> iList;
            bool iRes = SQL_GetSingleIntTransaction(sqConnection, query, iLevel, source, out iList);
            iResult = iList is { Count: > 0 } ? iList[0] : -1;
            return iRes;
        }

        /// <summary>
        /// Reads the first column of every row inside a retried transaction and keeps only the
        /// values that parse as int. Rows holding text or NULL in that column are skipped rather
        /// than stored as placeholders, so the list can be shorter than the number of rows.
        /// </summary>
        private bool SQL_GetSingleIntTransaction(SqliteConnection sqConnection, string query, System.Data.IsolationLevel iLevel, string source, out List<int> iResult)
        {
            int Count = 0;
            bool Error_Sql = false;
            // Created before the loop, so callers get a non-null list even when false is returned.
            iResult = new List<int>();
            do
            {
                SqliteTransaction trans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using var sqCommand = new SqliteCommand(query, sqConnection, trans);
                    using (var reader = sqCommand.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // Same text-then-parse conversion as GetIntFromDB; the difference
                                // is that a failed parse adds nothing.
                                if (int.TryParse(string.Format("{0}", reader.GetValue(0)), out var i))
                                    iResult.Add(i);
                            }
                        }
                    }

                    trans.Commit();
                    if (Error_Sql)
                        LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, Count));
                    return true;
                }
                catch (SqliteException sqex)
                {
                    LogCatch(sqex, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Count));
                    trans.Rollback();
                    Thread.Sleep(20);
                    Error_Sql = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
                    return false;
                }
            }
            while (Count++ < 3);
            return false;
        }

        // получение данных (многострочка)
        private bool SQL_GetCustomIntTransaction(SqliteConnection sqConnection, string query, System.Data.IsolationLevel iLevel, string source, out List<List<int>> iResult)
        {
            // Like the list reader above, but keeps every column of every row. Each row becomes a
            // list of FieldCount ints, with -1 standing in for any value that does not parse, so
            // column positions stay aligned: a row (12, NULL, 3) becomes [12, -1, 3].
            // GetOrderStatistic reads its counters by these positions.
            int Count = 0;
            bool Error_Sql = false;
            iResult = new List<List<int>>();
            do
            {
                SqliteTransaction trans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using var sqCommand = new SqliteCommand(query, sqConnection, trans);
                    using (var reader = sqCommand.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                List<int> vals = new List<int>();
                                int fields = reader.FieldCount;
                                for (int i = 0; i < fields; i++)
                                {
                                    // The -1 placeholder keeps a column's index stable even when
                                    // its value is NULL or text.
                                    if (int.TryParse(string.Format("{0}", reader.GetValue(i)), out var ii))
                                        vals.Add(ii);
                                    else
                                        vals.Add(-1);
                                }
                                iResult.Add(vals);
                            }
                        }
                    }

                    trans.Commit();
                    if (Error_Sql)
                        LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, Count));
                    return true;
                }
                catch (SqliteException sqex)
                {
                    LogCatch(sqex, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Count));
                    trans.Rollback();
                    Thread.Sleep(20);
                    Error_Sql = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
                    return false;
                }
            }
            while (Count++ < 3);
            return false;
        }

        // выполнение запросов с транзакцией
        private bool SQL_ExecMultiQueryTransaction(SqliteConnection sqConnection, List<List<Sql_Pars>> qparams, List<string> query, System.Data.IsolationLevel iLevel, string source)
        {
            // Returns false without touching the database when parameter lists are given but their
            // number differs from the number of queries, because parameters are matched to queries
            // by index.
            if (qparams != null && qparams.Count != query.Count)
                return false;
            int Count = 0;

            do
            {
                SqliteTransaction trans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    // The result is true only when every statement changed at least one row. A
                    // statement that matches nothing does not roll the batch back: the other
                    // statements still commit, and only the return value becomes false.
                    bool bRes = true;
                    for (int i = 0; i < query.Count; i++)
                    {
                        string que = query[i];
                        using var sqCommand = new SqliteCommand(que, sqConnection, trans);
                        sqCommand.CommandText = que;
                        // qparams[i] belongs to query[i]; a null entry, or a null parameter inside
                        // an entry, leaves that statement without those bound values.
                        if (qparams != null && qparams.Count > 0 && qparams[i] != null)
                            foreach (var p in qparams[i])
                            {
                                if (p != null)
                                    sqCommand.Parameters.AddWithValue(p.name, p.value);
                            }
                        // &= evaluates every statement even after one has changed no rows, so a
                        // zero-row statement never skips the ones after it.
                        bRes &= sqCommand.ExecuteNonQuery() > 0;
                    }
                    trans.Commit();
                    // All statements commit together. On a SqliteException they roll back
                    // together, and the next attempt replays the batch from the first statement.
                    return bRes;
                }
                catch (SqliteException sqex)
                {
                    LogCatch(sqex, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Count));
                    trans.Rollback();
                    Thread.Sleep(20);
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_GetSingleIntTransaction:{0}:{1}", source, query));
                    return false;
                }
            }
            while (Count++ < 3);
            return false;
        }

        // вставка
        private int SQL_Insert(SqliteConnection sqConnection, string query, System.Data.IsolationLevel iLevel, string source)
        {
            // Appends RETURNING id to an INSERT and reads the first returned row, so the caller
            // gets the new row's id; with a multi-row VALUES list only the first row's id is read.
            // Returns 0 when no row comes back, and -1 when the id does not parse or all four
            // attempts fail.
            int Count = 0;
            bool Error_Sql = false;
            do
            {
                SqliteTransaction trans = sqConnection.BeginTransaction(iLevel);
                try
                {
                    int result = 0;
                    // The INSERT text must not already end in a semicolon or its own RETURNING
                    // clause, since the suffix is joined on directly.
                    using (var sqCommand = new SqliteCommand(query + "  RETURNING id", sqConnection, trans))
                    {
                        using (var reader = sqCommand.ExecuteReader())
                        {
                            if (reader.Read())
                                if (!int.TryParse(string.Format("{0}", reader.GetValue(0)), out result))
                                    result = -1;
                        }
                    }
                    trans.Commit();
                    if (Error_Sql)
                        LogCatch("Commit Is", string.Format("Step Is OK = \"{0}\", Cnt = {1}", source, Count));
                    return result;
                }
                catch (SqliteException sqex)
                {
                    LogCatch(sqex, string.Format("Step RollBack Is= \"{0}\", Cnt = {1}", source, Count));
                    trans.Rollback();
                    Thread.Sleep(20);
                    Error_Sql = true;
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_Insert:{0}:{1}", source, query));
                    return -1;
                }
            }
            while (Count++ < 3);
            return -1;
        }

        /// <summary>
        /// Converts a value to int when the column's declared type name contains INT, such as
        /// INTEGER or BIGINT, so box and pallet readers can cast it with (int); values of any other
        /// declared type pass through unchanged.
        /// </summary>
        private static object fromReader(object value, string DataType)
        {
            if (DataType.ToUpper().Contains("INT"))
            {
                return int.Parse(string.Format("{0}", value));
            }
            else
                return value;
        }

        #region Статус БД

        /// <summary>
        /// Asks SQLite for today's date over a fresh connection. When the connection does not open,
        /// no row comes back or anything throws, it falls back to the local clock, so the caller
        /// always receives a value.
        /// </summary>
        public DateTime GetServerDate()
        {
            string query = "select  date('now')";
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                // OpenAsync is waited on synchronously with the timeout; an open that is still
                // pending after 2000 ms shows up as a State other than Open on the next line.
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetServerDate");
                    return DateTime.Now;
                }
                using var reader = new SqliteCommand(query, sqConnection).ExecuteReader();
                if (reader.Read())
                    return (DateTime)reader.GetValue(0);

            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetServerDate");
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Reads the single row of sVer on an already open connection. A missing table, an empty
        /// table or any read error gives 0 for both outputs and false, which testDB takes to mean
        /// the database has never been created.
        /// </summary>
        private bool GetVersion(SqliteConnection sqConnection, out int version, out int revision)
        {
            string query = "select Version, Revision from sVer";
            try
            {
                using var reader = new SqliteCommand(query, sqConnection).ExecuteReader();
                if (reader.Read())
                {
                    version = reader.GetInt32(0);
                    revision = reader.GetInt32(1);
                    return true;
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

        #region Проверка Базы данных
        /// <summary>
        /// Opens a connection, checks or upgrades the schema through testDB, and only then purges
        /// old rows when a retention period is set. info is passed by reference so that testDB can
        /// fill in Version and Message for the caller.
        /// </summary>
        public bool TestDB(ref DB_Info_Class info)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                // From here on a connection or schema problem returns false, with info.Message
                // describing it for the caller.
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "TestDB");
                    info.Message = "Ошибка соединения";
                    return false;
                }
                if (!testDB(sqConnection, true, ref info))
                    return false;
                // DbClearTime is a number of days: 30 deletes rows older than 30 days from every
                // table that ClearDatabase covers, while 0 or less keeps everything.
                if (info.DbClearTime > 0)
                    ClearDatabase(sqConnection, info.DbClearTime);
            
                return true;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "TestDB");
                return false;
            }
        }

        /// <summary>
        /// Reads the database version, creating the database when sVer cannot be read, then decides
        /// by major version whether the schema is accepted, upgraded or refused.
        /// </summary>
        private bool testDB(SqliteConnection sqConnection, bool isTestStructure, ref DB_Info_Class info)
        {
            int majVer = 0, minVer = 0;
            // The short-circuit order matters. When the first GetVersion succeeds nothing else
            // runs; only when it fails is the creation script executed and the version read again.
            // Both of those must succeed before the version is trusted.
            if (!GetVersion(sqConnection, out majVer, out minVer) && !(CreateNewDatabase(sqConnection) && GetVersion(sqConnection, out majVer, out minVer)))
            {
                info.Message = "Ошибка получения версии БД";
                return false;
            }

            // Set before the upgrade checks, so the caller sees the version found on disk even
            // when a later step fails.
            info.Version = string.Format("{0}.{1}", majVer, minVer);

            // Only major versions 4 and 5 are accepted. An accepted branch may run CreateOrTestDB,
            // reread the version and show a message when anything was added or rebuilt.
            switch (majVer)
            {
                case 0:
                    Common_Class.MessageBoxShow(mParent, "Версия БД {0} не поддерживается", "Ошибка БД");
                    return false;
                case 4:
                    // 4.10 and lower are refused; 4.11 and above always go through the structure
                    // check.
                    if (minVer < 11)
                        return false;
                    var isUpdate = false;
                    if (!CreateOrTestDB(sqConnection, out isUpdate) || !GetVersion(sqConnection, out majVer, out minVer))
                    {
                        Common_Class.MessageBoxShow(mParent, "Ошибка обновления БД", "Ошибка БД");
                        info.Message = "Ошибка обновления БД";
                        return false;
                    }
                    if (isUpdate)
                    {
                        info.Version = string.Format("{0}.{1}", majVer, minVer);
                        Common_Class.MessageBoxShow(mParent, $"БД обновлена до версии {majVer}.{minVer}", "Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                    }
                    break;
                case 5:
                    // Major version 5 runs the structure check only below minor 19: 5.18 is
                    // checked and possibly upgraded, while 5.19 and later are used as they are.
                    if (minVer < 19)
                    {
                        if (!CreateOrTestDB(sqConnection, out isUpdate) || !GetVersion(sqConnection, out majVer, out minVer))
                        {
                            Common_Class.MessageBoxShow(mParent, "Ошибка обновления БД", "Ошибка БД");
                            info.Message = "Ошибка обновления БД";
                            return false;
                        }
                        if (isUpdate)
                        {
                            info.Version = string.Format("{0}.{1}", majVer, minVer);
                            Common_Class.MessageBoxShow(mParent, $"БД обновлена до версии {majVer}.{minVer}", "Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                        }
                    }
                    break;
                // Any other major version, 6 and above included, is refused with a message in info
                // but without a message box.
                default:
                    info.Message = string.Format("Версия БД {0} не поддерживается", info.Version);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A database without sVer is new: the shipped script gives it the version table.
        /// </summary>
        private bool CreateNewDatabase(SqliteConnection sqConnection)
        {
            // Runs each statement of the shared creation script on one reused command and stops at
            // the first failure. That failure returns false and leaves a partly created database
            // behind.
            var sqCommand = new SqliteCommand("", sqConnection);
            foreach (string query in SQL_Base_Class.GetNewDatabaseQueries(SqlTypes.SQLite))
                if (!Sqlite_Exec(sqCommand, query)) return false;
            return true;
        }

        // создание или дград процедура
        public bool CreateOrTestDB(SqliteConnection sqConnection, out bool isUpdate)
        {
            // Walks the table definitions from SQL_Base_Class and brings the live schema in line
            // with them: missing tables are created, missing columns added, and columns whose
            // declared type differs are rebuilt. isUpdate becomes true as soon as any change is
            // attempted, whatever the result of the individual statements.
            isUpdate = false;
            try
            {
                foreach(SQL_TableClass sqTable in SQL_Base_Class.GetSqlTableList(SqlTypes.SQLite))
                {
                    // проверяем таблицу , если нет = создаем таблицу
                    string query = $" SELECT name FROM sqlite_master WHERE type = 'table' AND name = '{sqTable.tName}'";
                    // Table names come from the definitions and are written into the text. This
                    // same command object is later reused for the ALTER statements through
                    // Sqlite_Exec.
                    var sqCommand = new SqliteCommand(query, sqConnection);

                    var isTable = false;
                    using (var reader = sqCommand.ExecuteReader())
                    {
                        if (reader.HasRows)
                            isTable = true;
                    }

                    if (!isTable)
                    {
                        isUpdate = true;

                        // The table starts with only its identity column. Every other column is
                        // then added with ALTER TABLE, the same way a column missing from an
                        // existing table is added, so both paths share one column syntax.
                        query = $"CREATE TABLE {sqTable.tName}({sqTable.tIdentity} INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL)";
                        var isSQLite = Sqlite_Exec(sqCommand, query);
                       
                        foreach (var sqField in sqTable.listFields)
                        {
                            // Each column becomes ALTER TABLE name ADD column type null-spec,
                            // followed by "default value" unless fDefault is empty, in which case
                            // nothing follows the null-spec.
                            isSQLite = Sqlite_Exec(sqCommand,
                                string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}", 
                                sqTable.tName, 
                                sqField.fName, 
                                sqField.fType, 
                                sqField.fNull, 
                                sqField.fDefault == "" ? "" : "default " + sqField.fDefault));
                        }

                        foreach (var queryInit in sqTable.listFieldInitQuery)
                        {
                            isSQLite = Sqlite_Exec(sqCommand, queryInit);
                        }
                    }

                    // Проверяем поля
                    if (isTable)
                    foreach (var sqField in sqTable.listFields)
                    {
                        query = $"SELECT type FROM pragma_table_info('{sqTable.tName}') WHERE upper(name)= upper('{sqField.fName}')";
                        sqCommand = new SqliteCommand(query, sqConnection);
                        
                        var isField = false;
                        string srtType = "";
                        using (var reader = sqCommand.ExecuteReader())
                        {
                            // No row means the column is missing and is added in the else branch
                            // below.
                            if (reader.HasRows && reader.Read())
                            {
                                srtType = (string)reader.GetValue(0);
                                isField = true;
                            }
                        }

                        if (isField)
                        {
                            // Type names are compared case-insensitively, so INTEGER and integer
                            // count as equal; any other difference in spelling, such as INT
                            // against INTEGER, starts the rebuild below.
                            if (sqField.fType.ToUpper() != srtType.ToUpper())
                            {
                                // The rebuild is a chain in which each step runs only when the
                                // previous one succeeded: add temp_cl with the new type, copy the
                                // data in, drop the original column, add it again with type,
                                // null-spec and default, then copy the data back.
                                isUpdate = true;
                                // Records whether the original column has been dropped, because
                                // from that point temp_cl holds the only copy of its data.
                                bool isDropped = false;
                                // создаем временное поле
                                var isSQLite = Sqlite_Exec(sqCommand,
                                        string.Format("ALTER TABLE {0} ADD {1} {2} ",
                                        sqTable.tName,
                                        "temp_cl",
                                        sqField.fType));

                                // копируем данные в новое поле
                                if (isSQLite)
                                     isSQLite = Sqlite_Exec(sqCommand,
                                            string.Format("Update {0} set temp_cl = {1}  ",
                                            sqTable.tName,
                                            sqField.fName));
                                // удаляем проблемное поле
                                if (isSQLite)
                                    isSQLite = isDropped = Sqlite_Exec(sqCommand,
                                        string.Format("ALTER TABLE {0} DROP {1}  ",
                                        sqTable.tName,
                                        sqField.fName));
                                
                                // создаем заново с правильным типом
                                if (isSQLite)
                                    isSQLite = Sqlite_Exec(sqCommand,
                                        string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                        sqTable.tName,
                                        sqField.fName,
                                        sqField.fType,
                                        sqField.fNull,
                                        sqField.fDefault == "" ? "" : "default " + sqField.fDefault));

                                // копируем данные, попытка преоброзовать с полного типа
                                if (isSQLite)
                                    isSQLite = Sqlite_Exec(sqCommand,
                                        string.Format("Update {0}  set {1}=temp_cl   ",
                                        sqTable.tName,
                                        sqField.fName));

                                // удаляем временное поле, если в нём не единственная копия данных
                                if (isSQLite || !isDropped)
                                    isSQLite = Sqlite_Exec(sqCommand,
                                        string.Format("ALTER TABLE {0} DROP {1}  ",
                                        sqTable.tName,
                                        "temp_cl"));
                            }
                               
                        }
                        else // поле не найдено - создаем
                        {
                            // The new column gets the definition's type, null-spec and default;
                            // existing rows take the default, or NULL when there is none.
                            isUpdate = true;
                            var isSQLite = Sqlite_Exec(sqCommand,
                                string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}",
                                    sqTable.tName,
                                    sqField.fName,
                                    sqField.fType,
                                    sqField.fNull,
                                    sqField.fDefault == "" ? "" : "default " + sqField.fDefault));
                        }
                    }
                   // Initialisation statements run for every table on each check, after its
                   // columns are in place, whether the table already existed or was created above,
                   // so they have to tolerate being repeated.
                   foreach (var queryInit in sqTable.listFieldInitQuery)
                   {
                       var isSQLite = Sqlite_Exec(sqCommand, queryInit);
                   }
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "CreateOrTestDB");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes rows older than Days days from seven tables, each filtered by its own date
        /// column against datetime('now', '-N days'). A failed delete is only logged, the later
        /// tables are still tried, and the method always returns true.
        /// </summary>
        public bool ClearDatabase(SqliteConnection sqConnection, int Days)
        {
            // With Days 30 each cut-off is datetime('now', '-30 days'), so rows dated before that
            // moment are removed.
            string query = $"DELETE FROM DMatrix WHERE CodeDate< datetime('now', '-{Days} days');";
            var sqCommand = new SqliteCommand(query, sqConnection);

            Sqlite_Exec(sqCommand, query);
            query = $"DELETE FROM sOrders WHERE CreateDate< datetime('now', '-{Days} days');";
            sqCommand = new SqliteCommand(query, sqConnection);
            Sqlite_Exec(sqCommand, query);
            query = $"DELETE FROM sBoxes WHERE CreateDate< datetime('now', '-{Days} days');";
            sqCommand = new SqliteCommand(query, sqConnection);
            Sqlite_Exec(sqCommand, query);
            query = $"DELETE FROM sPallett WHERE CreateDate< datetime('now', '-{Days} days');";
            sqCommand = new SqliteCommand(query, sqConnection);
            Sqlite_Exec(sqCommand, query);
            query = $"DELETE FROM sBoxCodes WHERE CreateDate< datetime('now', '-{Days} days');";
            sqCommand = new SqliteCommand(query, sqConnection);
            Sqlite_Exec(sqCommand, query);
            query = $"DELETE FROM sReject WHERE RejectDate< datetime('now', '-{Days} days');";
            sqCommand = new SqliteCommand(query, sqConnection);
            Sqlite_Exec(sqCommand, query);
            query = $"DELETE FROM sCripto WHERE CodeDate< datetime('now', '-{Days} days');";
            sqCommand = new SqliteCommand(query, sqConnection);
            Sqlite_Exec(sqCommand, query);
            return true;
        }
        #endregion

        #region Управление линией

        /// <summary>
        /// Public wrapper: null means either that the connection failed or that the read or the row
        /// creation threw.
        /// </summary>
        public LineInfo_Class GetLineInfo(int LineID)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetLineInfo");
                    return null;
                }
                return GetLineInfo(sqConnection, LineID);
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetLineInfo");
                return null;
            }
        }

        /// <summary>
        /// Maps the sLines row of the line by column name, so column order does not matter and
        /// unknown columns are ignored. Each field is converted inside its own try, so one bad
        /// value is logged without losing the others.
        /// </summary>
        private LineInfo_Class GetLineInfo(SqliteConnection sqConnection, int LineID)
        {
            LineInfo_Class sLine = new LineInfo_Class();
            using var reader = new SqliteCommand(string.Format("SELECT * FROM sLines where LineID = {0}", LineID), sqConnection).ExecuteReader();
            if (reader.HasRows)
            {
                var fields = reader.FieldCount;
                if (reader.Read())
                {
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        object val = reader.GetValue(i);
                        var name = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (name)
                            {
                                // ID uses int.Parse directly, so a non-numeric ID throws, is
                                // caught for this field alone and leaves ID at its default.
                                case "ID":
                                    sLine.ID = int.Parse(string.Format("{0}", val));
                                    break;
                                case "LINEID":
                                    sLine.LineID = GetInt(val);
                                    break;
                                case "CURRENTORDERID":
                                    sLine.CurrentOrderId = GetInt(val);
                                    break;
                                case "CURRENTBOXID":
                                    sLine.CurrentBoxId = GetInt(val);
                                    break;
                                case "CURRENTBOXCNT":
                                    sLine.CurrentBoxCnt = GetInt(val);
                                    break;
                                case "CURRENTPALLETTID":
                                    sLine.CurrentPallettId = GetInt(val);
                                    break;
                                case "CURRENTPALLETTCNT":
                                    sLine.CurrentPallettCnt = GetInt(val);
                                    break;
                                case "CURRENTSTAFFID":
                                    sLine.CurrentStaffId = GetInt(val);
                                    break;
                                case "CURRENTWEIGHT":
                                    sLine.CurrentWeight = GetInt(val);
                                    break;
                                case "LINEINFO":
                                    sLine.LineInfo = (string)val;
                                    break;
                            }
                        }
                        catch (Exception ex) { LogCatch(ex, "GetLineInfo: field = " + name); }
                    }
                    return sLine;
                }
            }

            // No row for this line yet: one is inserted holding only LineID, and a new object for
            // that line is returned instead of the stored row, so the caller sees the object's
            // default counters.
            if (CreateLineInfo(sqConnection, LineID))
                return new LineInfo_Class(LineID);
            return null;
        }

        /// <summary>
        /// Writes the line's counters through UpdateLine; false when the connection fails, no row
        /// has that LineID, or anything throws.
        /// </summary>
        public bool SetLineInfo(int LineID, LineInfo_Class lineInfo)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "SetLineInfo");
                    return false;
                }
                return UpdateLine(sqConnection, LineID, lineInfo);
            }
            catch (Exception ex)
            {
                LogCatch(ex, "SetLineInfo");
                return false;
            }
        }

        /// <summary>
        /// Writes the line's live counters and its current order, box and pallet ids into its
        /// sLines row; false when no row has that LineID, because nothing was changed.
        /// </summary>
        private bool UpdateLine(SqliteConnection sqConnection, int LineId, LineInfo_Class lineInfo)
        {
            using var sqInsertNewItemCommand = new SqliteCommand(string.Format("update sLines set CurrentWeight = {1}, CurrentBoxCnt = {2},CurrentPallettCnt = {3}, CurrentItemsCnt = {4},CurrentOrderID = {5}, CurrentBoxID = {6},CurrentPallettID = {7} where Lineid = {0}",
                LineId, lineInfo.CurrentWeight,
                lineInfo.CurrentBoxCnt, lineInfo.CurrentPallettCnt,
                lineInfo.CurrentItemsCnt, lineInfo.CurrentOrderId,
                lineInfo.CurrentBoxId, lineInfo.CurrentPallettId), sqConnection);

            return sqInsertNewItemCommand.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Inserts a row with only LineID set and leaves every other column at its default; true
        /// when the insert added a row.
        /// </summary>
        public bool CreateLineInfo(SqliteConnection sqConnection, int LineID)
        {
            LineInfo_Class lineInfo = new LineInfo_Class();
            using var sqInsertNewItemCommand = new SqliteCommand(string.Format("Insert into sLines (LineID) values ( {0})", LineID), sqConnection);
            return sqInsertNewItemCommand.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Builds order and product pairs for the line. With ignoreOrders the first product is
        /// paired with an order object of id 0; otherwise orders are read for the line and each is
        /// matched to the product whose ID equals its ProductionId.
        /// </summary>
        public List<ProductionOrderInfo> GetProductsWithOrders(int LineID, int OrderId, bool ignoreOrders)
        {
            try
            {
                List<ProductionOrderInfo> listProdWithOrder = new List<ProductionOrderInfo>();

                using var sqConnection = new SqliteConnection(sql_connection_string);

                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetProductsWithOrders");
                    return null;
                }

                // An empty product table gives an empty list here, not null.
                if (ignoreOrders)
                {
                    var list_prod = ReadProduction(sqConnection, 0);

                    if (list_prod.Count > 0)
                    {
                        var pOrder = new ProductionOrderInfo();
                        pOrder.order = new OrderClass(0);
                        pOrder.production = list_prod[0];
                        listProdWithOrder.Add(pOrder);
                    }
                }
                else
                {
                    var list_orders = ReadOrders(sqConnection, OrderId, LineID, false);
                    if (list_orders == null)
                        return new List<ProductionOrderInfo>();
                    // A specific order must resolve to exactly one order and then exactly one
                    // product; anything else returns null, which a caller can tell apart from an
                    // empty list.
                    if (OrderId > 0 && list_orders.Count != 1)
                        return null;

                    // For a specific order only its product is read; for all orders the whole
                    // product table is read once and matched in memory below.
                    var list_prod = ReadProduction(sqConnection, OrderId > 0 ? list_orders[0].ProductionId : 0);
                    if (OrderId > 0 && list_prod.Count != 1)
                        return null;


                    // An order whose product id matches no product row is dropped from the result;
                    // if several products matched, the last one would be kept.
                    foreach (var order in list_orders)
                    {
                        if (list_prod.Count > 0)
                        {
                            var pOrder = new ProductionOrderInfo();
                            pOrder.order = order;
                            foreach (var prod in list_prod)
                            {
                                if (pOrder.order.ProductionId == prod.ID)
                                    pOrder.production = prod;
                            }
                            if (pOrder.production != null)
                                listProdWithOrder.Add(pOrder);
                        }
                    }
                }
                return listProdWithOrder;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        /// <summary>
        /// Reads every product with no filter on line or use flag; null means the connection or the
        /// read failed.
        /// </summary>
        public List<ProductionClass> GetListProducts()
        {
            try
            {
                List<ProductionClass> list_prod = new List<ProductionClass>();
                using var sqConnection = new SqliteConnection(sql_connection_string);

                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetProductsWithOrders");
                    return null;
                }

                list_prod = ReadProduction(sqConnection, 0);
               
                return list_prod;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        /// <summary>
        /// Starts, stops or closes an order on a line in one transaction; the result is the
        /// transaction's success, not whether a row matched.
        /// </summary>
        public bool UpdateOrder(int OrderId, int LineId, bool isWork, bool isClosed)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "UpdateOrder");
                    return false;
                }
                // остановка заказа
                var iq = isClosed ? $"isClosed = CASE WHEN id = {OrderId} THEN 1 ELSE isClosed END ," : "";
                var query = isWork ? string.Format("UPDATE sOrders SET {2} inWork = CASE WHEN id = {1} THEN 1 ELSE 0 END WHERE lineId = {0}", LineId, OrderId, iq) :
                                string.Format("update sOrders set {2} inWork = 0 where lineid={0} and id = {1}", LineId, OrderId, iq);
                // The affected-row count is not examined, so an order id that matches nothing
                // still returns true.
                var bRes = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, "UpdateOrder", out var iUpdate);
                return bRes;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateOrder");
                return false;
            }
        }

        /// <summary>
        /// Returns the order only when the lookup gives exactly one match; no match or several
        /// matches both give null.
        /// </summary>
        public OrderClass ReadOrder(int OrderId, int LineId, bool isAll)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "ReadOrder");
                    return null;
                }

                var lOrders = ReadOrders(sqConnection, OrderId, LineId, isAll);
                // ReadOrders returns an empty list rather than null after its own failures, so
                // those also end up as null here.
                if (lOrders is { Count: 1 })
                    return lOrders[0];

                return null;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadOrder");
                return null;
            }
        }

        /// <summary>
        /// Reads orders inside a retried transaction, mapping columns by name, and for line
        /// requests filters the rows again in memory against each order's own line list.
        /// </summary>
        private List<OrderClass> ReadOrders(SqliteConnection sqConnection, int OrderId, int LineId, bool isAll)
        {
            string query;
            // A non-negative LineId selects in-use orders of that line or with LineId 0 and,
            // unless isAll is set, only open ones; OrderId 0 or less returns all of them, running
            // orders first and then newest first. A negative LineId looks the order up by ID
            // alone, ignoring the use, closed and line columns.
            if (LineId >= 0)
            {
                if (isAll)
                    query = OrderId <= 0 ? string.Format("SELECT * FROM sOrders where  isUse=1 and  (LineId={0} or LineId=0)  order by inWork desc, CreateDate desc", LineId) :
                                            string.Format("SELECT * FROM sOrders where  isUse=1 and ID = {0} and  (LineId={1} or LineId=0)", OrderId, LineId);
                else
                    query = OrderId <= 0 ? string.Format("SELECT * FROM sOrders where isClosed=0 and isUse=1 and  (LineId={0} or LineId=0)  order by inWork desc, CreateDate desc", LineId) :
                                            string.Format("SELECT * FROM sOrders where isClosed=0 and isUse=1 and ID = {0} and  (LineId={1} or LineId=0)", OrderId, LineId);
            }
            else
                query = string.Format("SELECT * FROM sOrders where ID = {0}", OrderId);

            // Line requests read under ReadCommitted and plain ID lookups under ReadUncommitted.
            // Unlike the helpers above, the transaction is begun before the loop and replaced only
            // after a rolled-back attempt.
            var trans = sqConnection.BeginTransaction(LineId >= 0 ? System.Data.IsolationLevel.ReadCommitted : System.Data.IsolationLevel.ReadUncommitted);

            // Same attempt count as the helpers: four passes at most.
            int Count = 0;
            do
            {
                try
                {
                    List<OrderClass> result = new List<OrderClass>();
                    using (var sqCommand = new SqliteCommand(query, sqConnection, trans))
                    {
                        using var reader = sqCommand.ExecuteReader();
                        int fields = reader.FieldCount;
                        while (reader.Read())
                        {
                            OrderClass _order = new OrderClass(0);
                            for (int i = 0; i < fields; i++)
                            {
                                var DataType = reader.GetDataTypeName(i).ToUpper();
                                object val = (reader.GetValue(i));

                                var name = reader.GetName(i).ToUpper();

                                try
                                {
                                    switch (name)
                                    {
                                        case "ID":
                                            _order.ID = GetInt(val);
                                            break;
                                        case "ORDERNUM":
                                            _order.OrderNum = GetInt(val);
                                            break;
                                        case "ISUSE":
                                            _order.isUse = GetInt(val);
                                            break;
                                        case "ORDERNAME":
                                            _order.OrderName = (string)val;
                                            break;
                                        case "PRODUCTION":
                                            _order.ProductionId = GetInt(val);
                                            break;
                                        case "WEIGTHTOTAL":
                                            _order.WeightTotal = GetInt(val);
                                            break;
                                        case "WEIGTHCURRENT":
                                            _order.WeightCurrent = GetInt(val);
                                            break;
                                        case "WEIGTHBOX":
                                            _order.WeightBox = GetInt(val);
                                            break;
                                        case "INWORK":
                                            _order.inWork = GetInt(val);
                                            break;
                                        case "ISPRINT":
                                            _order.isPrint = GetInt(val);
                                            break;
                                        case "ISCLOSED":
                                            _order.isClosed = GetInt(val);
                                            break;
                                        case "ISUSESCALE":
                                            _order.isUseScale = GetInt(val);
                                            break;
                                        case "ISUSEPRINTERLOCAL":
                                            _order.isUsePrinterLocal = GetInt(val);
                                            break;
                                        case "ITEMSINBOX":
                                            _order.ItemsInBox = GetInt(val);
                                            break;
                                        case "ITEMSCOUNT":
                                            _order.ItemsCount = GetInt(val);
                                            break;
                                        case "BOXCOUNT":
                                            _order.BoxCount = GetInt(val);
                                            break;
                                        case "BOXTOTAL":
                                            _order.BoxTotal = GetInt(val);
                                            break;
                                        case "ITEMSINPALLETT":
                                            _order.ItemsInPallett = GetInt(val);
                                            break;
                                        case "BOXINPALLETT":
                                            _order.BoxInPallett = GetInt(val);
                                            break;
                                        case "LINEID":
                                            _order.LineID = GetInt(val);
                                            break;
                                        case "LISTLINES":
                                            _order.ListLines = (string)val;
                                            break;
                                        case "ORDERDATE":

                                            // The date may arrive as text or as a DateTime. Text
                                            // is parsed with the current culture, and anything
                                            // else, NULL included, becomes the current time;
                                            // OrderDate always mirrors OrderDateDT as a short date
                                            // string.
                                            if (val is string dateValue)
                                            {
                                                _order.OrderDateDT = DateTime.Parse(dateValue);
                                            }
                                            else if (val is DateTime dateTimeValue)
                                            {
                                                _order.OrderDateDT = dateTimeValue;
                                            }
                                            else
                                            {
                                                _order.OrderDateDT = DateTime.Now;
                                            }
                                            _order.OrderDate = _order.OrderDateDT.ToShortDateString();

                                            break;
                                        case "ISUSEORDERDATE":
                                            _order.isUseOrderDate = GetInt(val);
                                            break;
                                        case "CUSTOMER":
                                            _order.Customer = (string)val;
                                            break;
                                        case "SERIAL":
                                            _order.Serial = (string)val;
                                            break;
                                        case "FIELD1":
                                            _order.OrderFld1 = (string)val;
                                            break;
                                        case "FIELD2":
                                            _order.OrderFld2 = (string)val;
                                            break;
                                        case "FIELD3":
                                            _order.OrderFld3 = (string)val;
                                            break;
                                        case "FIELD4":
                                            _order.OrderFld4 = (string)val;
                                            break;
                                        case "FIELD5":
                                            _order.OrderFld5 = (string)val;
                                            break;
                                        case "BATCH":
                                            _order.Batch = (string)val;
                                            break;
                                        case "CUSTOMEAN13":
                                            _order.CustomEAN13 = (string)val;
                                            break;
                                        case "CUSTOMEAN128":
                                            _order.CustomEAN128 = (string)val;
                                            break;
                                        case "CUSTOMITF14":
                                            _order.CustomITF14 = (string)val;
                                            break;
                                        case "WEIGHTPALLETT":
                                            _order.WeightPallett = GetInt(val);
                                            break;
                                        case "PALLETTCOUNT":
                                            _order.PallettCount = GetInt(val);
                                            break;
                                        case "ITEMSPALLETTCOUNT":
                                            _order.ItemsPallettCount = GetInt(val);
                                            break;
                                        case "BOXPALLETTCOUNT":
                                            _order.BoxPallettCount = GetInt(val);
                                            break;
                                        case "STORLIFE":
                                            _order.StorLife = GetInt(val);
                                            break;
                                    }
                                }
                                catch (Exception ex) { LogCatch(ex, "ReadOrders: field = " + name); }
                            }
                            
                            if (LineId >= 0)
                            {
                                List<int> listLineid = new List<int>();
                                if (_order.LineID == 0 && _order.ListLines != "")
                                {
                                    char[] delimiterChars = { ' ', ',' };
                                    // Spaces and commas both separate entries, and empty pieces
                                    // from runs of separators are discarded.
                                    foreach (string sline in _order.ListLines.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        // Entries that are not numbers are skipped without notice.
                                        if (int.TryParse(sline, out var iline))
                                            listLineid.Add(iline);
                                    }
                                }
                                else if (_order.LineID != 0)
                                    listLineid.Add(_order.LineID);
                                else
                                    listLineid.Add(LineId);

                                // The first matching entry adds the order once and leaves the
                                // loop, so a line listed twice does not add a duplicate.
                                foreach (int lineIdInList in listLineid)
                                {
                                    if (LineId == lineIdInList)
                                    {
                                        result.Add(_order);
                                        break;
                                    }
                                }
                            }
                            else
                                result.Add(_order);
                        }
                    }
                    // Rows are collected into a fresh list on each attempt, so a retried read
                    // never carries rows over from a rolled-back one.
                    trans.Commit();
                    return result;
                }
                catch (SqliteException sqex)
                {
                    // On a SqliteException the attempt is rolled back and, while attempts remain,
                    // a new transaction is opened for the next pass; after the fourth failure none
                    // is opened.
                    LogCatch(sqex, "ReadOrders");
                    trans.Rollback();
                    if (Count < 3)
                        trans = sqConnection.BeginTransaction(LineId >= 0 ? System.Data.IsolationLevel.ReadCommitted : System.Data.IsolationLevel.ReadUncommitted);
                }
                catch (Exception ex) { LogCatch(ex, "ReadOrders"); Count = 4; }
            }
            while (Count++ < 3);
            // Reached after four failed attempts, or after a non-SQLite error that sets Count to 4
            // so the loop test fails at once; to the caller both look like an empty result.
            return new List<OrderClass>();
        }

        /// <summary>
        /// Reads all products when ProductionId is 0 or less, otherwise the one with that ID.
        /// Columns are mapped by name, with DAYSOFOUT stored as StorLife and CAMERAPOSITION as
        /// ParametrGroup, and a value that fails its conversion is logged and left at its default.
        /// </summary>
        private List<ProductionClass> ReadProduction(SqliteConnection sqConnection, int ProductionId)
        {
            // An ID with no row gives an empty list, which GetProductsWithOrders turns into null
            // for a specific order.
            var sqCommand = new SqliteCommand(ProductionId <= 0 ? string.Format("SELECT * FROM sProduction ") :
                                                                  string.Format("SELECT * FROM sProduction where ID={0} ", ProductionId), sqConnection);
            List<ProductionClass> listProduction = new List<ProductionClass>();
            using (var reader = sqCommand.ExecuteReader())
            {
                var fields = reader.FieldCount;
                while (reader.Read())
                {
                    ProductionClass prod = new ProductionClass(0);
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        object val = reader.GetValue(i);

                        var name = reader.GetName(i).ToUpper();

                        try
                        {
                            switch (name)
                            {
                                case "ID":
                                    prod.ID = GetInt(val);
                                    break;
                                case "SHILDNUM":
                                    prod.ShildID = GetInt(val);
                                    break;
                                case "ISUSE":
                                    prod.isUse = GetInt(val);
                                    break;
                                case "PRODNAME":
                                    prod.Name = (string)val;
                                    break;
                                case "CAPTION":
                                    prod.Caption = (string)val;
                                    break;
                                case "COMPOUND":
                                    prod.Compound = (string)val;
                                    break;
                                case "COMMENT":
                                    prod.Comment = (string)val;
                                    break;
                                case "PRICE":
                                    prod.Price = GetInt(val);
                                    break;
                                case "TARE":
                                    prod.Tare = GetInt(val);
                                    break;
                                case "BOXTARE":
                                    prod.BoxTare = GetInt(val);
                                    break;
                                case "PLU":
                                    prod.PLU = GetInt(val);
                                    break;
                                case "DAYSOFOUT":
                                    prod.StorLife = GetInt(val);
                                    break;
                                case "PREF":
                                    prod.Prefix = GetInt(val);
                                    break;
                                case "GTIN":
                                    prod.GTIN = (string)val;
                                    break;
                                case "GTIN_2":
                                    prod.GTIN_2 = (string)val;
                                    break;
                                case "NAMEFORSHILD":
                                    prod.NameForShild = (string)val;
                                    break;
                                case "SERTDATE":
                                    prod.SertDate = (string)val;
                                    break;
                                case "SERTNAME":
                                    prod.SerName = (string)val;
                                    break;
                                case "SERTNUM":
                                    prod.SertNum = (string)val;
                                    break;
                                case "TNVD":
                                    prod.Tnvd = (string)val;
                                    break;
                                case "VSD":
                                    prod.VSD = (string)val;
                                    break;
                                case "CODE1C":
                                    prod.Code1C = (string)val;
                                    break;
                                case "ISUSEQS":
                                    prod.isUseQS = GetInt(val);
                                    break;
                                case "ISUSEUUID":
                                    prod.isUseUuid = GetInt(val);
                                    break;
                                case "SHILDRESUMEID":
                                    prod.ShildResumeID = GetInt(val);
                                    break;
                                case "SHILDPALLETID":
                                    prod.ShildPalletID = GetInt(val);
                                    break;
                                case "WINMAX":
                                    prod.WinMax = GetInt(val);
                                    break;
                                case "WINMIN":
                                    prod.WinMin = GetInt(val);
                                    break;
                                case "FIELD1":
                                    prod.Field1 = (string)val;
                                    break;
                                case "FIELD2":
                                    prod.Field2 = (string)val;
                                    break;
                                case "FIELD3":
                                    prod.Field3 = (string)val;
                                    break;
                                case "FIELD4":
                                    prod.Field4 = (string)val;
                                    break;
                                case "FIELD5":
                                    prod.Field5 = (string)val;
                                    break;
                                case "FIELD6":
                                    prod.Field6 = (string)val;
                                    break;
                                case "FIELD7":
                                    prod.Field7 = (string)val;
                                    break;
                                case "FIELD8":
                                    prod.Field8 = (string)val;
                                    break;
                                case "FIELD9":
                                    prod.Field9 = (string)val;
                                    break;
                                case "FIELD10":
                                    prod.Field10 = (string)val;
                                    break;
                                case "FIELD11":
                                    prod.Field11 = (string)val;
                                    break;
                                case "FIELD12":
                                    prod.Field12 = (string)val;
                                    break;
                                case "FIELD13":
                                    prod.Field13 = (string)val;
                                    break;
                                case "FIELD14":
                                    prod.Field14 = (string)val;
                                    break;
                                case "FIELD15":
                                    prod.Field15 = (string)val;
                                    break;
                                case "LINEID":
                                    prod.LineId = GetInt(val);
                                    break;
                                case "FIXWEIGHT":
                                    prod.FixWeight = GetInt(val);
                                    break;
                                case "FIXBOXWEIGHT":
                                    prod.FixBoxWeight = GetInt(val);
                                    break;
                                case "ISSTATICMEASURE":
                                    prod.isStaticWeigth = GetInt(val);
                                    break;
                                case "INN":
                                    prod.INN = (string)val;
                                    break;
                                case "GSP":
                                    prod.GSP = (string)val;
                                    break;
                                case "ISNOTCHECKBARCODE":
                                    prod.isNotCheckBarCode = GetInt(val);
                                    break;
                                case "CAMERAPOSITION":
                                    prod.ParametrGroup = GetInt(val);
                                    break;
                            }
                        }
                        catch (Exception ex) { LogCatch(ex, "ReadProduction: field = " + name); }
                    }
                    listProduction.Add(prod);
                }
            }
            return listProduction;
        }
        
        /// <summary>
        /// Lists the item rows in DMatrix recorded for one marking code id, excluding error rows
        /// and filtering on the deleted flag. null means failure; an empty list means no match.
        /// </summary>
        public List<Results> GetInfoFromGS(int CriptoID, bool isDeleted)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetInfoFromGS");
                    return null;
                }

                // Columns are read by position below, so this SELECT list and the index numbers in
                // the loop must change together.
                string query = string.Format("select  id,Prod,OrderID,Weight, LineID,Box,BoxNum, Pallett,PallettNum, DateWork FROM DMatrix where Cripto={0} and isError=0 and isDeleted={1}", CriptoID, isDeleted ? 1 : 0);
                List<Results> results = new List<Results>();

                int count = 0;
                using (var reader = new SqliteCommand(query, sqConnection).ExecuteReader())
                {
                    if (!reader.HasRows && CriptoID > 0)
                        return new List<Results>(); // если нет криптокода, то и не должно быть подтвержденных случаев, а если есть, то код не существующий

                    while (reader.Read())
                    {
                        Results result = new Results();
                        result.ID = GetIntFromDB(reader, 0);
                        result.ProdId = GetIntFromDB(reader, 1);
                        result.OrderId = GetIntFromDB(reader, 2);
                        result.Weigth = GetIntFromDB(reader, 3);
                        result.LineId = GetIntFromDB(reader, 4);
                        result.BoxID = GetIntFromDB(reader, 5);
                        result.BoxNum = GetIntFromDB(reader, 6);
                        result.PallettID = GetIntFromDB(reader, 7);
                        result.PallettNum = GetIntFromDB(reader, 8);

                        // DateWork is stored as text and must match dd-MM-yyyy HH:mm:ss exactly;
                        // any other layout throws FormatException, and the whole call then returns
                        // null.
                        var sdate = (string)reader.GetValue(9);
                        result.rDate = DateTime.ParseExact(sdate, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);

                        // CriptoId is copied from the argument rather than read from the row,
                        // since every row matched it.
                        result.CriptoId = CriptoID;
                        count++;
                        results.Add(result);
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetInfoFromGS");
                return null;
            }
        }

        /// <summary>
        /// Reserves up to CNT marking codes for the order and returns them; null when the
        /// connection fails, the reservation fails or anything throws. iStep records how far the
        /// call got, so the log shows where an exception came from.
        /// </summary>
        public List<GS1_Content> GetCriptoCodes(ProductionOrderInfo sProd, int CNT)
        {
            int iStep = 0;
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                iStep = 1;
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetCroptoCodes");
                    return null;
                }

                iStep = 2;
                GetCriptoCodes(sqConnection, sProd, CNT, out var lResult);

                iStep = 3;
                // When the private call finds no free codes it returns false with an empty list,
                // and that empty list is passed on; only a null list becomes null here.
                if (lResult != null)
                    return lResult;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCroptoCodes" + iStep.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns the codes held in the order's stack to the free pool. The ids the stack reports
        /// as not yet checked are reset to isUsed 0, but only rows whose isCheck is still 0, so
        /// codes confirmed in the meantime stay used. Returns the number of rows reset, 0 when
        /// there is nothing to release, and -1 without a stack or on failure.
        /// </summary>
        public int ReleaseCriptoCodes(ProductionOrderInfo sProd)
        {
            if (sProd.mCriptoStack == null)
                return -1;
            try
            {
                // No connection is opened when the stack has nothing to release.
                List<int> iIdList = sProd.mCriptoStack.GetNotChecketIDs(false);

                if (iIdList.Count > 0)
                {
                    using var sqConnection = new SqliteConnection(sql_connection_string);
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "ReleaseCriptoCodes");
                        return -1;
                    }

                    // Builds an id list such as "12,13,14,"; the trailing comma is trimmed inside
                    // the IN clause below.
                    string sID = "";
                    for (int i = 0; i < iIdList.Count; i++)
                    {
                        sID += string.Format("{0},", iIdList[i]);
                    }

                    var sqCommand = new SqliteCommand(string.Format("update sCripto set isUsed = 0 where isCheck= 0 and id in ({0})", sID.TrimEnd(',')), sqConnection);
                    return sqCommand.ExecuteNonQuery();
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
        /// Fetches one marking code by its row id without changing its state; an id with no row
        /// gives an empty list, and failures give null.
        /// </summary>
        public List<GS1_Content> GetCroptoCodes(int CriptoId)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetCroptoCodes");
                    return null;
                }

                var lResult = GetCriptoCodes(sqConnection, CriptoId);
                if (lResult != null)
                    return lResult;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCroptoCodes id");
            }
            return null;
        }

        /// <summary>
        /// Each returned object is marked as neither used nor checked whatever the row's flags say,
        /// and s99_uuid comes from the uuid column, 0 when it is NULL.
        /// </summary>
        private List<GS1_Content> GetCriptoCodes(SqliteConnection sqConnection, int CriptoId)
        {
            List<GS1_Content> resultList = new List<GS1_Content>();
            try
            {
                // An ID is unique, so the loop yields at most one object.
                using var reader = new SqliteCommand(string.Format("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, uuid  from sCripto where ID ={0}", CriptoId), sqConnection).ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        GS1_Content result = new GS1_Content();
                        result.CriptoEn = true;
                        result.CriptoID = reader.GetInt32(0);
                        result.s01_GTIN = reader.GetString(1);
                        result.s21_SN = reader.GetString(2);
                        result.s91_CriptoKey = reader.GetString(3);
                        result.s92_CriptoTail = reader.GetString(4);
                        result.s93_CriptoCode = reader.GetString(5);
                        result.s99_uuid = GetIntFromDB(reader, 6);
                        result.isCheck = result.isUsed = 0;
                        resultList.Add(result);
                    }
                }
                return resultList;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCroptoCode");
            }
            return null;
        }

        /// <summary>
        /// Reserves free codes in four steps, using isUsed as a claim marker: select up to CNT free
        /// ids, move them to the line's marker LineID + 2, read back every row carrying that
        /// marker, then set those rows to 1. With LineID 3 the marker is 5, and rows passing from 0
        /// to 5 to 1 no longer meet any selection's isUsed = 0 condition.
        /// </summary>
        private bool GetCriptoCodes(SqliteConnection sqConnection, ProductionOrderInfo sProd, int CNT, out List<GS1_Content> lResult)
        {
            // A missing product or order gives false with an empty list, and no query runs.
            if (sProd == null || sProd.production == null || sProd.order == null)
            {
                lResult = new List<GS1_Content>();
                return false;
            }

            // Captured before any work, so every log line of this call carries the same number.
            var cc = criptocount_glob++;
            bool bRelease = false;
            bool bFinishCommit = false;

            List<GS1_Content> resultList = new List<GS1_Content>();

            int Count = 0;
            int iStep = 0;
            try
            {
                // A code is free when it is unused, unchecked, unsent and enabled, its GTIN is
                // LIKE the product's, and it belongs to this order or to none. Single quotes in
                // the GTIN are doubled for the SQL literal, LIMIT caps the number at CNT, and
                // ORDER BY id hands out the lowest ids first.
                var query = string.Format("SELECT id  from sCripto where GTIN like '{2}' and isUsed=0 and isCheck=0 and isSend=0 and isEnable=1 and (OrderID={3} or OrderID=0) order by id  LIMIT {1}",
                                            mParam.LineID + 2, CNT, sProd.production.GTIN?.Replace("'", "''"), sProd.order.ID);

                // Returns true with an empty list when nothing is free, which the next check turns
                // into false.
                bool bResult = SQL_GetSingleIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, $"GetCriptoCodes (4)", out List<int> IdList);

                if (!bResult)
                {
                    lResult = null;
                    return false;
                }

                // No free codes is reported as false with an empty list, which lets callers tell
                // running out of codes apart from a database error, reported as null.
                if (IdList == null || IdList.Count <= 0)
                {
                    lResult = new List<GS1_Content>();
                    return false;
                }

                string sId = "";

                foreach (var id in IdList)
                {
                    sId += id.ToString() + ",";
                }

                sId = sId.TrimEnd(',');

                // Only rows still at 0 move to the marker, so an id claimed by another caller
                // between the select and this update is skipped rather than taken twice.
                query = string.Format("update sCripto set isUsed = {0} where isUsed = 0 and id in (  {1})", mParam.LineID + 2, sId);
                // помечаем 
                bResult = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"GetCriptoCodes (4)", out var iUpdate);
                // читаем
                Count = 0;
                // Reset because the retry loop below tests it to stop after its first successful
                // commit.
                bFinishCommit = false;
                do
                {
                    SqliteTransaction trans = sqConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
                    try
                    {
                        // Cleared at the start of each attempt, so a retried read does not
                        // duplicate rows from a rolled-back one.
                        resultList.Clear();
                        // Reads every row carrying this line's marker, not only the ids selected
                        // above, so rows left at the marker by an earlier interrupted call are
                        // handed out as well.
                        query = string.Format("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93  from sCripto where isUsed ={0}", mParam.LineID + 2);
                        using (var sqCommand = new SqliteCommand(query, sqConnection, trans))
                        {
                            using (var reader = sqCommand.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        GS1_Content result = new GS1_Content();
                                        result.CriptoEn = true;
                                        result.CriptoID = reader.GetInt32(0);
                                        result.s01_GTIN = reader.GetString(1);
                                        result.s21_SN = reader.GetString(2);
                                        result.s91_CriptoKey = reader.GetString(3);
                                        result.s92_CriptoTail = reader.GetString(4);
                                        result.s93_CriptoCode = reader.GetString(5);
                                        result.isUsed = result.isCheck = 0;
                                        resultList.Add(result);
                                    }
                                }
                            }
                        }
                        iStep = 2;
                        trans.Commit();
                        // Logged only when an earlier attempt failed, to record the recovery.
                        if (bRelease)
                            LogCatch(string.Format("{0}  ;count =  {1}; Cnt = {2} ", "Release  GetCroptoCodes (3) OK ", iStep, cc), "GetCroptoCodes (3)");
                        bFinishCommit = true;
                    }
                    catch (SqliteException sqex)
                    {
                        // Rolled back before logging; after four such failures the loop ends and
                        // bFinishCommit stays false.
                        trans.Rollback();
                        LogCatch(sqex, string.Format("GetCriptoCodes (3) Step RollBack = {0}, Cnt = {1}", iStep, cc));
                        bRelease = true;
                        lResult = null;
                        Thread.Sleep(20);
                    }
                    catch (Exception ex)
                    {
                        LogCatch(ex, string.Format("GetCriptoCodes (3) Error Step = {0}, Cnt = {1}", iStep, cc));
                        bRelease = true;
                        lResult = null;
                        trans.Rollback();
                        return false;
                    }
                }
                while (Count++ < 3 && !bFinishCommit);

                // After four failed reads the codes stay at the marker and are not returned; a
                // later call for this line picks them up through the marker query.
                if (!bFinishCommit)
                {
                    lResult = null;
                    return false;
                }
                // устанавливаем статус использовано
                query = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                // Finalises the claim. If this fails, null is returned even though the list was
                // read, and the rows stay at the marker.
                bResult = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"GetCriptoCodes (4)", out iUpdate);
                if (!bResult)
                {
                    lResult = null;
                    return false;
                }

                iStep = 3;
                lResult = resultList;
                return true;
            }
            catch (Exception ex)
            {
                LogCatch(ex, string.Format("GetCriptoCodes_2 Error Step = {0}, Cnt = {1}", iStep, cc));
                bRelease = true;
                lResult = null;
                return false;
            }
        }

        /// <summary>
        /// Opens a new connection for each attempt and repeats the whole generation, up to four
        /// times, while the private method returns null; a failed open ends the retries at once
        /// with null.
        /// </summary>
        public List<GS1_Content> GetUuidCodes(ProductionOrderInfo sProd, int CNT)
        {

            int Count = 0;
            int nStep = 0;
            try
            {
                do
                {
                    // The using declaration disposes this connection at the end of each pass,
                    // before the next attempt opens another.
                    using var sqConnection = new SqliteConnection(sql_connection_string);
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetUuidCodes");
                        return null;
                    }

                    // nStep is shared by all attempts, so its last value reflects the furthest
                    // step any attempt reached.
                    List<GS1_Content> lResult = GetUuidCodes(sqConnection, sProd, CNT, ref nStep);
                    if (lResult != null)
                        return lResult;
                }
                while (Count++ < 3);
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetUuidCodes");
            }
            return null;
        }

        /// <summary>
        /// Produces CNT uuid-numbered codes for the order on this line. It tops up the order's free
        /// rows by inserting new ones with rising uuid numbers, moves the free rows to the line's
        /// marker LineID + 2, reads back the marked rows, sets them used and records the last uuid
        /// read on the order.
        /// </summary>
        private List<GS1_Content> GetUuidCodes(SqliteConnection sqConnection, ProductionOrderInfo sProd, int CNT, ref int StepCount)
        {
            List<GS1_Content> resultList = new List<GS1_Content>();

            // A missing order or product gives an empty list, not null, so the public wrapper does
            // not retry.
            if (sProd == null || sProd.order == null || sProd.production == null)
                return resultList;

            try
            {
                // ifnull turns an order with no rows yet into 0, so the first uuid generated is 1.
                string query = string.Format("select  ifnull(max(uuid),0) from sCripto where LineId = {1} and OrderId = {0}  ", sProd.order.ID, mParam.LineID);
                var bResult = SQL_GetSingleIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetUuidCodes", out int iMaxIndex);
                if (!bResult)
                    return null;
                // Counts the rows of this order and line still at isUsed 0, which are reused
                // before any new row is inserted.
                query = string.Format("select ifnull(count(id),0) from sCripto where OrderId = {0} and LineId = {1} and isUsed=0 ", sProd.order.ID, mParam.LineID);
                bResult = SQL_GetSingleIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetUuidCodes (1)", out int NotUsedCount);

                if (!bResult)
                    return null;

                string addIn = "";
                var gtin = sProd.production.GTIN?.Replace("'", "''");
                // Inserts only the shortfall: with CNT 5, two free rows and a highest uuid of 40,
                // three rows with uuid 41, 42 and 43 are added. When enough free rows exist the
                // loop does not run and addIn stays empty.
                for (int i = 0; i < CNT - NotUsedCount; i++)
                    addIn += $"({sProd.production.ID},'{gtin}',{mParam.LineID},{sProd.order.ID},{mParam.LineID + 2}, {++iMaxIndex}, 1),";

                // New rows are inserted already carrying the marker in isUsed, so they are read
                // back together with the free rows marked next.
                if (addIn != "")
                {
                    // Trim removes the trailing comma of the last tuple before it is joined to the
                    // INSERT.
                    query = $"insert into sCripto (Plu, GTIN,LineId, OrderId, isUsed, uuid, isEnable) values {addIn.Trim(' ', ',')}";
                    // вставляем 
                    SQL_Insert(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetUuidCodes(2)");
                }

                // From here on a retry by the public wrapper would find the inserted rows already
                // at the marker.
                StepCount = 1;
                // помечаем 
                query = string.Format("update sCripto set isUsed={0} where isUsed =0 and LineId = {1} and OrderId = {2}", mParam.LineID + 2, mParam.LineID, sProd.order.ID);
                // Moves only this order's free rows on this line to the marker.
                bResult = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"GetUuidCodes (3)", out var iUpdate);

                if (!bResult)
                    return null;
                // читаем
                var Count = 0;
                var bFinishCommit = false;
                // Holds the uuid of the last row read, which the order's LastUuid receives at the
                // end; it stays 1 when no row is read.
                var maxuidd = 1;
                do
                {
                    SqliteTransaction trans = sqConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
                    try
                    {
                        resultList.Clear();
                        // Like the code reservation, this reads every row at the line's marker,
                        // not only those of this order.
                        query = string.Format("select id, GTIN, uuid  from sCripto where isUsed ={0}", mParam.LineID + 2);
                        using (var sqCommand = new SqliteCommand(query, sqConnection, trans))
                        {
                            using (var reader = sqCommand.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        GS1_Content result = new GS1_Content();
                                        result.CriptoEn = true;
                                        result.CriptoID = GetIntFromDB(reader, 0);
                                        result.s01_GTIN = (string)reader.GetValue(1);
                                        // Rows come back in whatever order SQLite returns them, so
                                        // maxuidd is the last row's uuid and is not compared with
                                        // the others.
                                        result.s99_uuid = maxuidd = GetIntFromDB(reader, 2);
                                        result.isCheck = result.isUsed = 0;
                                        resultList.Add(result);
                                    }
                                }
                            }
                        }
                        trans.Commit();
                        StepCount = 3;
                        bFinishCommit = true;
                    }
                    catch (SqliteException sqex)
                    {
                        LogCatch(sqex, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetUuidCodes (5)", StepCount));
                        trans.Rollback();
                        Thread.Sleep(20);
                    }
                    catch (Exception ex)
                    {
                        LogCatch(ex, $"SQL_ExecTransaction:{"GetUuidCodes (6)"}:{query}");
                        return null;
                    }

                } while (Count++ < 3 && !bFinishCommit);

                if (!bFinishCommit)
                    return null;
                // помечаем 
                query = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                bResult = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"GetUuidCodes (3)", out iUpdate);
                if (!bResult)
                {
                    LogCatch("Error GetUuidCodes (3)", $"SQL_ExecTransaction:{"GetUuidCodes (6)"}:{query}");
                    return null;
                }

                // Its outcome is ignored: the codes are already marked used, so a failed LastUuid
                // write does not hold them back.
                query = $"update sOrders set LastUuid = {maxuidd} where id = {sProd.order.ID}";
                SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"GetUuidCodes (4)", out _);

                return resultList;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetUuidCodes_2");
            }
            return null;
        }

        /// <summary>
        /// Public wrapper for reading labels with their fields; null means the connection or a read
        /// failed.
        /// </summary>
        public List<ShildClass> ReadShilds(int ShildID)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "ReadShilds");
                    return null;
                }

                return ReadShilds(sqConnection, ShildID);
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadShilds");
                return null;
            }
        }

        /// <summary>
        /// Reads all labels when ShildID is 0 or less, otherwise the one with that ID, then loads
        /// each label's fields with one further query per label once the label reader is closed.
        /// </summary>
        private List<ShildClass> ReadShilds(SqliteConnection sqConnection, int ShildID)
        {
            var sqCommand = new SqliteCommand(ShildID <= 0 ? string.Format("SELECT * FROM sShilds") :
                                                                  string.Format("SELECT * FROM sShilds where ID={0}", ShildID), sqConnection);
            List<ShildClass> listShild = new List<ShildClass>();
            using (var reader = sqCommand.ExecuteReader())
            {
                var fields = reader.FieldCount;
                while (reader.Read())
                {
                    ShildClass shild = new();
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        object val = reader.GetValue(i);

                        var name = reader.GetName(i).ToUpper();

                        try
                        {
                            switch (name)
                            {
                                case "ID":
                                    shild.id = GetInt(val);
                                    break;
                                case "ISUSE":
                                    shild.isUse = GetInt(val);
                                    break;
                                case "SHILDNAME":
                                    shild.shildName = (string)val;
                                    break;
                                case "SIZEXMM":
                                    shild.shildWidth = GetInt(val);
                                    break;
                                case "SIZEYMM":
                                    shild.shildHeight = GetInt(val);
                                    break;
                                case "GAP":
                                    shild.shildGap = GetInt(val);
                                    break;
                                case "PRINTERID":
                                    shild.PrinterID = GetInt(val);
                                    break;
                            }
                        }
                        catch (Exception ex) { LogCatch(ex, "ReadShilds: field = " + name); }
                    }
                    listShild.Add(shild);
                }
            }
            // ищем все поля
            for (int i = 0; i < listShild.Count; i++)
            {
                // Each label gets the fields whose ShildNum equals its id, loaded in id order.
                listShild[i].Fields = ReadFields(sqConnection, listShild[i].id);
            }
            return listShild;
        }

        /// <summary>
        /// Reads fields in id order, all of them when ShildID is 0 or less, mapping columns by
        /// name, then loads the images that image fields refer to.
        /// </summary>
        private List<FieldClass> ReadFields(SqliteConnection sqConnection, int ShildID)
        {
            var sqCommand = new SqliteCommand(ShildID <= 0 ? string.Format("SELECT * FROM sFields  order by id") :
                                                                  string.Format("SELECT * FROM sFields where ShildNum = {0}  order by id", ShildID), sqConnection);
            List<FieldClass> listFields = new List<FieldClass>();
            using (var reader = sqCommand.ExecuteReader())
            {
                var fields = reader.FieldCount;
                while (reader.Read())
                {
                    FieldClass field = new();
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        object val = reader.GetValue(i);

                        var name = reader.GetName(i).ToUpper();

                        try
                        {
                            switch (name)
                            {
                                case "ID":
                                    field.id = GetInt(val);
                                    break;
                                case "SHILDNUM":
                                    field.ShildID = GetInt(val);
                                    break;
                                case "ISUSE":
                                    field.isUse = GetInt(val);
                                    break;
                                case "TYPE":
                                    // The stored number is cast straight to FieldTypes, so a
                                    // number with no matching member yields an unnamed enum value.
                                    field.fType = (FieldTypes)GetInt(val);
                                    break;
                                case "ADDIN":
                                    field.Addin = GetInt(val);
                                    break;
                                case "FIELDNAME":
                                    field.Name = (string)val;
                                    break;
                                case "X":
                                    field.Xmm = GetInt(val);
                                    break;
                                case "Y":
                                    field.Ymm = GetInt(val);
                                    break;
                                case "W":
                                    field.Wmm = GetInt(val);
                                    break;
                                case "H":
                                    field.Hmm = GetInt(val);
                                    break;
                                case "ANGLE":
                                    field.Angle = GetInt(val);
                                    break;
                                case "SFORMAT":
                                    field.sFormat = (string)val;
                                    break;
                                case "SFONTSIZE":
                                    field.FontSize = GetInt(val);
                                    break;
                                case "SFONTNAME":
                                    field.FontName = (string)val;
                                    break;
                                case "CONTENT":
                                    field.Content = (string)val;
                                    break;
                            }
                        }
                        catch (Exception ex) { LogCatch(ex, "ReadFields: field = " + name); }
                    }
                    listFields.Add(field);
                }
            }
            // ищем все поля
            for (int i = 0; i < listFields.Count; i++)
            {
                // For image fields Addin holds the sImage row id; the name and bytes are loaded
                // only when it is positive.
                if (listFields[i].fType == FieldTypes.Image && listFields[i].Addin > 0)
                    listFields[i].imageName = ReadImage(sqConnection, listFields[i].Addin, out listFields[i].image);
            }
            return listFields;
        }

        /// <summary>
        /// Runs two queries on the same sImage row, the file name first and then the blob through
        /// GetBytes. Returns the file name with the bytes in b_image, or an empty string with
        /// b_image null when the row is missing or a read fails.
        /// </summary>
        private string ReadImage(SqliteConnection sqConnection, int DBIndex, out byte[] b_image)
        {
            string fName = "";
            b_image = null;
            try
            {
                string query = $"select fileName from sImage where id = {DBIndex}";
                using (var reader = new SqliteCommand(query, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                        fName = reader.GetString(0);
                    else
                        return "";
                }

                // If the row disappears between the two queries, the name is discarded and an
                // empty string returned.
                query = $"select imgData from sImage where id = {DBIndex}";
                using (var reader = new SqliteCommand(query, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        b_image = GetBytes(reader, 0);
                        return fName;
                    }
                    else
                        return "";
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadImage");
                return "";
            }
        }

        /// <summary>
        /// Public wrapper: opens a connection and returns every stored font, or null on failure.
        /// </summary>
        public List<GFonts> ReadGFonts()
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "ReadGFonts");
                    return null;
                }

                return ReadGFonts(sqConnection);
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadGFonts");
                return null;
            }
        }

        /// <summary>
        /// Maps sGFonts rows by column name, reading FONTDATA as a blob. A failure in any field is
        /// swallowed silently, and a typeface is built for every font only after all rows are read.
        /// </summary>
        private List<GFonts> ReadGFonts(SqliteConnection sqConnection)
        {
            try
            {
                var sqCommand = new SqliteCommand(string.Format("SELECT * FROM sGFonts"), sqConnection);
                List<GFonts> listFields = new List<GFonts>();
                using (var reader = sqCommand.ExecuteReader())
                {
                    var fields = reader.FieldCount;
                    while (reader.Read())
                    {
                        GFonts gfont = new();
                        for (int i = 0; i < fields; i++)
                        {
                            var DataType = reader.GetDataTypeName(i).ToUpper();
                            object val = reader.GetValue(i);

                            var name = reader.GetName(i).ToUpper();

                            try
                            {
                                switch (name)
                                {
                                    case "ID":
                                        gfont.id = GetInt(val);
                                        break;
                                    case "FILENAME":
                                        gfont.FileName = (string)val;
                                        // FontName is derived rather than stored: the file name
                                        // without its extension, in upper case, so myfont.ttf
                                        // gives MYFONT.
                                        gfont.FontName = Path.GetFileNameWithoutExtension(gfont.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        gfont.TscName = (string)val;
                                        break;
                                    case "GODEX_NAME":
                                        gfont.GodexName = (string)val;
                                        break;
                                    case "ISUSER":
                                        gfont.isUser = GetInt(val);
                                        break;
                                    case "FONTDATA":
                                        // Read with GetBytes instead of GetValue so the blob
                                        // arrives in 2048-byte chunks.
                                        gfont.fontData = GetBytes(reader, i);
                                        break;
                                }
                            }
                            catch { }
                        }
                        listFields.Add(gfont);
                    }
                }
                // Built after the reader has closed, from the fields already copied into each
                // object.
                for (int i = 0; i < listFields.Count; i++)
                {
                    listFields[i].skTypeface = GFonts.FillTypeFace(listFields[i]);
                }
                return listFields;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReadGFonts");
                return null;
            }
        }

        /// <summary>
        /// Stores a batch of item results in DMatrix and marks their codes as checked, all in one
        /// transaction. Returns -7 for an empty or null batch, -1 when the connection is not open,
        /// -2 when opening threw, -4 when the transaction failed or a statement changed no rows, -3
        /// for another exception, and 1 on success.
        /// </summary>
        public int WriteResultProcess(MainParameters mParam, List<Results> results)
        {
            // Number written into this call's log lines.
            var cc = countprocess_glob++;
            int iStep = 0;
            if (results == null || results.Count == 0)
                return -7;

            // Declared outside the try so it is disposed on every return path below.
            using var sqConnection = new SqliteConnection(sql_connection_string);
            try
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteResultProcess");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteResultProcess Connect Error");
                return -2;
            }

            try
            {
                iStep = 1;
                // делаем запись
                String dKlist = "";
                int isec = 0;
                List<Sql_Pars> lParams = new List<Sql_Pars>();
                foreach (var res in results)
                {
                    // Each item becomes one VALUES tuple. The camera data is bound as a named
                    // parameter, @dmCode0, @dmCode1 and so on, while the other values are written
                    // into the text. Box and Pallett start at 0, so the later box and pallet
                    // linking can fill them; isRead is 1, isClosed and isDeleted 0.
                    dKlist += $"({mParam.LineID},{res.ProdId},{res.OrderId},{0},'{res.DateWork}',{res.GlobalIndex},@dmCode{isec},1,0,0, {res.Weigth}, {0}, {res.BoxNum}, {res.PallettNum}, {res.CriptoId}, {res.isPrinted}),";
                    lParams.Add(new Sql_Pars($"@dmCode{isec}", res.CameraData));
                    isec++;
                }


                // Drops the comma after the last tuple; the batch is non-empty here, so at least
                // one tuple remains.
                dKlist = dKlist.TrimEnd(',');

                var query = string.Format("insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto, isPrinted  ) values {0}", dKlist);

                List<List<Sql_Pars>> lSqlparam = new List<List<Sql_Pars>>();
                List<string> lQeury = new List<string>();
                // lSqlparam and lQeury are kept index-aligned: the insert's parameters at 0, and
                // null for the code update added next.
                lSqlparam.Add(lParams);
                lQeury.Add(query);

                // Помечаем Крипто как usrd
                string scrlist = "";
                // Items without a code (CriptoId 0 or less) are left out: with ids 0 and 17 the
                // list is just 17, and only one code is updated.
                foreach (var res in results)
                {
                    if (res.CriptoId > 0)
                        scrlist += res.CriptoId.ToString() + ",";
                }
                scrlist = scrlist.TrimEnd(',');
                // With no codes in the batch the transaction holds the insert alone.
                if (scrlist != "")
                {
                    query = string.Format("update sCripto set isCheck=1 where id in ({0})", scrlist);
                    lQeury.Add(query);
                    lSqlparam.Add(null);
                }

                // The multi-query helper needs every statement to change a row, so a code id with
                // no sCripto row returns -4, although the statements in the batch have already
                // been committed.
                if (!SQL_ExecMultiQueryTransaction(sqConnection, lSqlparam, lQeury, System.Data.IsolationLevel.ReadUncommitted, "WriteResultProcess (1)"))
                    return -4;
                return 1;
            }
            catch (Exception ex)
            {
                LogCatch(ex, string.Format("Error WriteResultProcess_2 = {0}, Cnt = {1}", iStep, cc));
                return -3;
            }
        }

        /// <summary>
        /// Inserts all rejects in one statement and returns the number of rows inserted, -1 when
        /// the connection or the transaction fails, and -7 for an empty batch.
        /// </summary>
        public int WriteRejectProcess(MainParameters mParam, List<Rejecting> rejectings)
        {
            string query;
            int result = 0;

            if (rejectings == null || rejectings.Count == 0)
                return -7;

            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteRejectingInfo");
                    return -1;
                }

                // делаем запись
                String dKlist = "";
                foreach (var rejecting in rejectings)
                {
                    // WorkDate is written as a short date in the current culture, and GlobalIndex
                    // is written, quoted, into the Code column.
                    dKlist += $"({mParam.LineID},{rejecting.ProdId},{rejecting.OrderId},'{rejecting.WorkDate.ToShortDateString()}',{rejecting.ErrorCode},0,{rejecting.outWeigth},'{rejecting.GlobalIndex}', {rejecting.isPrinted}),";
                }

                dKlist = dKlist.TrimEnd(',');
                query = string.Format("insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted) values {0}", dKlist);
                // On failure the transaction helper sets result to -1, so that value is returned.
                var isQuery = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"WriteRejectingInfo (1)", out result);

                return result;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteRejectingInfo");
            }
            return -1;
        }

        /// <summary>
        /// Existing boxes (ID not 0) are updated one by one, each in its own two-statement
        /// transaction; new boxes are gathered into one insert. After either write, items of this
        /// line in DMatrix whose box is still 0 are linked to the sBoxes row with the same order
        /// and box number. Returns 0 once the loop ends, -1 on failure and -7 for an empty batch.
        /// </summary>
        public int WriteResultBoxProcess(MainParameters mParam, List<ResultBox> resultBoxes)
        {
            List<string> lQeury = new List<string>();
            int result = 0;

            if (resultBoxes == null || resultBoxes.Count == 0)
                return -7;

            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteResultBoxProcess");
                    return -1;
                }

                String dKlist = "";
                foreach (var box in resultBoxes)
                {
                    // ID 0 marks a box that has no sBoxes row yet.
                    if (box.ID != 0)
                    {
                        // обновляем информацию в коробке + В dMatrix
                        lQeury.Clear();
                        // Sets BoxDate to today on every update.
                        lQeury.Add($" Update  sBoxes set WeigthBox = {box.Weigth} ,Quantity={box.itemsCount},isClosed = {(box.isClosed ? 1 : 0)} , isPrinted = {(box.isPrinted ? 1 : 0)}, BoxDate= date('now') where id = {box.ID}");
                        // The EXISTS test limits the update to items that have a matching box;
                        // without it the subquery would give NULL and overwrite box for every item
                        // still at 0.
                        lQeury.Add($"UPDATE DMatrix SET box = (SELECT SBoxes.id FROM SBoxes WHERE DMatrix.box =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.boxNum = sBoxes.boxNum and sBoxes.LineId ={mParam.LineID} and DMatrix.OrderId=sBoxes.OrderId)  WHERE EXISTS (  SELECT 1 FROM SBoxes  WHERE DMatrix.box =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.boxNum = sBoxes.boxNum and sBoxes.LineId ={mParam.LineID} and DMatrix.OrderId=sBoxes.OrderId )");
                        // Its result is not used; since the helper wants every statement to change
                        // a row, it would be false whenever no item was waiting to be linked.
                        SQL_ExecMultiQueryTransaction(sqConnection, null, lQeury, System.Data.IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (2)");
                    }
                    else
                    {
                        // делаем запись
                        dKlist += $"( {mParam.LineID}, {box.ProdId}, {box.OrderId},{box.BoxNum}, {box.PallettNum}, {box.Weigth}, {box.itemsCount}, {(box.isClosed ? 1 : 0)}, {(box.isPrinted ? 1 : 0)}, " + " date('now')),";
                    }
                }


                dKlist = dKlist.TrimEnd(',');
                // Nothing to insert when every box in the batch already had an id.
                if (dKlist != "")
                {
                    lQeury.Clear();
                    lQeury.Add($" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate) values  {dKlist}");
                    // Runs after the insert in the same transaction, so the new box rows are
                    // visible to the linking subquery.
                    lQeury.Add($"UPDATE DMatrix SET box = (SELECT SBoxes.id FROM SBoxes WHERE DMatrix.box =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.boxNum = sBoxes.boxNum and sBoxes.LineId ={mParam.LineID} and DMatrix.OrderId=sBoxes.OrderId)  WHERE EXISTS (  SELECT 1 FROM SBoxes  WHERE DMatrix.box =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.boxNum = sBoxes.boxNum and sBoxes.LineId ={mParam.LineID} and DMatrix.OrderId=sBoxes.OrderId )");
                    SQL_ExecMultiQueryTransaction(sqConnection, null, lQeury, System.Data.IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (2)");
                }
                // result is never assigned after its initial 0, so a completed call returns 0
                // whatever the transactions returned.
                return result;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteResultBoxProcess (3)");
            }
            return -1;
        }

        public int WriteBoxCodesProcess(MainParameters mParam, List<BoxBarCodes> resultBoxCodes)
        {
            List<string> lQeury = new List<string>();
            int result = 0;

            if (resultBoxCodes == null || resultBoxCodes.Count == 0)
                return -7;

            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteResultBoxProcess");
                    return -1;
                }

                String dKlist = "";
                int isec = 0;
                List<Sql_Pars> lParams = new List<Sql_Pars>();
                foreach (var bar in resultBoxCodes)
                {
                    // делаем запись
                    dKlist += $" ({bar.BoxNum},@ean13_{isec},@itf14_{isec},@gs128_{isec},@gsdb_{isec},@sscc_{isec},@qr_{isec},@c128_{isec}),";
                    // Binding the barcode texts as parameters keeps quotes or other characters in
                    // them out of the SQL text.
                    lParams.Add(new Sql_Pars($"@ean13_{isec}", bar.EAN13 ?? ""));
                    lParams.Add(new Sql_Pars($"@itf14_{isec}", bar.ITF14 ?? ""));
                    lParams.Add(new Sql_Pars($"@gs128_{isec}", bar.GS1_128 ?? ""));
                    lParams.Add(new Sql_Pars($"@gsdb_{isec}", bar.GS1DataBar ?? ""));
                    lParams.Add(new Sql_Pars($"@sscc_{isec}", bar.SSCC ?? ""));
                    lParams.Add(new Sql_Pars($"@qr_{isec}", bar.QRCode ?? ""));
                    lParams.Add(new Sql_Pars($"@c128_{isec}", bar.Code_128 ?? ""));
                    isec++;
                }

                dKlist = dKlist.TrimEnd(',');
                if (dKlist != "")
                {
                    lQeury.Clear();
                    lQeury.Add($"insert into sBoxCodes   (BoxId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128) values  {dKlist}");

                    // All parameters are in one list because there is only one statement; the
                    // method returns 0 whatever the transaction result.
                    SQL_ExecMultiQueryTransaction(sqConnection, new List<List<Sql_Pars>> { lParams }, lQeury, System.Data.IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (2)");
                }
                return result;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteBoxCodesProcess (3)");
            }
            return -1;
        }

        /// <summary>
        /// Pallet counterpart of the box writer: existing pallets are updated one by one, new ones
        /// inserted together, and after each write the items in DMatrix and the sBoxes rows of this
        /// line still at pallet 0 are linked to the pallet with the same order and pallet number.
        /// Returns 0 once done, -1 on failure, -7 for an empty batch.
        /// </summary>
        public int WriteResultPallettProcess(MainParameters mParam, List<ResultPallett> resultPallett)
        {
            List<string> lQeury = new List<string>();
            int result = 0;

            if (resultPallett == null || resultPallett.Count == 0)
                return -7;

            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteResultPallettProcess");
                    return -1;
                }

                String dKlist = "";
                foreach (var pallett in resultPallett)
                {
                    // ID 0 marks a pallet that has no sPallett row yet.
                    if (pallett.ID != 0)
                    {
                        lQeury.Clear();
                        // PallettDate is set to today on every update, just as BoxDate is for
                        // boxes.
                        lQeury.Add($" Update  sPallett set Weight = {pallett.Weigth} ,BoxCount={pallett.BoxCount},isClosed = {(pallett.isClosed ? 1 : 0)} ,PallettDate=  date('now') where id = {pallett.ID}");
                        // Same EXISTS-guarded linking as for boxes, so items without a matching
                        // pallet keep their 0.
                        lQeury.Add($"UPDATE DMatrix SET pallett = (SELECT sPallett.id FROM sPallett WHERE DMatrix.pallett =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.pallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and DMatrix.OrderId=sPallett.OrderId)  WHERE EXISTS (  SELECT 1 FROM sPallett  WHERE DMatrix.pallett =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.PallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and DMatrix.OrderId=sPallett.OrderId )");
                        // Boxes are linked to the pallet by their pallet number and order, filling
                        // pallettId only where it is still 0.
                        lQeury.Add($"UPDATE sBoxes SET pallettId = (SELECT sPallett.id FROM sPallett WHERE sBoxes.pallettId =0 and sBoxes.LineId = {mParam.LineID} and sBoxes.pallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and sBoxes.OrderId=sPallett.OrderId)  WHERE EXISTS (  SELECT 1 FROM sPallett  WHERE sBoxes.pallettId =0 and sBoxes.LineId = {mParam.LineID} and sBoxes.PallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and sBoxes.OrderId=sPallett.OrderId )");
                        SQL_ExecMultiQueryTransaction(sqConnection, null, lQeury, System.Data.IsolationLevel.ReadUncommitted, "WriteResultBoxProcess (2)");                }
                    else
                    {
                        // делаем запись
                        dKlist += $"( {mParam.LineID}, {pallett.ProdId}, {pallett.OrderId}, {pallett.PallettNum}, {pallett.Weigth}, {pallett.BoxCount}, {(pallett.isClosed ? 1 : 0)}, {(pallett.isPrinted ? 1 : 0)}, " + " date('now')),";
                    }
                }

                dKlist = dKlist.TrimEnd(',');
                if (dKlist != "")
                {
                    lQeury.Clear();
                    // New pallets are inserted first so that both linking statements after it in
                    // this transaction can see their ids.
                    lQeury.Add($" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate) values  {dKlist}");
                    lQeury.Add($"UPDATE DMatrix SET pallett = (SELECT sPallett.id FROM sPallett WHERE DMatrix.pallett =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.pallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and DMatrix.OrderId=sPallett.OrderId)  WHERE EXISTS (  SELECT 1 FROM sPallett  WHERE DMatrix.pallett =0 and DMatrix.LineId = {mParam.LineID} and DMatrix.PallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and DMatrix.OrderId=sPallett.OrderId )");
                    // The box link runs last and its result, like the whole transaction's, is not
                    // used.
                    lQeury.Add($"UPDATE sBoxes SET pallettId = (SELECT sPallett.id FROM sPallett WHERE sBoxes.pallettId =0 and sBoxes.LineId = {mParam.LineID} and sBoxes.pallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and sBoxes.OrderId=sPallett.OrderId)  WHERE EXISTS (  SELECT 1 FROM sPallett  WHERE sBoxes.pallettId =0 and sBoxes.LineId = {mParam.LineID} and sBoxes.PallettNum = sPallett.pallettNum and sPallett.LineId ={mParam.LineID} and sBoxes.OrderId=sPallett.OrderId )");
                    SQL_ExecMultiQueryTransaction(sqConnection, null, lQeury, System.Data.IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)");
               }
                return result;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteResultPallettProcess");
            }
            return -1;
        }

        /// <summary>
        /// Writes the order's running totals and resets CreateDate to today; returns the
        /// affected-row count, which is 0 for an unknown order id and -1 when the transaction
        /// fails.
        /// </summary>
        public int WriteUpdateOrderProcess(MainParameters mParam, ResultOrderUpdate resultOrder)
        {
            int result = 0;

            if (resultOrder == null)
                return -7;

            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteUpdateOrderProcess");
                    return -1;
                }

                // делаем запись
                var query = $" Update  sOrders set ItemsCount = {resultOrder.ItemsTotal} ,WeigthCurrent={resultOrder.WeightTotal},BoxCount = {resultOrder.BoxTotal}, PallettCount = {resultOrder.PallettTotal},  CreateDate = date('now') where id = {resultOrder.Id}";
                // result receives the row count, or -1 from the helper after all attempts fail.
                var isQuery = SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadUncommitted, $"WriteUpdateOrderProcess (1)", out result);

                return result;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "WriteUpdateOrderProcess");
            }
            return -1;
        }
        #endregion

        #region Данные для анализа
        /// <summary>
        /// Assembles the counters for one order on this line from DMatrix, sBoxes, sPallett and
        /// sReject. Each query returns rows of ints through SQL_GetCustomIntTransaction, with zeros
        /// standing in for an empty result. It also works out the current box and pallet: the one
        /// still being filled, or the next number when the last one is closed or none exists.
        /// </summary>
        public Collate.OrderStatisticClass GetOrderStatistic(int OrderId)
        {
            using var sqConnection = new SqliteConnection(sql_connection_string);
            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
            if (sqConnection.State != System.Data.ConnectionState.Open)
            {
                LogCatch(sqConnection.ConnectionString, "WriteRejectingInfo");
                return null;
            }

            // Counts only items not deleted: the number read, total weight, distinct box and
            // pallet numbers, and the number printed.
            var query = $"select  count(id), ifnull(sum(weight),0), ifnull(count(distinct(boxnum)),0), ifnull(count(distinct(pallettnum)),0), ifnull(sum(isprinted),0) from DMatrix where LineId={mParam.LineID} and OrderId={OrderId} and isDeleted=0";


            SQL_GetCustomIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out var dResults);
            Collate.OrderStatisticClass osResult = new Collate.OrderStatisticClass();

            // Zero-filled fallback when the query returns no row, so the index checks below read
            // 0.
            var lres = dResults is { Count: > 0 } ? dResults[0] : new List<int>(  new int[4] );
            osResult.items_full_readed = lres.Count > 0 ? lres[0] : 0;
            osResult.items_full_weight = lres.Count > 1 ? lres[1] : 0;
            osResult.box_count = lres.Count > 2 ? lres[2] : 0;
            osResult.pallett_count = lres.Count > 3 ? lres[3] : 0;
            osResult.items_full_printed = lres.Count > 4 ? lres[4] : 0;

            // This query includes deleted items, so items_full_count covers every recorded item,
            // and the maxima give the highest box and pallet numbers ever used.
            query = $"select  count(id),  ifnull(max(boxnum),0), ifnull(max(pallettnum),0) from DMatrix where LineId={mParam.LineID} and OrderId={OrderId}";
            SQL_GetCustomIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out dResults);
            lres = dResults is { Count: > 0 } ? dResults[0] : new List<int>(new int[3]);
            osResult.items_full_count = lres.Count > 0 ? lres[0] : 0;
            osResult.box_num = lres.Count > 1 ? lres[1] : 0;
            osResult.pallett_num = lres.Count > 2 ? lres[2] : 0;

            // A negative maximum, including the -1 the reader puts in for a non-numeric value, is
            // treated as no box or pallet yet.
            if (osResult.box_num < 0) osResult.box_num = 0;
            if (osResult.pallett_num < 0) osResult.pallett_num = 0;

            var bc = 0;
            // Reads the box with the highest number, and bc takes its isClosed flag. An open box
            // (bc 0) is the one still being filled, so it is taken off box_count, which the first
            // query counted as a distinct box number.
            if (osResult.box_num > 0)
            {
                // Column order id, Quantity, WeigthBox, isClosed matches the indexes read below.
                query = string.Format("select id, Quantity, WeigthBox, isClosed from sBoxes where LineId = {0} and OrderID = {1}  and BoxNum = {2} ", mParam.LineID, OrderId, osResult.box_num);
                SQL_GetCustomIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetOrderStatistic (2)", out dResults);
                lres = dResults is { Count: > 0 } ? dResults[0] : new List<int>(new int[4]);
                osResult.box_ID = lres.Count > 0 ? lres[0] : 0;
                osResult.box_items_count = lres.Count > 1 ? lres[1] : 0;
                osResult.box_items_weight = lres.Count > 2 ? lres[2] : 0;
                bc = lres.Count > 3 ? lres[3] : 0;

                if (bc == 0)
                    osResult.box_count--;
            }
            // With highest box number 4 and box 4 closed, box_num becomes 5 with empty contents,
            // so a new box is started; with box 4 open, box_num stays 4 with its id, quantity and
            // weight. With no box at all box_num becomes 1. When number 4 has no sBoxes row, bc is
            // 0, box_num stays 4 and its contents are zeroed.
            if (osResult.box_ID == 0 || bc == 1)
            {
                if (bc > 0 || osResult.box_num == 0)    // Если коробка закрыта
                    osResult.box_num++;
                osResult.box_items_count = 0;
                osResult.box_items_weight = 0;
                osResult.box_ID = 0;
            }

            // Same rule as for boxes, with the pallet's BoxCount and Weight as its contents.
            if (osResult.pallett_num > 0)
            {
                query = string.Format("select id,BoxCount,Weight,isClosed from sPallett where LineId = {0} and OrderID = {1}  and PallettNum = {2}  ", mParam.LineID, OrderId, osResult.pallett_num);
                SQL_GetCustomIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetOrderStatistic (3)", out dResults);
                lres = dResults is { Count: > 0 } ? dResults[0] : new List<int>(new int[4]);
                osResult.pallett_ID = lres.Count > 0 ? lres[0] : 0;
                osResult.pallett_boxes_count = lres.Count > 1 ? lres[1] : 0;
                osResult.pallett_boxes_weight = lres.Count > 2 ? lres[2] : 0;
                bc = lres.Count > 3 ? lres[3] : 0;
                // An open pallet is the one still being filled, so it is taken off pallett_count.
                if (bc == 0)
                    osResult.pallett_count--;
            }
            // bc still holds the box's flag when there is no pallet number; the branch is then
            // entered because pallett_ID is 0, and pallett_num goes from 0 to 1.
            if (osResult.pallett_ID == 0 || bc == 1)
            {
                if (bc > 0 || osResult.pallett_num == 0)    // Если паллета закрыта
                    osResult.pallett_num++;
                osResult.pallett_boxes_count = 0;
                osResult.pallett_boxes_weight = 0;
                osResult.pallett_ID = 0;
            }

            // отбраковка
            query = $"select count(id),RejectCode, ifnull(sum(isprinted),0) from sReject where LineId={mParam.LineID} and OrderId={OrderId} group by RejectCode";
            // One row per reject code: count, code and number printed.
            SQL_GetCustomIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out dResults);
            osResult.items_full_reject = 0;
            osResult.items_cameraread_reject = 0;
            int otPrintOut = 0;
            foreach (var res in dResults)
            {
                if (res.Count == 3)
                {
                    // Every reject counts toward items_full_reject. Camera-read rejects are also
                    // counted separately together with their printed labels, and minimum or
                    // maximum weight rejects go to items_gate_reject, which is added to rather
                    // than reset in this method.
                    osResult.items_full_reject += res[0];
                    ScaleErrors error = (ScaleErrors)res[1];
                    switch (error)
                    {
                        case ScaleErrors.ErrorCameraRead:
                            osResult.items_cameraread_reject += res[0];
                            otPrintOut += res[2];
                            break;
                        case ScaleErrors.ErrorMinWeigth:
                        case ScaleErrors.ErrorMaxWeigth:
                            osResult.items_gate_reject += res[0];
                            break;
                        default:
                            break;
                    }
                }
            }
            // Printed camera-read rejects are added to the printed total of good items.
            osResult.items_full_printed += otPrintOut;

            // Deleted items are the difference between all recorded rows and those not deleted:
            // 120 rows of which 110 are not deleted gives 10.
            osResult.items_full_deleted = osResult.items_full_count - osResult.items_full_readed;

            // The full count then takes in rejects as well: 120 items and 6 rejects make 126.
            osResult.items_full_count = osResult.items_full_count + osResult.items_full_reject;
            return osResult;
        }

        /// <summary>
        /// Finds code ids that match a scanned string. With isUseQS it searches sCripto for used
        /// codes of this order or of none whose Serial, GTIN and CRIPTO93 all occur inside the
        /// scan; otherwise it matches the scan against stored DMatrix codes of the order with LIKE
        /// and returns their code ids.
        /// </summary>
        public List<int> GetCriptoIdFromScannerData(string Data, bool isUseQS, int OrderId)
        {
            try
            {
                List<int> lres = new List<int>();

                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetCriptoIdFromScannerData");
                    return null;
                }
                // Both paths return an empty list for no match and null for a connection or query
                // failure.
                if (isUseQS)
                {
                    // instr(@RData, X) > 0 asks whether the stored value X occurs anywhere in the
                    // scan, so the scan may carry other data around the three parts.
                    var sqCommand = new SqliteCommand(string.Format("select id from sCripto where isUsed = 1 and (OrderId=0 or OrderId = {0})  and instr(@RData, Serial) > 0  and instr(@RData, GTIN) > 0 and instr(@RData, CRIPTO93) > 0", OrderId), sqConnection) { CommandTimeout = 1000 };
                    var pm = new SqliteParameter();
                    pm.ParameterName = "@RData";
                    pm.Value = Data.Replace("\u001D", "");
                    pm.DbType = System.Data.DbType.String;
                    pm.Direction = System.Data.ParameterDirection.Input;
                    sqCommand.Parameters.Add(pm);

                    using var reader = sqCommand.ExecuteReader();
                    if (!reader.HasRows)
                        return lres;

                    while (reader.Read())
                    {
                        int scriptoId = GetIntFromDB(reader, 0);
                        lres.Add(scriptoId);
                    }
                    return lres;
                }

                // LIKE treats % and _ in the scan as wildcards; without them it compares the whole
                // string, ignoring case for ASCII letters as SQLite's LIKE does by default.
                var queryCr = new SqliteCommand(string.Format("select cripto from dmatrix where orderId = {0} and code like @RData ", OrderId), sqConnection) { CommandTimeout = 1000 };
                var pm1 = new SqliteParameter();
                pm1.ParameterName = "@RData";
                pm1.Value = Data.Replace("\u001D", "");
                pm1.DbType = System.Data.DbType.String;
                pm1.Direction = System.Data.ParameterDirection.Input;
                queryCr.Parameters.Add(pm1);

                using var readerCr = queryCr.ExecuteReader();
                if (!readerCr.HasRows)
                    return lres;

                while (readerCr.Read())
                {
                    int scriptoId = GetIntFromDB(readerCr, 0);
                    lres.Add(scriptoId);
                }
                return lres;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCriptoIdFromScannerData");
                return null;
            }
        }

        /// <summary>
        /// Returns ids of the order's boxes that have any stored barcode matching the scan with
        /// LIKE. sBoxCodes.BoxId is joined to sBoxes.BoxNum, the number WriteBoxCodesProcess stores
        /// there, and a box appears once for each of its code rows that matches.
        /// </summary>
        public List<int> GetBoxesFromScannerData(string Data, int OrderId)
        {
            try
            {
                List<int> lres = new List<int>();

                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetBoxesFromScannerData");
                    return null;
                }
                // The parameter is bound once and used in all seven LIKE tests.
                var sqCommand = new SqliteCommand(string.Format("select b.id from sBoxCodes c, sBoxes b where (c.EAN13 like @RData or c.ITF14 like @RData or c.GS1_128 like @RData or c.GS1_DataBar like @RData or c.SSCC like @RData  or c.QRCode like @RData or c.Code_128 like @RData) and b.BoxNum = c.BoxId and b.OrderID = {0}", OrderId), sqConnection) { CommandTimeout = 1000 };
                var pm = new SqliteParameter();
                pm.ParameterName = "@RData";
                pm.Value = Data.Replace("\u001D", "");
                pm.DbType = System.Data.DbType.String;
                pm.Direction = System.Data.ParameterDirection.Input;
                sqCommand.Parameters.Add(pm);

                using var reader = sqCommand.ExecuteReader();
                if (!reader.HasRows)
                    return lres;

                while (reader.Read())
                {
                    int boxId = GetIntFromDB(reader, 0);
                    lres.Add(boxId);
                }
                return lres;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxesFromScannerData");
                return null;
            }
        }

        /// <summary>
        /// Rewrites an item's box, pallet, code and deleted flag by row id, then optionally
        /// releases its code. Returns false for an id of 0 or less, when no row changed, or when
        /// the release updates no code row.
        /// </summary>
        public bool UpdateDMatrix(Results result, bool isDelete, bool releaseCripto)
        {
            try
            {
                if (result.ID <= 0)
                    return false;
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "UpdateDMatrix");
                    return false;
                }

                var cAffected = 0;
                // All listed values come from the object as given, so the caller must pass the
                // item's complete current box and pallet data, not only the fields it changes.
                using (var sqCommand = new SqliteCommand(string.Format("update DMatrix set Box = {1}, BoxNum = {5}, Pallett = {2},PallettNum = {6}, Cripto = {3}, isDeleted = {4} where id = {0}", result.ID, result.BoxID, result.PallettID, result.CriptoId, isDelete ? 1 : 0, result.BoxNum, result.PallettNum), sqConnection))
                {
                    cAffected = sqCommand.ExecuteNonQuery();
                }

                // A missing item stops here, before any code is released.
                if (cAffected <= 0)
                    return false;
                
                // освобождаем Критпо-код если исправили
                if (releaseCripto)
                {
                    // The sign is dropped, so -17 and 17 both address code row 17.
                    var id = result.CriptoId > 0 ? result.CriptoId : -result.CriptoId;
                    // GS_FreeType 0 retires the code (used, disabled, unchecked) so the
                    // reservation select never picks it again; any other value puts it back as
                    // unused and enabled, where the reservation select can choose it if its send
                    // flag is also 0.
                    using (var sqCommand = new SqliteCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id = {0}", id) :
                                                                                    string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id = {0}", id), sqConnection))
                    {

                        cAffected = sqCommand.ExecuteNonQuery();
                    }
                }

                return cAffected > 0;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateDMatrix");
                return false;
            }
        }

        /// <summary>
        /// BoxID 0 or less returns null without a query; isNotClosed limits the match to open
        /// boxes.
        /// </summary>
        public BoxInfo_Class GetBoxInfo(int BoxID, bool isNotClosed)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetBoxInfo");
                    return null;
                }

                BoxInfo_Class box = null;
                if (BoxID > 0)
                {
                    box = GetBoxInfo(sqConnection, BoxID, isNotClosed);
                }
                return box;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxInfo");
                return null;
            }
        }

        /// <summary>
        /// Maps the box row by column name. INT-typed columns are first converted by fromReader so
        /// each can be cast to int, and a field whose cast still fails is skipped silently. null
        /// means no matching box.
        /// </summary>
        private BoxInfo_Class GetBoxInfo(SqliteConnection sqConnection, int BoxID, bool isNotClosed)
        {
            BoxInfo_Class boxClass = new BoxInfo_Class();
            using (var reader = new SqliteCommand(isNotClosed ? string.Format("SELECT * FROM sBoxes where isClosed=0 and id = {0}", BoxID) :
                                                                                 string.Format("SELECT * FROM sBoxes where id = {0}", BoxID), sqConnection).ExecuteReader())
            {
                var fields = reader.FieldCount;
                if (reader.Read())
                {
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        // fromReader runs outside the per-field try, so a value it cannot parse
                        // ends this method with an exception caught by the public wrapper.
                        object val = fromReader(reader.GetValue(i), DataType);

                        var name = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (name)
                            {
                                case "ID":
                                    boxClass.ID = reader.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    boxClass.OrderId = (int)val;
                                    break;
                                case "LINEID":
                                    boxClass.LineId = (int)val;
                                    break;
                                case "BOXNUM":
                                    boxClass.BoxNum = (int)val;
                                    break;
                                case "WEIGTHBOX":
                                    boxClass.WeightBox = (int)val;
                                    break;
                                case "QUANTITY":
                                    boxClass.Quantity = (int)val;
                                    break;
                                case "PALLETTID":
                                    boxClass.PallettId = (int)val;
                                    break;
                                case "PALLETTNUM":
                                    boxClass.PallettNum = (int)val;
                                    break;
                                case "ISPRINTED":
                                    boxClass.isPrinted = (int)val;
                                    break;
                                case "ISCLOSED":
                                    boxClass.isClosed = (int)val;
                                    break;
                                case "ISUSED":
                                    boxClass.isUsed = (int)val;
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    return boxClass;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a pallet for the given order context; with isCreateNewPallett a new empty pallet
        /// row is inserted and its id returned as Next_ID. PallettID 0 or less gives null.
        /// </summary>
        public PallettInfo_Class GetPallettInfo(int PallettID, ProductionOrderInfo prod, MainParameters mParam, bool isCreateNewPallett)
        {
            int iStep = 0;
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetPallettInfo (3)");
                    return null;
                }
                iStep = 1;
                PallettInfo_Class palletClass = null;
                iStep = 2;
                if (PallettID > 0)
                {
                    palletClass = GetPallettInfo(sqConnection, prod, PallettID, isCreateNewPallett, false);
                }

                iStep = 3;
                return palletClass;
            }
            catch (Exception ex)
            {
                LogCatch(ex, $"GetPallettInfo (4) = {iStep}");
                return null;
            }
        }

        /// <summary>
        /// Without an order context: !isNotClosed is passed as the private isClosed switch, so
        /// isNotClosed false restricts the match to printed pallets and true accepts any pallet
        /// with that id.
        /// </summary>
        public PallettInfo_Class GetPallettInfo(int PallettID, bool isNotClosed)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetPallettInfo (3)");
                    return null;
                }

                PallettInfo_Class pallett = null;
                if (PallettID > 0)
                {
                    pallett = GetPallettInfo(sqConnection, null, PallettID, false, !isNotClosed);
                }
                return pallett;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetPallettInfo (4)");
                return null;
            }
        }

        /// <summary>
        /// Reads the pallet inside a retried ReadCommitted transaction. Without sProd the row, or
        /// null, is returned as read. With sProd a missing or already printed pallet gives null, an
        /// unnumbered pallet receives the next number of its order, and isCreateNext inserts the
        /// following pallet.
        /// </summary>
        private PallettInfo_Class GetPallettInfo(SqliteConnection sqConnection, ProductionOrderInfo sProd, int PallettID, bool isCreateNext, bool isClosed)
        {
            PallettInfo_Class palletClass = null;

            // Here isClosed means printed: the filter it adds is isPrinted = 1.
            var addInClose = isClosed ? "and isPrinted = 1" : "";
            string query = string.Format("SELECT * FROM sPallett where  id = {0} {1}", PallettID, addInClose);

            int Count = 0;
            bool Error_Sql = false;
            do
            {
                SqliteTransaction trans = sqConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    using (var sqCommand = new SqliteCommand(query, sqConnection, trans))
                    {
                        using var reader = sqCommand.ExecuteReader();
                        int fields = reader.FieldCount;
                        if (reader.Read())
                        {
                            palletClass = new();
                            for (int i = 0; i < fields; i++)
                            {
                                var DataType = reader.GetDataTypeName(i).ToUpper();
                                object val = fromReader(reader.GetValue(i), DataType);

                                var name = reader.GetName(i).ToUpper();
                                try
                                {
                                    switch (name)
                                    {
                                        case "ID":
                                            palletClass.ID = reader.GetInt32(i);
                                            break;
                                        case "ORDERID":
                                            palletClass.OrderId = (int)val;
                                            break;
                                        case "LINEID":
                                            palletClass.LineId = (int)val;
                                            break;
                                        case "PALLETTNUM":
                                            palletClass.PallettNum = (int)val;
                                            break;
                                        case "WEIGHT":
                                            palletClass.PallettWeight = (int)val;
                                            break;
                                        case "ITEMSCOUNT":
                                            palletClass.Items = (int)val;
                                            break;
                                        case "BOXCOUNT":
                                            palletClass.BoxQuantity = (int)val;
                                            break;
                                        case "ISPRINTED":
                                            palletClass.isPrinted = (int)val;
                                            break;
                                        case "ISCLOSED":
                                            palletClass.isClosed = (int)val;
                                            break;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    trans.Commit();
                    // Error_Sql serves as a success flag in this loop: it is set after the commit
                    // so the loop condition stops any further attempt.
                    Error_Sql = true;
                }
                catch (SqliteException sqex)
                {
                    LogCatch(sqex, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetPallettInfo (1)", Count));
                    trans.Rollback();
                    Thread.Sleep(20);
                }
                catch (Exception ex)
                {
                    LogCatch(ex, string.Format("SQL_ExecTransaction:{0}:{1}", "GetPallettInfo (1)", query));
                    return null;
                }
            }
            while (Count++ < 3 && !Error_Sql);

            // Without an order context the method ends here, before any numbering or insert.
            if (sProd != null)
            {
                if (palletClass == null || palletClass.isPrinted > 0)
                    return null;
            }
            else
            {
                return palletClass;
            }

            if (palletClass == null)
                return null;

            // A PallettNum of 0 means no number yet. It becomes one more than the highest number
            // in the order, so with pallets 1 to 6 present it becomes 7, and the stored value is
            // then read back into the object.
            if (palletClass.PallettNum == 0)
            {
                query = string.Format("update sPallett set PallettNum =1+ (Select  IFNULL( max(PallettNum),0) from sPallett where OrderId = {0}) where id = {1} ", sProd.order.ID, palletClass.ID);
                SQL_ExecTransaction(sqConnection, null, query, System.Data.IsolationLevel.ReadCommitted, $"GetPallettInfo (7)", out _);
                // читаем
                query = string.Format("select PallettNum from sPallett where id = {0} ", palletClass.ID);
                // If this read returns no row, the int overload stores -1 in PallettNum.
                SQL_GetSingleIntTransaction(sqConnection, query, System.Data.IsolationLevel.ReadCommitted, "GetPallettInfo (8)", out palletClass.PallettNum);

            }

            if (isCreateNext)
            {
                // The next pallet is inserted empty, open, unprinted and with number 0, so it is
                // given a number by the branch above when it is later read for the order.
                query = string.Format(" insert into  sPallett (OrderID,LineID,ProdID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate) values ( {0}, {1}, {2},{3}, 0, 0, 0, 0, date('now'))", sProd.order.ID, mParam.LineID, sProd.production.ID, 0);
                palletClass.Next_ID = SQL_Insert(sqConnection, query, System.Data.IsolationLevel.ReadCommitted, $"GetPallettInfo (9)");
            }
            return palletClass;
        }

        /// <summary>
        /// Marks the item carrying this code as deleted and, when boxes are enabled, removes it
        /// from its box's quantity and weight. With boxes enabled the box must exist, be open and
        /// be in use: -21 no box row, -30 box id 0 or less, -33 box closed, -32 box not in use.
        /// Returns 1 on success and -1 on connection failure or exception; the statements run one
        /// after another with no shared transaction.
        /// </summary>
        public int DeleteItemByCryptoId(int CriptoId, int Weight, bool releaseCripto)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "DeleteItemByCryptoId");
                    return -1;
                }

                int boxId = -1;
                var isClosed = 0;
                var isUsed = 0;
                // With boxes disabled no box checks are made and boxId stays -1; the box update at
                // the end is skipped by the same switch.
                if (mParam.mCommonParameters.isBoxEnable)
                {
                    using (var reader = new SqliteCommand(string.Format("select id, isClosed, isUsed from sBoxes  where id = (select box from dMatrix where Cripto = {0})", CriptoId), sqConnection).ExecuteReader())
                    {
                        if (!reader.HasRows)
                            return -21;
                        if (reader.Read())
                        { 
                            boxId = GetIntFromDB(reader, 0);
                            isClosed = GetIntFromDB(reader, 1);
                            isUsed = GetIntFromDB(reader, 2);
                        }
                        else
                            return -21;
                    }
                    if (boxId <= 0)
                        return -30;
                    if (isClosed > 0)
                        return -33;
                    if (isUsed == 0)
                        return -32;
                }

                // Box and pallet references of deleted items are negated, so box 12 becomes -12:
                // the row keeps the number but no longer equals the box id or 0, so box queries
                // and the linking updates stop matching it.
                var adddelbox = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                var adddelpallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";

                // With releaseCripto the item also loses its code link (Cripto 0), so the released
                // code is no longer tied to the deleted item.
                if (releaseCripto)
                {
                    new SqliteCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id ={0}", CriptoId) :
                                                                        string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id ={0}", CriptoId), sqConnection).ExecuteNonQuery();

                    new SqliteCommand(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where Cripto = {0}", CriptoId, adddelbox, adddelpallett), sqConnection).ExecuteNonQuery();
                }
                else
                    new SqliteCommand(string.Format("update DMatrix set isDeleted=1  {1} {2} where Cripto = {0}", CriptoId, adddelbox, adddelpallett), sqConnection).ExecuteNonQuery();


                // The weight subtracted is the value the caller passed, not one reread from the
                // item row.
                if (mParam.mCommonParameters.isBoxEnable)
                    new SqliteCommand(string.Format("update sBoxes set Quantity = Quantity -1, WeigthBox = WeigthBox - {1} where id = {0}", boxId, Weight), sqConnection).ExecuteNonQuery();

                return 1;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteItemByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Deletes the whole box that holds the item with this code. The box must exist and be
        /// closed and in use: -21 or -30 no box, -31 open, -32 not in use. Its pallet, matched by
        /// pallet number and order, loses one box and the box's weight.
        /// </summary>
        public int DeleteBoxByCryptoId(int CriptoId, bool releaseCripto)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "DeleteBoxByCryptoId");
                    return -1;
                }

                int boxId = 0;
                var isClosed = 0;
                var isUsed = 0;
                var Weight = 0;
                var OrderId = 0;
                var PallettNum = 0;

                // Reads the box's weight, order and pallet number up front because the pallet
                // update below needs them.
                using (var reader = new SqliteCommand(string.Format("select id, isClosed, isUsed, WeigthBox, OrderId, PallettNum from sBoxes  where id = (select box from dMatrix where Cripto = {0})", CriptoId), sqConnection).ExecuteReader())
                {
                    if (!reader.HasRows)
                        return -21;
                    if (reader.Read())
                    {
                        boxId = GetIntFromDB(reader, 0);
                        isClosed = GetIntFromDB(reader, 1);
                        isUsed = GetIntFromDB(reader, 2);
                        Weight = GetIntFromDB(reader, 3);
                        OrderId = GetIntFromDB(reader, 4);
                        PallettNum = GetIntFromDB(reader, 5);
                    }
                    else
                        return -21;
                }
                if (boxId <= 0)
                    return -30;
                if (isClosed == 0)
                    return -31;
                if (isUsed == 0)
                    return -32;

                // Runs outside the transaction below, so the box is marked unused even if the
                // batch later fails; the batch repeats the same update.
                new SqliteCommand(string.Format("update sBoxes set isUsed = 0 where id = {0}", boxId), sqConnection).ExecuteNonQuery();

                var adddelbox = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                var adddelpallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";

                // Statements are executed in list order inside one transaction.
                List<string> lQeury = new List<string>();
                if (releaseCripto)
                {
                    lQeury.Add(string.Format("update sBoxes set isUsed = 0 where id = {0}", boxId));
                    // Subtracts this box from its pallet's totals; with no matching pallet row the
                    // statement changes nothing.
                    lQeury.Add(string.Format("update sPallett set Weight = Weight -{0}, BoxCount = BoxCount-1  where PallettNum = {1} and  OrderId = {2}", Weight, PallettNum, OrderId));
                    // The release comes before the DMatrix update in the list because that update
                    // sets Cripto to 0 and negates box, after which this nested lookup by code
                    // would match nothing and no code would be released.
                    lQeury.Add(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where box = (select box from DMatrix where Cripto={0}))", CriptoId) :
                                                                    string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where box = (select box from DMatrix where Cripto={0}))", CriptoId));

                    lQeury.Add(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where box = {0}", boxId, adddelbox, adddelpallett));
                    // The result is not used; because the helper wants every statement to change a
                    // row, a box without a pallet row would already make it false.
                    SQL_ExecMultiQueryTransaction(sqConnection, null, lQeury, System.Data.IsolationLevel.ReadUncommitted, "DeleteBoxByCryptoId (1)");
                }
                else
                {
                    lQeury.Add(string.Format("update sBoxes set isUsed = 0 where id = {0}", boxId));
                    lQeury.Add(string.Format("update sPallett set Weight = Weight -{0}, BoxCount = BoxCount-1  where PallettNum = {1} and  OrderId = {2}", Weight, PallettNum, OrderId));
                    lQeury.Add(string.Format("update DMatrix set isDeleted=1  {1} {2} where box = {0}", boxId, adddelbox, adddelpallett));
                    SQL_ExecMultiQueryTransaction(sqConnection, null, lQeury, System.Data.IsolationLevel.ReadUncommitted, "DeleteBoxByCryptoId (2)");
                }

                return 1;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteBoxByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Deletes a box by id, open or closed, provided it has been printed and is in use: -30
        /// unknown box, -31 not printed, -32 not in use. Unlike the code-based variant, pallet
        /// totals are left unchanged.
        /// </summary>
        public int DeleteBoxById(int BoxId, bool releaseCripto)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "DeleteBoxByCryptoId");
                    return -1;
                }


                // Any box of that id, closed or open.
                var box = GetBoxInfo(sqConnection, BoxId, false);

                if (box == null)
                    return -30;
                if (box.isPrinted == 0)
                    return -31;
                if (box.isUsed == 0)
                    return -32;

                // Runs on its own before the item updates, without a transaction.
                new SqliteCommand(string.Format("update sBoxes set isUsed = 0 where id = {0}", BoxId), sqConnection).ExecuteNonQuery();

                var adddelbox = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                var adddelpallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";

                // The release runs first because the DMatrix update may negate box, after which
                // "where box = BoxId" would no longer find the items.
                if (releaseCripto)
                {
                    new SqliteCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where box = {0})", BoxId) :
                                                                         string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where box = {0})", BoxId), sqConnection).ExecuteNonQuery();

                    new SqliteCommand(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where box = {0}", BoxId, adddelbox, adddelpallett), sqConnection).ExecuteNonQuery();
                }
                else
                    new SqliteCommand(string.Format("update DMatrix set isDeleted=1  {1} {2} where box = {0}", BoxId, adddelbox, adddelpallett), sqConnection).ExecuteNonQuery();

                return 1;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteBoxByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Open boxes only; with an order given the box must belong to that order and not yet be
        /// printed, otherwise null.
        /// </summary>
        private BoxInfo_Class GetBoxInfo(SqliteConnection sqConnection, ProductionOrderInfo sProd, int BoxID, bool isCreateNextBox)
        {
            BoxInfo_Class boxClass = null;

            // The order filter is added only when both the product-order pair and its order are
            // present.
            var addInClose = sProd != null && sProd.order != null ? $"and  orderId = {sProd.order.ID}" : "";

            using (var reader = new SqliteCommand(string.Format("SELECT * FROM sBoxes where isClosed=0 and id = {0}  {1}", BoxID, addInClose), sqConnection).ExecuteReader())
            {
                var fields = reader.FieldCount;
                if (reader.Read())
                {
                    boxClass = new();
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        object val = fromReader(reader.GetValue(i), DataType);

                        var name = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (name)
                            {
                                case "ID":
                                    boxClass.ID = reader.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    boxClass.OrderId = (int)val;
                                    break;
                                case "LINEID":
                                    boxClass.LineId = (int)val;
                                    break;
                                case "BOXNUM":
                                    boxClass.BoxNum = (int)val;
                                    break;
                                case "WEIGTHBOX":
                                    boxClass.WeightBox = (int)val;
                                    break;
                                case "QUANTITY":
                                    boxClass.Quantity = (int)val;
                                    break;
                                case "PALLETTID":
                                    boxClass.PallettId = (int)val;
                                    break;
                                case "PALLETTNUM":
                                    boxClass.PallettNum = (int)val;
                                    break;
                                case "ISPRINTED":
                                    boxClass.isPrinted = (int)val;
                                    break;
                                case "ISCLOSED":
                                    boxClass.isClosed = (int)val;
                                    break;
                                case "ISUSED":
                                    boxClass.isUsed = (int)val;
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // A printed box counts as unavailable for an order context and gives null.
                    if (sProd != null && boxClass.isPrinted > 0)
                        return null;
                }
            }
            if (boxClass == null)
                return null;
            return boxClass;
        }

        /// <summary>
        /// Finds the pallet a box belongs to by the box's pallet number and order, not by its
        /// pallettId column; ItemID 0 or less returns null without a query.
        /// </summary>
        public PallettInfo_Class GetPallettInfoByBoxId(int ItemID)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetPallettInfo (1)");
                    return null;
                }

                PallettInfo_Class pallett = null;
                if (ItemID > 0)
                {
                    pallett = GetPallettInfo(sqConnection, ItemID);
                }
                return pallett;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetPallettInfo (2)");
                return null;
            }
        }

        /// <summary>
        /// Returns the first pallet whose number and order match the box, or null when none does.
        /// </summary>
        private PallettInfo_Class GetPallettInfo(SqliteConnection sqConnection, int BoxID)
        {
            PallettInfo_Class palletClass = new();

            // Both subqueries read the same box row; a box id with no row makes them NULL, the
            // query returns nothing and the method returns null.
            using (var reader = new SqliteCommand(string.Format("SELECT * FROM sPallett where  PallettNum = (select PallettNum from sBoxes where Id = {0}) and OrderId = (select OrderId from sBoxes where Id = {0})", BoxID), sqConnection).ExecuteReader())
            {
                var fields = reader.FieldCount;
                if (reader.Read())
                {
                    for (int i = 0; i < fields; i++)
                    {
                        var DataType = reader.GetDataTypeName(i).ToUpper();
                        object val = fromReader(reader.GetValue(i), DataType);

                        var name = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (name)
                            {
                                case "ID":
                                    palletClass.ID = reader.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    palletClass.OrderId = (int)val;
                                    break;
                                case "LINEID":
                                    palletClass.LineId = (int)val;
                                    break;
                                case "PALLETTNUM":
                                    palletClass.PallettNum = (int)val;
                                    break;
                                case "WEIGHT":
                                    palletClass.PallettWeight = (int)val;
                                    break;
                                case "ITEMSCOUNT":
                                    palletClass.Items = (int)val;
                                    break;
                                case "BOXCOUNT":
                                    palletClass.BoxQuantity = (int)val;
                                    break;
                                case "ISPRINTED":
                                    palletClass.isPrinted = (int)val;
                                    break;
                                case "ISCLOSED":
                                    palletClass.isClosed = (int)val;
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    return palletClass;
                }
            }
            return null;
        }

        /// <summary>
        /// Simpler deletion: marks the box unused and all its items deleted, with no checks, no
        /// reference negation and no code release; returns 1 unless the connection fails or a
        /// statement throws.
        /// </summary>
        public int DeleteBoxById(int BoxID)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "DeleteBoxById");
                    return -1;
                }

                new SqliteCommand(string.Format("update sBoxes set isUsed = 0 where id = {0}", BoxID), sqConnection).ExecuteNonQuery();
                new SqliteCommand(string.Format("update DMatrix set  isDeleted=1 where box = {0}", BoxID), sqConnection).ExecuteNonQuery();

                return 1;

            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeleteBoxById");
                return -1;
            }
        }

        /// <summary>
        /// Applies relative changes to a box: Weight -250 and Quantity 1 produce WeigthBox =
        /// WeigthBox-250, Quantity = Quantity+1. Returns the affected-row count, 0 for an unknown
        /// id, or -1 on failure.
        /// </summary>
        public int UpdateBox(int BoxId, int Weight, int Quantity)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetInfoFromGS");
                    return -1;
                }

                // The sign chooses the operator and the magnitude follows it, so the arithmetic
                // happens in SQLite on the stored value.
                var sweight = Weight >= 0 ? string.Format("WeigthBox+{0}", Weight) : string.Format("WeigthBox-{0}", -Weight);
                var squantity = Quantity >= 0 ? string.Format("Quantity+{0}", Quantity) : string.Format("Quantity-{0}", -Quantity);

                return new SqliteCommand(string.Format("update sBoxes set WeigthBox = {1}, Quantity = {2} where id = {0} ", BoxId, sweight, squantity), sqConnection).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateBox");
                return -1;
            }
        }

        /// <summary>
        /// Same relative update for a pallet's Weight and BoxCount; returns affected rows, 0 for an
        /// unknown id, or -1.
        /// </summary>
        public int UpdatePallett(int PallettId, int Weight, int Quantity)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "GetInfoFromGS");
                    return -1;
                }

                var sweight = Weight >= 0 ? string.Format("Weight+{0}", Weight) : string.Format("Weight-{0}", -Weight);
                var squantity = Quantity >= 0 ? string.Format("BoxCount+{0}", Quantity) : string.Format("BoxCount-{0}", -Quantity);

                return new SqliteCommand(string.Format("update sPallett set Weight = {1}, BoxCount = {2} where id = {0} ", PallettId, sweight, squantity), sqConnection).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateBox");
                return -1;
            }
        }

        /// <summary>
        /// Deletes a pallet: marks it unused, releases its boxes, optionally frees the codes of its
        /// items, then marks those items deleted. No status checks are made, and the statements run
        /// one by one with no transaction; returns 1, or -1 on connection failure or exception.
        /// </summary>
        public int DeletePallettById(int PallettID, bool isReleaseCripto)
        {
            try
            {
                using var sqConnection = new SqliteConnection(sql_connection_string);
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "DeletePallettById");
                    return -1;
                }

                new SqliteCommand(string.Format("update sPallett set isUsed = 0 where id = {0}", PallettID), sqConnection).ExecuteNonQuery();

                var adddelbox = mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                var adddelpallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                // With pallets enabled the boxes' pallettId is negated the same way as item
                // references, so they no longer match the pallet id.
                var adddelpalletid = mParam.mCommonParameters.isPallettEnable ? ", pallettId = -pallettId" : "";

                // Boxes are found by their pallettId link here, while items below are found by
                // their Pallett column.
                new SqliteCommand(string.Format("update sBoxes set isUsed = 0 {1}  where PallettId = {0}", PallettID, adddelpalletid), sqConnection).ExecuteNonQuery();
                // The release comes before the DMatrix update because that update may negate
                // Pallett, after which "where Pallett = id" would no longer find the items.
                if (isReleaseCripto)
                {
                    new SqliteCommand(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where Pallett = {0})", PallettID) :
                                                                        string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where Pallett = {0})", PallettID), sqConnection).ExecuteNonQuery();

                    new SqliteCommand(string.Format("update DMatrix set isDeleted=1, Cripto =0 {1} {2} where Pallett = {0}", PallettID, adddelbox, adddelpallett), sqConnection).ExecuteNonQuery();
                }
                else
                    new SqliteCommand(string.Format("update DMatrix set isDeleted=1  {1} {2} where Pallett = {0}", PallettID, adddelbox, adddelpallett), sqConnection).ExecuteNonQuery();

                return 1;

            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeletePallettById");
                return -1;
            }
        }
        #endregion
    }
}
