/*
 * Keeps MySQL item, box and pallett rows in step when an item is swapped into a box, added to a
 * box, or a whole pallett is removed. It also syncs the sStaff table for the current line and
 * exports an order's rows that still have isupload = 0 to CSV or JSON files. Each public method
 * opens its own connection from sql_connection_string, waits up to CONNECTION_TIMEOUT, logs
 * through LogCatch and signals failure by returning -1, null or false rather than throwing. The
 * item and pallett methods collect UPDATE statements in a list and hand the whole list to
 * SQL_ExecMultiQueryTransaction in one call. Staff saving reads the stored list, deletes rows the
 * caller dropped, then updates or inserts the rest one column at a time, while the CSV export
 * passes each table's written ids to UpdateProcessedRecords.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

using MySql.Data.MySqlClient;

using static Common.Common_Class;

namespace DB_SQL
{
    internal partial class DB_MySQL_Class
    {
        /// <summary>
        /// Puts resultNew into the box and pallett it carries and marks resultToDelete as deleted.
        /// If the old item had a crypto row, that row is released. The weight deltas are applied to
        /// the box and pallett that the old item belonged to. Returns 1 when the batch succeeds,
        /// and -1 for bad ids, a failed connection, a failed batch or an exception.
        /// </summary>
        public Int32 ReplaceItemInBox(Common.Results resultToDelete, Common.Results resultNew, Int32 boxWeightDelta, Int32 pallettWeightDelta)
        {
            try
            {
                // Both UPDATEs select their row by id, so an id of 0 or below returns -1 before
                // any connection is opened.
                if (resultToDelete.ID <= 0 || resultNew.ID <= 0) return -1;

                using (MySqlConnection sqConnection = new MySqlConnection(this.sql_connection_string))
                {
                    // подключаемся к исходной БД
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    // Task.Wait with a timeout returns once the time is up even if opening has not
                    // finished, so this state check is what decides whether the connection is
                    // usable.
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "ReplaceItemInBox");
                        return -1;
                    }

                    // готовим таблицу запросов
                    List<string> multiQuery = new List<string>();

                    // устанавливаем НОВЫЙ код в коробке в DMatrix
                    string sql = string.Format("update DMatrix set Box = {1}, BoxNum = {5}, Pallett = {2},PallettNum = {6}, Cripto = {3}, isDeleted = 0 where id = {0}"
                        , resultNew.ID, resultNew.BoxID, resultNew.PallettID, resultNew.CriptoId, 0, resultNew.BoxNum, resultNew.PallettNum);
                    // The new item takes Box, BoxNum, Pallett, PallettNum and Cripto from
                    // resultNew, and isDeleted is cleared even if the row was marked deleted
                    // before.
                    multiQuery.Add(sql);

                    // удаляем СТАРЫЙ код из коробки в DMatrix
                    sql = string.Format("update DMatrix set Box = {1}, BoxNum = {5}, Pallett = {2},PallettNum = {6}, Cripto = 0, isDeleted = 1 where id = {0}"
                        , resultToDelete.ID, resultToDelete.BoxID, resultToDelete.PallettID, resultToDelete.CriptoId, 1, resultToDelete.BoxNum, resultToDelete.PallettNum);
                    // The old item keeps its Box, BoxNum, Pallett and PallettNum values, but
                    // Cripto is set to 0 and isDeleted to 1.
                    multiQuery.Add(sql);

                    // удаляем старый код/криптопроверку из sCripto
                    if (resultToDelete.CriptoId > 0)
                    {
                        // The id is read from resultToDelete before its DMatrix row is zeroed. The
                        // statements are only queued at this point, so the order inside the list
                        // is what counts.
                        long criptoId = resultToDelete.CriptoId;
                        // GS_FreeType selects how the crypto row is released. A value of 0 marks
                        // it used and disabled, and any other value makes it unused and enabled
                        // again. isCheck is reset to 0 in both cases.
                        if (mParam.mSqlInfo.GS_FreeType == 0)
                            sql = string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id = {0}", criptoId);
                        else
                            sql = string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id = {0}", criptoId);
                        multiQuery.Add(sql);
                    }

                    // удаляем вес старого кода
                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        // BoxNum can be stored negative, since DeletePallett negates it with -abs.
                        // The absolute value is therefore used to find the sBoxes row, so BoxNum
                        // -7 matches BoxNum 7.
                        int BoxID = (resultToDelete.BoxNum >= 0) ? resultToDelete.BoxNum : -resultToDelete.BoxNum;
                        // The delta goes into the SQL as an expression, so the database adjusts
                        // the weight it already holds. For example, -250 becomes "WeigthBox-250"
                        // and 40 becomes "WeigthBox+40". Quantity+0 leaves the count unchanged,
                        // because one item replaces another.
                        string weightDelta = (boxWeightDelta >= 0) ? string.Format("WeigthBox+{0}", boxWeightDelta) : string.Format("WeigthBox-{0}", -boxWeightDelta);
                        multiQuery.Add($"update sBoxes set WeigthBox = {weightDelta}, Quantity = Quantity+0 where LineID = {resultToDelete.LineId} and ORDERID = {resultToDelete.OrderId} and BoxNum = {BoxID}");
                    }

                    if (mParam.mCommonParameters.isPallettEnable)
                    {
                        // The pallett is looked up by the absolute value of the old item's
                        // PallettNum, for the same reason as the box number above.
                        int PallettID = (resultToDelete.PallettNum >= 0) ? resultToDelete.PallettNum : -resultToDelete.PallettNum;
                        // Same expression form as the box: -300 gives "Weight-300". BoxCount+0
                        // keeps the box count, since no box is added or removed.
                        string weightDelta = (pallettWeightDelta >= 0) ? string.Format("Weight+{0}", pallettWeightDelta) : string.Format("Weight-{0}", -pallettWeightDelta);
                        multiQuery.Add($"update sPallett set Weight = {weightDelta}, BoxCount = BoxCount+0 where LineID = {resultToDelete.LineId} and ORDERID = {resultToDelete.OrderId} and PallettNum = {PallettID}");
                    }

                    // Every queued statement is passed in a single call with ReadUncommitted and a
                    // null second argument. The boolean result maps directly to 1 or -1.
                    if (SQL_ExecMultiQueryTransaction(sqConnection, null, multiQuery, System.Data.IsolationLevel.ReadUncommitted, "ReplaceItemInBox"))
                        return 1;
                    else
                        return -1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ReplaceItemInBox");
                return -1;
            }
        }

        /// <summary>
        /// Places resultNew into its box and pallett, adds one to the box Quantity and adjusts the
        /// box weight. When the box is reported closed, the pallett weight and ItemsCount are
        /// updated as well. Returns 1 on success and -1 otherwise.
        /// </summary>
        public Int32 AddItemInBox(Common.Results resultInBox, Common.Results resultNew, Int32 boxWeightDelta, Boolean isBoxClosed)
        {
            try
            {
                // The box is found by LineId, OrderId and BoxNum, so each must be set. BoxNum may
                // be negative but not zero, and resultNew needs a positive id for its DMatrix
                // update.
                if (resultInBox.LineId <= 0 || resultInBox.OrderId <= 0 || resultInBox.BoxNum == 0 || resultNew.ID <= 0) return -1;

                using (MySqlConnection sqConnection = new MySqlConnection(this.sql_connection_string))
                {
                    // подключаемся к исходной БД
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "AddItemInBox");
                        return -1;
                    }

                    // готовим таблицу запросов
                    List<string> multiQuery = new List<string>();

                    // устанавливаем НОВЫЙ код в коробке в DMatrix
                    string sql = string.Format("update DMatrix set Box = {1}, BoxNum = {5}, Pallett = {2},PallettNum = {6}, Cripto = {3}, isDeleted = 0 where id = {0}"
                        , resultNew.ID, resultNew.BoxID, resultNew.PallettID, resultNew.CriptoId, 0, resultNew.BoxNum, resultNew.PallettNum);
                    multiQuery.Add(sql);

                    // cobx += weight

                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        // Takes the absolute BoxNum, so a negated box number still matches its
                        // sBoxes row; for example, -3 becomes 3.
                        int BoxID = (resultInBox.BoxNum >= 0) ? resultInBox.BoxNum : -resultInBox.BoxNum;
                        // A boxWeightDelta of 120 gives "WeigthBox+120", and -120 gives
                        // "WeigthBox-120". Together with Quantity + 1, this adds the item to the
                        // box totals.
                        string weightDelta = (boxWeightDelta >= 0) ? string.Format("WeigthBox+{0}", boxWeightDelta) : string.Format("WeigthBox-{0}", -boxWeightDelta);
                        multiQuery.Add($"update sBoxes set WeigthBox = {weightDelta}, Quantity = Quantity + 1 where LineID = {resultInBox.LineId} and ORDERID = {resultInBox.OrderId} and BoxNum = {BoxID}");
                    }

                    // The pallett totals change only when palletts are enabled and the caller says
                    // the box is closed. Otherwise only the box is updated.
                    bool needPallettProc = (mParam.mCommonParameters.isPallettEnable & isBoxClosed);
                    if (needPallettProc)
                    {
                        int PallettID = (resultInBox.PallettNum >= 0) ? resultInBox.PallettNum : -resultInBox.PallettNum;

                        // A PallettNum of 0, after taking the absolute value, skips the pallett
                        // update entirely.
                        if (PallettID > 0)
                        {
                            // The pallett weight uses the same boxWeightDelta as the box.
                            // ItemsCount goes up by one while BoxCount stays unchanged.
                            string weightDelta = (boxWeightDelta >= 0) ? string.Format("Weight+{0}", boxWeightDelta) : string.Format("Weight-{0}", -boxWeightDelta);
                            multiQuery.Add($"update sPallett set Weight = {weightDelta}, ItemsCount = ItemsCount + 1, BoxCount = BoxCount + 0 where LineID = {resultInBox.LineId} and ORDERID = {resultInBox.OrderId} and PallettNum = {PallettID}");
                        }
                    }

                    if (SQL_ExecMultiQueryTransaction(sqConnection, null, multiQuery, System.Data.IsolationLevel.ReadUncommitted, "AddItemInBox"))
                        return 1;
                    else
                        return -1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "AddItemInBox");
                return -1;
            }
        }

        /// <summary>
        /// Detaches a whole pallett. It marks the sPallett row unused, negates the pallett links of
        /// its boxes, optionally releases crypto rows, and marks its DMatrix rows deleted. Returns
        /// -30 when GetPallettInfo finds no such pallett, -1 on a connection, batch or exception
        /// failure, and 1 on success.
        /// </summary>
        public int DeletePallett(int LineID, Int64 OrderID, int PallettNum, bool isReleaseCripto, bool isUploadQS)
        {
            string sql = "";
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(this.sql_connection_string))
                {
                    // подключаемся к исходной БД
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "DeletePallettByKey");
                        return -1;
                    }

                    // проверяем паллету
                    if (GetPallettInfo(sqConnection, LineID, OrderID, PallettNum, false) == null)
                        return -30;

                    // Each fragment starts with a comma so it can be appended to the DMatrix SET
                    // list, or it is empty when that feature is off. -abs gives a negative value
                    // whether the stored one was positive or already negative: 12 and -12 both
                    // become -12.
                    string sql_boxUpdate = (mParam.mCommonParameters.isBoxEnable) ? ", box = -abs(box), BoxNum = -abs(BoxNum)" : "";
                    string sql_pallettUpdate = (mParam.mCommonParameters.isPallettEnable) ? ", pallett = -abs(pallett), PallettNum = -abs(PallettNum)" : "";

                    // готовим таблицу запросов
                    List<string> multiQuery = new List<string>();

                    // sPallett --> isUsed = 0
                    multiQuery.Add(string.Format(
                        "update sPallett set isUsed = 0 where LineID = {0} and OrderId = {1} and PallettNum = {2}"
                        , LineID, OrderID, PallettNum));
                    // sBoxes --> isUsed = 0, PallettId = -abs(PallettId), PallettNum = -abs(PallettNum)
                    multiQuery.Add(string.Format(
                        "update sBoxes set isUsed = 0, PallettId = -abs(PallettId), PallettNum = -abs(PallettNum) where LineID = {0} and OrderId = {1} and PallettNum = {2}"
                        , LineID, OrderID, PallettNum));

                    //// если выгружено в ГС и надо удалить криптопроверку, обновляем коды в клинике
                    if (isReleaseCripto && isUploadQS)
                    {
                        // The crypto rows are released only when both flags are true. GS_FreeType
                        // chooses the same two release states as in ReplaceItemInBox.
                        if (mParam.mSqlInfo.GS_FreeType == 0)
                            sql = string.Format("update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id in (select cripto from DMatrix where LineID = {0} and OrderId = {1} and PallettNum = {2})",
                               LineID, OrderID, PallettNum);
                        else
                            sql = string.Format("update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id in (select cripto from DMatrix where LineID = {0} and OrderId = {1} and PallettNum = {2})",
                               LineID, OrderID, PallettNum);

                        // This subquery finds crypto ids through DMatrix rows that still have
                        // PallettNum equal to the pallett and a positive Cripto. It has to be
                        // queued before the DMatrix update below, which negates Cripto and, when
                        // palletts are enabled, PallettNum.
                        multiQuery.Add(sql);
                    }
                    // DMatrix: пометить строку как удаленную. Кроме того, пометить боксы и паллеты как удаленные (если необходимо)
                    sql = string.Format("update DMatrix set isDeleted=1, Cripto = -abs(Cripto) {3} {4} where LineID = {0} and OrderId = {1} and PallettNum = {2}",
                            LineID, OrderID, PallettNum, sql_boxUpdate, sql_pallettUpdate);
                    // Rows are matched by the unnegated PallettNum, and the same statement then
                    // negates it. Running this a second time therefore finds no rows when palletts
                    // are enabled.
                    multiQuery.Add(sql);

                    // The log label records which isReleaseCripto branch was taken. Any failure
                    // inside the batch is reported as -1.
                    if (!SQL_ExecMultiQueryTransaction(sqConnection, null, multiQuery, System.Data.IsolationLevel.ReadUncommitted,
                            isReleaseCripto ? "DeletePallettByKey (1)" : "DeletePallettByKey (2)"))
                        return -1;

                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "DeletePallettByKey");
                return -1;
            }
        }

        /// <summary>
        /// Returns -1 for every input without opening a connection.
        /// </summary>
        public int DeletePallettById(long PallettID, bool isReleaseCripto)
        {
            return -1;
        }

        #region SELECT
        /// <summary>
        /// Opens a connection and reads the staff rows for mParam.LineID. Returns null on a
        /// connection failure, an exception, or a failed query. A line with no staff yields an
        /// empty list.
        /// </summary>
        public List<Common.Staff_Class> GetStaffList()
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(this.sql_connection_string))
                {
                    // подключаемся к исходной БД
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetStaffList");
                        return null;
                    }

                    return GetStaffList(sqConnection, mParam.LineID);
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetStaffList");
                return null;
            }
        }

        /// <summary>
        /// Makes sStaff for the current line match listStaff. Rows whose id is missing from
        /// listStaff are deleted, entries with an id are updated, and entries without one are
        /// inserted. Each statement runs on its own, so a failure partway leaves the earlier
        /// deletes and writes in place.
        /// </summary>
        public bool UpdateStaff(ref List<Common.Staff_Class> listStaff)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(this.sql_connection_string))
                {
                    // подключаемся к исходной БД
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "DeletePallettById");
                        return false;
                    }

                    // If the stored list cannot be read, false is returned before any row is
                    // deleted.
                    List<Common.Staff_Class> listStaffOld = GetStaffList(sqConnection, mParam.LineID);
                    if (listStaffOld == null)
                        return false;

                    // Поиск и удаление записи персонала, которая есть в листэ OLD, но отсутствует в NEW
                    foreach (Common.Staff_Class pOld in listStaffOld)
                    {
                        // An entry counts as present when any item in listStaff has the same ID.
                        // New entries with ID 0 never match a stored row, and an empty listStaff
                        // deletes every stored row for the line.
                        long dbId = pOld.ID;
                        bool isFound = false;
                        foreach (Common.Staff_Class pNew in listStaff)
                        {
                            if (pNew.ID == dbId)
                            {
                                isFound = true;
                            }
                        }
                        if (!isFound)
                        {
                            MySqlCommand sqCommand = new MySqlCommand(string.Format("delete from sStaff where id = {0}", dbId), sqConnection);
                            sqCommand.ExecuteNonQuery();
                        }
                    }

                    // Вставка новых и обновление существующих записей
                    bool isOk = true;
                    // An ID above 0 means update, and anything else means insert. Because &= on
                    // bools always evaluates its right side, every entry is still written after a
                    // failure, and the result is false if any write failed.
                    for (int i = 0; i < listStaff.Count; i++)
                    {
                        Common.Staff_Class staffData = listStaff[i];
                        if (staffData.ID > 0)               // если запись существует - обновляем
                            isOk &= UpdateStaff(sqConnection, staffData);
                        else
                            isOk &= InsertStaff(sqConnection, ref staffData);   // если записи нет - вставляем её
                    }

                    return isOk;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateStaff");
                return false;
            }
        }

        /// <summary>
        /// Inserts a row with only the login to get an id, then fills the remaining columns through
        /// UpdateStaff. Returns false when the insert produced no id or the update failed.
        /// </summary>
        private bool InsertStaff(MySqlConnection sqConnection, ref Common.Staff_Class sdata)
        {
            // Вставка новой записи
            long dbID = 0;
            try
            {
                // Only the login is inserted here. The returned id comes back through
                // ExecuteScalar, and a null login is written as DBNull.
                using (MySqlCommand sqCommand = new MySqlCommand("insert into sStaff (StaffLogin) values (@login) RETURNING id", sqConnection))
                {
                    sqCommand.Parameters.AddWithValue("@login", sdata.Login ?? (object)DBNull.Value);
                    object temp = sqCommand.ExecuteScalar();
                    if (temp != null)
                        dbID = Convert.ToInt64(temp);
                }
            }
            catch (Exception ex)
            {
                // A failed insert is logged and dbID stays 0, so the method returns false below
                // without calling the update.
                LogCatch(ex, "InsertStaff (1)");
            }

            try
            {
                if (dbID > 0)
                {
                    // The new id is stored in sdata before the column update, so the ref argument
                    // carries the id even if the update fails.
                    sdata.ID = dbID;
                    return UpdateStaff(sqConnection, sdata);
                }

                return false;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "InsertStaff (2)");
            }

            return false;
        }

        private bool UpdateStaff(MySqlConnection sqConnection, Common.Staff_Class pc)
        {
            // Запись одной записи персонала в БД
            long dbID = pc.ID;
            // The placeholders are column {0}, id {1} and value {2}, so the format calls pass the
            // value last.
            string sqlUpdStrBase = "update sStaff set {0} = {2} where id = {1}";
            List<string> fieldNames = new List<string>();

            MySqlCommand sqCommand = new MySqlCommand();

            try
            {
                sqCommand.Connection = sqConnection;
                // Выбираем все названия полей из таблицы
                sqCommand.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = 'sStaff' ORDER BY ORDINAL_POSITION";
                using (MySqlDataReader reader = sqCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        fieldNames.Add((string)reader.GetValue(0));
                    }
                }

                foreach (string fieldName in fieldNames)
                {
                    string sqlString = "";

                    // Column names are compared in upper case, so "StaffLogin" and "stafflogin"
                    // both land on the same branch.
                    switch (fieldName.ToUpper())
                    {
                        case "LINEID":
                            sqlString = string.Format(sqlUpdStrBase, fieldName, dbID, mParam.LineID);
                            break;
                        case "STAFFLOGIN":
                            sqCommand.CommandText = string.Format("update sStaff set {0} = @val where id = {1}", fieldName, dbID);
                            // The command object is reused for every column, so parameters are
                            // cleared before adding @val. Otherwise the collection would still
                            // hold @val from the previous column.
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@val", pc.Login ?? (object)DBNull.Value);
                            sqCommand.ExecuteNonQuery();
                            // This statement has already been executed, so continue skips the
                            // sqlString block at the end of the loop.
                            continue;

                        case "STAFFFULLNAME":
                            sqCommand.CommandText = string.Format("update sStaff set {0} = @val where id = {1}", fieldName, dbID);
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@val", pc.FullName ?? (object)DBNull.Value);
                            sqCommand.ExecuteNonQuery();
                            continue;
                        case "COMMENT":
                            sqCommand.CommandText = string.Format("update sStaff set {0} = @val where id = {1}", fieldName, dbID);
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@val", pc.Comment ?? (object)DBNull.Value);
                            sqCommand.ExecuteNonQuery();
                            continue;

                        case "PWD":
                            sqCommand.CommandText = string.Format("update sStaff set {0} = @val where id = {1}", fieldName, dbID);
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@val", pc.PasswordHash ?? (object)DBNull.Value);
                            sqCommand.ExecuteNonQuery();
                            continue;
                        case "STAFFPERMISSION":
                            // Permission and StaffIndex are numbers and are written into the
                            // statement text. For example, Permission 3 for id 15 gives "update
                            // sStaff set StaffPermission = 3 where id = 15".
                            sqlString = string.Format(sqlUpdStrBase, fieldName, dbID, pc.Permission);
                            break;
                        case "STAFFID":
                            sqlString = string.Format(sqlUpdStrBase, fieldName, dbID, pc.StaffIndex);
                            break;
                        case "STAFFEAN13":
                            sqCommand.CommandText = string.Format("update sStaff set {0} = @val where id = {1}", fieldName, dbID);
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@val", pc.StaffEAN13 ?? (object)DBNull.Value);
                            sqCommand.ExecuteNonQuery();
                            continue;

                        case "STAFFFIELD1":
                            sqCommand.CommandText = string.Format("update sStaff set {0} = @val where id = {1}", fieldName, dbID);
                            sqCommand.Parameters.Clear();
                            sqCommand.Parameters.AddWithValue("@val", pc.StaffField1 ?? (object)DBNull.Value);
                            sqCommand.ExecuteNonQuery();
                            continue;
                    }

                    if (sqlString != "")
                    {
                        // Clears any @val left over from a parameterised column before the plain
                        // statement runs.
                        sqCommand.Parameters.Clear();
                        sqCommand.CommandText = sqlString;
                        sqCommand.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "MSSQL: ProductionUpdate");
                return false;
            }
        }

        /// <summary>
        /// Selects every sStaff row for LineId and fills one Staff_Class per row by matching
        /// upper-cased column names. Unknown columns are ignored. If a value fails to convert, the
        /// error is logged, that property keeps its default, and the row is still added. A failure
        /// of the query itself returns null.
        /// </summary>
        private List<Common.Staff_Class> GetStaffList(MySqlConnection sqConnection, int LineId)
        {
            List<Common.Staff_Class> listStaff = new List<Common.Staff_Class>();
            try
            {
                MySqlCommand command = new MySqlCommand(string.Format("select * from sStaff where LineId = {0}", LineId), sqConnection);
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    int fieldCount = reader.FieldCount;

                    while (reader.Read())
                    {
                        Common.Staff_Class sData = new Common.Staff_Class();

                        for (int i = 0; i < fieldCount; i++)
                        {
                            // The database type name is passed to GetValueLong, GetValueInt and
                            // GetValueString together with the raw value.
                            string dataTypeName = reader.GetDataTypeName(i).ToUpper();
                            object val = reader.GetValue(i);
                            string fieldName = reader.GetName(i).ToUpper();
                            try
                            {
                                switch (fieldName)
                                {
                                    case "ID":
                                        sData.ID = GetValueLong(val, dataTypeName);
                                        break;
                                    case "LINEID":
                                        sData.LineId = GetValueInt(val, dataTypeName);
                                        break;
                                    case "STAFFLOGIN":
                                        sData.Login = GetValueString(val, dataTypeName);
                                        break;
                                    case "STAFFFULLNAME":
                                        sData.FullName = GetValueString(val, dataTypeName);
                                        break;
                                    case "COMMENT":
                                        sData.Comment = GetValueString(val, dataTypeName);
                                        break;
                                    case "PWD":
                                        sData.PasswordHash = GetValueString(val, dataTypeName);
                                        break;
                                    case "STAFFPERMISSION":
                                        sData.Permission = GetValueInt(val, dataTypeName);
                                        break;
                                    case "STAFFID":
                                        sData.StaffIndex = GetValueInt(val, dataTypeName);
                                        break;
                                    case "STAFFEAN13":
                                        sData.StaffEAN13 = GetValueString(val, dataTypeName);
                                        break;
                                    case "STAFFFIELD1":
                                        sData.StaffField1 = GetValueString(val, dataTypeName);
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogCatch(ex, "MSSQL: GetStaffList get data");
                            }
                        }   // for (int i = 0; i < fieldCount; i++)...

                        listStaff.Add(sData);
                    }
                }

                return listStaff;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "MSSQL: GetStaffList");
                return null;
            }
        }
        #endregion

        #region Unload
        /// <summary>
        /// Counts the rows of the order that still have isupload = 0 in five tables, using one
        /// scalar query each. The counts are returned in an Unload_Params. Returns null if the
        /// connection or any query fails.
        /// </summary>
        public Common.Unload_Params GetUnloadInfo(Int64 OrderID)
        {
            Common.Unload_Params unloadParams = new Common.Unload_Params();

            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(this.sql_connection_string))
                {
                    // подключаемся к исходной БД
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetUnloadInfo");
                        return null;
                    }

                    object oResult;
                    MySqlCommand sqCommand;

                    sqCommand = new MySqlCommand(string.Format("select count(*) from DMatrix where orderid = {0} and isupload = 0", OrderID), sqConnection);
                    oResult = sqCommand.ExecuteScalar();
                    // A count(*) always yields one row, and a null scalar falls back to 0.
                    // Convert.ToInt32 narrows the 64-bit count.
                    unloadParams.dMatrix = oResult != null ? Convert.ToInt32(oResult) : 0;

                    sqCommand = new MySqlCommand(string.Format("select count(*) from sReject where orderid = {0} and isupload = 0", OrderID), sqConnection);
                    oResult = sqCommand.ExecuteScalar();
                    unloadParams.sReject = oResult != null ? Convert.ToInt32(oResult) : 0;

                    sqCommand = new MySqlCommand(string.Format("select count(*) from sBoxCodes where orderid = {0} and isupload = 0", OrderID), sqConnection);
                    oResult = sqCommand.ExecuteScalar();
                    unloadParams.sBoxCodes = oResult != null ? Convert.ToInt32(oResult) : 0;

                    sqCommand = new MySqlCommand(string.Format("select count(*) from sBoxes where orderid = {0} and isupload = 0", OrderID), sqConnection);
                    oResult = sqCommand.ExecuteScalar();
                    unloadParams.sBoxes = oResult != null ? Convert.ToInt32(oResult) : 0;

                    sqCommand = new MySqlCommand(string.Format("select count(*) from sPallett where orderid = {0} and isupload = 0", OrderID), sqConnection);
                    oResult = sqCommand.ExecuteScalar();
                    unloadParams.sPallett = oResult != null ? Convert.ToInt32(oResult) : 0;

                    return unloadParams;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetUnloadInfo");
                return null;
            }
        }

        /// <summary>
        /// Выгрузка данных заказа в файл (CSV, JSON или XML)
        /// </summary>
        /// <param name="OrderID">Идентификатор заказа</param>
        /// <param name="OrderName">Название заказа</param>
        /// <param name="unloadParams">Параметры выгрузки (тип файла и путь для сохранения)</param>
        /// <returns>true, если тип файла поддерживается</returns>
        public bool UnloadDataToFile(Int64 OrderID, string OrderName, Common.Unload_Params unloadParams)
        {
            bool isFinish = false;

            // The match is exact and case-sensitive, so "csv" returns false without writing a
            // file. The writers' own bool results are not used here.
            switch (unloadParams.fileType)
            {
                case "CSV":
                    UnloadToSCV(OrderID, OrderName, unloadParams);
                    isFinish = true;
                    break;
                case "JSON":
                    UnloadToJSON(OrderID, OrderName, unloadParams);
                    isFinish = true;
                    break;
                case "XML":
                    UnloadToXML(OrderID, OrderName, unloadParams);
                    isFinish = true;
                    break;
            }

            return isFinish;
        }

        /// <summary>
        /// Writes one CSV file named DBase_yyyy_MM_dd_HH_mm_ss.csv in DirPath. The file holds a
        /// header and then one section per table. Returns false after logging the error and showing
        /// a message box.
        /// </summary>
        private bool UnloadToSCV(Int64 OrderID, string OrderName, Common.Unload_Params unloadParams)
        {
            string filePath = Path.Combine(unloadParams.DirPath, string.Format("{0}_{1}_{2}.csv"
                , mParam.mSqlInfo.DBase
                , DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture)
                , DateTime.Now.ToString("HH_mm_ss", CultureInfo.InvariantCulture)));

            try
            {
                // The StreamWriter creates or overwrites the file before the connection opens, so
                // a file can exist even if the export then fails.
                using (MySqlConnection connection = new MySqlConnection(this.sql_connection_string))
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    connection.Open();

                    if (connection.State != ConnectionState.Open)
                    {
                        throw new Exception("Ошибка подключения к исходной базе данных.");
                    }

                    // Выгрузка заголовков (имена полей)
                    writer.WriteLine($"## LineID: {mParam.LineID}");
                    writer.WriteLine($"## OrderID: {OrderID}");
                    writer.WriteLine($"## OrderName: {OrderName}");
                    writer.WriteLine();

                    // Each table's rows are handed to UpdateProcessedRecords right after they are
                    // written. If a later table throws, the earlier tables have already been
                    // processed, even though the export as a whole reports failure.
                    UnloadTableCSV(OrderID, "DMatrix", connection, writer);
                    UnloadTableCSV(OrderID, "sReject", connection, writer);
                    UnloadTableCSV(OrderID, "sBoxCodes", connection, writer);
                    UnloadTableCSV(OrderID, "sBoxes", connection, writer);
                    UnloadTableCSV(OrderID, "sPallett", connection, writer);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged and shown to the user through MessageBoxShow on mParent.
                LogCatch(ex, "Ошибка при выгрузке данных в .csv файл");
                MessageBoxShow(mParent, "Ошибка при выгрузке: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes a section for one table: a marker line, a header row of column names, then one
        /// line per row of the order that has isupload = 0. The ids of those rows are passed to
        /// UpdateProcessedRecords. tableName is placed in the SQL text, while orderID goes in as a
        /// parameter.
        /// </summary>
        private void UnloadTableCSV(Int64 orderID, string tableName, MySqlConnection connection, StreamWriter writer)
        {
            string query = $"SELECT * FROM {tableName} WHERE orderid = @OrderID AND isupload = 0";

            var idList = new List<Int64>();
            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                command.Parameters.AddWithValue("@OrderID", orderID);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    writer.WriteLine($"## Table: {tableName}");

                    string[] header = Enumerable.Range(0, reader.FieldCount)
                                  .Select(reader.GetName)
                                  .ToArray();
                    writer.WriteLine(string.Join(",", header));

                    // The table needs an id column, because GetOrdinal throws when the name is
                    // absent. That exception reaches the catch in UnloadToSCV.
                    int idIndex = reader.GetOrdinal("id");
                    int codeColumnIndex = -1;
                    try
                    {
                        // A code column is optional. Without one the index stays -1, which matches
                        // no column, so every value goes through EscapeCsvValue.
                        codeColumnIndex = reader.GetOrdinal("code");
                    }
                    catch { }

                    while (reader.Read())
                    {
                        string[] values = Enumerable.Range(0, reader.FieldCount)
                               .Select(i => i == codeColumnIndex
                                   ? EscapeCsvValueWithQuotes(reader.GetValue(i))
                                   : EscapeCsvValue(reader.GetValue(i)))
                               .ToArray();
                        writer.WriteLine(string.Join(",", values));

                        // GetInt64 needs a non-null integer id in each row. A null id throws and
                        // ends the export.
                        Int64 tempId = reader.GetInt64(idIndex);
                        idList.Add(tempId);
                    }
                }
            }

            // The ids are processed only after the reader is disposed, because a MySQL connection
            // cannot run another command while a reader is still open on it.
            if (idList.Count > 0)
                UpdateProcessedRecords(tableName, idList, connection);
        }

        /// <summary>
        /// Wraps a value in quotes only when it contains a comma, a double quote or a newline, and
        /// doubles any inner quotes. For example, a"b becomes "a""b", 12 stays 12, and null becomes
        /// an empty field.
        /// </summary>
        private string EscapeCsvValue(object value)
        {
            string str = value?.ToString() ?? "";
            if (str.Contains(",") || str.Contains("\"") || str.Contains("\n"))
            {
                str = "\"" + str.Replace("\"", "\"\"") + "\"";
            }
            return str;
        }

        /// <summary>
        /// Always returns a quoted field. It first strips one pair of surrounding quotes, then
        /// removes every \x1D character and doubles the remaining quotes. For example, "AB" (with
        /// quotes) becomes "AB", and x"y becomes "x""y". A lone " has length 1 and is not stripped,
        /// so it becomes """".
        /// </summary>
        private string EscapeCsvValueWithQuotes(object value)
        {
            string str = value?.ToString() ?? "";
            if (str.StartsWith("\"") && str.EndsWith("\"") && str.Length >= 2)
            {
                str = str.Substring(1, str.Length - 2);
            }
            str = str.Replace("\x1D", "").Replace("\"", "\"\"");
            return "\"" + str + "\"";
        }

        /// <summary>
        /// Writes a JSON file named DBase_yyyy_MM_dd_HH_mm_ss.json in DirPath, with an "export"
        /// object holding lineId, orderId, orderName and a "tables" array. UnloadTableJSON writes
        /// each table element. Errors are logged and shown, and false is returned.
        /// </summary>
        private bool UnloadToJSON(Int64 OrderID, string OrderName, Common.Unload_Params unloadParams)
        {
            string filePath = Path.Combine(unloadParams.DirPath, string.Format("{0}_{1}_{2}.json"
                , mParam.mSqlInfo.DBase
                , DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture)
                , DateTime.Now.ToString("HH_mm_ss", CultureInfo.InvariantCulture)));

            try
            {
                using (MySqlConnection connection = new MySqlConnection(this.sql_connection_string))
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    connection.Open();

                    if (connection.State != ConnectionState.Open)
                        throw new Exception("Ошибка подключения к исходной базе данных.");

                    writer.WriteLine("{");
                    writer.WriteLine("  \"export\": {");
                    writer.WriteLine("    \"lineId\": " + mParam.LineID.ToString() + ",");
                    writer.WriteLine("    \"orderId\": " + OrderID.ToString() + ",");
                    // JsonSerializer.Serialize quotes and escapes the name, so a name containing a
                    // quote stays valid JSON, and a null name becomes null.
                    writer.WriteLine($"    \"orderName\": {System.Text.Json.JsonSerializer.Serialize(OrderName)},");
                    writer.WriteLine("    \"tables\": [");

                    var tables = new[] { "DMatrix", "sReject", "sBoxCodes", "sBoxes", "sPallett" };
                    bool firstTable = true;

                    // A comma line is written before every table except the first, which keeps the
                    // array valid without a trailing comma.
                    foreach (var table in tables)
                    {
                        if (!firstTable)
                            writer.WriteLine(",");

                        UnloadTableJSON(OrderID, table, connection, writer);
                        firstTable = false;
                    }

                    // Ends the line of the last table element before the array and the objects are
                    // closed.
                    writer.WriteLine();
                    writer.WriteLine("    ]");
                    writer.WriteLine("  }");
                    writer.WriteLine("}");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogCatch(ex, "Ошибка при выгрузке данных в .json файл");
                MessageBoxShow(mParent, "Ошибка при выгрузке: " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}
