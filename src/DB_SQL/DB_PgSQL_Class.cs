/*
 * Wraps the PostgreSQL access of the line program through Npgsql: the schema check and upgrade,
 * reads of lines, orders, products, labels and fonts, the handing out of sCripto rows to a line,
 * and the writing of item, reject, box, pallet and order results. Most public methods open their
 * own connection with a 2-second wait and hand it to private helpers. On failure they log and
 * return null, false or a negative code instead of throwing. The SQL_* helpers run a statement or
 * a batch in a transaction and, after an NpgsqlException, roll back, wait 20 ms and try again, for
 * four attempts in all. The allocation methods tag rows in isUsed with the marker LineID + 2, read
 * them back and then set isUsed to 1, and these steps must run in that order.
 */
using Avalonia.Metadata;
using Common;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using wline;
using wline.Views;

namespace DB_SQL
{
    /// <summary>
    /// Методы работы с БД PgSQL
    /// </summary>
    internal class DB_PgSQL_Class
    {
        /// <summary>
        /// Таймаут подключения к БД, миллисекунды
        /// </summary>
        private const int CONNECTION_TIMEOUT = 2000;

        //Параметровы подключения к БД
        private Common.MainParameters mParam;

        /// <summary>
        /// Строка подключения к БД
        /// </summary>
        private string sql_connection_string = "";

        /// <summary>
        /// Ссылка на объект главной формы
        /// </summary>
        private MainWindow mParent;

        /// <summary>
        /// Read and incremented by the private GetCriptoCodes. The value taken before the increment
        /// appears only in that method's log lines, so entries from separate calls can be told
        /// apart.
        /// </summary>
        private int criptocount_glob;

        /// <summary>
        /// Serves the same purpose for WriteResultProcess, whose failure log line carries the value
        /// taken for that call.
        /// </summary>
        private int countprocess_glob;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="_param"></param>
        public DB_PgSQL_Class(MainWindow _parent,  Common.MainParameters _param)
        {
            // The parent window is only the owner of the message boxes that testDB shows. mParam
            // supplies the logging settings, the line number and the flags that the delete and
            // release methods read.
            mParent = _parent;
            mParam = _param;
            // When the parameters or their SQL section are missing, sql_connection_string stays
            // empty and nothing rebuilds it later, yet every public method still creates its
            // connection from that text.
            if((_param != null) && (_param.mSqlInfo != null ))
            {
                // Server, database, login and password come from mSqlInfo. The string is built
                // once here and reused by every connection this instance opens, so changed
                // settings take effect only with a new instance.
                PG_ConnectString ps = new PG_ConnectString(_param.mSqlInfo.Server, _param.mSqlInfo.DBase, _param.mSqlInfo.Login, _param.mSqlInfo.PWD);
                sql_connection_string = ps.GetConnectionString(4);
            } 
        }

        //-  +-  +--  +---  +----  +----  +-----  +-----+  +-----+  +----  +-----  +-----  +-----  +-----  +-----  +-----
        // Запись в лог-файл ошибки подключения
        // Начало блока кода
        //-  +-  +--  +---  +----  +----  +-----  +-----+  +-----+  +----  +-----  +-----  +-----  +-----  +-----  +-----

        /// <summary>
        /// Запись в лог-файл ошибки при работе с БД
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="Location"></param>
        private void LogCatch(System.Exception ex, string Location)
        {
            // Every entry gets the prefix 'PgSQL: ' before the location. PgSQL_Exec passes
            // 'PGSQL:' plus the query, so its entries read 'PgSQL: PGSQL:' followed by the
            // statement text.
            Common.Logging.LogSqlCatch(this.mParam, ex, "PgSQL: " + Location);
        }

        /// <summary>
        /// Запись в лог-файл ошибки при работе с БД
        /// </summary>
        /// <param name="cString"></param>
        /// <param name="Location"></param>
        private void LogCatch(string cString, string Location)
        {
            // This overload is for cases without an exception: connection failures pass a message
            // or the bare connection string, and the retry helpers pass 'Commit' notes after a
            // retried attempt succeeds.
            Common.Logging.LogSqlCatch(this.mParam, cString, "PgSQL: " + Location);
        }

        //-  +-  +--  +---  +----  +----  +-----  +-----+  +-----+  +----  +-----  +-----  +-----  +-----  +-----  +-----
        // Запись в лог-файл ошибки подключения
        // Окончание блока кода
        //-  +-  +--  +---  +----  +----  +-----  +-----+  +-----+  +----  +-----  +-----  +-----  +-----  +-----  +-----

        /// <summary>
        /// Возвращает в байтовый массив бинарное поле
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private static byte[] GetBytes(NpgsqlDataReader reader, int index)
        {
            // Copies the field in 2048-byte chunks into a growing stream, so a value of any length
            // can be read with one fixed buffer. For a 5000-byte value the reader returns 2048,
            // 2048, 904 and then 0, while fieldOffset moves to 2048, 4096 and 5000 so each call
            // continues where the previous one stopped.
            const int CHUNK_SIZE = 2 * 1024;
            var buffer = new byte[CHUNK_SIZE];
            long bytesRead;
            long fieldOffset = 0;
            using var stream = new MemoryStream();
            // reader.GetBytes returns how many bytes it copied. A result of 0 marks the end of the
            // field and ends the loop, so an empty value gives an empty array.
            while ((bytesRead = reader.GetBytes(index, fieldOffset, buffer, 0, buffer.Length)) > 0)
            {
                // bytesRead can never exceed the 2048-byte length passed in, so the narrowing cast
                // to int keeps its value.
                stream.Write(buffer, 0, (int)bytesRead);
                fieldOffset += bytesRead;
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Возвращает целочисленное значение из БД
        /// </summary>
        /// <param name="r"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        private int GetIntFromDB(NpgsqlDataReader r, int i)
        {
            int f;
            // The value is formatted as text and then parsed, so an int column, a smaller integer
            // column or digits stored as text all succeed. DBNull formats as an empty string and
            // yields 0. A fraction such as 12.5 or a number beyond the int range also fails to
            // parse and yields 0.
            if (int.TryParse(string.Format("{0}", r.GetValue(i)), out f))
            {
                return f;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Преобразует значение в целочисленное 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int GetInt(object value)
        {
            int rc;
            // Works the same way for a value already fetched: DBNull.ToString() is empty and gives
            // 0. Callers wrap each use in a per-column try block, so an exception here skips only
            // that one column.
            if (!int.TryParse(value.ToString(), out rc)) return 0; else return rc;
        }

        /// <summary>
        /// Выполняет запрос в БД без возвращения результата
        /// </summary>
        /// <param name="sqCommand"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        private bool PgSQL_Exec(NpgsqlCommand sqCommand, string query)
        {
            // Runs one statement without a transaction on a command the caller reuses, replacing
            // its text each time. Any exception is logged with the statement and turned into
            // false, so the schema and cleanup loops go on with their next statement instead of
            // stopping.
            try
            {
                sqCommand.CommandText = query;
                sqCommand.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "PGSQL:" + query);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Выполнение запроса с обновлением БД (команды insert, update, delete) 
        /// </summary>
        /// <param name="sqConnection">Подключение</param>
        /// <param name="content">Текст  запроса</param>
        /// <returns>Возвращает результат выполнения запроса</returns>
        private bool  SQL_ExecTransaction(
            NpgsqlConnection sqConnection,
            List<Sql_Pars> qparams,
             string content,
             IsolationLevel iLevel,
             string source,
             out int iUpdate)
        {
            // Runs one statement, with optional parameters, in its own transaction. A database
            // exception rolls back, waits 20 ms and tries again. The check after each attempt
            // allows Cnt values 0, 1, 2 and 3, so there are four tries before the result is -1 and
            // false. Any other exception ends the call at once without a retry. On success iUpdate
            // holds the affected row count.
            int Cnt = 0;
            bool isCatch = false;
            do
            {
                // A new transaction is begun on every attempt, because the previous one has
                // already been committed or rolled back.
                var transaction = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using (var cmd = new NpgsqlCommand(content, sqConnection, transaction))
                    {
                        cmd.CommandText = content;
                        if (qparams != null)
                        {
                            foreach (Sql_Pars pars in qparams)
                            {
                                // AddWithValue infers the database type from the .NET value. Each
                                // name must match a placeholder in the text, such as '@dmCode0' in
                                // the DMatrix insert built by WriteResultProcess.
                                cmd.Parameters.AddWithValue(pars.name, pars.value);
                            }
                        }
                        iUpdate = cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    // isCatch is set only by a rolled-back attempt, so this note is logged only
                    // when a retry recovered, with the source and the attempt number that
                    // committed.
                    if (isCatch) LogCatch("Commit", string.Format("Step OK = \"{0}\", Cnt = {1}", source, Cnt));
                    return true;
                }
                catch (NpgsqlException e)
                {
                    LogCatch(e, string.Format("Step RollBack = \"{0}\", Cnt = {1}", source, Cnt));
                    // The rollback must come before the next BeginTransaction, because an Npgsql
                    // connection holds one transaction at a time and beginning a second one while
                    // the first is open throws.
                    transaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                    isCatch = true;
                }
                catch (System.Exception ex)
                {
                    // Non-database exceptions are logged with the source and full statement and
                    // reported as -1 and false straight away, with no further attempt.
                    LogCatch(ex, "SQL_ExecTransaction:" + source + ":" + content);
                    iUpdate = -1;
                    return false;
                }
            } while (++Cnt <= 3);

            // Reached only when all four attempts ended in a database exception.
            iUpdate = -1;
            return false;
        }

        /// <summary>
        /// Выполнение запроса, возвращающего одно целочисленное значение  
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="query"></param>
        /// <param name="iLevel"></param>
        /// <param name="source"></param>
        /// <param name="iResult"></param>
        /// <returns>Возвращает -1 при ошибке, 0  и больше успех)</returns>
        private bool SQL_GetSingleIntTransaction(NpgsqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out int iResult)
        {
            // This wrapper keeps only the first parsed value. A count query returning 7 gives 7. A
            // query with no rows, or with only unparseable values, gives -1 while the method still
            // returns true, so callers have to check both the flag and the value.
            List<int> tResult;
            bool rc = SQL_GetSingleIntTransaction(sqConnection, query, iLevel, source, out tResult);
            iResult = (tResult != null && tResult.Count > 0) ? tResult[0] : -1;
            return rc;
        }

        /// <summary>
        /// Reads column 0 of every row inside a retried transaction, using the same four-attempt
        /// pattern as SQL_ExecTransaction. Values that don't parse as int, such as NULL or text,
        /// are skipped, so the list can hold fewer entries than there were rows. The list is
        /// created once before the loop and filled across attempts.
        /// </summary>
        private bool SQL_GetSingleIntTransaction(NpgsqlConnection sqConnection, string query, IsolationLevel iLevel, string source, out List<int> iResult)
        {
            int Cnt = 0;
            bool isCatch = false;
            iResult = new List<int>();
            do
            {
                var transaction = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using (var cmd = new NpgsqlCommand(query, sqConnection, transaction))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {

                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    int iVal;
                                    if (int.TryParse(string.Format("{0}", reader.GetValue(0)), out iVal))
                                    {
                                        iResult.Add(iVal);
                                    }
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    if (isCatch) LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, Cnt));
                    return true;
                }
                catch (NpgsqlException e)
                {
                    LogCatch(e, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                    isCatch = true;
                }
                catch (System.Exception ex)
                {
                    LogCatch(ex, "SQL_GetSingleIntTransaction:" + source + ":" + query);
                    return false;
                }
            } while (++Cnt <= 3);

            return false;
        }

        /// <summary>
        /// Returns one list per row, holding every column in SELECT order. A column that does not
        /// parse as int becomes -1 instead of being skipped, so positions stay aligned with the
        /// SELECT list: a row (5, NULL, 3) yields [5, -1, 3]. GetOrderStatistic relies on this when
        /// it reads results by index.
        /// </summary>
        private bool SQL_GetCustomIntTransaction(
        NpgsqlConnection sqConnection,
        string query,
        IsolationLevel iLevel,
        string source,
        out List<List<int>> iResult)
        {
            int Cnt = 0;
            bool isCatch = false;
            iResult = new List<List<int>>();
            do
            {
                var transaction = sqConnection.BeginTransaction(iLevel);
                try
                {
                    using (var cmd = new NpgsqlCommand(query, sqConnection, transaction))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    List<int> rslt = new List<int>();
                                    int cnt = reader.FieldCount;
                                    for(int i = 0; i < cnt; i++)
                                    {
                                        int iVal;
                                        if (int.TryParse(string.Format("{0}", reader.GetValue(i)), out iVal))
                                        {
                                            rslt.Add(iVal);
                                        } else
                                        {
                                            rslt.Add(-1);
                                        }
                                    }
                                    iResult.Add(rslt);
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    if (isCatch) LogCatch("Commit GS", string.Format("Step GS OK = \"{0}\", Cnt = {1}", source, Cnt));
                    return true;
                }
                catch (NpgsqlException e)
                {
                    LogCatch(e, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                    isCatch = true;
                }
                catch (System.Exception ex)
                {
                    LogCatch(ex, "SQL_GetSingleIntTransaction:" + source + ":" + query);
                    return false;
                }
            } while (++Cnt <= 3);

            return false;
        }

        /// <summary>
        /// Runs several statements in order inside one transaction. Either all of them are
        /// committed, or a database error rolls all of them back and the whole batch is tried again
        /// from the first statement, for up to four attempts. qparams[i] holds the parameters for
        /// query[i].
        /// </summary>
        private bool SQL_ExecMultiQueryTransaction(
            NpgsqlConnection sqConnection,
             List<List<Sql_Pars>> qparams,
             List<string> query,
             IsolationLevel iLevel,
             string source)
        {
            // A parameter list whose length differs from the query list is rejected before any
            // database work. A null qparams means no statement takes parameters.
            if ((qparams != null )&&(qparams.Count != query.Count))
            {
                return false;
            }
            int Cnt = 0;            
            do
            {
                var transaction = sqConnection.BeginTransaction(iLevel);
                try
                {
                    bool rslt = true;
                    int Idx = 0;
                    foreach(var q in query)
                    {               
                        using (var cmd = new NpgsqlCommand(q, sqConnection, transaction))
                        {
                            cmd.CommandText = q;
                            // A null entry at a position means that statement has no parameters.
                            // WriteResultProcess adds null for its sCripto update to keep both
                            // lists the same length.
                            if ((qparams != null) && (qparams.Count>0) && (qparams[Idx] != null))
                            {
                                foreach (Sql_Pars pars in qparams[Idx])
                                {
                                    // Null items inside one statement's parameter list are skipped
                                    // instead of being added.
                                    if(pars != null)
                                        cmd.Parameters.AddWithValue(pars.name, pars.value);
                                }
                            }
                            // The combined flag turns false as soon as one statement affects no
                            // rows. Later statements still run and the transaction is still
                            // committed, so an insert of three rows followed by an update that
                            // matches nothing is committed and reported as false.
                            rslt &= (cmd.ExecuteNonQuery() > 0);
                        }
                        Idx++;
                    }
                    transaction.Commit();
                    return rslt;

                }
                catch (NpgsqlException e)
                {
                    // The rollback undoes every statement already run in this attempt, so the
                    // retry starts again from the first query in a new transaction and no partial
                    // batch stays applied.
                    LogCatch(e, string.Format("Step RollBack GS = \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                }
                catch (System.Exception ex)
                {
                    LogCatch(ex, "SQL_GetSingleIntTransaction:" + source + ":" + query);
                    return false;
                }
            } while (++Cnt <= 3);

            return false;
        }

        /// <summary>
        /// Вставка записи в таблицу 
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="query">Текст запроса или пустая строка</param>
        /// <param name="iLevel"></param>
        /// <param name="source"></param>
        /// <returns>Индекс вставленной записи или -1 - при ошибках или 0 - некоректный запрос</returns>
        private int SQL_Insert(NpgsqlConnection sqConnection, string query,
            IsolationLevel iLevel,
            string source)
        {
            // Appends '  RETURNING id' to the caller's INSERT, so the text must end with its value
            // list and the table must have an id column. Only the first returned row is read, so a
            // multi-row insert gives back the id of its first row. The result is -1 after four
            // failed attempts, after another exception, when no row is returned, or when the id
            // does not parse.
            int Cnt = 0;
            bool isCatch = false;
            do
            {
                var transaction = sqConnection.BeginTransaction(iLevel);
                try
                {
                    int lastInserted = -1;
                    using (var cmd = new NpgsqlCommand(query + "  RETURNING id", sqConnection, transaction))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (!int.TryParse(string.Format("{0}", reader.GetValue(0)), out lastInserted))
                                {
                                    lastInserted = -1;
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    if (isCatch) LogCatch("Commit Is", string.Format("Step Is OK = \"{0}\", Cnt = {1}", source, Cnt));
                    return lastInserted;
                }
                catch (NpgsqlException e)
                {
                    LogCatch(e, string.Format("Step RollBack Is= \"{0}\", Cnt = {1}", source, Cnt));
                    transaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                    isCatch = true;
                }
                catch (System.Exception ex)
                {
                    LogCatch(ex, "SQL_Insert:" + source + ":" + query);
                    return -1;
                }
            } while (++Cnt <= 3);
            return -1;
        }

        /// <summary>
        /// Возвращает текущую дату с сервера БД
        /// </summary>
        /// <returns>Значение дата+время</returns>
        public DateTime GetServerDate()
        {
            // Asks the server for its clock so timestamps match the database. Every failure path
            // returns the local clock instead, so the caller can't tell which source it got; only
            // the log shows the failure.
            string query = "select now()";
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    // Wait with a timeout returns false when the open has not finished within 2000
                    // ms, instead of throwing. That leaves State not Open, which the check below
                    // catches. An open that fails outright comes out of Wait as an exception and
                    // reaches the catch. Every method in this class that connects uses this same
                    // pattern.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetServerDate");
                        return System.DateTime.Now;
                    }

                    using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // The cast requires a DateTime value. Anything else throws and also
                            // ends in the local-clock fallback.
                            return (DateTime)reader.GetValue(0);
                        }
                        else return System.DateTime.Now;
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetServerDate");
                return System.DateTime.Now;
            }
        }

        /// <summary>
        /// Возвращает версию БД из таблицы sVer
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="version">Результат: версия</param>
        /// <param name="revision">Результат: ревизия</param>
        /// <returns>Истина: версия успешно получена</returns>
        private bool GetVersion(NpgsqlConnection sqConnection, out int version, out int revision)
        {
            // Reads the first row of sVer. When the table is missing the query throws, which is
            // logged and reported as false with 0.0; testDB takes that false as the sign of a
            // database with no schema yet. GetInt32 requires integer columns.
            string query = "select Version, Revision from sVer";

            try
            {
                using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        version = reader.GetInt32(0);
                        revision = reader.GetInt32(1);
                        return true;
                    }

                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetVersion");
            }

            version = revision = 0;
            return false;
        }

        /// <summary>
        /// Тестирует БД, при необходимости обновляет до последней версии
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool TestDB(ref Common.DB_Info_Class info)
        {
            // Opens a connection, checks and if needed upgrades the schema, and then, when
            // DbClearTime is above 0, deletes rows older than that many days. info is passed by
            // reference so the Message and Version written by testDB reach the caller. The cleanup
            // result does not affect the return value.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "TestDB");
                        info.Message = "Ошибка соединения";
                        return false;
                    }
                    // Cleanup runs only after the schema check has passed, so the tables it
                    // deletes from exist by then.
                    if (!this.testDB(sqConnection,true, ref info)) return false;
                    if (info.DbClearTime > 0)
                    {
                        ClearDatabase(sqConnection,info.DbClearTime);
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "TestDB");
                return false;
            }
        }


        /// <summary>
        /// Метод тестирования версии и структуры БД PgSQL
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="isTestStructure">Истина - при ошибке структуры БД происходит тестирование структуры</param>
        /// <returns>Истина - База совместима с программой</returns>
        private bool testDB(NpgsqlConnection sqConnection,bool isTestStructure, ref Common.DB_Info_Class info)
        {
            // Uses short-circuit evaluation. When the first GetVersion succeeds, nothing else in
            // the condition runs. When it fails, CreateNewDatabase runs the creation scripts and
            // the version is read again, and the check continues only if both succeed. An empty
            // database therefore gets its scripts and goes on with whatever version they write
            // into sVer.
            if (!this.GetVersion(sqConnection, out int version, out int revision) && !(CreateNewDatabase(sqConnection) && this.GetVersion(sqConnection, out version, out revision)))
            {
                info.Message = "Ошибка получения версии БД";
                return false;
            }

            info.Version = string.Format("{0}.{1}", version, revision);
            // Version 0 is refused with a message box. Version 4 needs revision 11 or higher and
            // then always runs the structure pass. Version 5 runs the pass only below revision 19
            // and is otherwise accepted as it is. Any other version is refused. For example, 5.19
            // returns true at once, 5.7 is checked and upgraded, and 4.10 returns false without
            // setting info.Message.
            switch (version)
            {
                case 0:
                    Common.Common_Class.MessageBoxShow(this.mParent, "Версия БД {0} не поддерживается", "Ошибка БД");
                    return false;
                case 4:
                    if (revision < 11) return false;
                    bool isUpdate = false;
                    // The version is read again after the structure pass so that info.Version and
                    // the message show the stored values. A failure of the pass or of this read
                    // counts as an upgrade error.
                    if (!CreateOrTestDB(sqConnection, out isUpdate) || !GetVersion(sqConnection, out version, out revision))
                    {
                        Common.Common_Class.MessageBoxShow(this.mParent, "Ошибка обновления БД", "Ошибка БД");
                        info.Message = "Ошибка обновления БД";
                        return false;
                    }
                    else
                    {
                        // The message box appears only when the pass created a table or column or
                        // rebuilt one. A pass that changed nothing stays silent.
                        if (isUpdate)
                        {
                            info.Version = string.Format("{0}.{1}", version, revision);
                            Common.Common_Class.MessageBoxShow(this.mParent, string.Format("БД обновлена до версии {0}.{1}", version, revision), "Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                        }
                    }
                    break;
                case 5:
                    if (revision < 19) 
                    {
                        // isUpdate was declared in the case 4 section. All sections of one switch
                        // share a scope in C#, so it is reused here without a new declaration.
                        isUpdate = false;
                        if (!CreateOrTestDB(sqConnection, out isUpdate) || !GetVersion(sqConnection, out version, out revision))
                        {
                            Common.Common_Class.MessageBoxShow(this.mParent, "Ошибка обновления БД", "Ошибка БД");
                            info.Message = "Ошибка обновления БД";
                            return false;
                        }
                        else
                        {
                            if (isUpdate)
                            {
                                info.Version = string.Format("{0}.{1}", version, revision);
                                Common.Common_Class.MessageBoxShow(this.mParent, string.Format("БД обновлена до версии {0}.{1}", version, revision), "Обновление БД", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                            }
                        }
                    }
                    // Case 5 returns directly, so the final return true below is reached only
                    // through the break of case 4.
                    return true;

                default:
                    info.Message = string.Format("Версия БД {0} не поддерживается", info.Version);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A database without sVer is new: the shipped script gives it the version table.
        /// </summary>
        private bool CreateNewDatabase(NpgsqlConnection sqConnection)
        {
            // Runs every creation query returned for PgSQL, in order, on one reused command, and
            // stops at the first failure. No transaction wraps them, so statements that ran before
            // a failure stay applied.
            var command = new NpgsqlCommand("", sqConnection);
            foreach (string query in SQL_Base_Class.GetNewDatabaseQueries(SqlTypes.PgSQL))
                if (!PgSQL_Exec(command, query)) return false;
            return true;
        }

        /// <summary>
        /// Метод тестирования БД - обновление структуры БД и колончик
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="isUpdate">Результат - истина - была произведена корректировка БД</param>
        /// <returns>Истина - ошибок не  произошло</returns>
        public bool CreateOrTestDB(NpgsqlConnection sqConnection,out bool isUpdate)
        {
            // Brings every table described by SQL_Base_Class up to its definition: missing tables
            // are created, missing columns added and columns of a different type rebuilt, and
            // isUpdate reports any such change. Step failures are only logged by PgSQL_Exec and
            // the pass continues. Only an exception outside those steps, such as a failed cast
            // while reading column info, ends the pass with false.
            isUpdate = false;
            try
            {
                string query;
                foreach (SQL_TableClass t in SQL_Base_Class.GetSqlTableList(SqlTypes.PgSQL))
                {
                    // Names are lowercased because PostgreSQL folds unquoted identifiers to lower
                    // case, so a table created as sBoxes is listed as sboxes. The lookup matches
                    // that name in any schema.
                    query = string.Format("select * from information_schema.tables where table_name = '{0}'", t.tName.ToLower());
                    var command = new NpgsqlCommand(query, sqConnection);
                    bool isTable = false;
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            isTable = true;
                        }
                    }
                    if (!isTable)
                    {
                        // таблица не существует
                        isUpdate = true;
                        // A new table starts with only its identity primary key. The other columns
                        // are then added one by one with the same ALTER TABLE form used for
                        // missing columns, so both paths give the same definitions.
                        query = string.Format("CREATE TABLE {0}({1} INTEGER PRIMARY KEY generated always as identity NOT NULL)", t.tName, t.tIdentity);
                        var rslt = PgSQL_Exec(command, query);

                        foreach (SQL_FieldClass f in t.listFields)
                        {
                            // The statement has the form 'ALTER TABLE <table> ADD <field> <type>
                            // <null clause>', with ' default <value>' appended only when fDefault
                            // is not empty. A field of type INT with fDefault '0' therefore ends
                            // in 'INT <null clause>  default 0'.
                            rslt = PgSQL_Exec(command, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}", t.tName, f.fName,
                                f.fType, f.fNull, (f.fDefault == "") ? "" : ("default " + f.fDefault)));
                        }
                        // The init queries of a new table run here and again in the loop after the
                        // if/else. That loop runs them for every table on every pass, so each
                        // query has to work when run repeatedly.
                        foreach (var initQuery in t.listFieldInitQuery)
                        {
                            rslt = PgSQL_Exec(command, initQuery);
                        }
                    }
                    else
                    {
                        //таблица существует и нам необходимо проверить структуру таблицы
                        foreach (SQL_FieldClass f in t.listFields)
                        {
                            bool isField = false;
                            // udt_name holds the internal type name, such as int4, varchar or
                            // timestamptz, and is normalised for the comparison. A varchar of
                            // length 50 becomes 'VARCHAR(50)', any name containing INT (such as
                            // INT4 or INT8) becomes 'INT', and any name containing TIMESTAMP
                            // becomes 'TIMESTAMP'.
                            query = string.Format("SELECT udt_name,character_maximum_length FROM information_schema.columns WHERE    table_name = '{0}'  and column_name = '{1}'", t.tName.ToLower(), f.fName.ToLower());
                            command = new NpgsqlCommand(query, sqConnection);
                            string cType = "";
                            int cMaxLen = 0;
                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    if (reader.Read())
                                    {
                                        cType = ((string)reader.GetValue(0)).ToUpper();
                                        if (cType == "VARCHAR")
                                        {
                                            // A varchar declared without a length reports NULL
                                            // here. The cast then throws and the whole pass ends
                                            // in the outer catch with false.
                                            cMaxLen = (int)reader.GetValue(1);
                                            cType = string.Format("{0}({1})", cType.ToUpper(), cMaxLen);
                                        }
                                        if (cType.Contains("INT")) cType = "INT";
                                        if (cType.Contains("TIMESTAMP")) cType = "TIMESTAMP";
                                        isField = true;
                                    }
                                }
                            }

                            if (isField)
                            {
                                //Поле существует, необходимо проверить его тип
                                string fType = (f.fType.ToUpper().Contains("TIMESTAMP")) ? "TIMESTAMP" : f.fType;
                                if (fType != cType.ToUpper())
                                {
                                    isUpdate = true;
                                    bool isDropped = false;
                                    // A type change goes through a temporary column. The steps
                                    // are: add temp_cl with the new type, copy the data, drop the
                                    // old column, add it again with its full definition, copy the
                                    // data back, and drop temp_cl. Each step runs only if the one
                                    // before succeeded. Both copies rely on PostgreSQL converting
                                    // the value on assignment; if no conversion exists, the first
                                    // update fails and the old column is kept.
                                    var rslt = PgSQL_Exec(command, string.Format("ALTER TABLE {0} ADD {1} {2} ", t.tName, "temp_cl", f.fType));
                                    if (rslt)
                                    {
                                        rslt = PgSQL_Exec(command, string.Format("Update {0} set temp_cl = {1}  ", t.tName, f.fName));
                                    }
                                    if (rslt)
                                    {
                                        rslt = PgSQL_Exec(command, string.Format("ALTER TABLE {0} drop column {1}  ", t.tName, f.fName));
                                        isDropped = rslt;
                                    }
                                    if (rslt)
                                    {
                                        rslt = PgSQL_Exec(command, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}", t.tName, f.fName,
                                            f.fType, f.fNull, (f.fDefault == "") ? "" : ("default " + f.fDefault)));
                                    }
                                    if (rslt)
                                    {
                                        rslt = PgSQL_Exec(command, string.Format("Update {0}  set {1}=temp_cl   ", t.tName, f.fName));
                                    }
                                    // temp_cl is dropped unless the old column is already dropped
                                    // and the data was not copied back: it then holds the only copy.
                                    if (rslt || !isDropped)
                                        rslt = PgSQL_Exec(command, string.Format("ALTER TABLE {0} drop column {1}  ",
                                            t.tName, "temp_cl"));
                                }
                            }
                            else
                            {
                                //Поле не существует, будем его создавать
                                isUpdate = true;
                                // Existing rows receive the column default, or NULL when the
                                // definition has none.
                                var rslt = PgSQL_Exec(command, string.Format("ALTER TABLE {0} ADD {1} {2} {3}  {4}", t.tName, f.fName
                                    , f.fType, f.fNull, (f.fDefault == "") ? "" : ("default " + f.fDefault)));
                            }
                        }
                    }

                    // These run for every table, old or new, once its structure is settled, and
                    // their results are not checked.
                    foreach (var initQuery in t.listFieldInitQuery)
                    {
                        var rslt = PgSQL_Exec(command, initQuery);
                    }
                }
            }

            catch (System.Exception ex)
            {
                this.LogCatch(ex, "CreateOrTestDB");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Очищает БД от устаревших записей
        /// </summary>
        /// <param name="Days">Количество дней, старше которого удалить запись, параметры CodeDate, CreateDate, RejectDate</param>
        /// <returns></returns>
        public bool ClearDatabase(NpgsqlConnection sqConnection,int Days)
        {
            // Deletes rows older than Days days from seven tables. Each statement runs on its own
            // without a transaction, so a failing one is logged and the next still runs, and the
            // method returns true in every case. With Days = 30 each condition compares against
            // CURRENT_TIMESTAMP - INTERVAL '30 days'.
            string sql = string.Format(@"DELETE FROM DMatrix WHERE CodeDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            var command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            sql = string.Format(@"DELETE FROM sOrders WHERE CreateDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            sql = string.Format(@"DELETE FROM sBoxes WHERE CreateDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            sql = string.Format(@"DELETE FROM sPallett WHERE CreateDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            sql = string.Format(@"DELETE FROM sBoxCodes WHERE CreateDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            // Rejects are aged by RejectDate, DMatrix and sCripto by CodeDate, and the other
            // tables by CreateDate. WriteUpdateOrderProcess resets sOrders.CreateDate to now() on
            // each update.
            sql = string.Format(@"DELETE FROM sReject WHERE RejectDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            sql = string.Format(@"DELETE FROM sCripto WHERE CodeDate<CURRENT_TIMESTAMP - INTERVAL '{0} days';", Days);
            command = new NpgsqlCommand(sql, sqConnection);
            PgSQL_Exec(command, sql);

            return true;
        }

        /// <summary>
        /// Читает запись из таблицы SLines
        /// </summary>
        /// <param name="LineID">ID линии</param>
        /// <returns></returns>
        public LineInfo_Class GetLineInfo(int LineID)
        {
            // Returns null when the connection can't be opened or any exception occurs, including
            // one thrown by the row creation in the private overload.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetLineInfo");
                        return null;
                    }
                    return GetLineInfo(sqConnection, LineID);
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetLineInfo");
                return null;
            }
        }

        /// <summary>
        /// Читает запись из таблицы SLines
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="LineID">ID линии</param>
        /// <returns></returns>
        private LineInfo_Class GetLineInfo(NpgsqlConnection sqConnection, int LineID)
        {
            // Reads the sLines row of this line and copies its columns by upper-cased name, so
            // column order does not matter and unknown columns are ignored. Each column has its
            // own try block: a failed conversion is logged and leaves that property at its default
            // while the others are still read. When no row exists, one is inserted and a new
            // LineInfo_Class for the line is returned, or null if the insert affects no row.
            LineInfo_Class lProd = new LineInfo_Class();
            string query = string.Format("SELECT * FROM sLines where LineID = {0}", LineID);
            using (NpgsqlDataReader reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
            {
                if (reader.HasRows)
                {
                    int cnt = reader.FieldCount;
                    if (reader.Read())
                    {
                        for (int i = 0; i < cnt; i++)
                        {
                            string fType = reader.GetDataTypeName(i).ToUpper(); ;
                            object fValue = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fName)
                                {
                                    case "ID":
                                        // int.Parse throws on anything that is not an integer,
                                        // including NULL formatted as an empty string, and the
                                        // per-column catch then logs it.
                                        lProd.ID = int.Parse(string.Format("{0}", fValue));
                                        break;
                                    case "LINEID":
                                        lProd.LineID = GetInt(fValue);
                                        break;
                                    case "CURRENTORDERID":
                                        lProd.CurrentOrderId = GetInt(fValue);
                                        break;
                                    case "CURRENTBOXID":
                                        lProd.CurrentBoxId = GetInt(fValue);
                                        break;
                                    case "CURRENTBOXCNT":
                                        lProd.CurrentBoxCnt = GetInt(fValue);
                                        break;
                                    case "CURRENTPALLETTID":
                                        lProd.CurrentPallettId = GetInt(fValue);
                                        break;
                                    case "CURRENTPALLETTCNT":
                                        lProd.CurrentPallettCnt = GetInt(fValue);
                                        break;
                                    case "CURRENTSTAFFID":
                                        lProd.CurrentStaffId = GetInt(fValue);
                                        break;
                                    case "CURRENTWEIGHT":
                                        lProd.CurrentWeight = GetInt(fValue);
                                        break;
                                    case "LINEINFO":
                                        // A NULL LineInfo arrives as DBNull, whose cast to string
                                        // throws and is logged, so the property keeps its default.
                                        lProd.LineInfo = (string)fValue;
                                        break;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                this.LogCatch(ex, "GetLineInfo: field = " + fName);
                            }
                        }
                        return lProd;
                    }
                }

            }
            // Reached when the query returned no row. The line gets its row now, so later
            // SetLineInfo calls have a row to update.
            if (CreateLineInfo(sqConnection, LineID))
            {
                return new LineInfo_Class(LineID);
            }
            return null;
        }

        /// <summary>
        /// Записывает данные линии в таблицу SLines
        /// </summary>
        /// <param name="LineID">ID линии</param>
        /// <returns></returns>
        public bool SetLineInfo(int LineID, Common.LineInfo_Class lineInfo)
        {
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "SetLineInfo");
                        return false;
                    }
                    return UpdateLine(sqConnection, LineID, lineInfo);
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "SetLineInfo");
                return false;
            }
        }

        /// <summary>
        /// Выполняет запрос на обновление SLines
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="LineId"></param>
        /// <param name="lineInfo"></param>
        /// <returns></returns>
        private bool UpdateLine(NpgsqlConnection sqConnection, int LineId, Common.LineInfo_Class lineInfo)
        {
            // Overwrites seven counters of the line's row with absolute values. The numbers are
            // formatted into the text by position, where {0} is the line. It returns true only
            // when a row matched, so for a line without an sLines row it returns false;
            // GetLineInfo is the method that creates that row.
            string query = string.Format("update sLines set CurrentWeight = {1}, CurrentBoxCnt = {2},CurrentPallettCnt = {3}, CurrentItemsCnt = {4},CurrentOrderID = {5}, CurrentBoxID = {6},CurrentPallettID = {7} where Lineid = {0}",
                   LineId, lineInfo.CurrentWeight, lineInfo.CurrentBoxCnt, lineInfo.CurrentPallettCnt, lineInfo.CurrentItemsCnt,
                   lineInfo.CurrentOrderId, lineInfo.CurrentBoxId, lineInfo.CurrentPallettId);
            using (NpgsqlCommand sqCommand = new NpgsqlCommand(query, sqConnection))
                return (sqCommand.ExecuteNonQuery() > 0);
        }

        /// <summary>
        /// Выполняет запрос на создание записи в таблице SLines
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="LineID"></param>
        /// <returns></returns>
        public bool CreateLineInfo(NpgsqlConnection sqConnection, int LineID)
        {
            // Inserts a row with only LineID set, so every other column takes its table default.
            LineInfo_Class lInfo = new LineInfo_Class();
            var query = string.Format("Insert into sLines (LineID) values ( {0})",
                   LineID);
            using (NpgsqlCommand sqCommand = new NpgsqlCommand(query, sqConnection))
                return (sqCommand.ExecuteNonQuery() > 0);
        }

        /// <summary>
        /// Список данных продукции и заказов
        /// </summary>
        /// <param name="LineID"> 0 - выбор всех продуктов, >0 - выбор  номенклатуры которая используется на данной линии в открытых заказах</param>
        /// <param name="OrderId">Код заказа; > 0  - выбирается заказ с указанным кодом<=0 - будут выбрано больше одного заказа</param>
        /// <param name="ignoreOrders"></param>
        /// <returns></returns>
        public List<ProductionOrderInfo> GetProductsWithOrders(int LineID, int OrderId, bool ignoreOrders)
        {
            // Pairs orders with their products. With ignoreOrders only the first product read is
            // returned, paired with an empty OrderClass(0). Otherwise the open orders of the line
            // are read. A positive OrderId requires exactly one order and exactly one product, and
            // gives null otherwise. With OrderId 0 or below all products are loaded, each order is
            // paired with the product whose ID equals its ProductionId, and orders without a match
            // are left out.
            try
            {
                List<ProductionOrderInfo> lResult = new List<ProductionOrderInfo>();
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetProductsWithOrders");
                        return null;
                    }
                    if (ignoreOrders)
                    {
                        List<ProductionClass> lProducts = ReadProduction(sqConnection, 0);
                        if (lProducts.Count > 0)
                        {
                            ProductionOrderInfo pOrder = new ProductionOrderInfo();
                            pOrder.order = new OrderClass(0);
                            pOrder.production = lProducts[0];
                            lResult.Add(pOrder);
                        }
                    }
                    else
                    {
                        List<OrderClass> lOrders = ReadOrders(sqConnection, OrderId, LineID, false);
                        // lOrders[0] is used below only when OrderId is positive, and this check
                        // has already made sure the list then holds exactly one order. For other
                        // ids the ternary passes 0, which loads every product.
                        if ((OrderId > 0) && lOrders.Count != 1) return null;
                        List<ProductionClass> lProducts = ReadProduction(sqConnection, OrderId > 0 ? lOrders[0].ProductionId : 0);
                        if ((OrderId > 0) && lProducts.Count != 1) return null;
                        foreach (OrderClass order in lOrders)
                        {
                            if (lProducts.Count > 0)
                            {
                                ProductionOrderInfo pOrder = new ProductionOrderInfo();
                                pOrder.order = order;
                                // If several products carried the same ID, the last one would win,
                                // because the loop keeps overwriting production.
                                foreach (ProductionClass prod in lProducts)
                                {
                                    if (pOrder.order.ProductionId == prod.ID)
                                    {
                                        pOrder.production = prod;
                                    }
                                }
                                if (pOrder.production != null)
                                {
                                    lResult.Add(pOrder);
                                }
                            }
                        }
                    }
                }
                // An empty list means the connection worked but nothing qualified. Null marks a
                // failure, or a mismatch when OrderId is positive.
                return lResult;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        /// <summary>
        /// Список номенклатур
        /// </summary>
        /// <returns></returns>
        public List<ProductionClass> GetListProducts()
        {
            try
            {
                List<ProductionClass> lResult = new List<ProductionClass>();
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetProductsWithOrders");
                        return null;
                    }
                    // Reads every product row, including rows not in use.
                    lResult = ReadProduction(sqConnection, 0);
                }
                return lResult;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        /// <summary>
        /// Обновление заказа в sOrders
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="LineId"></param>
        /// <param name="isWork"></param>
        /// <param name="isClosed"></param>
        /// <returns></returns>
        public bool UpdateOrder(int OrderId, int LineId, bool isWork, bool isClosed)
        {

            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "UpdateOrder");
                        return false;
                    }
                    // With isWork, a single statement covers every order of the line: the target
                    // id gets inWork 1 and all others get 0, so at most one order per line is in
                    // work. With isClosed the target also gets isClosed 1 and the others keep
                    // their value. For LineId 2, OrderId 7 and both flags set, the text reads
                    // 'UPDATE sOrders SET isClosed = CASE WHEN id = 7 THEN 1 ELSE isClosed END ,
                    // inWork = CASE WHEN id = 7 THEN 1 ELSE 0 END WHERE lineId = 2'.
                    string isCloseString = isClosed ? string.Format("isClosed = CASE WHEN id = {0} THEN 1 ELSE isClosed END ,", OrderId) : "";
                    // Without isWork, only the target row is taken out of work, and only if it
                    // belongs to this line. Orders stored with LineId 0 are matched by neither
                    // form.
                    string query = isWork ? string.Format("UPDATE sOrders SET {2} inWork = CASE WHEN id = {1} THEN 1 ELSE 0 END WHERE lineId = {0}", LineId, OrderId, isCloseString)
                        : string.Format("update sOrders set {2} inWork = 0 where lineid={0} and id = {1}",
                       LineId, OrderId, isCloseString);
                    // The affected count is not checked, so an update that matched no row still
                    // returns true.
                    if (!this.SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "UpdateOrder", out int count))
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "UpdateOrder");
                return false;
            }
        }

        /// <summary>
        /// Выводит данные заказа по переданному ID
        /// </summary>
        /// <param name="OrderId">ID заказа</param>
        /// <param name="LineId">ID линии</param>
        /// <param name="isAll">Истина - выбирает данные вне зависимости от того закрыт заказ или нет</param>
        /// <returns></returns>
        public OrderClass ReadOrder(int OrderId, int LineId, bool isAll)
        {
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "ReadOrder");
                        return null;
                    }

                    // An order is returned only when exactly one row qualifies. An empty result,
                    // which ReadOrders also returns on failure, gives null.
                    List<OrderClass> lOrders = ReadOrders(sqConnection, OrderId, LineId, isAll);
                    if ((lOrders != null) && (lOrders.Count == 1)) return lOrders[0];
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "ReadOrder");
                return null;
            }
        }

        /// <summary>
        /// Читает данные заказов
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="OrderId"></param>
        /// <param name="LineId"></param>
        /// <param name="isAll"></param>
        /// <returns></returns>
        private List<OrderClass> ReadOrders(NpgsqlConnection sqConnection, int OrderId, int LineId, bool isAll)
        {
            string query;
            if (LineId >= 0)
            {
                if (isAll)
                {
                    query = OrderId <= 0 ?
                     string.Format(@"SELECT * FROM sOrders where  isUse=1 and  (LineId={0} or LineId=0)  order by inWork desc, CreateDate desc", LineId)
                     : string.Format(@"SELECT * FROM sOrders where  isUse=1 and ID = {0} and  (LineId={1} or LineId=0)", OrderId, LineId);
                }
                else
                {
                    query = OrderId <= 0 ?
                     string.Format(@"SELECT * FROM sOrders where isClosed=0 and isUse=1 and  (LineId={0} or LineId=0)  order by inWork desc, CreateDate desc", LineId)
                     : string.Format(@"SELECT * FROM sOrders where isClosed=0 and isUse=1 and ID = {0} and (LineId={1} or LineId=0)", OrderId, LineId);
                }
            }
            else
            {
                query = string.Format(@"SELECT * FROM sOrders where ID = {0}", OrderId);
            }
            // Each attempt runs in a transaction. It is committed on success and rolled back after
            // a database exception, and the next attempt begins a new one.
            var transaction = sqConnection.BeginTransaction((LineId >= 0) ? IsolationLevel.ReadCommitted : IsolationLevel.ReadUncommitted);

            int Cnt = 0;
            do
            {
                try
                {
                    // The list is created inside each attempt, so a retry starts empty and rows
                    // read by a failed attempt are not repeated.
                    List<OrderClass> lOrder = new List<OrderClass>();
                    using (var sqCommand = new NpgsqlCommand(query, sqConnection, transaction))
                    {
                        using (NpgsqlDataReader reader = sqCommand.ExecuteReader())
                        {
                            // FieldCount is the same for every row of one result, so it is read
                            // once before the loop.
                            int cnt = reader.FieldCount;
                            while (reader.Read())
                            {
                                // Columns are matched by upper-case name. The stored names
                                // WEIGTHTOTAL, WEIGTHCURRENT and WEIGTHBOX map to WeightTotal,
                                // WeightCurrent and WeightBox.
                                OrderClass row = new OrderClass(0);
                                for (int i = 0; i < cnt; i++)
                                {
                                    string fType = reader.GetDataTypeName(i).ToUpper();
                                    object fValue = reader.GetValue(i);
                                    string fName = reader.GetName(i).ToUpper();
                                    try
                                    {
                                        switch (fName)
                                        {
                                            case "ID":
                                                row.ID = GetInt(fValue);
                                                break;
                                            case "ORDERNUM":
                                                row.OrderNum = GetInt(fValue);
                                                break;
                                            case "ISUSE":
                                                row.isUse = GetInt(fValue);
                                                break;
                                            case "ORDERNAME":
                                                row.OrderName = (string)fValue;
                                                break;
                                            case "PRODUCTION":
                                                row.ProductionId = GetInt(fValue);
                                                break;
                                            case "WEIGTHTOTAL":
                                                row.WeightTotal = GetInt(fValue);
                                                break;
                                            case "WEIGTHCURRENT":
                                                row.WeightCurrent = GetInt(fValue);
                                                break;
                                            case "WEIGTHBOX":
                                                row.WeightBox = GetInt(fValue);
                                                break;
                                            case "INWORK":
                                                row.inWork = GetInt(fValue);
                                                break;
                                            case "ISPRINT":
                                                row.isPrint = GetInt(fValue);
                                                break;
                                            case "ISCLOSED":
                                                row.isClosed = GetInt(fValue);
                                                break;
                                            case "ISUSESCALE":
                                                row.isUseScale = GetInt(fValue);
                                                break;
                                            case "ISUSEPRINTERLOCAL":
                                                row.isUsePrinterLocal = GetInt(fValue);
                                                break;
                                            case "ITEMSINBOX":
                                                row.ItemsInBox = GetInt(fValue);
                                                break;
                                            case "ITEMSCOUNT":
                                                row.ItemsCount = GetInt(fValue);
                                                break;
                                            case "BOXCOUNT":
                                                row.BoxCount = GetInt(fValue);
                                                break;
                                            case "BOXTOTAL":
                                                row.BoxTotal = GetInt(fValue);
                                                break;
                                            case "ITEMSINPALLETT":
                                                row.ItemsInPallett = GetInt(fValue);
                                                break;
                                            case "BOXINPALLETT":
                                                row.BoxInPallett = GetInt(fValue);
                                                break;
                                            case "LINEID":
                                                row.LineID = GetInt(fValue);
                                                break;
                                            case "LISTLINES":
                                                row.ListLines = (string)fValue;
                                                break;
                                            case "ORDERDATE":
                                                // ORDERDATE must hold a date value. NULL throws and
                                                // is logged, leaving both properties at their
                                                // defaults. OrderDate gets the short date text in
                                                // the current culture.
                                                row.OrderDateDT = (DateTime)fValue;
                                                row.OrderDate = row.OrderDateDT.ToShortDateString();
                                                break;
                                            case "ISUSEORDERDATE":
                                                row.isUseOrderDate = GetInt(fValue);
                                                break;
                                            case "CUSTOMER":
                                                row.Customer = (string)fValue;
                                                break;
                                            case "SERIAL":
                                                row.Serial = (string)fValue;
                                                break;
                                            case "FIELD1":
                                                row.OrderFld1 = (string)fValue;
                                                break;
                                            case "FIELD2":
                                                row.OrderFld2 = (string)fValue;
                                                break;
                                            case "FIELD3":
                                                row.OrderFld3 = (string)fValue;
                                                break;
                                            case "FIELD4":
                                                row.OrderFld4 = (string)fValue;
                                                break;
                                            case "FIELD5":
                                                row.OrderFld5 = (string)fValue;
                                                break;
                                            case "BATCH":
                                                row.Batch = (string)fValue;
                                                break;
                                            case "CUSTOMEAN13":
                                                row.CustomEAN13 = (string)fValue;
                                                break;
                                            case "CUSTOMEAN128":
                                                row.CustomEAN128 = (string)fValue;
                                                break;
                                            case "CUSTOMITF14":
                                                row.CustomITF14 = (string)fValue;
                                                break;
                                            case "WEIGHTPALLETT":
                                                row.WeightPallett = GetInt(fValue);
                                                break;
                                            case "PALLETTCOUNT":
                                                row.PallettCount = GetInt(fValue);
                                                break;
                                            case "ITEMSPALLETTCOUNT":
                                                row.ItemsPallettCount = GetInt(fValue);
                                                break;
                                            case "BOXPALLETTCOUNT":
                                                row.BoxPallettCount = GetInt(fValue);
                                                break;
                                            case "STORLIFE":
                                                // STORLIFE is cast directly instead of going through
                                                // GetInt, so only an int value passes. NULL or
                                                // another numeric type throws and is logged.
                                                row.StorLife = (int)fValue;
                                                break;

                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        this.LogCatch(ex, "ReadOrders: field = " + fName);
                                    }
                                }

                                if (LineId >= 0)
                                {
                                    List<int> lines_list = new List<int>();
                                    if ((row.LineID == 0) && (row.ListLines != ""))
                                    {
                                        char[] sepChars = { ' ', ',' };
                                        // Spaces and commas both act as separators, the empty
                                        // pieces that ', ' produces are dropped, and entries that
                                        // are not integers are ignored.
                                        foreach (string l_str in row.ListLines.Split(sepChars, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            int l;
                                            if (int.TryParse(l_str, out l))
                                            {
                                                lines_list.Add(l);
                                            }
                                        }
                                    }
                                    else if (row.LineID != 0)
                                    {
                                        lines_list.Add(row.LineID);
                                    }
                                    else
                                    {
                                        lines_list.Add(LineId);
                                    }

                                    foreach (int l in lines_list)
                                    {
                                        if (LineId == l) //Для выбранной линии
                                        {
                                            lOrder.Add(row);  //Добавляем заказ в список
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    lOrder.Add(row);  //Добавляем заказ в список
                                }
                            }
                        }
                    }

                    transaction.Commit();
                    return lOrder;
                }
                catch (NpgsqlException ex1)
                {
                    this.LogCatch(ex1, "ReadOrders");
                    transaction.Rollback();
                    // A new transaction is begun only when another attempt follows, so after the
                    // fourth failure none is left open.
                    if (Cnt < 3)
                        transaction = sqConnection.BeginTransaction((LineId >= 0) ? IsolationLevel.ReadCommitted : IsolationLevel.ReadUncommitted);
                }
                catch (System.Exception ex)
                {
                    this.LogCatch(ex, "ReadOrders");
                    // Setting Cnt to 4 makes the loop condition false, so a non-database exception
                    // ends the read at once without a retry.
                    Cnt = 4;
                }
            } while (++Cnt <= 3);
            // A failed read also yields this empty list, so callers can't tell failure from having
            // no orders; ReadOrder then returns null.
            return new List<OrderClass>(); 
        }

        /// <summary>
        /// Читает данные номеклатур
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="ProductionId"></param>
        /// <returns></returns>
        private List<ProductionClass> ReadProduction(NpgsqlConnection sqConnection, int ProductionId)
        {
            // ProductionId 0 or below reads every row, and isUse is not filtered. There is no
            // transaction or try here, so errors go up to the calling public method, which logs
            // them and returns null.
            var query = (ProductionId <= 0) ? string.Format(@"SELECT * FROM sProduction ")
                : string.Format(@"SELECT * FROM sProduction where ID={0} ", ProductionId);
            var sqCommand = new NpgsqlCommand(query, sqConnection);

            List<ProductionClass> lProducts = new List<ProductionClass>();
            using (NpgsqlDataReader reader = sqCommand.ExecuteReader())
            {
                int cnt = reader.FieldCount;
                while (reader.Read())
                {
                    ProductionClass row = new ProductionClass(0);
                    for (int i = 0; i < cnt; i++)
                    {
                        string fType = reader.GetDataTypeName(i).ToUpper();
                        object fValue = reader.GetValue(i);
                        string fName = reader.GetName(i).ToUpper();
                        try
                        {
                            // Some columns map to differently named properties: SHILDNUM to
                            // ShildID, PRODNAME to Name, DAYSOFOUT to StorLife, PREF to Prefix,
                            // ISSTATICMEASURE to isStaticWeigth and CAMERAPOSITION to
                            // ParametrGroup.
                            switch (fName)
                            {
                                case "ID":
                                    row.ID = GetInt(fValue);
                                    break;
                                case "SHILDNUM":
                                    row.ShildID = GetInt(fValue);
                                    break;
                                case "ISUSE":
                                    row.isUse = GetInt(fValue);
                                    break;
                                case "PRODNAME":
                                    row.Name = (string)fValue;
                                    break;
                                case "CAPTION":
                                    row.Caption = (string)fValue;
                                    break;
                                case "COMPOUND":
                                    row.Compound = (string)fValue;
                                    break;
                                case "COMMENT":
                                    row.Comment = (string)fValue;
                                    break;
                                case "PRICE":
                                    row.Price = GetInt(fValue);
                                    break;
                                case "TARE":
                                    row.Tare = GetInt(fValue);
                                    break;
                                case "BOXTARE":
                                    row.BoxTare = GetInt(fValue);
                                    break;
                                case "PLU":
                                    row.PLU = GetInt(fValue);
                                    break;
                                case "DAYSOFOUT":
                                    row.StorLife = GetInt(fValue);
                                    break;
                                case "PREF":
                                    row.Prefix = GetInt(fValue);
                                    break;
                                case "GTIN":
                                    row.GTIN = (string)fValue;
                                    break;
                                case "GTIN_2":
                                    row.GTIN_2 = (string)fValue;
                                    break;
                                case "NAMEFORSHILD":
                                    row.NameForShild = (string)fValue;
                                    break;
                                case "SERTDATE":
                                    row.SertDate = (string)fValue;
                                    break;
                                case "SERTNAME":
                                    row.SerName = (string)fValue;
                                    break;
                                case "SERTNUM":
                                    row.SertNum = (string)fValue;
                                    break;
                                case "TNVD":
                                    row.Tnvd = (string)fValue;
                                    break;
                                case "VSD":
                                    row.VSD = (string)fValue;
                                    break;
                                case "CODE1C":
                                    row.Code1C = (string)fValue;
                                    break;
                                case "ISUSEQS":
                                    row.isUseQS = GetInt(fValue);
                                    break;
                                case "ISUSEUUID":
                                    row.isUseUuid = GetInt(fValue);
                                    break;
                                case "SHILDRESUMEID":
                                    row.ShildResumeID = GetInt(fValue);
                                    break;
                                case "SHILDPALLETID":
                                    row.ShildPalletID = GetInt(fValue);
                                    break;
                                case "WINMAX":
                                    row.WinMax = GetInt(fValue);
                                    break;
                                case "WINMIN":
                                    row.WinMin = GetInt(fValue);
                                    break;
                                case "FIELD1":
                                    row.Field1 = (string)fValue;
                                    break;
                                case "FIELD2":
                                    row.Field2 = (string)fValue;
                                    break;
                                case "FIELD3":
                                    row.Field3 = (string)fValue;
                                    break;
                                case "FIELD4":
                                    row.Field4 = (string)fValue;
                                    break;
                                case "FIELD5":
                                    row.Field5 = (string)fValue;
                                    break;
                                case "FIELD6":
                                    row.Field6 = (string)fValue;
                                    break;
                                case "FIELD7":
                                    row.Field7 = (string)fValue;
                                    break;
                                case "FIELD8":
                                    row.Field8 = (string)fValue;
                                    break;
                                case "FIELD9":
                                    row.Field9 = (string)fValue;
                                    break;
                                case "FIELD10":
                                    row.Field10 = (string)fValue;
                                    break;
                                case "FIELD11":
                                    row.Field11 = (string)fValue;
                                    break;
                                case "FIELD12":
                                    row.Field12 = (string)fValue;
                                    break;
                                case "FIELD13":
                                    row.Field13 = (string)fValue;
                                    break;
                                case "FIELD14":
                                    row.Field14 = (string)fValue;
                                    break;
                                case "FIELD15":
                                    row.Field15 = (string)fValue;
                                    break;
                                case "LINEID":
                                    row.LineId = GetInt(fValue);
                                    break;
                                case "FIXWEIGHT":
                                    row.FixWeight = GetInt(fValue);
                                    break;
                                case "FIXBOXWEIGHT":
                                    row.FixBoxWeight = GetInt(fValue);
                                    break;
                                case "ISSTATICMEASURE":
                                    row.isStaticWeigth = GetInt(fValue);
                                    break;
                                case "INN":
                                    row.INN = (string)fValue;
                                    break;
                                case "GSP":
                                    row.GSP = (string)fValue;
                                    break;
                                case "ISNOTCHECKBARCODE":
                                    row.isNotCheckBarCode = GetInt(fValue);
                                    break;
                                case "CAMERAPOSITION":
                                    row.ParametrGroup = GetInt(fValue);
                                    break;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            this.LogCatch(ex, "ReadProduction: field = " + fName);
                        }
                    }
                    lProducts.Add(row);
                }
            }
            return lProducts;
        }

        /// <summary>
        /// Получает записи DMatrix по коду криптопотока
        /// </summary>
        /// <returns></returns>
        public List<Results> GetInfoFromGS(int CriptoID, bool isDeleted)
        {
            // Returns the DMatrix rows linked to one sCripto id, skipping rows flagged isError and
            // choosing deleted or non-deleted rows by the flag. Every numeric column is cast
            // straight to int and DateWork is read as text, so a NULL or differently typed value
            // throws and the whole call returns null. An empty list means no rows matched.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetInfoFromGS");
                        return null;
                    }

                    string query = string.Format("select  id,Prod,OrderID,Weight, LineID,Box,BoxNum, Pallett,PallettNum, DateWork FROM DMatrix where Cripto={0} and isError=0 and isDeleted={1}", CriptoID, (isDeleted == true) ? 1 : 0);
                    List<Results> lResult = new List<Results>();
                    int Cnt = 0;
                    using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                    {
                        // The early return and the loop both give an empty list when nothing
                        // matches; this check only takes the shorter path for positive ids.
                        if ((!reader.HasRows) && (CriptoID > 0))
                        {
                            return new List<Results>(); // Нет  данных
                        }


                        while (reader.Read())
                        {
                            Common.Results row = new Common.Results();
                            row.ID = (int)reader.GetValue(0);
                            row.ProdId = (int)reader.GetValue(1);
                            row.OrderId = (int)reader.GetValue(2);
                            row.Weigth = (int)reader.GetValue(3);
                            row.LineId = (int)reader.GetValue(4);
                            row.BoxID = (int)reader.GetValue(5);
                            row.BoxNum = (int)reader.GetValue(6);
                            row.PallettID = (int)reader.GetValue(7);
                            row.PallettNum = (int)reader.GetValue(8);
                            string rdt = (string)reader.GetValue(9);
                            // DateWork is stored as text and must match 'dd-MM-yyyy HH:mm:ss'
                            // exactly, read with the invariant culture. Any other layout throws
                            // and the call returns null.
                            row.rDate = System.DateTime.ParseExact(rdt, "dd-MM-yyyy HH:mm:ss",CultureInfo.InvariantCulture);
                            row.CriptoId = CriptoID;
                            Cnt++;
                            lResult.Add(row);
                        }
                    }

                    return lResult;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetInfoFromGS");
                return null;
            }
        }

        /// <summary>
        /// Получает файлы криптопотока
        /// </summary>
        /// <param name="sProd">Номенклатура</param>
        /// <param name="CNT">Количество кодов к выборке</param>
        /// <returns></returns>
        public  List<GS1_Content> GetCriptoCodes(ProductionOrderInfo sProd, int CNT)
        {
            // StepCount records how far the call got (1 opening, 2 allocating, 3 done) and is
            // added to the log location, giving 'GetCroptoCodes2' when allocation threw. A
            // non-null list from the allocation is returned even when it is empty, as happens when
            // no code is free or the order or product is missing. Null means a database failure or
            // an exception.
            int StepCount = 0;
            List<GS1_Content> lResult = null;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    StepCount = 1;
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetCroptoCodes");
                        return null;
                    }
                    StepCount = 2;
                    // The allocation writes its list through the out parameter. Its boolean result
                    // is not read here, so the list alone separates the outcomes.
                    GetCriptoCodes(sqConnection, sProd, CNT, out lResult);
                    StepCount = 3;
                    if (lResult != null) return lResult;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetCroptoCodes" + StepCount.ToString());
            }
            return null;
        }

        /// <summary>
        /// Освобождает выбранные из потока, но не проверенные коды викптопотока
        /// </summary>
        /// <param name="sProd"></param>
        /// <returns></returns>
        public int ReleaseCriptoCodes(ProductionOrderInfo sProd)
        {
            // Returns sCripto rows that the stack took but never checked to the free pool. Only
            // rows still at isCheck 0 change, so a code confirmed in the meantime stays taken. The
            // result is the number of rows changed: 0 when the stack holds nothing to release, and
            // -1 without a stack, without a connection or on an exception.
            if (sProd.mCriptoStack == null) return -1;
            try
            {
                List<int> ids = sProd.mCriptoStack.GetNotChecketIDs(false);
                if(ids.Count>0)
                {
                    using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                    {
                        sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (sqConnection.State != System.Data.ConnectionState.Open)
                        {
                            LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "ReleaseCriptoCodes");
                            return -1;
                        }
                        string ids_str = "";
                        for(int i=0;i< ids.Count;i++)
                        {
                            // For ids [4, 9, 12] the loop builds '4,9,12,', and TrimEnd below
                            // removes the last comma to give 'id in (4,9,12)'.
                            ids_str += string.Format("{0},", ids[i]);
                        }
                        var query = string.Format(@"update sCripto set isUsed = 0 where isCheck= 0 and id in ({0})", ids_str.TrimEnd(new char[] {','}));
                        using (var cmd = new NpgsqlCommand(query, sqConnection))
                            return cmd.ExecuteNonQuery();
                    }
                }
                return 0;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "ReleaseCriptoCodes");
                return -1;
            }
        }

        /// <summary>
        /// Получает запись криптопотока по её коду
        /// </summary>
        /// <param name="CriptoId">Код записи в таблице sCripto</param>
        /// <returns></returns>
        public  List<GS1_Content> GetCroptoCodes(int CriptoId)
        {
            // Loads one sCripto row by id as a one-item list. It gives an empty list when the id
            // does not exist and null on a failure.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetCroptoCodes");
                        return null;
                    }
                    var cripto = GetCriptoCodes(sqConnection, CriptoId);
                    if(cripto!=null) return cripto;
                }
            }            
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetCroptoCodes id");
            }
            return null;
        }

        /// <summary>
        /// Получает запись криптопотока по её коду
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="CriptoId">Код записи в таблице sCripto</param>
        /// <returns></returns>
        private  List<GS1_Content> GetCriptoCodes(NpgsqlConnection sqConnection, int CriptoId)
        {
            List<GS1_Content> lCripto = new List<GS1_Content>();
            try
            {
                // GetString throws on NULL, so a NULL in any of these text columns fails the whole
                // read, which is logged and returns null. Codes read this way start as not used
                // and not checked on the client side, whatever the table holds.
                using (var reader = new NpgsqlCommand(string.Format("select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93, uuid  from sCripto where ID ={0}", CriptoId), sqConnection).ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            GS1_Content cripto = new GS1_Content();
                            cripto.CriptoEn = true;
                            cripto.CriptoID = reader.GetInt32(0);
                            cripto.s01_GTIN = reader.GetString(1);
                            cripto.s21_SN = reader.GetString(2);
                            cripto.s91_CriptoKey = reader.GetString(3);
                            cripto.s92_CriptoTail = reader.GetString(4);
                            cripto.s93_CriptoCode = reader.GetString(5);
                            cripto.s99_uuid = (int)reader.GetValue(6); ;
                            cripto.isCheck = cripto.isUsed = 0;
                            lCripto.Add(cripto);
                        }
                    }
                }

                return lCripto;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetCroptoCode");
            }
            return null;
        }

        /// <summary>
        /// Получает файлы криптокодов
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="sProd">Номенклатура</param>
        /// <param name="CNT">Количество кодов к выборке</param>
        /// <param name="lResult">Результат</param>
        /// <returns>Истина - выборка выполнена успешно</returns>
        private bool GetCriptoCodes(NpgsqlConnection sqConnection, ProductionOrderInfo sProd, int CNT,  out List<GS1_Content> lResult)
        {
            if ((sProd == null) || (sProd.production == null) || (sProd.order == null) )
            {
                lResult = new List<GS1_Content>();
                return false;
            }
            // The counter value is taken before the increment and only labels this call's log
            // lines.
            int Cnt = criptocount_glob++;
            bool isCatch = false;
            bool rslt1 = false;
            List<GS1_Content> tlCripto = new List<GS1_Content>();
            int StepCount = 0;
            try
            {
                string query;
                    // Selects the lowest ids, up to CNT, whose GTIN matches the product's, that
                    // are not used, checked or sent, that are enabled, and that belong to this
                    // order or to no order. Single quotes in the GTIN are doubled for the literal.
                    // Because the comparison is LIKE, % and _ in a GTIN would act as wildcards.
                    query = string.Format(@"SELECT id  from sCripto where GTIN like '{2}' and isUsed=0 and isCheck=0 and isSend=0 and isEnable=1 and (OrderID={3} or OrderID=0) order by id LIMIT {1}", 
                        mParam.LineID + 2, CNT, (sProd.production.GTIN ?? "").Replace("'", "''"), sProd.order.ID);
                // The select runs through the retrying helper. If it fails the call aborts with
                // null, while an empty result below gives an empty list instead.
                if (!SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetCriptoCodes (4)", out List<int> criptoID))
                {
                    lResult = null;
                    return false;
                }
                if ((criptoID == null) || (criptoID.Count <= 0))
                {
                    lResult = new List<GS1_Content>();
                    return false;
                }
                string StrID = "";
                foreach (int id in criptoID)
                {
                    StrID += id.ToString() + ",";
                }
                StrID = StrID.TrimEnd(new char[] { ',' });
                // The 'isUsed = 0' condition means that ids tagged by another line since the
                // select keep that line's marker and drop out of this batch. This update's own
                // result is not checked; the read-back decides what was handed out.
                query = string.Format("update sCripto set isUsed = {0} where isUsed = 0 and id in (  {1})" ,mParam.LineID + 2, StrID);
                SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetCriptoCodes (4)", out int iUpdate);

                int Cnt2 = 0;
                rslt1 = false;
                do
                {
                    var transaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    try
                    {
                        tlCripto.Clear();
                        // The read-back selects by marker, not by the ids just tagged. Rows left
                        // tagged by an earlier call that stopped before its final update are
                        // therefore returned again now, and the number of codes returned can be
                        // more or fewer than CNT.
                        query = string.Format(@"select id, GTIN, Serial, CRIPTO91, CRIPTO92, CRIPTO93  from sCripto where isUsed ={0}", mParam.LineID + 2);
                        using (var cmd = new NpgsqlCommand(query, sqConnection, transaction))
                        {
                            using (var reader = cmd.ExecuteReader())
                            {

                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        GS1_Content ncript = new GS1_Content
                                        {
                                            CriptoEn = true,
                                            CriptoID = reader.GetInt32(0),
                                            s01_GTIN = reader.GetString(1),
                                            s21_SN = reader.GetString(2),
                                            s91_CriptoKey = reader.GetString(3),
                                            s92_CriptoTail = reader.GetString(4),
                                            s93_CriptoCode = reader.GetString(5),
                                            isUsed = 0,
                                            isCheck = 0
                                        };
                                        tlCripto.Add(ncript);
                                    }
                                }
                            }
                        }
                        
                        StepCount = 2;
                        transaction.Commit();
                        if (isCatch)
                        {
                            LogCatch(
                                string.Format("{0}  ;count =  {1}; Cnt = {2} ", "Release  GetCroptoCodes (3) OK ", StepCount, Cnt), "GetCroptoCodes (3)");
                        }
                        rslt1 = true;
                    }
                    catch (NpgsqlException e)
                    {
                        transaction.Rollback();
                        LogCatch(e, string.Format("GetCriptoCodes (3) Step RollBack = {0}, Cnt = {1}", StepCount, Cnt));
                        isCatch = true;
                        lResult = null;
                        System.Threading.Thread.Sleep(20);
                    }
                    catch (System.Exception ex)
                    {
                        this.LogCatch(ex, string.Format("GetCriptoCodes (3) Error Step = {0}, Cnt = {1}", StepCount, Cnt));
                        isCatch = true;
                        lResult = null;
                        transaction.Rollback();
                        return false;
                    }
                } while ((++Cnt2 <= 3) && (!rslt1));
                // The loop repeats only while the read-back has not succeeded, for at most four
                // attempts, and a successful read ends it at once.
                if (!rslt1)
                {
                    lResult = null;
                    return false;
                }
                // Turns the marker into 1 for every row read back, which completes the hand-out.
                // If this fails, null is returned and the rows keep the marker, so the next call
                // for this line reads them back again.
                query = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                if (!SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetCriptoCodes (4)", out iUpdate))
                {
                    lResult = null;
                    return false;
                }

                StepCount = 3;
                lResult = tlCripto;
                return true;
            }
            catch (System.Exception ex)
            {
                // Catches exceptions raised outside the read-back loop, for example while the
                // statements are being built.
                this.LogCatch(ex, string.Format("GetCriptoCodes_2 Error Step = {0}, Cnt = {1}", StepCount, Cnt));
                isCatch = true;
                lResult = null;
                return false;
            }
        }

        /// <summary>
        /// Получение UUID
        /// </summary>
        /// <param name="sProd"></param>
        /// <param name="CNT"></param>
        /// <returns></returns>
        public  List<GS1_Content> GetUuidCodes(ProductionOrderInfo sProd, int CNT)
        {
            // Tries the allocation up to four times, with a fresh connection each time, as long as
            // the private method returns null. A connection that can't be opened ends the call at
            // once. Cnt1 is passed by reference to every attempt as the step marker used in its
            // log lines.
            int Cnt = 0;
            int Cnt1 = 0;
            try
            {
                do
                {
                    using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                    {
                        sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (sqConnection.State != System.Data.ConnectionState.Open)
                        {
                            LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "GetUuidCodes");
                            return null;
                        }
                        List<GS1_Content> lCripto = GetUuidCodes(sqConnection, sProd, CNT, ref Cnt1);
                        if (lCripto != null) return lCripto;
                    }
                } while(++Cnt<=3);
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetUuidCodes");
            }
            return null;
        }

        /// <summary>
        /// Получение UUID
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="sProd"></param>
        /// <param name="CNT"></param>
        /// <returns></returns>
        private  List<GS1_Content> GetUuidCodes(NpgsqlConnection sqConnection, ProductionOrderInfo sProd, int CNT, ref int StepCount)
        {
            // Unlike GetCriptoCodes, this creates rows. It tops up the free rows of this order on
            // this line to CNT with new uuid numbers, tags all free rows with the line's marker,
            // reads them back and sets them to 1. A missing order or product gives an empty list,
            // which the public method does not retry.
            List<GS1_Content> cripto = new List<GS1_Content>();
                if((sProd==null)||(sProd.order==null)||(sProd.production ==null))
            {
                return cripto;
            }
            string query;
            int iCount = 0;
            int MaxId = 0;
            try
            {
                // Gives the highest uuid used so far for this line and order, or 0 when none
                // exists; new rows continue from this number.
                query = string.Format("select  COALESCE(max(uuid),0) from sCripto where LineId = {1} and OrderId = {0}  ", sProd.order.ID,mParam.LineID);
                if (!SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetUuidCodes", out MaxId))
                {
                    return null;
                }

                // Counts the free rows for this order and line, so the loop below creates only the
                // shortfall. With CNT 10, four free rows and a highest uuid of 120, six rows with
                // uuid 121 to 126 are added. When the free count already reaches CNT, no row is
                // added.
                query = string.Format("select COALESCE(count(id),0) from sCripto where OrderId = {0} and LineId = {1} and isUsed=0 ", sProd.order.ID, mParam.LineID);

                if (!SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (1)", out iCount))
                {
                    return null;
                }

                
                string ids_str = "";

                for (int i = 0; i < (CNT- iCount); i++)
                {
                    // Each new row is inserted already carrying the line's marker in isUsed and
                    // with isEnable 1. The tagging update below therefore does not touch it, but
                    // the read-back still includes it because it selects by marker.
                    ids_str += string.Format("({0},'{1}',{2},{3},{4}, {5}, 1),", sProd.production.ID, (sProd.production.GTIN ?? "").Replace("'", "''"), mParam.LineID, sProd.order.ID, mParam.LineID + 2,++MaxId);
                }
                if(ids_str != "")
                {
                    query = string.Format(@"insert into sCripto (Plu, GTIN,LineId, OrderId, isUsed, uuid, isEnable) values {0}", ids_str.Trim(new char[] { ' ', ',' }));
                    // The insert's result is not checked; the read-back decides what is returned.
                    SQL_Insert(sqConnection, query, IsolationLevel.ReadUncommitted, "GetUuidCodes(2)");

                }
                StepCount = 1;
                // Every still-free row of this order on this line is tagged. The read-back below
                // then returns all of them.
                query = string.Format("update sCripto set isUsed={0} where isUsed =0 and LineId = {1} and OrderId = {2}", mParam.LineID + 2,mParam.LineID, sProd.order.ID);
                if (!SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (3)", out int iUpdate))
                {
                    return null;
                }

                var rslt1 = false;
                int Cnt2 = 0;
                // lastUuid starts at 1 and ends as the uuid of the last row read. The SELECT has
                // no ORDER BY, so that is whichever row the server returns last, and with no rows
                // it stays 1.
                int lastUuid = 1;
                do
                {
                    var transaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    try
                    {
                        cripto.Clear();
                        query = string.Format(@"select id, GTIN, uuid  from sCripto where isUsed ={0}", mParam.LineID+2);
                        using (var reader = new NpgsqlCommand(query, sqConnection,transaction).ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    GS1_Content ncript = new GS1_Content();
                                    ncript.CriptoEn = true;
                                    ncript.CriptoID = GetIntFromDB(reader, 0);
                                    ncript.s01_GTIN = (string)reader.GetValue(1);
                                    // GetIntFromDB turns a NULL id or uuid into 0 instead of
                                    // failing.
                                    lastUuid = ncript.s99_uuid = GetIntFromDB(reader, 2);
                                    ncript.isCheck = ncript.isUsed = 0;
                                    cripto.Add(ncript);
                                }
                            }
                        }
                        transaction.Commit();
                        StepCount = 3;
                        rslt1 = true;
                    }
                    catch (NpgsqlException e)
                    {
                        LogCatch(e, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetUuidCodes (5)", StepCount));
                        transaction.Rollback();
                        System.Threading.Thread.Sleep(20);
                    }
                    catch (System.Exception ex)
                    {
                        LogCatch(ex, "SQL_ExecTransaction:" + "GetUuidCodes (6)" + ":" + query);
                        return null;
                    }
                } while (++Cnt2 <= 3 && (!rslt1));
                if (!rslt1)
                {
                    return null;
                }

                // Marks every row read back as taken. If this fails, null is returned and the rows
                // keep the marker.
                query = string.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                if (!SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (3)", out iUpdate))
                {
                    LogCatch("Error GetUuidCodes (3)", "SQL_ExecTransaction:" + "GetUuidCodes (6)" + ":" + query);
                    return null;
                }

                // Stores lastUuid on the order. A failure of this update does not change the
                // returned list.
                query = string.Format("update sOrders set LastUuid = {1} where id = {0}", sProd.order.ID, lastUuid);
                SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, "GetUuidCodes (4)", out iUpdate);

                return cripto;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetUuidCodes_2");
            }
            return null;
        }


        /// <summary>
        /// Вывод шилдов из БД
        /// </summary>
        /// <param name="ShildID"></param>
        /// <returns></returns>
        public List<Common.ShildClass> ReadShilds(int ShildID)
        {
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "ReadShilds");
                        return null;
                    }
                    return this.ReadShilds(sqConnection, ShildID);
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "ReadShilds");
                return null;
            }
        }

        /// <summary>
        /// Вывод шилдов из БД
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="ShildID">-1 - выбрать все записи, ID- выбор одной записи</param>
        /// <returns></returns>
        private List<Common.ShildClass> ReadShilds(NpgsqlConnection sqConnection, int ShildID)
        {
            // ShildID 0 or below reads every label row.
            var query = (ShildID <= 0) ? string.Format(@"SELECT * FROM sShilds") : string.Format(@"SELECT * FROM sShilds where ID={0}", ShildID);
            var sqCommand = new NpgsqlCommand(query, sqConnection);

            List<ShildClass> lShild = new List<ShildClass>();
            using (NpgsqlDataReader reader = sqCommand.ExecuteReader())
            {
                int cnt = reader.FieldCount;
                while (reader.Read())
                {
                    ShildClass shild = new ShildClass();
                    for (int i = 0; i < cnt; i++)
                    {
                        string fType = reader.GetDataTypeName(i).ToUpper();
                        object fValue = reader.GetValue(i);
                        string fName = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (fName)
                            {
                                case "ID":
                                    shild.id = GetInt(fValue);
                                    break;
                                case "ISUSE":
                                    shild.isUse = GetInt(fValue);
                                    break;
                                case "SHILDNAME":
                                    shild.shildName = (string)fValue;
                                    break;
                                case "SIZEXMM":
                                    shild.shildWidth = GetInt(fValue);
                                    break;
                                case "SIZEYMM":
                                    shild.shildHeight = GetInt(fValue);
                                    break;
                                case "GAP":
                                    shild.shildGap = GetInt(fValue);
                                    break;
                                case "PRINTERID":
                                    shild.PrinterID = GetInt(fValue);
                                    break;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            this.LogCatch(ex, "ReadShilds: field = " + fName);
                        }
                    }
                    lShild.Add(shild);
                }
            }

            // Fields are loaded only after the reader above is disposed, because an Npgsql
            // connection serves one open reader at a time and ReadFields runs its own queries.
            // Each label costs one more query, plus one more per image field.
            for (int n = 0; n < lShild.Count; n++)
            {
                lShild[n].Fields = ReadFields(sqConnection, lShild[n].id);
            }

            return lShild;
        }

        /// <summary>
        /// Вывод элементов шилдов  из БД
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="ShildID">-1 - выбрать все записи, ID- выбор одной записи</param>
        /// <returns></returns>
        private List<FieldClass> ReadFields(NpgsqlConnection sqConnection, int ShildID)
        {
            // ShildID 0 or below reads the fields of every label. Ordering by id keeps the field
            // order the same between reads.
            var query = (ShildID <= 0) ? string.Format(@"SELECT * FROM sFields  order by id") : string.Format(@"SELECT * FROM sFields where ShildNum = {0}  order by id", ShildID);
            var sqCommand = new NpgsqlCommand(query, sqConnection);

            List<FieldClass> lFields = new List<FieldClass>();
            using (NpgsqlDataReader reader = sqCommand.ExecuteReader())
            {
                int cnt = reader.FieldCount;
                while (reader.Read())
                {
                    FieldClass field = new FieldClass();
                    for (int i = 0; i < cnt; i++)
                    {
                        string fType = reader.GetDataTypeName(i).ToUpper();
                        object fValue = reader.GetValue(i);
                        string fName = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (fName)
                            {
                                case "ID":
                                    field.id = GetInt(fValue);
                                    break;
                                case "SHILDNUM":
                                    field.ShildID = GetInt(fValue);
                                    break;
                                case "ISUSE":
                                    field.isUse = GetInt(fValue);
                                    break;
                                case "TYPE":
                                    // The stored integer is cast to FieldTypes as it is, so a
                                    // number without a named member still gives a value.
                                    field.fType = (FieldTypes)(GetInt(fValue));
                                    break;
                                case "ADDIN":
                                    field.Addin = GetInt(fValue);
                                    break;
                                case "FIELDNAME":
                                    field.Name = (string)fValue;
                                    break;
                                case "X":
                                    field.Xmm = GetInt(fValue);
                                    break;
                                case "Y":
                                    field.Ymm = GetInt(fValue);
                                    break;
                                case "W":
                                    field.Wmm = GetInt(fValue);
                                    break;
                                case "H":
                                    field.Hmm = GetInt(fValue);
                                    break;
                                case "ANGLE":
                                    field.Angle = GetInt(fValue);
                                    break;
                                case "SFORMAT":
                                    field.sFormat = (string)fValue;
                                    break;
                                case "SFONTSIZE":
                                    field.FontSize = GetInt(fValue);
                                    break;
                                case "SFONTNAME":
                                    field.FontName = (string)fValue;
                                    break;
                                case "CONTENT":
                                    field.Content = (string)fValue;
                                    break;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            this.LogCatch(ex, "ReadFields: field = " + fName);
                        }
                    }
                    lFields.Add(field);
                }
            }

            // Images are fetched in a second pass for the same one-reader reason. For an Image
            // field, Addin holds the sImage id, and 0 or below means no image.
            for (int n = 0; n < lFields.Count; n++)
            {
                if (lFields[n].fType == FieldTypes.Image && lFields[n].Addin > 0)
                {
                    // The out argument writes the bytes straight into the field's image member.
                    lFields[n].imageName = ReadImage(sqConnection, lFields[n].Addin, out lFields[n].image);
                }
            }


            return lFields;
        }

        /// <summary>
        /// Читет битовый массив изображения
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="dbIndex">Индекс записи</param>
        /// <param name="b_image">Возвращаемый битовый массив</param>
        /// <returns>Имя считаного файла изображения</returns>
        private string ReadImage(NpgsqlConnection sqConnection, int dbIndex, out byte[] b_image)
        {
            // Reads the file name and then the bytes of one sImage row with two queries. On
            // success it returns the name and fills b_image. When the row is missing or a query
            // fails, it returns an empty string and b_image stays null.
            string rslt = "";
            b_image = null;
            string query = string.Format(@"select fileName from sImage where id = {0}", dbIndex);
            try
            {
                using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        rslt = reader.GetString(0);
                    }
                    else return "";
                }

                query = string.Format(@"select imgData from sImage where id = {0}", dbIndex);
                using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The chunked copy reads the whole binary value, whatever its size.
                        b_image = DB_PgSQL_Class.GetBytes(reader, 0);
                        return rslt;
                    }
                    else return "";
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "ReadImage");
                return "";
            }
        }

        /// <summary>
        /// Выводит записи о шрифтах из БД
        /// </summary>
        /// <returns></returns>
        public List<GFonts> ReadGFonts()
        {
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch("Ошибка подключения: " + sqConnection.ConnectionString, "ReadGFonts");
                        return null;
                    }
                    return this.ReadGFonts(sqConnection);
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "ReadGFonts");
                return null;
            }
        }

        /// <summary>
        /// Чтение записей о шрифтах из БД
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <returns></returns>
        private List<GFonts> ReadGFonts(NpgsqlConnection sqConnection)
        {
            // Columns are copied by name as elsewhere, but conversion errors are dropped without
            // being logged. Once the reader is closed, each font gets its skTypeface from
            // FillTypeFace.
            try
            {
                var query = string.Format(@"SELECT * FROM sGFonts");
                var sqCommand = new NpgsqlCommand(query, sqConnection);

                List<GFonts> lFonts = new List<GFonts>();
                using (NpgsqlDataReader reader = sqCommand.ExecuteReader())
                {
                    int cnt = reader.FieldCount;
                    while (reader.Read())
                    {
                        GFonts fld = new GFonts();
                        for (int i = 0; i < cnt; i++)
                        {
                            string fType = reader.GetDataTypeName(i).ToUpper();
                            object fValue = reader.GetValue(i);
                            string fName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fName)
                                {
                                    case "ID":
                                        fld.id = GetInt(fValue);
                                        break;
                                    case "FILENAME":
                                        fld.FileName = (string)fValue;
                                        // FontName is the upper-cased file name without its
                                        // extension, so 'myfont.ttf' gives 'MYFONT'.
                                        fld.FontName = Path.GetFileNameWithoutExtension(fld.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME":
                                        fld.TscName = (string)fValue;
                                        break;
                                    case "GODEX_NAME":
                                        fld.GodexName = (string)fValue;
                                        break;
                                    case "ISUSER":
                                        fld.isUser = GetInt(fValue);
                                        break;
                                    case "FONTDATA":
                                        try
                                        {
                                            // A NULL or unreadable FONTDATA leaves fontData unset,
                                            // and the empty catch discards the error.
                                            fld.fontData = GetBytes(reader, i);
                                        }
                                        catch
                                        {
                                        }
                                        break;
                                }
                            }
                            catch { }
                        }
                        lFonts.Add(fld);
                    }
                }

                for (int n = 0; n < lFonts.Count; n++)
                {
                    // Typefaces are built after all rows are read, from the names and bytes
                    // gathered above.
                    lFonts[n].skTypeface = Common.GFonts.FillTypeFace(lFonts[n]);
                }

                return lFonts;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "ReadGFonts");
                return null;
            }
        }


        /// <summary>
        /// Добавление результата работы процесса
        /// При успешном выполнении будет создана запись в таблице DMatrix
        /// </summary>
        /// <returns></returns>
        public int WriteResultProcess(MainParameters mParam,
            List<Results> results)
        {
            // Writes finished items as one batch: a multi-row insert into DMatrix and an update
            // setting isCheck on their sCripto rows, committed together. The return codes are -7
            // for an empty list, -1 when the connection is not open, -2 when opening threw, -4
            // when the batch failed or a statement matched no row, -3 for another exception, and 1
            // for success.
            int Cnt = countprocess_glob++;
            int StepCount = 0;
            if ((results == null) || (results.Count == 0)) return -7;
            // The connection is created outside a using so that opening and writing can have
            // separate catch blocks with separate codes. The finally below disposes it after the
            // write.
            var  sqConnection = new NpgsqlConnection(this.sql_connection_string);
            try
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteResultProcess");
                    return -1;
                }
            }
            catch (System.Exception ex)
            {
                LogCatch(ex, "WriteResultProcess Connect Error");
                return -2;
            }
            try
            {
                StepCount = 1;
                //Запись в таблицу

                string itemsList = "";
                int ParsCnt = 0;
                List<Sql_Pars> parsList = new List<Sql_Pars>();
                foreach(var r in results)
                {
                    // Values are formatted into the text, except the camera data, which goes in as
                    // parameter @dmCodeN. For LineID 2, ProdId 5, OrderId 7, GlobalIndex 11,
                    // Weigth 250, BoxNum 3, PallettNum 1, CriptoId 40 and row index 0, the tuple
                    // starts '(2,5,7,0,' and ends '@dmCode0,1,0,0, 250, 0, 3, 1, 40, ' followed by
                    // isPrinted. Box and Pallett start at 0, and WriteResultBoxProcess and
                    // WriteResultPallettProcess fill them in later by matching BoxNum and
                    // PallettNum.
                    itemsList += string.Format("({4},{0},{1},{5},'{2}',{3},@dmCode{12},1,0,0, {7}, {8}, {9}, {10}, {11}, {13}),",
                        r.ProdId, r.OrderId, r.DateWork, r.GlobalIndex, mParam.LineID, 0, 
                        r.OrderId,   r.Weigth, 0, r.BoxNum, r.PallettNum,
                        r.CriptoId,  ParsCnt, r.isPrinted);
                    // Each parameter name carries the row index, so row 0 uses @dmCode0 and row 3
                    // uses @dmCode3. Names and placeholders must stay in step through ParsCnt.
                    parsList.Add(new Sql_Pars(string.Format("@dmCode{0}", ParsCnt), r.CameraData));
                    ParsCnt++;
                }
                // Removes the trailing comma of the last tuple. The list can't be empty here,
                // because an empty input already returned -7.
                itemsList = itemsList.TrimEnd(',');
                string query = string.Format(@"insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction,
                                   Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted ) 
                                   values {0} ",  itemsList);

                List<List<Sql_Pars>> pars_list = new List<List<Sql_Pars>>();
                List<string> query_list = new List<string>();
                pars_list.Add(parsList);
                query_list.Add(query);

                //Обновление Крипты
                string criptoIdLst = "";
                // Only positive CriptoId values go into the sCripto update: for ids 40, 0 and 41
                // the condition is 'id in (40,41)'. When none is positive, the update is left out.
                foreach (Results r in results)
                {
                    if (r.CriptoId > 0)
                    {
                        criptoIdLst += r.CriptoId.ToString()+",";
                    }
                }
                criptoIdLst = criptoIdLst.TrimEnd(',');
                if (criptoIdLst != "")
                {
                    query = string.Format("update sCripto set isCheck=1 where id in ({0})", criptoIdLst);
                    query_list.Add(query);
                    // The null parameter entry keeps both lists the same length, which
                    // SQL_ExecMultiQueryTransaction checks before running anything.
                    pars_list.Add(null);
                }
                // Because the helper reports false when a statement matched no row, the result is
                // -4, with the batch already committed, when none of the listed sCripto ids
                // exists.
                if (!SQL_ExecMultiQueryTransaction(sqConnection, pars_list, query_list, 
                    IsolationLevel.ReadUncommitted, "WriteResultProcess (1)")) return -4;
                return 1;
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, string.Format("Error WriteResultProcess_2 = {0}, Cnt = {1}", StepCount, Cnt));
                return -3;
            }
            finally
            {
                    if (sqConnection != null) sqConnection.Dispose();
            }
        }

    
        /// <summary>
        /// Добавление отбракованного изделия
        /// При успешном выполнении будет создана запись в таблице sReject
        /// </summary>
        /// <returns></returns>
        public int WriteRejectProcess(MainParameters mParam,
            List<Rejecting> rejectings)
        {
            // Inserts all rejects with one multi-row statement and returns its affected row count,
            // -1 on failure, or -7 for an empty list. WorkDate is written as a short date in the
            // current culture, GlobalIndex as quoted text in the Code column, and isClosed is
            // always 0.
            int Cnt = 0;
            if ((rejectings == null) || (rejectings.Count == 0)) return -7;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "WriteRejectingInfo");
                        return -1;
                    }
                    //Запись в таблицу
                    string itemsList = "";
                    foreach (var r in rejectings)
                    {
                        itemsList += string.Format("({0},{1},{2},'{3}',{4},0,{5},'{6}', {7}),",
                            mParam.LineID, r.ProdId, r.OrderId, r.WorkDate.ToShortDateString(), r.ErrorCode, r.outWeigth,r.GlobalIndex, r.isPrinted);
                    }
                    // Removes the trailing comma; the list is non-empty because an empty input
                    // returned -7 earlier.
                    itemsList = itemsList.TrimEnd(',');
                    string query = string.Format(@"insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted) 
                                   values {0} ", itemsList);

                    SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted,
                        "WriteRejectingInfo (1)", out int iUpdate);

                    return iUpdate;

                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "WriteRejectingInfo");
            }
            return -1;
        }
        /// <summary>
        /// Запись информации о коробочных весах
        /// </summary>
        /// <param name="resultBoxes"></param>
        /// <returns></returns>
        public int WriteResultBoxProcess(MainParameters mParam,
            List<ResultBox> resultBoxes)
        {
            // A box with a non-zero ID already has a row, so it is updated in its own transaction
            // together with the DMatrix link step. Boxes with ID 0 are collected into one insert,
            // followed by the same link step. The link step gives every DMatrix row of this line
            // that is still at box 0 the id of the sBoxes row with the same line, order and
            // BoxNum. Batch results are not checked.
            List<string> Csq = new List<string>();
            int Cnt = 0;
            if ((resultBoxes == null) || (resultBoxes.Count == 0)) return -7;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                { 
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "WriteResultBoxProcess");
                        return -1;
                    }
                    string itemsList = "";
                    foreach (var r in resultBoxes)
                    {
                        if(r.ID != 0)
                        {
                            //Запись в таблицу
                            Csq.Clear();
                            // Weight, quantity and both flags are overwritten rather than added
                            // to, and BoxDate is set to the server time.
                            Csq.Add(string.Format(@" Update  sBoxes set WeigthBox = {1} ,Quantity={2},isClosed = {3} , isPrinted = {4}, BoxDate= now() where id = {0}"
                                , r.ID, r.Weigth, r.itemsCount,r.isClosed ? 1 : 0, r.isPrinted ? 1 : 0));

                            // This must follow the update or insert in the same batch, so that a
                            // newly inserted box is visible to the join when the DMatrix rows are
                            // linked.
                            Csq.Add(string.Format(@"UPDATE DMatrix SET box = sBoxes.id FROM SBoxes WHERE DMatrix.box = 0 AND DMatrix.LineId = {0} AND DMatrix.boxNum = SBoxes.boxNum AND SBoxes.LineId = {0} AND DMatrix.OrderId = SBoxes.OrderId"
                                ,mParam.LineID ));
                            SQL_ExecMultiQueryTransaction(sqConnection, null, Csq,IsolationLevel.ReadUncommitted,
                                "WriteResultBoxProcess (1)");
                        }
                        else
                        {
                            itemsList += string.Format
                            (@"( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7},{8}, now())," ,
                                mParam.LineID,  r.ProdId,   r.OrderId,
                                r.BoxNum,       r.PallettNum,   r.Weigth,
                                r.itemsCount,   r.isClosed ? 1 : 0, r.isPrinted ? 1 : 0);
                        }
                    }
                    // The list is empty when every box already had an ID, and then no insert runs.
                    itemsList = itemsList.TrimEnd(',');
                    if(itemsList != "")
                    {
                        Csq.Clear();
                        Csq.Add(string.Format(
                                @" insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,BoxDate) values  {0}"
                            ,itemsList));
                        Csq.Add(string.Format(@"UPDATE DMatrix SET box = SBoxes.id FROM SBoxes WHERE DMatrix.box =0 and DMatrix.LineId = {0} and DMatrix.boxNum = SBoxes.boxNum and SBoxes.LineId ={0} and DMatrix.OrderId= SBoxes.OrderId"
                                , mParam.LineID));
                        SQL_ExecMultiQueryTransaction(sqConnection, null, Csq, IsolationLevel.ReadUncommitted,
                            "WriteResultBoxProcess (2)");
                    }
                    // Cnt is never changed, so the caller gets 0 for a completed call whether or
                    // not any rows were written, and -1 only for a connection failure or an
                    // exception.
                    return Cnt;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "WriteResultBoxProcess (3)");
            }
            return -1;
        }

        /// <summary>
        /// Запись штрих кодов упаковки
        /// </summary>
        /// <param name="resultBoxCodes"></param>
        /// <returns></returns>
        public int WriteBoxCodesProcess(MainParameters mParam,
            List<BoxBarCodes> resultBoxCodes)
        {
            // Writes one sBoxCodes row per box, with all seven code texts passed as parameters.
            // Row index N gives the names @ean13_N to @code128_N. Values go through '{0}'
            // formatting, so a null code is stored as an empty string rather than NULL. BoxId
            // receives BoxNum, the key that GetBoxesFromScannerData joins on. Returns 0 on success
            // and -1 on failure.
            var Csq = new List<string>();
            int Cnt = 0;
            if ((resultBoxCodes == null) || (resultBoxCodes.Count == 0)) return -7;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "WriteResultBoxProcess");
                        return -1;
                    }
                    string itemsList = "";
                    int ParsCnt = 0;
                    List<Sql_Pars> parsList = new List<Sql_Pars>();
                    foreach (var r in resultBoxCodes)
                    {
                        itemsList += string.Format(" ({0},@ean13_{1},@itf14_{1},@gs1_128_{1},@databar_{1},@sscc_{1},@qrcode_{1},@code128_{1}),",
                                                    r.BoxNum, ParsCnt);
                        parsList.Add(new Sql_Pars(string.Format("@ean13_{0}", ParsCnt), string.Format("{0}", r.EAN13)));
                        parsList.Add(new Sql_Pars(string.Format("@itf14_{0}", ParsCnt), string.Format("{0}", r.ITF14)));
                        parsList.Add(new Sql_Pars(string.Format("@gs1_128_{0}", ParsCnt), string.Format("{0}", r.GS1_128)));
                        parsList.Add(new Sql_Pars(string.Format("@databar_{0}", ParsCnt), string.Format("{0}", r.GS1DataBar)));
                        parsList.Add(new Sql_Pars(string.Format("@sscc_{0}", ParsCnt), string.Format("{0}", r.SSCC)));
                        parsList.Add(new Sql_Pars(string.Format("@qrcode_{0}", ParsCnt), string.Format("{0}", r.QRCode)));
                        parsList.Add(new Sql_Pars(string.Format("@code128_{0}", ParsCnt), string.Format("{0}", r.Code_128)));
                        ParsCnt++;
                    }
                    itemsList = itemsList.TrimEnd(',');
                    if (itemsList != "")
                    {
                        Csq.Clear();
                        Csq.Add(string.Format(
                                @"insert into sBoxCodes   (BoxId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128) values  {0}"
                            , itemsList));
                        SQL_ExecMultiQueryTransaction(sqConnection, new List<List<Sql_Pars>> { parsList }, Csq, IsolationLevel.ReadUncommitted,
                            "WriteBoxCodesProcess (2)");
                    }
                    return Cnt;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "WriteBoxCodesProcess (3)");
            }
            return -1;
        }



        /// <summary>
        /// Follows the same split as for boxes. An existing pallet is updated one at a time,
        /// together with links from the DMatrix and sBoxes rows of that pallet's order. New pallets
        /// are inserted in one statement and then linked for every order of the line. Links fill
        /// only rows still at 0, matched by line, order and PallettNum. Returns 0 on success and -1
        /// on failure.
        /// </summary>
        public int WriteResultPallettProcess(MainParameters mParam,
            List<ResultPallett> resultPallett)
        {
            List<string> Csq = new List<string>();
            int Cnt = 0;
            if ((resultPallett == null) || (resultPallett.Count == 0)) return -7;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "WriteResultPallettProcess");
                        return -1;
                    }
                    string itemsList = "";
                    foreach (var r in resultPallett)
                    {
                        if (r.ID != 0)
                        {
                            Csq.Clear();
                            // Weight, box count and isClosed are overwritten, and isPrinted is not
                            // changed on this path.
                            Csq.Add(string.Format(@" Update  sPallett set Weight = {1} ,BoxCount={2},isClosed = {3} ,PallettDate= now() where id = {0}"
                                    , r.ID, r.Weigth, r.BoxCount, r.isClosed ? 1 : 0));

                            Csq.Add(string.Format(@"UPDATE DMatrix SET pallett = sPallett.id FROM sPallett WHERE DMatrix.pallett = 0 AND DMatrix.LineId = {0} AND DMatrix.OrderId ={1} AND DMatrix.pallettNum = sPallett.PallettNum AND sPallett.LineId = {0} AND DMatrix.OrderId = sPallett.OrderId"
                                , mParam.LineID, r.OrderId));
                            Csq.Add(string.Format(@"UPDATE sBoxes SET pallettId = sPallett.id FROM sPallett WHERE sBoxes.pallettId = 0 AND sBoxes.LineId = {0} AND sBoxes.OrderId = {1} AND sBoxes.pallettNum = sPallett.PallettNum AND sPallett.LineId = {0} AND sBoxes.OrderId = sPallett.OrderId"
                                , mParam.LineID, r.OrderId));

                            SQL_ExecMultiQueryTransaction(sqConnection, null, Csq,IsolationLevel.ReadUncommitted,
                                "WriteResultPallettProcess (1)");
                        }
                        else
                        { 
                            itemsList += string.Format
                            (@"( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7}, now())," ,
                                mParam.LineID,r.ProdId,r.OrderId,r.PallettNum, r.Weigth, r.BoxCount, r.isClosed ? 1 : 0, r.isPrinted?1:0);
                        }
                    }
                    itemsList = itemsList.TrimEnd(',');
                    if (itemsList != "")
                    {
                        Csq.Clear();
                        Csq.Add(string.Format(
                                @" insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,isClosed,isPrinted,PallettDate) values  {0}"
                            , itemsList));
                        Csq.Add(string.Format(@"UPDATE DMatrix SET pallett = sPallett.id FROM sPallett WHERE DMatrix.pallett = 0 AND DMatrix.LineId = {0} AND DMatrix.pallettNum = sPallett.PallettNum AND sPallett.LineId = {0} AND DMatrix.OrderId = sPallett.OrderId"
                                , mParam.LineID));
                        Csq.Add(string.Format(@"UPDATE sBoxes SET pallettId = sPallett.id FROM sPallett WHERE sBoxes.pallettId = 0 AND sBoxes.LineId = {0} AND sBoxes.pallettNum = sPallett.PallettNum AND sPallett.LineId = {0} AND sBoxes.OrderId = sPallett.OrderId"
                                , mParam.LineID));
                        SQL_ExecMultiQueryTransaction(sqConnection, null, Csq, IsolationLevel.ReadUncommitted,
                            "WriteResultPallettProcess (2)");
                    }
                    return Cnt;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "WriteResultPallettProcess");
            }
            return -1;
        }

        /// <summary>
        /// Overwrites the order's running totals and sets CreateDate to now(). ClearDatabase ages
        /// sOrders by CreateDate and ReadOrders sorts by it, so an order updated here counts as new
        /// for both. Returns the affected row count, or -1 on failure.
        /// </summary>
        public int WriteUpdateOrderProcess(MainParameters mParam,
            ResultOrderUpdate resultOrder)
        {
            int Cnt = 0;
            if (resultOrder == null) return -7;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "WriteUpdateOrderProcess");
                        return -1;
                    }
                    //Запись в таблицу
                    var query = string.Format(@" Update  sOrders set ItemsCount = {1} ,WeigthCurrent={2},BoxCount = {3} ,PallettCount = {5},  CreateDate = now() where id = {0}"
                        , resultOrder.Id, resultOrder.ItemsTotal, resultOrder.WeightTotal,resultOrder.BoxTotal,resultOrder.WeightBox,
                        resultOrder.PallettTotal,resultOrder.WeightPallett);

                    // The helper's row count is passed back unchanged: 1 for an existing order, 0
                    // for an unknown id, and -1 after a failure.
                    SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted,
                        "WriteUpdateOrderProcess (1)", out int iUpdate);

                    return iUpdate;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "WriteUpdateOrderProcess");
            }
            return -1;
        }

        /// <summary>
        /// Выводит статистику заказа
        /// </summary>
        /// <returns></returns>
        public Collate.OrderStatisticClass GetOrderStatistic(int OrderId)
        {
            // Builds the live statistics of one order on this line from DMatrix, sBoxes, sPallett
            // and sReject. There is no try block, so an exception from opening or building goes up
            // to the caller. A failed query leaves an empty or partial result, and the defaults
            // below then apply.
            using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
            {
                sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                if (sqConnection.State != System.Data.ConnectionState.Open)
                {
                    LogCatch(sqConnection.ConnectionString, "WriteRejectingInfo");
                    return null;
                }
                // The first query covers items not deleted: count, total weight, distinct box
                // numbers, distinct pallet numbers and printed count. A sum beyond the int range
                // does not parse and arrives as -1.
                string query = string.Format(@"select  count(id), COALESCE(sum(weight),0), COALESCE(count(distinct(boxnum)),0), COALESCE(count(distinct(pallettnum)),0), 
                        COALESCE(sum(isprinted),0) from DMatrix where LineId={0} and OrderId={1} and isDeleted=0", mParam.LineID, OrderId);
                SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out List<List<int>> rslt);
                Collate.OrderStatisticClass stat = new Collate.OrderStatisticClass();
                // When no row came back the defaults are zeros, and the Count checks also guard
                // rows that are shorter than expected.
                List<int> LstAll = ((rslt != null) && (rslt.Count > 0)) ? rslt[0] : new List<int> { 0, 0, 0, 0 };
                stat.items_full_readed = LstAll.Count > 0 ? LstAll[0] : 0;
                stat.items_full_weight = LstAll.Count > 1 ? LstAll[1] : 0;
                stat.box_count = LstAll.Count > 2 ? LstAll[2] : 0;
                stat.pallett_count = LstAll.Count > 3 ? LstAll[3] : 0;
                stat.items_full_printed = LstAll.Count > 4 ? LstAll[4] : 0;

                // The second query covers every row of the order, deleted ones included, plus the
                // highest box and pallet numbers. Its difference from the first count gives
                // items_full_deleted at the end.
                query = string.Format(@"select  count(id),  COALESCE(max(boxnum),0), COALESCE(max(pallettnum),0) from DMatrix where LineId={0} and OrderId={1}", mParam.LineID, OrderId);
                SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out rslt);

                LstAll = ((rslt != null) && (rslt.Count > 0)) ? rslt[0] : new List<int> { 0, 0, 0 };
                stat.items_full_count = LstAll.Count > 0 ? LstAll[0] : 0;
                stat.box_num = LstAll.Count > 1 ? LstAll[1] : 0;
                stat.pallett_num = LstAll.Count > 2 ? LstAll[2] : 0;
                // A -1 from an unparseable value is raised to 0 for both numbers.
                stat.pallett_num = stat.pallett_num < 0 ? 0 : stat.pallett_num;
                stat.box_num = stat.box_num < 0 ? 0 : stat.box_num;
                int CharVal = 0;
                // Looks at the box with the highest number. Its fourth column, isClosed, decides:
                // 0 means the box is still being filled.
                if (stat.box_num > 0)
                {
                    query = string.Format(@"select id, Quantity, WeigthBox, isClosed from sBoxes where LineId = {0} and OrderID = {1}  and BoxNum = {2} ", mParam.LineID, OrderId,
                stat.box_num);
                    SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (2)", out rslt);
                    LstAll = ((rslt != null) && (rslt.Count > 0)) ? rslt[0] : new List<int> { 0, 0,0,0 };

                    stat.box_ID = LstAll.Count > 0 ? LstAll[0] : 0;
                    stat.box_items_count = LstAll.Count > 1 ? LstAll[1] : 0;
                    stat.box_items_weight = LstAll.Count > 2 ? LstAll[2] : 0;
                    CharVal = LstAll.Count > 3 ? LstAll[3] : 0;
                    // For an open box the finished-box count drops by one, because the distinct
                    // count in the first query included it.
                    if (CharVal == 0) stat.box_count--;
                }
                // Decides the current box. If highest box 4 is closed, the number becomes 5 with
                // empty counters. If box 4 is open with id 88, the number stays 4 and its quantity
                // and weight are kept. With no boxes yet, the number becomes 1. If box number 4
                // has no sBoxes row, the number stays 4 with zero counters and ID 0.
                if (stat.box_ID == 0 || CharVal == 1)
                {
                    if ((CharVal > 0)|| (stat.box_num == 0) ) stat.box_num++;
                    stat.box_items_count = 0;
                    stat.box_items_weight = 0;
                    stat.box_ID = 0;
                }

                // Makes the same decision for pallets. CharVal is reused and is overwritten only
                // when a pallet row is read.
                if (stat.pallett_num > 0)
                {
                    query = string.Format(@"select id,BoxCount,Weight,isClosed from sPallett where LineId = {0} and OrderID = {1}  and PallettNum = {2}  ", mParam.LineID, OrderId, stat.pallett_num);
                    SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (3)", out rslt);

                    LstAll = ((rslt != null) && (rslt.Count > 0)) ? rslt[0] : new List<int> { 0, 0, 0, 0 };
                    stat.pallett_ID = LstAll.Count > 0 ? LstAll[0] : 0;
                    stat.pallett_boxes_count = LstAll.Count > 1 ? LstAll[1] : 0;
                    stat.pallett_boxes_weight = LstAll.Count > 2 ? LstAll[2] : 0;
                    CharVal = LstAll.Count > 3 ? LstAll[3] : 0;

                    // An open pallet is likewise not counted as finished.
                    if (CharVal == 0) stat.pallett_count--;
                }

                if (stat.pallett_ID == 0 || CharVal == 1)
                {
                    if ((CharVal > 0)|| stat.pallett_num == 0 ) stat.pallett_num++;
                    stat.pallett_boxes_count = 0;
                    stat.pallett_boxes_weight = 0;
                    stat.pallett_ID = 0;
                }
                // Rejects are grouped by code, each row giving count, code and printed count.
                // Every code counts toward items_full_reject. Camera-read rejects also add to
                // items_cameraread_reject, and their printed count is kept for the printed total.
                // Hand and sensor rejects go to items_gate_reject.
                query = string.Format(@"select count(id),RejectCode, COALESCE(sum(isprinted),0)  from sReject where LineId={0} and OrderId={1} group by RejectCode",
                    mParam.LineID, OrderId);
                SQL_GetCustomIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out rslt);
                stat.items_full_reject = 0;
                stat.items_cameraread_reject = 0;
                int iReaded = 0;
                // rslt is never null here, because the helper assigns a new list before its first
                // attempt.
                foreach(List<int> LstRej in rslt)
                {
                    if (LstRej.Count == 3)
                    {
                        stat.items_full_reject += LstRej[0];
                        ScaleErrors ReasonCode = (ScaleErrors)LstRej[1];
                        switch (ReasonCode)
                        {
                            case ScaleErrors.ErrorCameraRead:
                                stat.items_cameraread_reject += LstRej[0];
                                iReaded += LstRej[2];
                                break;
                            case ScaleErrors.ErrorHandReject:
                            case ScaleErrors.ErrorSensor:
                                stat.items_gate_reject += LstRej[0];
                                break;
                        }
                    }
                }
                // Printed camera-read rejects are added to the printed total counted from DMatrix.
                stat.items_full_printed += iReaded;
                // Deleted items are all rows minus the non-deleted ones, and the total then adds
                // the rejects. With 100 rows, 95 not deleted and 4 rejects, items_full_deleted is
                // 5 and items_full_count is 104.
                stat.items_full_deleted = stat.items_full_count - stat.items_full_readed;
                stat.items_full_count += stat.items_full_reject;
                return stat;
            }
        }

        /// <summary>
        /// Получение ID кода DataMatrix из штрих-кода СДИСП
        /// </summary>
        /// <returns></returns>
        public List<int> GetCriptoIdFromScannerData(string Data, bool isUseQS, int OrderId)
        {
            // Looks up the sCripto or DMatrix records behind a scanned code. U+001D characters are
            // removed from the scan before it is bound as parameter @RData. Returns the matching
            // ids, an empty list when nothing matches, or null on failure.
            List<int> lResult;
            try
            {
                var reader = new List<int>();
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetCriptoIdFromScannerData");
                        return null;
                    }
                    if (isUseQS)
                    {
                        // With isUseQS, a taken sCripto row of this order, or of no order, matches
                        // when its Serial, GTIN and CRIPTO93 all appear somewhere in the scanned
                        // text. STRPOS returns 1 for an empty search string, so an empty column
                        // always counts as found.
                        string query = string.Format(@"select id from sCripto where isUsed = 1 and (OrderId=0 or OrderId = {0})  and STRPOS(@RData,Serial )> 0 " +
                            " and STRPOS(@RData ,GTIN)> 0 and STRPOS( @RData, CRIPTO93  )> 0",
                            OrderId);
                        var sqCommand = new NpgsqlCommand(query, sqConnection);
                        {
                            // Npgsql measures CommandTimeout in seconds, so the lookup may run for
                            // up to 1000 seconds.
                            sqCommand.CommandTimeout = 1000;
                            NpgsqlParameter parData = new NpgsqlParameter();
                            parData.ParameterName = "@RData";
                            parData.Value = Data.Replace("\x001D", ""); ;
                            parData.DbType = System.Data.DbType.String;
                            parData.Direction = System.Data.ParameterDirection.Input;
                            sqCommand.Parameters.Add(parData);
                            using (var reader1 = sqCommand.ExecuteReader())
                            {
                                if (!reader1.HasRows)
                                {
                                    // HasRows false returns the empty list created above.
                                    return reader;
                                }
                                while (reader1.Read())
                                {
                                    int CriptoID = GetIntFromDB(reader1, 0);
                                    reader.Add(CriptoID);
                                }
                            }
                            return reader;
                        }
                    }
                    else
                    {
                        // Otherwise the scan is compared with DMatrix.code of this order using
                        // LIKE. Without wildcards this is an exact match, but % or _ in the
                        // scanned text act as wildcards. The values returned come from the cripto
                        // column.
                        var query = string.Format(@"select cripto from dmatrix where orderId = {0} and code like @RData ",
                            OrderId);
                        var sqCommand = new NpgsqlCommand(query, sqConnection);
                        {
                            sqCommand.CommandTimeout = 1000;
                            NpgsqlParameter parData = new NpgsqlParameter();
                            parData.ParameterName = "@RData";
                            parData.Value = Data.Replace("\x001D", ""); ;
                            parData.DbType = System.Data.DbType.String;
                            parData.Direction = System.Data.ParameterDirection.Input;
                            sqCommand.Parameters.Add(parData);
                            using (var reader1 = sqCommand.ExecuteReader())
                            {
                                if (!reader1.HasRows)
                                {
                                    return reader;
                                }
                                while (reader1.Read())
                                {
                                    int CriptoID = GetIntFromDB(reader1, 0);
                                    reader.Add(CriptoID);
                                }
                            }
                            return reader;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetCriptoIdFromScannerData");
                lResult = null;
            }
            return lResult;

        }

        /// <summary>
        /// Finds the sBoxes rows of this order whose BoxNum equals the BoxId stored with any of
        /// seven code columns matching the scan. Several matching code rows, or boxes of other
        /// lines with the same number in this order, give several ids.
        /// </summary>
        public List<int> GetBoxesFromScannerData(string Data, int OrderId)
        {
                    try
                    {
                        var reader = new List<int>();
                        using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                        {
                            sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                            if (sqConnection.State != System.Data.ConnectionState.Open)
                            {
                                LogCatch(sqConnection.ConnectionString, "GetBoxesFromScannerData");
                                return null;
                            }
                            var query = string.Format(@"select b.id from sBoxCodes c, sBoxes b where (c.EAN13 like @RData or c.ITF14 like @RData " +
                                " or c.GS1_128 like @RData or c.GS1_DataBar like @RData or c.SSCC like @RData " +
                                " or c.QRCode like @RData or c.Code_128 like @RData)" +
                                " and b.BoxNum = c.BoxId and b.OrderID = {0}",
                                OrderId);
                            var sqCommand = new NpgsqlCommand(query, sqConnection);
                            {
                                sqCommand.CommandTimeout = 1000;
                                NpgsqlParameter parData = new NpgsqlParameter();
                                parData.ParameterName = "@RData";
                                parData.Value = Data.Replace("\x001D", ""); ;
                                parData.DbType = System.Data.DbType.String;
                                parData.Direction = System.Data.ParameterDirection.Input;
                                sqCommand.Parameters.Add(parData);
                                using (var reader1 = sqCommand.ExecuteReader())
                                {
                                    if (!reader1.HasRows)
                                    {
                                        return reader;
                                    }
                                    while (reader1.Read())
                                    {
                                        int BoxId = GetIntFromDB(reader1, 0);
                                        reader.Add(BoxId);
                                    }
                                }
                                return reader;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        this.LogCatch(ex, "GetBoxesFromScannerData");
                        return null;
                    }
        }

        /// <summary>
        /// Обновление записи в БД - DMatrix
        /// </summary>
        /// <param name="result"></param>
        /// <param name="isDelete">Истина - флаг удаления, Ложь - флаг удаления снимается</param>
        /// <returns></returns>
        public bool UpdateDMatrix(Results result, bool isDelete, bool releaseCripto)
        {
            // Rewrites the box, pallet and sCripto links and the deleted flag of one DMatrix row
            // from result. An id of 0 or below returns false without touching the database. With
            // releaseCripto the sCripto row is reset afterwards, and the return value then
            // reflects that second update.
            try
            {
                if (result.ID <= 0) return false;
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "UpdateDMatrix");
                        return false;
                    }
                    int iRslt = 0;
                    var query = string.Format(@"update DMatrix set Box = {1}, BoxNum = {5}, Pallett = {2},PallettNum = {6}, Cripto = {3}, isDeleted = {4} where id = {0}",
                        result.ID, result.BoxID, result.PallettID, result.CriptoId, (isDelete == true) ? 1 : 0, result.BoxNum, result.PallettNum);
                    using (var sqCommand = new NpgsqlCommand(query, sqConnection))
                        iRslt = sqCommand.ExecuteNonQuery();
                    // When the DMatrix row is not found, the sCripto reset is skipped and false is
                    // returned.
                    if (iRslt <= 0) return false;
                    if (releaseCripto)
                    {
                        // The sign is dropped, so a CriptoId of -40 still releases row 40.
                        int id = (result.CriptoId > 0) ? result.CriptoId : -result.CriptoId;
                        // GS_FreeType 0 keeps the code taken and disables it. Any other value
                        // makes it free and enabled again, which lets GetCriptoCodes hand it out
                        // anew.
                        var uQuery = (this.mParam.mSqlInfo.GS_FreeType == 0) ?
                        string.Format(@"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id = {0}", id) :
                         string.Format(@"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id = {0}", id);
                        using (var sqCommand = new NpgsqlCommand(uQuery, sqConnection))
                            iRslt = sqCommand.ExecuteNonQuery();

                    }
                    return iRslt > 0;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "UpdateDMatrix");
                return false;
            }
        }

        /// <summary>
        /// Получение информации о коробке
        /// </summary>
        /// <param name="BoxID">Код коробки</param>
        /// <param name="isNotClosed">Истина - выбор только незакрытых</param>
        /// <returns></returns>
        public Common.BoxInfo_Class GetBoxInfo(int BoxID, bool isNotClosed)
        {
            // An id of 0 or below returns null without a query.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetBoxInfo");
                        return null;
                    }
                    Common.BoxInfo_Class stock = null;
                    if (BoxID > 0)
                    {
                        stock = GetBoxInfo(sqConnection, BoxID, isNotClosed);
                    }
                    return stock;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetBoxInfo");
                return null;
            }

        }

        /// <summary>
        /// Получение информации о коробке
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="BoxID">Код коробки</param>
        /// <param name="isNotClosed">Истина - выбор только незакрытых</param>
        /// <returns></returns>
        private Common.BoxInfo_Class GetBoxInfo(NpgsqlConnection sqConnection, int BoxID, bool isNotClosed)
        {
            // Returns the first matching sBoxes row, or null; with isNotClosed only open boxes
            // match. Values are cast straight to int, and a failed cast is skipped without
            // logging, leaving that property at its default.
            var stock = new Common.BoxInfo_Class();
            var query = (isNotClosed) ? string.Format(@"SELECT * FROM sBoxes where isClosed=0 and id = {0}", BoxID)
                 : string.Format(@"SELECT * FROM sBoxes where id = {0}", BoxID);
            using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
            {
                int cnt = reader.FieldCount;
                if (reader.Read())
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        string fType = reader.GetDataTypeName(i).ToUpper();
                        object fValue = reader.GetValue(i);
                        string fName = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (fName)
                            {
                                case "ID":
                                    stock.ID = reader.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    stock.OrderId = (int)fValue;
                                    break;
                                case "LINEID":
                                    stock.LineId = (int)fValue;
                                    break;
                                case "BOXNUM":
                                    stock.BoxNum = (int)fValue;
                                    break;
                                case "WEIGTHBOX":
                                    stock.WeightBox = (int)fValue;
                                    break;
                                case "QUANTITY":
                                    stock.Quantity = (int)fValue;
                                    break;

                                case "PALLETTID":
                                    stock.PallettId = (int)fValue;
                                    break;
                                case "PALLETTNUM":
                                    stock.PallettNum = (int)fValue;
                                    break;
                                case "ISPRINTED":
                                    stock.isPrinted = (int)fValue;
                                    break;
                                case "ISCLOSED":
                                    stock.isClosed = (int)fValue;
                                    break;
                                case "ISUSED":
                                    stock.isUsed = (int)fValue;
                                    break;
                            }
                        }
                        catch { }
                    }
                    return stock;
                }
            }
            return null;
        }

        /// <summary>
        /// Получение информации о палете
        /// </summary>
        /// <param name="PallettID">Код коробки</param>
        /// <param name="isCreateNewPallett">Истина - Если палет отсутствует запрос будет создан</param>
        /// <returns></returns>
        public Common.PallettInfo_Class GetPallettInfo(int PallettID, ProductionOrderInfo prod, MainParameters mParam, bool isCreateNewPallett)
        {
            // Opens a connection and reads the pallet with prod passed on, which turns on the
            // printed check and the number assignment in the private overload. An id of 0 or below
            // returns null.
            int StepCount = 0;
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetPallettInfo (3)");
                        return null;
                    }
                    StepCount = 1;
                    Common.PallettInfo_Class stock = null;
                    StepCount = 2;
                    if (PallettID > 0)
                    {
                        // Number assignment in the private overload depends only on prod being
                        // non-null.
                        stock = GetPallettInfo(sqConnection, prod, PallettID, isCreateNewPallett,false);
                    }
                    StepCount = 3;
                    return stock;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, string.Format("GetPallettInfo (4) = {0}", StepCount));
                return null;
            }
        }


        /// <summary>
        /// Получение информации о палете
        /// </summary>
        /// <param name="PallettID">Код коробки</param>
        /// <param name="isNotClosed">Истина - выбор только незакрытых</param>
        /// <returns></returns>
        public Common.PallettInfo_Class GetPallettInfo(int PallettID, bool isNotClosed)
        {
            // No order is passed here, so the row is returned as read. isNotClosed is inverted
            // into the isClosed argument, which adds 'and isPrinted = 1': passing false returns
            // only printed pallets, passing true any pallet with that id.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetPallettInfo (3)");
                        return null;
                    }
                    Common.PallettInfo_Class stock = null;
                    if (PallettID > 0)
                    {
                        stock = GetPallettInfo(sqConnection, null, PallettID, false, !isNotClosed);
                    }
                    return stock;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetPallettInfo (4)");
                return null;
            }
        }

        /// <summary>
        /// Получение информации о палете
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="PallettID"></param>
        /// <param name="isCreateNext"></param>
        /// <param name="isClosed"></param>
        /// <returns></returns>
        private Common.PallettInfo_Class GetPallettInfo(NpgsqlConnection sqConnection, ProductionOrderInfo sProd, int PallettID, bool isCreateNext, bool isClosed)
        {
            // Reads one sPallett row in a retried transaction, and the isClosed argument adds the
            // printed filter. Without sProd the row, or null, is returned as read. With sProd, a
            // missing or printed pallet gives null, and a pallet still numbered 0 gets the next
            // number of its order.
            Common.PallettInfo_Class stock = null;
            string printedCaption = isClosed ? "and isPrinted = 1" : "";
            var query = string.Format(@"SELECT * FROM sPallett where  id = {0} {1}", PallettID, printedCaption);
            int Cnt = 0;
            bool isReady = false;
            do
            {
                var transaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                try
                {
                    using (var cmd = new NpgsqlCommand(query, sqConnection, transaction))
                    {
                        using (NpgsqlDataReader reader = cmd.ExecuteReader())
                        {
                            int cnt = reader.FieldCount;
                            if (reader.Read())
                            {
                                stock = new Common.PallettInfo_Class();
                                for (int i = 0; i < cnt; i++)
                                {
                                    string fType = reader.GetDataTypeName(i).ToUpper();
                                    object fValue = reader.GetValue(i);
                                    string fName = reader.GetName(i).ToUpper();
                                    try
                                    {
                                        switch (fName)
                                        {
                                            case "ID":
                                                stock.ID = reader.GetInt32(i);
                                                break;
                                            case "ORDERID":
                                                stock.OrderId = (int)fValue;
                                                break;
                                            case "LINEID":
                                                stock.LineId = (int)fValue;
                                                break;
                                            case "PALLETTNUM":
                                                stock.PallettNum = (int)fValue;
                                                break;
                                            case "WEIGHT":
                                                stock.PallettWeight = (int)fValue;
                                                break;
                                            case "ITEMSCOUNT":
                                                stock.Items= (int)fValue;
                                                break;
                                            case "BOXCOUNT":
                                                stock.BoxQuantity = (int)fValue;
                                                break;
                                            case "ISPRINTED":
                                                stock.isPrinted = (int)fValue;
                                                break;
                                            case "ISCLOSED":
                                                stock.isClosed = (int)fValue;
                                                break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    isReady = true;
                }
                catch (NpgsqlException e)
                {
                    LogCatch(e, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetPallettInfo (1)", Cnt));
                    transaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                }
                catch (System.Exception ex)
                {
                    LogCatch(ex, "SQL_ExecTransaction:" + "GetPallettInfo (1)" + ":" + query);
                    return null;
                }
            } while (++Cnt <= 3 && (!isReady));

            // The read loop has ended, either after the first successful attempt or after four
            // failures that left stock null. From here sProd decides between returning the row as
            // read and the order checks.
            if (sProd != null)
            {
                if ((stock == null) || (stock.isPrinted > 0))
                {
                    return null;
                }
            }
            else
            {
                return stock;
            }
            // Reached only with sProd given and an unprinted pallet.
            if (stock == null) return null;

            if (stock.PallettNum == 0)
            {
                // The next number is one above the highest PallettNum of the order across all
                // lines. With pallets 1 to 3 in the order and this row at 0, it becomes 4.
                query = string.Format(@"update sPallett set PallettNum =1+ (Select  COALESCE( max(PallettNum),0) from sPallett where OrderId = {0}) where id = {1} ",
                    sProd.order.ID, stock.ID);
                SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadCommitted,
                    "GetPallettInfo (7)", out int iUpdate);

                query = string.Format(@"select PallettNum from sPallett where id = {0} ",
                    stock.ID);
                // The number is read back straight into the returned object. If the read fails,
                // the single-value wrapper sets it to -1.
                SQL_GetSingleIntTransaction(sqConnection, query, IsolationLevel.ReadUncommitted,
                    "GetPallettInfo (8)", out stock.PallettNum);

            }
            return stock;
        }

        /// <summary>
        /// Получение информации о коробке
        /// </summary>
        /// <param name="sProd"></param>
        /// <param name="BoxID">Код коробки</param>
        /// <param name="isCreateNextBox"></param>
        /// <returns></returns>
        private Common.BoxInfo_Class GetBoxInfo(NpgsqlConnection sqConnection, ProductionOrderInfo sProd, int BoxID, bool isCreateNextBox)
        {
            // Returns an open sBoxes row by id, restricted to the order when sProd has one. With
            // sProd given a printed box gives null, and without it the box is returned as read.
            Common.BoxInfo_Class stock = null;
            string OrderIdCaption = (sProd != null) && ( sProd.order != null)  ? string.Format("and  orderId = {0}", sProd.order.ID) : "";
            var query = string.Format(@"SELECT * FROM sBoxes where isClosed=0 and id = {0}  {1}", BoxID, OrderIdCaption);
            using (var sqCommand = new NpgsqlCommand(query, sqConnection))
            using (var reader = sqCommand.ExecuteReader())
            {
                int cnt = reader.FieldCount;
                if (reader.Read())
                {
                    stock = new Common.BoxInfo_Class();
                    for (int i = 0; i < cnt; i++)
                    {
                        string fType = reader.GetDataTypeName(i).ToUpper();
                        object fValue = reader.GetValue(i);
                        string fName = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (fName)
                            {
                                case "ID":
                                    stock.ID = reader.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    stock.OrderId = (int)fValue;
                                    break;
                                case "LINEID":
                                    stock.LineId = (int)fValue;
                                    break;
                                case "BOXNUM":
                                    stock.BoxNum = (int)fValue;
                                    break;
                                case "WEIGTHBOX":
                                    stock.WeightBox = (int)fValue;
                                    break;
                                case "QUANTITY":
                                    stock.Quantity = (int)fValue;
                                    break;

                                case "PALLETTID":
                                    stock.PallettId = (int)fValue;
                                    break;
                                case "PALLETTNUM":
                                    stock.PallettNum = (int)fValue;
                                    break;
                                case "ISPRINTED":
                                    stock.isPrinted = (int)fValue;
                                    break;
                                case "ISCLOSED":
                                    stock.isClosed = (int)fValue;
                                    break;
                                case "ISUSED":
                                    stock.isUsed = (int)fValue;
                                    break;
                            }
                        }
                        catch { }
                    }

                    if ((sProd != null) && (stock.isPrinted > 0))
                    {
                        return null;
                    }
                }
            }
            if (stock == null) return null;

            return stock;
        }

        /// <summary>
        /// Получение информации о палете по переданному коду коробки
        /// </summary>
        /// <param name="ItemID">Код коробочного элемента</param>
        /// <returns></returns>
        public Common.PallettInfo_Class GetPallettInfoByBoxId(int ItemID)
        {
            // An id of 0 or below returns null without a query.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetPallettInfo (1)");
                        return null;
                    }
                    Common.PallettInfo_Class stock = null;
                    if (ItemID > 0)
                    {
                        stock = GetPallettInfo(sqConnection, ItemID);
                    }
                    return stock;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "GetPallettInfo (2)");
                return null;
            }
        }

        /// <summary>
        /// Получение информации о палете по переданному коду коробки
        /// </summary>
        /// <param name="sqConnection">Подключение к БД</param>
        /// <param name="BoxID">Код коробки</param>
        /// <returns></returns>
        private Common.PallettInfo_Class GetPallettInfo(NpgsqlConnection sqConnection, int BoxID)
        {
            var stock = new Common.PallettInfo_Class();
            // The pallet is found by the box's PallettNum and OrderId. When the box does not
            // exist, both subqueries give NULL, no row matches and null is returned. When pallets
            // of several lines share that number in the order, the first row returned is used.
            var query = string.Format(@"SELECT * FROM sPallett where  PallettNum = (select PallettNum from sBoxes where Id = {0}) and OrderId = (select OrderId from sBoxes where Id = {0})", BoxID);
            using (var sqCommand = new NpgsqlCommand(query, sqConnection))
            using (var reader = sqCommand.ExecuteReader())
            {
                int cnt = reader.FieldCount;
                if (reader.Read())
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        string fType = reader.GetDataTypeName(i).ToUpper();
                        object fValue = reader.GetValue(i);
                        string fName = reader.GetName(i).ToUpper();
                        try
                        {
                            switch (fName)
                            {
                                case "ID":
                                    stock.ID = reader.GetInt32(i);
                                    break;
                                case "ORDERID":
                                    stock.OrderId = (int)fValue;
                                    break;
                                case "LINEID":
                                    stock.LineId = (int)fValue;
                                    break;
                                case "PALLETTNUM":
                                    stock.PallettNum = (int)fValue;
                                    break;
                                case "WEIGHT":
                                    stock.PallettWeight = (int)fValue;
                                    break;
                                case "ITEMSCOUNT":
                                    stock.Items = (int)fValue;
                                    break;
                                case "BOXCOUNT":
                                    stock.BoxQuantity = (int)fValue;
                                    break;
                                case "ISPRINTED":
                                    stock.isPrinted = (int)fValue;
                                    break;
                                case "ISCLOSED":
                                    stock.isClosed = (int)fValue;
                                    break;
                            }
                        }
                        catch { }
                    }
                    return stock;
                }
            }
            return null;
        }



        /// <summary>
        /// Удаление бракованного изделия из базы
        /// </summary>
        /// <param name="CriptoId">Код криптопотока</param>
        /// <param name="Weight">вес брака</param>
        /// <param name="releaseCripto">Истина - Код криптопотока будет освобожден</param>
        /// <returns>Значения: 1 - всё хорошо
        /// -1 - ошибка БД
        /// -21 - коробка изделия не найдена
        /// -30 - в записи коробки отсутствует ID
        /// -32 - флаг isUsed в записи коробки содержит ложь
        /// -33 - в записи коробки флаг isClosed содержит истину
        ///</returns>
        public int DeleteItemByCryptoId(int CriptoId, int Weight, bool releaseCripto)
        {
            // Removes one item from the results. With boxes enabled, the item's box must exist
            // (-21), have an id (-30), not be closed (-33) and have isUsed set (-32; the value is
            // read into BoxIsPrinted). Then the DMatrix row is flagged deleted with its links
            // negated, the sCripto row is optionally reset, and the box's quantity and weight are
            // reduced. The statements run one by one without a transaction, so a failure partway
            // leaves the earlier ones applied and returns -1.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "DeleteItemByCryptoId");
                        return -1;
                    }
                    int result = -1;
                    int BoxId = 0;
                    int BoxIsClosed = 0;
                    int BoxIsPrinted = 0;

                    if (this.mParam.mCommonParameters.isBoxEnable)
                    {
                        // The subquery returns the box of the DMatrix row carrying this Cripto. If
                        // several rows carry it, PostgreSQL raises an error, which ends in -1.
                        var query = string.Format(@"select id, isClosed, isUsed from sBoxes  where id = (select box from dMatrix where Cripto = {0})", CriptoId);
                        using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                        {
                            if (!reader.HasRows)
                            {
                                // No box row for the item gives -21 before anything is changed.
                                return -21;
                            }
                            if (reader.Read())
                            {
                                BoxId = (int)reader.GetValue(0);
                                BoxIsClosed = (int)reader.GetValue(1);
                                BoxIsPrinted = (int)reader.GetValue(2);
                            }
                            else return -21;
                        }

                        // All status checks come before the first update, so a refused item leaves
                        // the database untouched.
                        if (BoxId <= 0) return -30;
                        if (BoxIsClosed > 0) return -33;
                        if (BoxIsPrinted == 0) return -32;
                    }

                    // Negating box and pallett keeps them non-zero and no longer equal to any
                    // positive id. Queries by 'box = <id>' and the link steps that look for 0
                    // therefore both skip the row.
                    string BoxCaption = this.mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                    string PallettCaption = this.mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                    if (releaseCripto)
                    {
                        // This reset selects by id and does not read DMatrix, so it can run before
                        // Cripto is set to 0 there.
                        var query = (this.mParam.mSqlInfo.GS_FreeType == 0) ?
                            string.Format(@"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id ={0}", CriptoId) :
                        string.Format(@"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id ={0}", CriptoId);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();

                        // Cripto is cleared as well, so a later call with the same CriptoId finds
                        // no DMatrix row.
                        query = string.Format(@"update DMatrix set isDeleted=1, Cripto =0 {1} {2} where Cripto = {0}", CriptoId, BoxCaption, PallettCaption);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        // Without release, the DMatrix row keeps its Cripto and the sCripto row
                        // stays as it was.
                        var query = string.Format(@"update DMatrix set isDeleted=1  {1} {2} where Cripto = {0}", CriptoId, BoxCaption, PallettCaption);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }

                    if (this.mParam.mCommonParameters.isBoxEnable)
                    {
                        // Quantity drops by one and WeigthBox by the given weight, so with Weight
                        // 250 a box of 10 items and 2500 becomes 9 and 2250.
                        var query = string.Format(@"update sBoxes set Quantity = Quantity -1, WeigthBox = WeigthBox - {1} where id = {0}", BoxId, Weight);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }
                    return 1;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "DeleteItemByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Удаление коробки изделия из базы
        /// </summary>
        /// <param name="CriptoId">Код криптопотока</param>
        /// <param name="releaseCripto">Истина - Код криптопотока будет освобожден</param>
        /// <returns>Значения: 1 - всё хорошо, отрицательные значения - ошибка
        ///</returns>
        public int DeleteBoxByCryptoId(int CriptoId, bool releaseCripto)
        {
            // Removes a whole box, found through one of its items. The box must exist (-21), have
            // an id (-30), be closed (-31) and have isUsed set (-32). It is then marked unused,
            // its weight and one box are taken off the pallet with the same number in the order,
            // and its DMatrix rows are flagged deleted after their sCripto rows are optionally
            // reset. Returns 1 once the batch has run, whatever its result.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "DeleteBoxByCryptoId");
                        return -1;
                    }
                    int BoxId = 0;
                    int BoxIsClosed = 0;
                    int BoxIsPrinted = 0;
                    int OrderId = 0;
                    int Weight = 0;
                    int PallettNum = 0;

                    var query = string.Format(@"select id, isClosed, isUsed, WeigthBox, OrderId, PallettNum from sBoxes  where id = (select box from dMatrix where Cripto = {0})", CriptoId);
                    using (var reader = new NpgsqlCommand(query, sqConnection).ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            // No box row gives -21 before any change, as in DeleteItemByCryptoId.
                            return -21;
                        }
                        if (reader.Read())
                        {
                            BoxId = (int)reader.GetValue(0);
                            BoxIsClosed = (int)reader.GetValue(1);
                            BoxIsPrinted = (int)reader.GetValue(2);
                            Weight = (int)reader.GetValue(3);
                            OrderId = (int)reader.GetValue(4);
                            PallettNum = (int)reader.GetValue(5);
                        }
                        else return -21;
                    }

                    if (BoxId <= 0) return -30;
                    if (BoxIsClosed == 0) return -31;
                    if (BoxIsPrinted == 0) return -32;

                    query = string.Format(@"update sBoxes set isUsed = 0 where id = {0}", BoxId);
                    // The box is first marked unused outside the batch, and the batch repeats
                    // this, so the flag is cleared even if the batch is rolled back.
                    new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();

                    string BoxCaption = this.mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                    string boxIdCaption = this.mParam.mCommonParameters.isBoxEnable ? ", boxId = -boxId" : "";
                    string PallettCaption = this.mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                    string pallettIdCaption = this.mParam.mCommonParameters.isPallettEnable ? ", pallettId = -pallettId" : "";

                    var command_list = new List<string>();

                    if (releaseCripto)
                    {
                        command_list.Add(string.Format(@"update sBoxes set isUsed = 0 where id = {0}", BoxId));
                        // The pallet is matched by number and order on every line, and its Weight
                        // drops by the box weight read above.
                        command_list.Add(string.Format(@"update sPallett set Weight = Weight -{0}, BoxCount = BoxCount-1  where PallettNum = {1} and  OrderId = {2}", Weight, PallettNum, OrderId));
                        // Resets every sCripto row linked to the box through DMatrix. It must come
                        // before the DMatrix update in the list, because that update sets Cripto
                        // to 0 and negates box, after which these subqueries would find nothing.
                        command_list.Add((this.mParam.mSqlInfo.GS_FreeType == 0)
                            ? string.Format(@"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where box = (select box from DMatrix where Cripto={0}))", CriptoId) :
                        string.Format(@"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where box = (select box from DMatrix where Cripto={0}))", CriptoId));

                        command_list.Add(string.Format(@"update DMatrix set isDeleted=1, Cripto =0 {1} {2} where box = {0}", BoxId, BoxCaption, PallettCaption));

                        SQL_ExecMultiQueryTransaction(sqConnection, null, command_list,
                            IsolationLevel.ReadUncommitted,"DeleteBoxByCryptoId (1)");
                    }
                    else
                    {
                        command_list.Add(string.Format(@"update sBoxes set isUsed = 0 where id = {0}", BoxId));
                        command_list.Add(string.Format(@"update sPallett set Weight = Weight -{0}, BoxCount = BoxCount-1  where PallettNum = {1} and  OrderId = {2}", Weight, PallettNum, OrderId));
                        command_list.Add(string.Format(@"update DMatrix set isDeleted=1  {1} {2} where box = {0}", BoxId, BoxCaption, PallettCaption));
                        SQL_ExecMultiQueryTransaction(sqConnection, null, command_list,
                            IsolationLevel.ReadUncommitted, "DeleteBoxByCryptoId (2)");
                    }
                    return 1;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "DeleteBoxByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Удаление коробки по её коду
        /// </summary>
        /// <param name="BoxId">Код коробки</param>
        /// <param name="releaseCripto">Истина - Код криптопотока будет освобожден</param>
        /// <returns></returns>
        public int DeleteBoxById(int BoxId, bool releaseCripto)
        {
            // Fetches the box by id whether it is open or closed; null gives -30. The updates that
            // follow run one by one without a transaction.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "DeleteBoxByCryptoId");
                        return -1;
                    }
                    Common.BoxInfo_Class infoClass = GetBoxInfo(sqConnection, BoxId, false);
                    if (infoClass == null) return -30;

                    // Deletion by box id needs a printed box (else -31) that is in use (else -32).
                    if (infoClass.isPrinted == 0) return -31;
                    if (infoClass.isUsed == 0) return -32;
                    var query = string.Format(@"update sBoxes set isUsed = 0 where id = {0}", BoxId);
                    // Runs right after the checks and outside any transaction.
                    new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();

                    string boxCaption = this.mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                    string boxIdCaption = this.mParam.mCommonParameters.isBoxEnable ? ", boxId = -boxId" : "";
                    string palletCaption = this.mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                    if (releaseCripto)
                    {
                        // The sCripto reset reads DMatrix by box id, so it has to run before the
                        // DMatrix update that negates box and clears Cripto.
                        query = (this.mParam.mSqlInfo.GS_FreeType == 0)
                            ? string.Format(@"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where box = {0})", BoxId)
                            : string.Format(@"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where box = {0})", BoxId);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                        query = string.Format(@"update DMatrix set isDeleted=1, Cripto =0 {1} {2} where box = {0}", BoxId, boxCaption, palletCaption);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        query = string.Format(@"update DMatrix set isDeleted=1  {1} {2} where box = {0}", BoxId, boxCaption, palletCaption);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }
                    return 1;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "DeleteBoxByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Удаление коробки по её коду
        /// </summary>
        /// <param name="BoxID">Код коробки</param>
        /// <returns></returns>
        public int DeleteBoxById(int BoxID)
        {
            // Marks the box unused and flags its DMatrix rows deleted with no status checks,
            // leaving the sCripto rows and the box and pallet links as they are.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "DeleteBoxById");
                        return -1;
                    }
                    var query = string.Format(@"update sBoxes set isUsed = 0 where id = {0}", BoxID);
                    new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    query = string.Format(@"update DMatrix set  isDeleted=1 where box = {0}", BoxID);
                    new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    // Returns 1 without checking how many rows either update matched.
                    return 1;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "DeleteBoxById");
                return -1;
            }
        }

        /// <summary>
        /// Обновление параметров короба по переданным значениям
        /// </summary>
        /// <param name="BoxId">ID короба, если "0" - обновляем не сформированный короб</param>
        /// <param name="Weight">Вес улаенного изделия</param>
        /// <param name="Quantity">Количество уложенных изделий</param>
        /// <returns>-1 - вышинка, иначе - количество записей обновлённых</returns>
        public int UpdateBox(int BoxId, int Weight, int Quantity)
        {
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetInfoFromGS");
                        return -1;
                    }
                    // Adds to the stored values instead of overwriting them: Weight -300 gives
                    // 'WeigthBox-300' and Weight 250 gives 'WeigthBox+250'. Returns the affected
                    // row count, 0 when no box has that id, or -1 on failure.
                    string WeightCommand = (Weight >= 0) ? string.Format(@"WeigthBox+{0}", Weight) : string.Format(@"WeigthBox-{0}", -Weight);
                    string QuantityCommand = (Quantity >= 0) ? string.Format(@"Quantity+{0}", Quantity) : string.Format(@"Quantity-{0}", -Quantity);
                    var query = string.Format(@"update sBoxes set WeigthBox = {1}, Quantity = {2} where id = {0} ",
                        BoxId, WeightCommand, QuantityCommand);
                    using (var sqCommand = new NpgsqlCommand(query, sqConnection))
                        return sqCommand.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "UpdateBox");
                return -1;
            }
        }

        /// <summary>
        /// Обновление параметров короба по переданным значениям
        /// </summary>
        /// <param name="PallettId">ID короба, если "0" - обновляем не сформированный короб</param>
        /// <param name="Weight">Вес улаенного изделия</param>
        /// <param name="Quantity">Количество уложенных изделий</param>
        /// <returns>-1 - вышинка, иначе - количество записей обновлённых</returns>
        public int UpdatePallett(int PallettId, int Weight, int Quantity)
        {
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "GetInfoFromGS");
                        return -1;
                    }
                    // Applies the same relative update to a pallet's Weight and BoxCount, so
                    // Quantity 1 gives 'BoxCount+1'.
                    string WeightCommand = (Weight >= 0) ? string.Format(@"Weight+{0}", Weight) : string.Format(@"Weight-{0}", -Weight);
                    string QuantityCommand = (Quantity >= 0) ? string.Format(@"BoxCount+{0}", Quantity) : string.Format(@"BoxCount-{0}", -Quantity);
                    var query = string.Format(@"update sPallett set Weight = {1}, BoxCount = {2} where id = {0} ",
                        PallettId, WeightCommand, QuantityCommand);
                    using (var sqCommand = new NpgsqlCommand(query, sqConnection))
                        return sqCommand.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "UpdateBox");
                return -1;
            }
        }

        /// <summary>
        /// Удаление палеты по её коду
        /// </summary>
        /// <param name="PallettID">Код палеты</param>
        /// <param name="isReleaseCripto">Истина - Код криптопотока будет освобожден</param>
        /// <returns></returns>
        public int DeletePallettById(int PallettID, bool isReleaseCripto)
        {
            // Removes a pallet. It is marked unused, then its boxes are marked unused with their
            // pallettId negated, and its DMatrix rows are flagged deleted with negated links,
            // after their sCripto rows are optionally reset. The statements run one by one without
            // a transaction, and the result is 1 once all have run.
            try
            {
                using (NpgsqlConnection sqConnection = new NpgsqlConnection(this.sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(sqConnection.ConnectionString, "DeletePallettById");
                        return -1;
                    }
                    // No check comes before the updates, so an unknown id still returns 1 with
                    // nothing changed.
                    var query = string.Format(@"update sPallett set isUsed = 0 where id = {0}", PallettID);
                    new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();

                    string boxCaption = this.mParam.mCommonParameters.isBoxEnable ? ", box = -box" : "";
                    string boxIdCaption = this.mParam.mCommonParameters.isBoxEnable ? ", boxId = -boxId" : "";
                    string palletCaption = this.mParam.mCommonParameters.isPallettEnable ? ", pallett = -pallett" : "";
                    string pallettIdCaption = this.mParam.mCommonParameters.isPallettEnable ? ", pallettId = -pallettId" : "";

                    // With pallets disabled the caption is empty, and the boxes keep their
                    // pallettId while still being marked unused.
                    query = string.Format(@"update sBoxes set isUsed = 0 {1}  where PallettId = {0}",
                            PallettID, pallettIdCaption);
                    new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();

                    if (isReleaseCripto)
                    {
                        // Must run before the DMatrix update below, because its subquery reads
                        // DMatrix.Pallett and Cripto, which that update negates and clears.
                        query = (this.mParam.mSqlInfo.GS_FreeType == 0) ?
                          string.Format(@"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where Pallett = {0})", PallettID)
                              : string.Format(@"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where Pallett = {0})", PallettID);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();

                        query = string.Format(@"update DMatrix set isDeleted=1, Cripto =0 {1} {2} where Pallett = {0}", PallettID, boxCaption, palletCaption);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        query = string.Format(@"update DMatrix set isDeleted=1  {1} {2} where Pallett = {0}", PallettID, boxCaption, palletCaption);
                        new NpgsqlCommand(query, sqConnection).ExecuteNonQuery();
                    }
                    return 1;
                }
            }
            catch (System.Exception ex)
            {
                this.LogCatch(ex, "DeletePallettById");
                return -1;
            }
        }
    }
}
