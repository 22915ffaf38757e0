/*
 * Checks and upgrades the MySQL schema against a declared table list, deletes old rows, and reads
 * and writes production lines and orders. CreateOrTestDB takes each table from
 * SQL_Base_Class.GetSqlTableList. It creates missing tables, and for existing tables it compares
 * each column's type and nullability with information_schema. A mismatch goes to
 * MySqlMigrateColumnType, MySqlAddFieldSafely or MySqlApplyFieldConstraints, and the first two
 * finish by calling the third. The public line and order methods open their own connection, log
 * and return null or false if it is not open, and hand the open connection to a private helper.
 * ReadOrders reads sOrders inside a transaction, makes up to four attempts on MySQL errors, and
 * filters rows by line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data;
using MySql.Data.MySqlClient;
using Common;
using Avalonia.Controls;
using Avalonia.Threading;
using static Common.StaticClass;
using MySql.Data.MySqlClient.Replication;

namespace DB_SQL
{
    internal partial class DB_MySQL_Class
    {
        /// <summary>
        /// Brings an existing column to its declared default and NOT NULL rule, in a fixed order.
        /// When a default is given, NULL rows are backfilled first, then SET DEFAULT is applied.
        /// Only then is NOT NULL applied, so no NULL rows are left when the column is tightened.
        /// With no default, any NULL row aborts the change. Returns false at the first failing
        /// step. Earlier steps stay applied because each one runs in its own transaction.
        /// </summary>
        private bool MySqlApplyFieldConstraints(MySqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            // A null fDefault counts as "no default". The value is pasted into SQL as-is, so it
            // must already be a SQL literal, e.g. 0 or a quoted string.
            string defaultValue = field.fDefault ?? "";
            // Case-insensitive substring test: "not null" gives true, while "NULL", an empty
            // string or null give false.
            bool isNotNull = (field.fNull ?? "").ToUpper().Contains("NOT NULL");
            if (defaultValue != "")
            {
                if (isNotNull)
                {
                    // Backfill happens only when NOT NULL is also wanted. MySqlFillColumnByBatches
                    // gets the SET expression, the IS NULL filter, a batch size of 50000 and a log
                    // tag, so only rows that are still NULL are touched.
                    if (!MySqlFillColumnByBatches(sqConnection, table.tName, $"{field.fName} = {defaultValue}", $"{field.fName} IS NULL", 50000, $"MySqlApplyFieldConstraints.FillDefault {table.tName}.{field.fName}"))
                        return false;
                }
                // SET DEFAULT changes only the column default and leaves existing rows unchanged,
                // which is why the backfill above runs first.
                string sets = $"ALTER TABLE {table.tName} ALTER COLUMN {field.fName} SET DEFAULT {defaultValue}";
                if (!SQL_ExecTransaction(sqConnection, null, sets, IsolationLevel.ReadUncommitted, $"MySqlApplyFieldConstraints.SetDefault {table.tName}.{field.fName}"))
                    return false;
            }
            if (isNotNull)
            {
                // Without a default there is nothing to fill NULL rows with, so the method counts
                // them and refuses rather than issuing a MODIFY that would meet NULL data.
                if (defaultValue == "")
                {
                    string queryCount = $"SELECT count(*) FROM {table.tName} WHERE {field.fName} IS NULL";
                    long nullCount = 0;
                    using (MySqlCommand cmd = new MySqlCommand(queryCount, sqConnection))
                    {
                        object res = cmd.ExecuteScalar();
                        // A null or DBNull scalar leaves the count at 0, which lets the NOT NULL
                        // step go ahead.
                        if (res != null && res != DBNull.Value)
                            nullCount = Convert.ToInt64(res);
                    }
                    if (nullCount > 0)
                    {
                        LogCatch($"Cannot set NOT NULL for {table.tName}.{field.fName}: {nullCount} NULL rows found");
                        return false;
                    }
                }
                // MODIFY COLUMN redefines the whole column, so the type and the default are
                // written out again, or the default would be lost. Example: fType INT and default
                // 0 give "ALTER TABLE t MODIFY COLUMN f INT NOT NULL DEFAULT 0".
                string sets = $"ALTER TABLE {table.tName} MODIFY COLUMN {field.fName} {field.fType} NOT NULL{(defaultValue != "" ? " DEFAULT " + defaultValue : "")}";
                if (!SQL_ExecTransaction(sqConnection, null, sets, IsolationLevel.ReadUncommitted, $"MySqlApplyFieldConstraints.SetNotNull {table.tName}.{field.fName}"))
                    return false;
            }
            // Also returns true when neither a default nor NOT NULL is asked for; in that case no
            // statement runs.
            return true;
        }

        /// <summary>
        /// Changes a column's type through a temporary column. The steps are: add the temp column
        /// with the new type, copy CAST values into it, drop the old column, rename the temp column
        /// to the old name, then reapply default and NOT NULL. The order matters because the old
        /// data must be copied before the drop. Each step is its own transaction, and the method
        /// stops with false at the first failure. ADD without a position puts the renamed column at
        /// the end of the table.
        /// </summary>
        private bool MySqlMigrateColumnType(MySqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            // The temp name is the lowercased field name plus a suffix, e.g. field Weight becomes
            // weight_tmp_mg.
            string tmpField = $"{field.fName.ToLower()}_tmp_mg";
            string qAdd = $"ALTER TABLE {table.tName} ADD {tmpField} {field.fType}";
            if (!SQL_ExecTransaction(sqConnection, null, qAdd, IsolationLevel.ReadUncommitted, $"MySqlMigrateColumnType.AddTmp {table.tName}.{field.fName}"))
                return false;
            // The filter copies only non-NULL source values into temp cells that are still empty.
            // Rows whose source is NULL stay NULL and are left for MySqlApplyFieldConstraints to
            // handle.
            if (!MySqlFillColumnByBatches(sqConnection, table.tName, $"{tmpField} = CAST({field.fName} AS {field.fType})", $"{field.fName} IS NOT NULL AND {tmpField} IS NULL", 50000, $"MySqlMigrateColumnType.FillTmp {table.tName}.{field.fName}"))
                return false;
            string qDrop = $"ALTER TABLE {table.tName} DROP COLUMN {field.fName}";
            if (!SQL_ExecTransaction(sqConnection, null, qDrop, IsolationLevel.ReadUncommitted, $"MySqlMigrateColumnType.DropOld {table.tName}.{field.fName}"))
                return false;
            string qRename = $"ALTER TABLE {table.tName} RENAME COLUMN {tmpField} TO {field.fName}";
            if (!SQL_ExecTransaction(sqConnection, null, qRename, IsolationLevel.ReadUncommitted, $"MySqlMigrateColumnType.RenameTmp {table.tName}.{field.fName}"))
                return false;
            return MySqlApplyFieldConstraints(sqConnection, table, field);
        }

        /// <summary>
        /// Adds a missing column with its type only, so the ADD works on a table that already has
        /// rows. Default and NOT NULL are applied afterwards by MySqlApplyFieldConstraints, which
        /// backfills before tightening.
        /// </summary>
        private bool MySqlAddFieldSafely(MySqlConnection sqConnection, SQL_TableClass table, SQL_FieldClass field)
        {
            string qAdd = $"ALTER TABLE {table.tName} ADD {field.fName} {field.fType}";
            if (!SQL_ExecTransaction(sqConnection, null, qAdd, IsolationLevel.ReadUncommitted, $"MySqlAddFieldSafely.Add {table.tName}.{field.fName}"))
                return false;
            return MySqlApplyFieldConstraints(sqConnection, table, field);
        }

        /// <summary>
        /// Создание или проверка базы данных
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <returns></returns>
        public bool CreateOrTestDB(MySqlConnection sqConnection, out bool isUpdate)
        {
            // isUpdate reports whether the schema pass did work. It is set in the branches below
            // and also at the end of every table's pass.
            isUpdate = false;
            string query;
            MySqlCommand cmd;
            bool b;
            try
            {
                // Walks the declared MySQL tables in list order. A false return stops the walk,
                // and tables already handled keep their changes.
                foreach (SQL_TableClass table in SQL_Base_Class.GetSqlTableList(SqlTypes.MySQL))
                {
                    // Table names are compared in lowercase, so the declared name's case does not
                    // matter for the existence test.
                    query = $"select * from information_schema.tables where table_name = '{table.tName.ToLower()}'";
                    cmd = new MySqlCommand(query, sqConnection);
                    bool hasRows = false;
                    // Only the presence of a row is checked. The reader is disposed before the
                    // next command runs because a MySQL connection allows one open reader at a
                    // time.
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    { if (reader.HasRows) hasRows = true;}

                    if (!hasRows)
                    {
                        isUpdate = true;
                        // A new table starts with only its identity column, a BIGINT
                        // auto-increment primary key, and the declared fields are then added one
                        // ALTER at a time.
                        query = $"CREATE TABLE {table.tName}({table.tIdentity} BIGINT PRIMARY KEY AUTO_INCREMENT NOT NULL)";
                        b = MySQL_Exec(cmd, query);
                        if (!b) return false;
                        foreach (SQL_FieldClass field in table.listFields)
                            b = MySQL_Exec(cmd, $"ALTER TABLE {table.tName} ADD {field.fName} {field.fType} {field.fNull}  {(field.fDefault == "" ? "" : "default " + field.fDefault)}");
                        foreach (string s in table.listFieldInitQuery)
                            b = MySQL_Exec(cmd, s);
                    }
                    else
                    {
                        foreach (SQL_FieldClass field in table.listFields)
                        {
                            // Reads the stored type, character length and nullability of one
                            // column. No row means the column does not exist yet.
                            query = $"SELECT data_type,character_maximum_length,is_nullable FROM information_schema.columns WHERE    table_name = '{table.tName.ToLower()}'  and column_name = '{field.fName.ToLower()}'";
                            cmd = new MySqlCommand(query, sqConnection);
                            bool hasRow = false;
                            string dbTypeDef = "";
                            int dbLength = 0;
                            bool dbIsNullable = true;
                            using (MySqlDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows && reader.Read())
                                {
                                    // Both the stored and the declared type pass through
                                    // NormalizeMySqlTypeName so that they are compared in the same
                                    // form.
                                    dbTypeDef = NormalizeMySqlTypeName((string)reader.GetValue(0));
                                    // Only VARCHAR gets its length appended. For example, a stored
                                    // varchar of length 100 becomes "VARCHAR(100)", and the
                                    // declared type must normalize to the same text to match.
                                    if (dbTypeDef == "VARCHAR")
                                    {
                                        dbLength = GetValueInt(reader, 1);
                                        dbTypeDef = $"{dbTypeDef.ToUpper()}({dbLength})";
                                    }
                                    // information_schema reports is_nullable as YES or NO.
                                    // Anything other than YES is treated as NOT NULL.
                                    dbIsNullable = $"{reader.GetValue(2)}".ToUpper() == "YES";
                                    hasRow = true;
                                }

                            }
                            if (hasRow)
                            {
                                string requiredType = NormalizeMySqlTypeName(field.fType);
                                // A type mismatch triggers the full migration, which also
                                // reapplies the constraints. That is why the nullability check
                                // below is skipped with continue.
                                if( requiredType != dbTypeDef )
                                {
                                    LogCatch($"Несовпадение типов: Таблица {table.tName} Поля '{requiredType}' '{dbTypeDef}'");
                                    isUpdate = true;
                                    b = MySqlMigrateColumnType(sqConnection, table, field);
                                    if (!b) return false;
                                    continue;
                                }

                                bool reqNotNull = (field.fNull ?? "").ToUpper().Contains("NOT NULL");
                                bool dbNotNull = !dbIsNullable;
                                // Nothing to do when the stored nullability already matches the
                                // declared one.
                                if (reqNotNull == dbNotNull) continue;

                                isUpdate = true;
                                // Tightening goes through MySqlApplyFieldConstraints, which
                                // backfills the default or refuses when NULL rows exist and there
                                // is no default. Loosening is a single MODIFY to NULL that keeps
                                // any declared default.
                                if (reqNotNull)
                                    b = MySqlApplyFieldConstraints(sqConnection, table, field);
                                else
                                {
                                    string upd = $"ALTER TABLE {table.tName} MODIFY COLUMN {field.fName} {field.fType} NULL{(string.IsNullOrEmpty(field.fDefault) ? "" : " DEFAULT " + field.fDefault)}";
                                    b = SQL_ExecTransaction(sqConnection, null, upd, IsolationLevel.ReadUncommitted, $"CreateOrTestDB.DropNotNull {table.tName}.{field.fName}");
                                }
                                if (!b) return false;
                            }
                            else
                            {
                                // The column is absent, so it is added and then constrained.
                                isUpdate = true;
                                b = MySqlAddFieldSafely(sqConnection, table, field);
                                if (!b) return false;
                            }
                        }
                    }
                    // Each table's init queries run after every check, existing tables included. A
                    // table created above therefore gets them both there and here. Their results
                    // are not checked.
                    foreach (string s in table.listFieldInitQuery)
                        b = MySQL_Exec(cmd, s);
                    // Set after every table whether or not anything changed above, so isUpdate
                    // comes back true as soon as one table has been processed.
                    isUpdate = true;

                }

            }
            catch (Exception ex)
            {
                // Any exception ends the whole pass with false. Changes already made to earlier
                // tables and columns stay in place.
                LogCatch(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes rows older than Days days from seven tables, each judged by its own date column.
        /// For example, Days = 30 removes rows dated before the current time minus 30 days. Each
        /// DELETE runs on its own with no shared transaction. MySQL_Exec results are ignored, so
        /// the method always returns true.
        /// </summary>
        public bool ClearDatabase(MySqlConnection sqConnection, int Days)
        {
            string query = $"DELETE FROM DMatrix WHERE CodeDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            MySqlCommand cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            query = $"DELETE FROM sOrders WHERE CreateDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            query = $"DELETE FROM sBoxes WHERE CreateDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            query = $"DELETE FROM sPallett WHERE CreateDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            query = $"DELETE FROM sBoxCodes WHERE CreateDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            query = $"DELETE FROM sReject WHERE RejectDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            query = $"DELETE FROM sCripto WHERE CodeDate < CURRENT_TIMESTAMP - INTERVAL {Days} DAY;";
            cmd = new MySqlCommand(query, sqConnection);
            MySQL_Exec(cmd, query);

            return true;
        }

        /// <summary>
        /// Получить информацию по линии
        /// </summary>
        /// <param name="LineID"></param>
        /// <returns></returns>
        public LineInfo_Class? GetLineInfo(int LineID)
        {
            // Opens its own connection. Wait(CONNECTION_TIMEOUT) only waits that many
            // milliseconds, so the State check decides whether the open succeeded. A faulted open
            // throws and lands in the catch, which returns null.
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))  // Подключение к локальной БД
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection));
                        return null;
                    }
                    return GetLineInfo(sqConnection, LineID);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex);
                return null;
            }
        }


        /// <summary>
        /// Reads the first sLines row for LineID and maps columns by upper-cased name. Columns not
        /// listed are ignored. A conversion error on one field is logged and leaves that property
        /// at its default. When no row exists, a row is inserted and a fresh LineInfo_Class for the
        /// line is returned. Returns null only if that insert reports no row.
        /// </summary>
        private LineInfo_Class? GetLineInfo(MySqlConnection sqConnection, int LineID)
        {
            LineInfo_Class details = new LineInfo_Class();

            // The using covers only the following if statement, so the reader is closed before
            // CreateLineInfo issues its INSERT on the same connection.
            using (MySqlDataReader reader = new MySqlCommand($"SELECT * FROM sLines where LineID = {LineID}", sqConnection).ExecuteReader())
                if (reader.HasRows)
                {
                    // Содержимое строки результата 
                    int count = reader.FieldCount;
                    // Чтение одной строки результата 
                    if (reader.Read())
                    {
                        // Получение всех элементов строки результата 
                        for (int i = 0; i < count; i++)
                        {
                            string fieldType = reader.GetDataTypeName(i).ToUpper();
                            object value = reader.GetValue(i);
                            string fieldName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldName)
                                {
                                    case "ID":
                                        details.ID = GetValueLong(value, fieldType); break;
                                    case "LINEID":
                                        details.LineID = GetValueInt(value, fieldType); break;
                                    case "INWORK":
                                        details.inWork = GetValueInt(value, fieldType); break;
                                    case "LINESTATUS":
                                        details.LineStatus = GetValueString(value, fieldType); break;
                                    case "CURRENTORDERID":
                                        details.CurrentOrderId = GetValueLong(value, fieldType); break;
                                    case "CURRENTSTAFFID":
                                        details.CurrentStaffId = GetValueLong(value, fieldType); break;
                                    case "CURRENTWEIGHT":
                                        details.CurrentWeight = GetValueInt(value, fieldType); break;
                                    case "LINEINFO":
                                        details.LineInfo = GetValueString(value, fieldType); break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogCatch(ex, "GetLineInfo: field = " + fieldName);
                            }
                        }
                        return details;
                    }
                }
            // Reached when the query returned no row. The new line row is created on first access.
            if (CreateLineInfo(sqConnection, LineID))
                return new LineInfo_Class(LineID);

            return null;
        }

        /// <summary>
        /// Обновить информацию по линии
        /// </summary>
        /// <param name="LineId"></param>
        /// <param name="Status"></param>
        /// <param name="currentOrderId"></param>
        /// <param name="currentStaffId"></param>
        /// <returns></returns>
        public bool SetLineInfo(int LineID, LineStatus status, long currentOrderId = 0, long currentStaffId = 0, int currentItemsCnt = 0, int currentBoxCnt = 0, int currentPallettCnt = 0)
        {
            // Opens its own connection the same way as GetLineInfo and returns false if it is not
            // open or on any exception. Otherwise it returns the result of UpdateLine.
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))  // Подключение к локальной БД
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection));
                        return false;
                    }
                    return UpdateLine(sqConnection, LineID, status, currentOrderId, currentStaffId, currentItemsCnt, currentBoxCnt, currentPallettCnt);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex);
                return false;
            }
        }


        /// <summary>
        /// Обновить информацию по линии
        /// </summary>
        /// <param name="LineId"></param>
        /// <param name="Status"></param>
        /// <param name="currentOrderId"></param>
        /// <param name="currentStaffId"></param>
        /// <returns></returns>
        private bool UpdateLine(MySqlConnection sqConnection, int LineId, LineStatus status, long currentOrderId, long currentStaffId, int currentItemsCnt, int currentBoxCnt, int currentPallettCnt)
        {
            // Maps the status to the stored text and inWork flag: InWork gives 1 and Stopped gives
            // 0. Any other status returns false before touching the database.
            string strStatus;
            int inWork;

            switch (status)
            {
                case LineStatus.InWork:
                    strStatus = "В работе";
                    inWork = 1;
                    break;
                case LineStatus.Stopped:
                    strStatus = "Остановлено";
                    inWork = 0;
                    break;
                default:
                    return false;
            }

            // Also resets CurrentBoxID and CurrentPallettID to 0 on every call. Returns true only
            // when the server reports at least one row for the UPDATE, so a LineID with no sLines
            // row gives false.
            using (MySqlCommand cmd = new MySqlCommand($"update sLines set LineStatus = '{strStatus}', inWork = {inWork}, CurrentOrderID = {currentOrderId}, CurrentStaffID = {currentStaffId}, CurrentItemsCnt = {currentItemsCnt}, CurrentBoxCnt = {currentBoxCnt}, CurrentPallettCnt = {currentPallettCnt}, CurrentBoxID = 0, CurrentPallettID = 0 where Lineid = {LineId}", sqConnection))
                return cmd.ExecuteNonQuery() > 0 ? true : false;
        }

        /// <summary>
        /// Создать линию
        /// </summary>
        /// <param name="sqConnection"></param>
        /// <param name="LineID"></param>
        /// <returns></returns>
        public bool CreateLineInfo(MySqlConnection sqConnection, int LineID)
        {
            // Inserts a row carrying only LineID, so every other column takes its table default.
            // Returns true when the server reports an inserted row.
            LineInfo_Class details = new LineInfo_Class();

            return new MySqlCommand($"Insert into sLines (LineID) values ( {LineID})", sqConnection).ExecuteNonQuery() > 0 ? true : false;
        }

        /// <summary>
        /// Получить заказы и продукцию
        /// </summary>
        /// <param name="LineID"></param>
        /// <param name="OrderId"></param>
        /// <param name="ignoreOrders"></param>
        /// <returns></returns>
        public List<ProductionOrderInfo>? GetProductsWithOrders(int LineID, long OrderId, bool ignoreOrders)
        {
            // Pairs orders with their products. With ignoreOrders, only the first product is
            // returned, paired with an empty OrderClass. Otherwise the orders are read for the
            // line. Each order is matched to the product whose ID equals its ProductionId, and
            // orders with no match are dropped. Returns null when the connection cannot be opened,
            // on an exception, or when a requested OrderId does not yield exactly one order and
            // one product.
            try
            {
                List<ProductionOrderInfo> listProdOrders = new List<ProductionOrderInfo>();

                MySqlConnection? sqConnection = null;
                string connectError = "";
                if (!TryOpenConnectionWithRetry(sql_connection_string, "GetProductsWithOrders", out sqConnection, out connectError) || sqConnection == null)
                    return null;
                using (sqConnection)
                {
                    if (ignoreOrders)
                    {
                        List<ProductionClass> lp = ReadProduction(sqConnection, 0);
                        if (lp.Count > 0)
                        {
                            ProductionOrderInfo v = new ProductionOrderInfo();
                            v.order = new OrderClass();
                            v.production = lp[0];
                            listProdOrders.Add(v);
                        }
                    }
                    else
                    {
                        // OrderId 0 or less reads every open, in-use order for the line. A
                        // positive OrderId must match exactly one order, or null is returned.
                        List<OrderClass> lo = ReadOrders(sqConnection, OrderId, LineID, false);
                        if (OrderId > 0 && lo.Count != 1)
                        {
                            return null;
                        }

                        // The ternary only touches lo[0] when OrderId > 0, and by then lo has
                        // exactly one entry, so an empty order list never causes an index error.
                        List<ProductionClass> lp = ReadProduction(sqConnection, OrderId > 0 ? lo[0].ProductionId : 0);
                        if (OrderId > 0 && lp.Count != 1)
                        {
                            return null;
                        }

                        foreach (OrderClass o in lo)
                        {
                            if (lp.Count > 0)
                            {
                                ProductionOrderInfo v = new ProductionOrderInfo();
                                v.order = o;
                                foreach (ProductionClass p in lp)
                                {
                                    // If several products shared one ID, the last one in the list
                                    // would win.
                                    if (v.order.ProductionId == p.ID)
                                        v.production = p;
                                }
                                if (v.production != null)
                                    listProdOrders.Add(v);
                            }
                        }
                    }
                }
                return listProdOrders;
            }
            catch (Exception ex)
            {
                LogCatch(ex);
                return null;
            }
        }

        /// <summary>
        /// Получить список продукции
        /// </summary>
        /// <returns></returns>
        public List<ProductionClass>? GetListProducts()
        {
            // Returns the list ReadProduction gives for 0, or null when the connection cannot be
            // opened or an exception is raised.
            try
            {
                List<ProductionClass> listProd = new List<ProductionClass>();

                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))  // Подключение к локальной БД
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetProductsWithOrders");
                        return null;
                    }
                    listProd = ReadProduction(sqConnection, 0);
                }
                return listProd;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetProductsWithOrders");
                return null;
            }
        }

        /// <summary>
        /// Обновление заказа
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="LineId"></param>
        /// <param name="isWork"></param>
        /// <param name="isClosed"></param>
        /// <returns></returns>
        public bool UpdateOrder(long OrderId, int LineId, bool isWork, bool isClosed)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))  // Подключение к локальной БД
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection));
                        return false;
                    }
                    // The closing clause ends with a comma because it is placed in front of the
                    // inWork assignment. Within the CASE, only the chosen id gets isClosed = 1,
                    // and other rows keep their value.
                    string qClosed = isClosed ? $"isClosed = CASE WHEN id = {OrderId} THEN 1 ELSE isClosed END ," : "";
                    int rows;
                    string query = isWork
                        ? $"UPDATE sOrders SET {qClosed} inWork = CASE WHEN id = {OrderId} THEN 1 ELSE 0 END WHERE lineId = {LineId}"
                        : $"update sOrders set {qClosed} inWork = 0 where lineid={LineId} and id = {OrderId}";
                    // The affected row count returned in rows is not used; success comes only from
                    // SQL_ExecTransaction.
                    return SQL_ExecTransaction(sqConnection, null, query, IsolationLevel.ReadUncommitted, $"UpdateOrder", out rows);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex);
                return false;
            }
        }

        /// <summary>
        /// Получить список заказов
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="LineId"></param>
        /// <param name="isAll"></param>
        /// <returns></returns>
        public OrderClass? ReadOrder(long OrderId, int LineId, bool isAll)
        {
            // Returns the order only when ReadOrders finds exactly one. No match or several
            // matches give null.
            try
            {
                MySqlConnection? sqConnection = null;
                string connectError = "";
                if (!TryOpenConnectionWithRetry(sql_connection_string, "ReadOrder", out sqConnection, out connectError) || sqConnection == null)
                    return null;
                using (sqConnection)
                {
                    if (sqConnection.State == ConnectionState.Open)
                    {
                        List<OrderClass> lo = ReadOrders(sqConnection, OrderId, LineId, isAll);
                        if (lo != null && lo.Count == 1)
                            return lo[0];
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex);
                return null;
            }
            // Reached when the connection from TryOpenConnectionWithRetry is not in the Open
            // state.
            return null;
        }

        /// <summary>
        /// Builds the query from LineId, isAll and OrderId, runs it in a transaction, maps each row
        /// to an OrderClass, and filters by line when LineId is 0 or more. On MySQL errors it rolls
        /// back and retries, four attempts in all. It returns an empty list when every attempt
        /// fails or on any other exception, which looks the same as finding no orders.
        /// </summary>
        private List<OrderClass> ReadOrders(MySqlConnection sqConnection, long OrderId, int LineId, bool isAll)
        {
            string query;
            if (LineId >= 0)
            {
                if (isAll)
                {
                    query = OrderId <= 0 ?
                        $"SELECT * FROM sOrders where  isUse=1 and  (LineId={LineId} or LineId=0)  order by inWork desc, CreateDate desc" :
                        $"SELECT * FROM sOrders where  isUse=1 and ID = {OrderId} and  (LineId={LineId} or LineId=0)";
                }
                else
                {
                    query = OrderId <= 0 ?
                        $"SELECT * FROM sOrders where isClosed=0 and isUse=1 and  (LineId={LineId} or LineId=0)  order by inWork desc, CreateDate desc" :
                        $"SELECT * FROM sOrders where isClosed=0 and isUse=1 and ID = {OrderId} and (LineId={LineId} or LineId=0)";
                }
            }
            else
            {
                query = $"SELECT * FROM sOrders where ID = {OrderId}";
            }

            // Line queries read uncommitted data, while the single-order lookup by ID uses read
            // committed.
            MySqlTransaction transaction = sqConnection.BeginTransaction(LineId >= 0
                ? IsolationLevel.ReadUncommitted
                : IsolationLevel.ReadCommitted, "");

            int attempt = 0;
            // attempt runs from 0 to 3, which allows four tries. Each MySqlException rolls back,
            // and a new transaction is opened only while attempt is below 3.
            while (attempt <= 3)
            {
                try
                {
                    List<OrderClass> listOrders = new List<OrderClass>();


                    using (MySqlCommand cmd = new MySqlCommand(query, sqConnection, transaction))
                    {
                        // Each query try is limited to 5 seconds.
                        cmd.CommandTimeout = 5;
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            int count = reader.FieldCount;

                            while (reader.Read())
                            {
                                OrderClass order = new OrderClass();

                                for (int i = 0; i < count; i++)
                                {
                                    string fieldType = reader.GetDataTypeName(i).ToUpper();
                                    object value = reader.GetValue(i);
                                    string fieldName = reader.GetName(i).ToUpper();
                                    try
                                    {
                                        switch (fieldName)
                                        {
                                            case "ID":
                                                order.ID = GetValueLong(value, fieldType); break;
                                            case "ORDERNUM":
                                                order.OrderNum = GetValueInt(value, fieldType); break;
                                            case "UNIQUEID":
                                                order.UniqueId = GetValueGuid(value, fieldType); break;
                                            case "ISUSE":
                                                order.isUse = GetValueInt(value, fieldType); break;
                                            case "ORDERNAME":
                                                order.OrderName = GetValueString(value, fieldType); break;
                                            case "PRODUCTION":
                                                order.ProductionId = GetValueInt(value, fieldType); break;
                                            case "WEIGTHTOTAL":
                                                order.WeightTotal = GetValueInt(value, fieldType); break;
                                            case "WEIGTHCURRENT":
                                                order.WeightCurrent = GetValueInt(value, fieldType); break;
                                            case "WEIGTHBOX":
                                                order.WeightBox = GetValueInt(value, fieldType); break;
                                            case "INWORK":
                                                order.inWork = GetValueInt(value, fieldType); break;
                                            case "ISPRINT":
                                                order.isPrint = GetValueInt(value, fieldType); break;
                                            case "ISCLOSED":
                                                order.isClosed = GetValueInt(value, fieldType); break;
                                            case "ISUSESCALE":
                                                order.isUseScale = GetValueInt(value, fieldType); break;
                                            case "ISUSEPRINTERLOCAL":
                                                order.isUsePrinterLocal = GetValueInt(value, fieldType); break;
                                            case "ISUSECAMERA":
                                                order.isUseCamera = GetValueInt(value, fieldType); break;
                                            case "ITEMSINBOX":
                                                order.ItemsInBox = GetValueInt(value, fieldType); break;
                                            case "ITEMSCOUNT":
                                                order.ItemsCount = GetValueInt(value, fieldType); break;
                                            case "BOXCOUNT":
                                                order.BoxCount = GetValueInt(value, fieldType); break;
                                            case "BOXTOTAL":
                                                order.BoxTotal = GetValueInt(value, fieldType); break;
                                            case "ITEMSINPALLETT":
                                                order.ItemsInPallett = GetValueInt(value, fieldType); break;
                                            case "BOXINPALLETT":
                                                order.BoxInPallett = GetValueInt(value, fieldType); break;
                                            case "LINEID":
                                                order.LineID = GetValueInt(value, fieldType); break;
                                            case "LISTLINES":
                                                order.ListLines = GetValueString(value, fieldType); break;
                                            case "ORDERDATE":
                                                // ORDERDATE is cast directly, so a NULL value throws
                                                // inside the per-field try. That is logged and
                                                // leaves both date properties at their defaults.
                                                // OrderDate holds day.month.year with dots.
                                                order.OrderDateDT = (DateTime)value;
                                                order.OrderDate = order.OrderDateDT.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                                break;
                                            case "ISUSEORDERDATE":
                                                order.isUseOrderDate = GetValueInt(value, fieldType); break;
                                            case "CUSTOMER":
                                                order.Customer = GetValueString(value, fieldType); break;
                                            case "SERIAL":
                                                order.Serial = GetValueString(value, fieldType); break;
                                            case "FIELD1":
                                                order.OrderFld1 = GetValueString(value, fieldType); break;
                                            case "FIELD2":
                                                order.OrderFld2 = GetValueString(value, fieldType); break;
                                            case "FIELD3":
                                                order.OrderFld3 = GetValueString(value, fieldType); break;
                                            case "FIELD4":
                                                order.OrderFld4 = GetValueString(value, fieldType); break;
                                            case "FIELD5":
                                                order.OrderFld5 = GetValueString(value, fieldType); break;
                                            case "FIELD6":
                                                order.OrderFld6 = GetValueString(value, fieldType); break;
                                            case "FIELD7":
                                                order.OrderFld7 = GetValueString(value, fieldType); break;
                                            case "FIELD8":
                                                order.OrderFld8 = GetValueString(value, fieldType); break;
                                            case "FIELD9":
                                                order.OrderFld9 = GetValueString(value, fieldType); break;
                                            case "FIELD10":
                                                order.OrderFld10 = GetValueString(value, fieldType); break;
                                            case "BATCH":
                                                order.Batch = GetValueString(value, fieldType); break;
                                            case "CUSTOMEAN13":
                                                order.CustomEAN13 = GetValueString(value, fieldType); break;
                                            case "CUSTOMEAN128":
                                                order.CustomEAN128 = GetValueString(value, fieldType); break;
                                            case "CUSTOMITF14":
                                                order.CustomITF14 = GetValueString(value, fieldType); break;
                                            case "WEIGHTPALLETT":
                                                order.WeightPallett = GetValueInt(value, fieldType); break;
                                            case "PALLETTCOUNT":
                                                order.PallettCount = GetValueInt(value, fieldType); break;
                                            case "ITEMSPALLETTCOUNT":
                                                order.ItemsPallettCount = GetValueInt(value, fieldType); break;
                                            case "BOXPALLETTCOUNT":
                                                order.BoxPallettCount = GetValueInt(value, fieldType); break;
                                            case "STORLIFE":
                                                order.StorLife = GetValueInt(value, fieldType); break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogCatch(ex, "ReadOrders: field = " + fieldName);
                                    }
                                }

                                if (LineId >= 0)
                                {
                                    List<int> listLineId = [];
                                    if (order.LineID == 0 && order.ListLines != "")
                                    {
                                        foreach (String sLine in order.ListLines.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
                                            if (int.TryParse(sLine, out int t))
                                                listLineId.Add(t);
                                    }
                                    else if (order.LineID != 0)
                                        listLineId.Add(order.LineID);
                                    else listLineId.Add(LineId);
                                    foreach (int i in listLineId)
                                        if (LineId == i)
                                        {
                                            listOrders.Add(order);
                                            break;
                                        }
                                }
                                else
                                    listOrders.Add(order);
                            }
                        }

                    }
                    // Commits the read-only transaction before returning, so the next attempt or
                    // caller does not find an open transaction on the connection.
                    transaction.Commit();
                    return listOrders;

                }
                catch (MySqlException sqlEx)
                {
                    LogCatch(sqlEx, "ReadOrders");
                    transaction.Rollback();
                    if (attempt < 3)
                        transaction = sqConnection.BeginTransaction(LineId >= 0
                            ? IsolationLevel.ReadUncommitted
                            : IsolationLevel.ReadCommitted, "");

                }
                catch (Exception ex)
                {
                    LogCatch(ex, "ReadOrders");
                    // Setting attempt to 4 ends the loop after the increment below, so only MySQL
                    // errors are retried.
                    attempt = 4; // Any other error -> exit
                }
                attempt++;
            }

            return new List<OrderClass>();
        }
    }
}
