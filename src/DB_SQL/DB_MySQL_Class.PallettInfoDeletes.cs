/*
 * Reads box and pallet rows from the sBoxes and sPallett tables into BoxInfo_Class and
 * PallettInfo_Class objects, and removes or adjusts items and boxes by sending batches of UPDATE
 * statements. Public entry points open their own MySqlConnection, wait up to CONNECTION_TIMEOUT
 * for it, and hand it to private readers that expect an already open connection. Each reader maps
 * columns by their upper-cased names through the GetValue* helpers, so column order does not
 * matter and unlisted columns are ignored. Deletions in the shown statements only update rows:
 * they set flags such as isDeleted or isUsed and negate key columns with -abs(). The statements of
 * one deletion go together to SQL_ExecMultiQueryTransaction, and failures are logged through
 * LogCatch and reported as null or a negative code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Common;
using MySql.Data.MySqlClient;


namespace DB_SQL
{

    internal partial class DB_MySQL_Class
    {
        /// <summary>
        /// Loads one box by its composite key LineID, OrderID and BoxNum on the caller's open
        /// connection; with isNotClosed only a row whose isClosed is 0 can match. It has no try
        /// around the query, so database errors reach the caller, and it returns null when no row
        /// matches.
        /// </summary>
        private BoxInfo_Class GetBoxInfo(MySqlConnection sqConnection, Int32 LineID, Int64 OrderID, Int32 BoxNum, bool isNotClosed)
        {
            BoxInfo_Class mBox = new BoxInfo_Class();
            // The two query texts differ only in the isClosed=0 condition; the key values are
            // formatted directly into the SQL text.
            MySqlCommand cmd = new MySqlCommand(isNotClosed ? string.Format("SELECT * FROM sBoxes where isClosed=0 and LineID = {0} and OrderID = {1} and BoxNum = {2}", LineID, OrderID, BoxNum) : string.Format("SELECT * FROM sBoxes where LineID = {0} and OrderID = {1} and BoxNum = {2}", LineID, OrderID, BoxNum), sqConnection);
            // CommandTimeout is in seconds, so the query is abandoned after 5 seconds with an
            // exception that the caller must handle.
            cmd.CommandTimeout = 5;
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                Int32 fieldCount = reader.FieldCount;
                if (reader.Read())
                {
                    for (Int32 i = 0; i < fieldCount; i++)
                    {
                        // The database type name goes to the GetValue* helpers together with the
                        // raw value so they can convert according to the column type.
                        string _dataType = reader.GetDataTypeName(i).ToUpper();
                        object cellValue = reader.GetValue(i);
                        string _name = reader.GetName(i).ToUpper();

                        // Each column is converted inside its own try, so one failed conversion
                        // leaves only that property at its default while the remaining columns are
                        // still filled.
                        try
                        {
                            // Matching is by upper-cased column name, so "WEIGTHBOX" must equal
                            // the column's spelling in sBoxes; columns with no case here are
                            // skipped.
                            switch (_name)
                            {
                                case "ID": mBox.ID = GetValueLong(cellValue, _dataType); break;
                                case "ORDERID": mBox.OrderId = GetValueLong(cellValue, _dataType); break;
                                case "ORDERUUID": mBox.OrderUUId = GetValueGuid(cellValue, _dataType); break;
                                case "LINEID": mBox.LineId = GetValueInt(cellValue, _dataType); break;
                                case "BOXNUM": mBox.BoxNum = GetValueInt(cellValue, _dataType); break;
                                case "WEIGTHBOX": mBox.WeightBox = GetValueInt(cellValue, _dataType); break;
                                case "QUANTITY": mBox.Quantity = GetValueInt(cellValue, _dataType); break;
                                case "PALLETTID": mBox.PallettId = GetValueLong(cellValue, _dataType); break;
                                case "PALLETTNUM": mBox.PallettNum = GetValueInt(cellValue, _dataType); break;
                                case "CODE": mBox.Code = GetValueString(cellValue, _dataType); break;
                                case "CRIPTOID": mBox.CriptoId = GetValueLong(cellValue, _dataType); break;
                                case "ISPRINTED": mBox.isPrinted = GetValueInt(cellValue, _dataType); break;
                                case "ISCLOSED": mBox.isClosed = GetValueInt(cellValue, _dataType); break;
                                case "ISUSED": mBox.isUsed = GetValueInt(cellValue, _dataType); break;
                            }
                        }
                        catch { };
                    }
                    // Only the first row is mapped; any further rows with the same key are never
                    // read.
                    return mBox;
                }
            }
            return null;
        }

        public PallettInfo_Class GetPallettInfo(Int64 PallettID, ProductionOrderInfo prod, MainParameters mParam, bool isCreateNewPallett)
        {
            return null;
        }

        public PallettInfo_Class GetPallettInfo(Int64 PallettID, bool isNotClosed)
        {
            return null;
        }

        /// <summary>
        /// Public lookup of a pallet by LineID, OrderID and PallettNum on a fresh connection. Any
        /// key value of zero or below returns null without querying, e.g. LineID 2, OrderID 0,
        /// PallettNum 1 gives null; connection and query errors are logged and also give null.
        /// </summary>
        public PallettInfo_Class GetPallettInfo(Int32 LineID, Int64 OrderID, Int32 PallettNum, bool isNotClosed)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    // Task.Wait with a millisecond timeout returns once the time is up whether or
                    // not the open finished, which is why the connection state is checked right
                    // after.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetPallettInfoByKey");
                        return null;
                    }
                    PallettInfo_Class pb = null;
                    if (LineID > 0 && OrderID > 0 && PallettNum > 0)
                        pb = GetPallettInfo(sqConnection, LineID, OrderID, PallettNum, isNotClosed);
                    return pb;
                }
            }
            catch (Exception exc)
            {
                LogCatch(exc, "GetPallettInfoByKey");
                return null;
            }
        }

        /// <summary>
        /// Reads one sPallett row by id inside a retried READ UNCOMMITTED transaction. Without
        /// sProd the row is returned as read, possibly null. With sProd a missing or printed pallet
        /// yields null, and a pallet whose PallettNum is still 0 is given the next free number
        /// within the order before it is returned.
        /// </summary>
        private PallettInfo_Class GetPallettInfo(MySqlConnection sqConnection, ProductionOrderInfo sProd, Int64 PallettID, bool isCreateNext, bool isClosed)
        {
            PallettInfo_Class sPb = null;
            // When isClosed is true the query gains the condition isPrinted = 1, so only such rows
            // are found.
            string _sql_isClosed = isClosed? "and isPrinted = 1" : "";
            string sql_SP = string.Format($"SELECT * FROM sPallett where  id = {PallettID} {_sql_isClosed}");
            // cnt counts attempts and allGood ends the loop after a successful commit; the loop
            // condition cnt++ < 3 allows four attempts in total (checked with cnt 0, 1, 2 and then
            // 3, which stops it).
            int cnt = 0;
            bool allGood = false;
            do
            {
                // Each attempt opens its own transaction at READ UNCOMMITTED, so it can also see
                // rows other connections have not yet committed.
                var sqlTransaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted, "");
                try
                {
                    using (MySqlCommand cmd = new MySqlCommand(sql_SP, sqConnection, sqlTransaction))
                    {
                        cmd.CommandTimeout = 5;
                        using (MySqlDataReader reader1 = cmd.ExecuteReader())
                        {
                            Int32 fieldCount = reader1.FieldCount;
                            if (reader1.Read())
                            {
                                sPb = new PallettInfo_Class();
                                for (Int32 i = 0; i < fieldCount; i++)
                                {
                                    string _dataType = reader1.GetDataTypeName(i).ToUpper();
                                    object cellValue = reader1.GetValue(i);
                                    string _name = reader1.GetName(i).ToUpper();

                                    try
                                    {
                                        switch (_name)
                                        {
                                            case "ID": sPb.ID = GetValueLong(cellValue, _dataType); break;
                                            case "ORDERID": sPb.OrderId = GetValueLong(cellValue, _dataType); break;
                                            case "LINEID": sPb.LineId = GetValueInt(cellValue, _dataType); break;
                                            case "PALLETTNUM": sPb.PallettNum = GetValueInt(cellValue, _dataType); break;
                                            case "WEIGHT": sPb.PallettWeight = GetValueInt(cellValue, _dataType); break;
                                            case "ITEMSCOUNT": sPb.Items = GetValueInt(cellValue, _dataType); break;
                                            case "BOXCOUNT": sPb.BoxQuantity = GetValueInt(cellValue, _dataType); break;
                                            case "ISPRINTED": sPb.isPrinted = GetValueInt(cellValue, _dataType); break;
                                            case "ISCLOSED": sPb.isClosed = GetValueInt(cellValue, _dataType); break;
                                            case "ISUSED": sPb.isUsed = GetValueInt(cellValue, _dataType); break;
                                        }
                                    }
                                    catch { };
                                }
                            }
                        }
                    }
                    // Commit comes only after the reader is disposed, because a connection cannot
                    // run another command while a reader is open on it.
                    sqlTransaction.Commit();
                    allGood = true;
                }
                catch (MySqlException In)
                {
                    // A MySqlException is logged with the attempt count, rolled back and retried
                    // after a 20 ms pause; if every attempt fails before a row is read, sPb stays
                    // null.
                    LogCatch(In, $"Step RollBack = \"{"GetPallettInfo (1)"}\", Cnt = {cnt}");
                    sqlTransaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                }
                catch (Exception exc)
                {
                    // Any other exception is logged with the query text and ends the method with
                    // null at once, without further attempts.
                    LogCatch(exc, $"SQL_ExecTransaction:{"GetPallettInfo (1)"}:{sql_SP}");
                    return null;
                }
            } while (cnt++ < 3 && !allGood);

            // The sProd check decides the mode: without it the row is returned unchanged, with it
            // a missing row or one with isPrinted above 0 is rejected.
            if (sProd != null)
            {
                if (sPb == null || sPb.isPrinted > 0) { return null; }
            }
            else { return sPb; }

            if (sPb == null) return null;
            // A PallettNum of 0 marks a pallet not yet numbered; it receives one more than the
            // highest PallettNum among pallets of the same order, e.g. existing 1, 2 and 5 give 6,
            // and no numbered pallet gives COALESCE 0 plus 1, that is 1.
            if (sPb.PallettNum == 0)
            {
                // MySQL does not allow an UPDATE to select from its own target table in a
                // subquery, so the max is wrapped in the derived table t, which MySQL materializes
                // first.
                sql_SP = $"update sPallett set PallettNum =1+ (Select mx from (Select  COALESCE( max(PallettNum),0) as mx from sPallett where OrderId = {sProd.order.ID}) as t) where id = {sPb.ID} ";
                SQL_ExecTransaction(sqConnection, null, sql_SP, IsolationLevel.ReadCommitted, "GetPallettInfo (7)", out Int32 rows_SpallettLimit);
                sql_SP = $"select PallettNum from sPallett where id = {sPb.ID} ";
                // The stored number is read back into sPb.PallettNum through the out parameter, so
                // the returned object carries the value actually written in the database.
                SQL_GetSingleIntTransaction(sqConnection, sql_SP, IsolationLevel.ReadUncommitted, "GetPallettInfo (8)", out sPb.PallettNum, 5);
            }

            return sPb;
        }

        /// <summary>
        /// Same retried READ UNCOMMITTED read as the id-based version, but keyed on LineID, OrderID
        /// and PallettNum, with isNotClosed adding isClosed = 0. Its column switch has no ISUSED
        /// case, so isUsed keeps the default of a new PallettInfo_Class.
        /// </summary>
        private PallettInfo_Class GetPallettInfo(MySqlConnection sqConnection, int LineID, Int64 OrderID, Int32 PallettNum, bool isNotClosed)
        {
            PallettInfo_Class sPb = null;
            var _isNotClosed = isNotClosed ? "and isClosed = 0" : "";
            string sql_SP = string.Format($"SELECT * FROM sPallett where LineID = {LineID} and OrderID = {OrderID} and PallettNum = {PallettNum} {_isNotClosed}");
            int cnt = 0;
            bool allGood = false;
            do
            {
                // Every attempt gets its own transaction; four attempts at most, as in the
                // id-based reader, with other exceptions returning null immediately.
                var sqlTransaction = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted, "");
                try
                {
                    using (MySqlCommand cmd = new MySqlCommand(sql_SP, sqConnection, sqlTransaction))
                    {
                        cmd.CommandTimeout = 5;
                        using (MySqlDataReader reader1 = cmd.ExecuteReader())
                        {
                            Int32 fieldCount = reader1.FieldCount;
                            if (reader1.Read())
                            {
                                sPb = new PallettInfo_Class();
                                for (Int32 i = 0; i < fieldCount; i++)
                                {
                                    string _dataType = reader1.GetDataTypeName(i).ToUpper();
                                    object cellValue = reader1.GetValue(i);
                                    string _name = reader1.GetName(i).ToUpper();

                                    try
                                    {
                                        switch (_name)
                                        {
                                            case "ID": sPb.ID = GetValueLong(cellValue, _dataType); break;
                                            case "ORDERID": sPb.OrderId = GetValueLong(cellValue, _dataType); break;
                                            case "LINEID": sPb.LineId = GetValueInt(cellValue, _dataType); break;
                                            case "PALLETTNUM": sPb.PallettNum = GetValueInt(cellValue, _dataType); break;
                                            case "WEIGHT": sPb.PallettWeight = GetValueInt(cellValue, _dataType); break;
                                            case "ITEMSCOUNT": sPb.Items = GetValueInt(cellValue, _dataType); break;
                                            case "BOXCOUNT": sPb.BoxQuantity = GetValueInt(cellValue, _dataType); break;
                                            case "ISPRINTED": sPb.isPrinted = GetValueInt(cellValue, _dataType); break;
                                            case "ISCLOSED": sPb.isClosed = GetValueInt(cellValue, _dataType); break;
                                        }
                                    }
                                    catch { };
                                }
                            }
                        }
                    }
                    sqlTransaction.Commit();
                    allGood = true;
                }
                catch (MySqlException In)
                {
                    LogCatch(In, $"Step RollBack = \"{"GetPallettInfoByKey (1)"}\", Cnt = {cnt}");
                    sqlTransaction.Rollback();
                    System.Threading.Thread.Sleep(20);
                }
                catch (Exception exc)
                {
                    LogCatch(exc, $"SQL_ExecTransaction:{"GetPallettInfoByKey (1)"}:{sql_SP}");
                    return null;
                }
            } while (cnt++ < 3 && !allGood);

            return sPb;
        }

        /// <summary>
        /// Loads one box by id, considering only rows with isClosed=0. When sProd has an order, the
        /// row must also belong to that order id; when sProd is given at all, a box with isPrinted
        /// above 0 is rejected with null. Database errors are not caught here.
        /// </summary>
        private BoxInfo_Class GetBoxInfo(MySqlConnection sqConnection, ProductionOrderInfo sProd, Int64 BoxID, bool isCreateNextBox)
        {
            BoxInfo_Class mBox = null;
            // With sProd null or sProd.order null the order condition is an empty string and the
            // lookup is by id alone.
            string sql_order = sProd != null && sProd.order != null ? $"and  orderId = {sProd.order.ID}" : "";
            MySqlCommand cmd = new MySqlCommand(string.Format($"SELECT * FROM sBoxes where isClosed=0 and id = {BoxID}  {sql_order}"), sqConnection);
            cmd.CommandTimeout = 5;
            using (MySqlDataReader reader1 = cmd.ExecuteReader())
            {
                Int32 fieldCount = reader1.FieldCount;
                if (reader1.Read())
                {
                    mBox = new BoxInfo_Class();
                    for (Int32 i = 0; i < fieldCount; i++)
                    {
                        string _dataType = reader1.GetDataTypeName(i).ToUpper();
                        object cellValue = reader1.GetValue(i);
                        string _name = reader1.GetName(i).ToUpper();

                        try
                        {
                            switch (_name)
                            {
                                case "ID": mBox.ID = GetValueLong(cellValue, _dataType); break;
                                case "ORDERID": mBox.OrderId = GetValueLong(cellValue, _dataType); break;
                                case "ORDERUUID": mBox.OrderUUId = GetValueGuid(cellValue, _dataType); break;
                                case "LINEID": mBox.LineId = GetValueInt(cellValue, _dataType); break;
                                case "BOXNUM": mBox.BoxNum = GetValueInt(cellValue, _dataType); break;
                                case "WEIGTHBOX": mBox.WeightBox = GetValueInt(cellValue, _dataType); break;
                                case "QUANTITY": mBox.Quantity = GetValueInt(cellValue, _dataType); break;
                                case "PALLETTID": mBox.PallettId = GetValueLong(cellValue, _dataType); break;
                                case "PALLETTNUM": mBox.PallettNum = GetValueInt(cellValue, _dataType); break;
                                case "CODE": mBox.Code = GetValueString(cellValue, _dataType); break;
                                case "CRIPTOID": mBox.CriptoId = GetValueLong(cellValue, _dataType); break;
                                case "ISPRINTED": mBox.isPrinted = GetValueInt(cellValue, _dataType); break;
                                case "ISCLOSED": mBox.isClosed = GetValueInt(cellValue, _dataType); break;
                                case "ISUSED": mBox.isUsed = GetValueInt(cellValue, _dataType); break;
                            }
                        }
                        catch { };
                    }
                    // Returning here ends the using block, so the reader is still disposed before
                    // the method leaves.
                    if (sProd != null && mBox.isPrinted > 0) return null;
                }
            }
            if (mBox == null) return null;
            return mBox;
        }

        public PallettInfo_Class GetPallettInfoByBoxId(Int64 ItemID)
        {
            return null;
        }

        /// <summary>
        /// Finds the pallet that holds a box by matching sPallett on the box's PallettNum and
        /// OrderId taken through two scalar subqueries on sBoxes; LineID is not part of the match.
        /// A box id with no sBoxes row makes both subqueries NULL, nothing matches and the method
        /// returns null.
        /// </summary>
        private PallettInfo_Class GetPallettInfo(MySqlConnection sqConnection, Int64 BoxID)
        {
            // The object is created before the query, but it is returned only when a row was read;
            // otherwise the method returns null.
            PallettInfo_Class sPb = new PallettInfo_Class();
            MySqlCommand cmd = new MySqlCommand(string.Format($"SELECT * FROM sPallett where  PallettNum = (select PallettNum from sBoxes where Id = {BoxID}) and OrderId = (select OrderId from sBoxes where Id = {BoxID})"), sqConnection);

            using (MySqlDataReader reader1 = cmd.ExecuteReader())
            {
                Int32 fieldCount = reader1.FieldCount;
                if (reader1.Read())
                {
                    for (Int32 i = 0; i < fieldCount; i++)
                    {
                        string _dataType = reader1.GetDataTypeName(i).ToUpper();
                        object cellValue = reader1.GetValue(i);
                        string _name = reader1.GetName(i).ToUpper();

                        try
                        {
                            switch (_name)
                            {
                                case "ID": sPb.ID = GetValueLong(cellValue, _dataType); break;
                                case "ORDERID": sPb.OrderId = GetValueLong(cellValue, _dataType); break;
                                case "LINEID": sPb.LineId = GetValueInt(cellValue, _dataType); break;
                                case "PALLETTNUM": sPb.PallettNum = GetValueInt(cellValue, _dataType); break;
                                case "WEIGHT": sPb.PallettWeight = GetValueInt(cellValue, _dataType); break;
                                case "ITEMSCOUNT": sPb.Items = GetValueInt(cellValue, _dataType); break;
                                case "BOXCOUNT": sPb.BoxQuantity = GetValueInt(cellValue, _dataType); break;
                                case "ISPRINTED": sPb.isPrinted = GetValueInt(cellValue, _dataType); break;
                                case "ISCLOSED": sPb.isClosed = GetValueInt(cellValue, _dataType); break;
                            }
                        }
                        catch { };
                    }
                    // As in the other readers only the first matching row is used.
                    return sPb;
                }
            }
            return null;
        }

        /// <summary>
        /// Marks the DMatrix item with the given Cripto value as deleted and, in box mode, takes it
        /// out of its box and pallet totals. Results: 1 on success; -1 when the connection does not
        /// open, the batch fails or an exception occurs; -21 when the item or box row is missing;
        /// -30 when the item has box 0; -32 when the box check below fails.
        /// </summary>
        public int DeleteItemByCryptoId(Int64 CriptoId, Int32 Weight, bool releaseCripto)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "DeleteItemByCryptoId");
                        return -1;
                    }

                    Int32 BoxID = -1;
                    Int64 PallettID = 0;
                    Int32 BoxIsCLosed = 0;
                    // The box lookups and their checks run only when box mode is enabled; without
                    // it BoxID stays -1 and only the DMatrix and sCripto statements are built.
                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        // The value is unboxed with an (Int32) cast, so the box column must come
                        // back as a 32-bit integer; any other type throws and the outer catch
                        // returns -1.
                        using (MySqlDataReader dr = new MySqlCommand(string.Format($"select box from dMatrix where Cripto = {CriptoId}"), sqConnection).ExecuteReader())
                        {
                            if (!dr.HasRows) return -21;
                            if (dr.Read()) BoxID = (Int32)dr.GetValue(0); else return -21;
                        }
                        // A box of 0 stops the deletion with -30. A negative box, the kind the
                        // -abs update below leaves behind, skips the box read and the sBoxes and
                        // sPallett counter updates.
                        if (BoxID == 0) return -30;
                        if (BoxID > 0)
                        {
                            using (MySqlDataReader dr = new MySqlCommand(string.Format($"select isClosed, isUsed from sBoxes where id = {BoxID}"), sqConnection).ExecuteReader())
                            {
                                if (!dr.HasRows) return -21;
                                if (dr.Read()) { PallettID = (Int32)dr.GetValue(0); BoxIsCLosed = (Int32)dr.GetValue(1); } else return -21;
                            }
                            // A zero in the second selected sBoxes column stops the deletion with
                            // -32 before any statement is built.
                            if (BoxIsCLosed == 0) return -32;
                        }
                    }

                    // These fragments are appended to the DMatrix update; negating with -abs keeps
                    // the former numbers recoverable through abs while positive-key matches such
                    // as BoxNum = 5 no longer find the row, and applying -abs twice leaves the
                    // value negative.
                    string sql_box = mParam.mCommonParameters.isBoxEnable ? ", box = -abs(box), BoxNum = -abs(BoxNum)" : "";
                    string sql_pallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -abs(pallett), PallettNum = -abs(PallettNum)" : "";

                    List<string> LisrSql = new List<string>();
                    // releaseCripto decides whether the code record in sCripto is also changed and
                    // whether Cripto in DMatrix is negated.
                    if (releaseCripto)
                    {
                        // With GS_FreeType 0 the code is left marked used and disabled; any other
                        // GS_FreeType sets isUsed 0 and isEnable 1 so it reads as unused again;
                        // isCheck is cleared in both cases.
                        LisrSql.Add(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format($"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id ={CriptoId}") : string.Format($"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id ={CriptoId}"));
                        // Cripto is negated in the same statement that selects by the positive
                        // CriptoId, so a repeated call with that id finds no DMatrix row in its
                        // own first lookup and returns -21.
                        LisrSql.Add(string.Format($"update DMatrix set isDeleted=1, Cripto = -abs(Cripto) {sql_box} {sql_pallett} where Cripto = {CriptoId}"));
                    }
                    else
                    {
                        // Without release only isDeleted and the box and pallet fragments change,
                        // and the DMatrix row keeps its link to the sCripto code.
                        LisrSql.Add(string.Format($"update DMatrix set isDeleted=1  {sql_box} {sql_pallett} where Cripto = {CriptoId}"));
                    }

                    // Counters change only for a positive box id found in box mode; the box loses
                    // one item and Weight, e.g. Weight 350 takes WeigthBox from 7000 to 6650.
                    if (mParam.mCommonParameters.isBoxEnable && BoxID > 0)
                    {
                        LisrSql.Add(string.Format($"update sBoxes set Quantity = Quantity -1, WeigthBox = WeigthBox - {Weight} where id = {BoxID}"));
                        // The pallet row is located through the box's own LineID, OrderID and
                        // PallettNum in sBoxes, which the DMatrix negation above does not touch,
                        // and it loses Weight and one from ItemsCount.
                        if (mParam.mCommonParameters.isPallettEnable && PallettID > 0)
                            LisrSql.Add(string.Format($"update sPallett set Weight = Weight - {Weight}, ItemsCount = ItemsCount - 1 where LineID = (select LineID from sBoxes where id = {BoxID}) and OrderID = (select OrderID from sBoxes where id = {BoxID}) and PallettNum = (select PallettNum from sBoxes where id = {BoxID})"));
                    }

                    // All collected statements go to SQL_ExecMultiQueryTransaction as one batch in
                    // list order; a false result becomes -1.
                    if (!SQL_ExecMultiQueryTransaction(sqConnection, null, LisrSql, IsolationLevel.ReadUncommitted, releaseCripto ? "DeleteItemByCryptoId (1)" : "DeleteItemByCryptoId (2)"))
                        return -1;

                    return 1;

                }
            }
            catch (Exception exc)
            {
                LogCatch(exc, "DeleteItemByCryptoId");
                return -1;
            }
        }

        /// <summary>
        /// Same deletion as DeleteItemByCryptoId, but the item is chosen by the DMatrix id in
        /// result.ID and the box comes from result.BoxID, so no dMatrix lookup is made. A null
        /// result or an ID of zero or below returns -1 before any connection is opened; other codes
        /// match DeleteItemByCryptoId.
        /// </summary>
        public int DeleteItemByResult(Results result, Int32 Weight, bool releaseCripto)
        {
            try
            {
                if (result == null || result.ID <= 0) return -1;

                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "DeleteItemByResult");
                        return -1;
                    }

                    Int64 BoxID = result.BoxID;
                    Int64 PallettID = 0;
                    Int32 BoxIsCLosed = 0;

                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        // In box mode a BoxID of 0 returns -30 and a negative BoxID skips both the
                        // sBoxes check and the counter updates.
                        if (BoxID == 0) return -30;
                        if (BoxID > 0)
                        {
                            using (MySqlDataReader dr = new MySqlCommand(string.Format($"select isClosed, isUsed from sBoxes where id = {BoxID}"), sqConnection).ExecuteReader())
                            {
                                if (!dr.HasRows) return -21;
                                // The sBoxes columns are unboxed with (Int32) casts, so other
                                // column types throw and end in the outer catch with -1.
                                if (dr.Read()) { PallettID = (Int32)dr.GetValue(0); BoxIsCLosed = (Int32)dr.GetValue(1); } else return -21;
                            }
                            if (BoxIsCLosed == 0) return -32;
                        }
                    }

                    string sql_box = mParam.mCommonParameters.isBoxEnable ? ", box = -abs(box), BoxNum = -abs(BoxNum)" : "";
                    string sql_pallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -abs(pallett), PallettNum = -abs(PallettNum)" : "";

                    List<string> LisrSql = new List<string>();

                    // The sCripto statement is added only when the result carries a positive
                    // CriptoId; the DMatrix statement below still negates Cripto whenever
                    // releaseCripto is true.
                    if (releaseCripto && result.CriptoId > 0)
                        LisrSql.Add(mParam.mSqlInfo.GS_FreeType == 0 ? string.Format($"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id ={result.CriptoId}") : string.Format($"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id ={result.CriptoId}"));

                    // Because the DMatrix row is selected by its own id, the negated Cripto value
                    // does not affect which row a repeated call finds.
                    if (releaseCripto)
                        LisrSql.Add(string.Format($"update DMatrix set isDeleted=1, Cripto = -abs(Cripto) {sql_box} {sql_pallett} where id = {result.ID}"));
                    else
                        LisrSql.Add(string.Format($"update DMatrix set isDeleted=1 {sql_box} {sql_pallett} where id = {result.ID}"));

                    // Box and pallet totals change exactly as in DeleteItemByCryptoId, by one item
                    // and by the Weight argument.
                    if (mParam.mCommonParameters.isBoxEnable && BoxID > 0)
                    {
                        LisrSql.Add(string.Format($"update sBoxes set Quantity = Quantity -1, WeigthBox = WeigthBox - {Weight} where id = {BoxID}"));
                        if (mParam.mCommonParameters.isPallettEnable && PallettID > 0)
                            LisrSql.Add(string.Format($"update sPallett set Weight = Weight - {Weight}, ItemsCount = ItemsCount - 1 where LineID = (select LineID from sBoxes where id = {BoxID}) and OrderID = (select OrderID from sBoxes where id = {BoxID}) and PallettNum = (select PallettNum from sBoxes where id = {BoxID})"));
                    }

                    if (!SQL_ExecMultiQueryTransaction(sqConnection, null, LisrSql, IsolationLevel.ReadUncommitted, releaseCripto ? "DeleteItemByResult (1)" : "DeleteItemByResult (2)"))
                        return -1;

                    return 1;

                }
            }
            catch (Exception exc)
            {
                LogCatch(exc, "DeleteItemByResult");
                return -1;
            }
        }

        public int DeleteBoxByCryptoId(Int64 CriptoId, bool releaseCripto)
        {
            return -1;
        }

        /// <summary>
        /// Deletes a whole box by LineID, OrderID and BoxNum: it frees the sBoxes row, subtracts
        /// the box totals from its pallet and marks every DMatrix item of the box deleted. Results:
        /// 1 on success, -30 box not found, -31 box not closed, -32 box isUsed is 0, -1 on
        /// connection, batch or other failure.
        /// </summary>
        public int DeleteBox(int LineID, Int64 OrderID, Int32 BoxNum, bool releaseCripto, bool isUploadQS)
        {
            string sql;
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "DeleteBoxByKey");
                        return -1;
                    }
                    // isNotClosed is false here because only a closed box may be deleted; a query
                    // error inside GetBoxInfo is caught below and returns -1.
                    var mBox = GetBoxInfo(sqConnection, LineID, OrderID, BoxNum, false);

                    if (mBox == null) return -30;
                    if (mBox.isClosed == 0) return -31;
                    if (mBox.isUsed == 0) return -32;

                    string sql_box = mParam.mCommonParameters.isBoxEnable ? ", box = -abs(box), BoxNum = -abs(BoxNum)" : "";
                    string sql_pallett = mParam.mCommonParameters.isPallettEnable ? ", pallett = -abs(pallett), PallettNum = -abs(PallettNum)" : "";

                    List<string> LisrSql = new List<string>();

                    // The box row is set to isUsed 0 and, in pallet mode, its PallettId and
                    // PallettNum are negated so the box no longer points at a pallet by positive
                    // key.
                    LisrSql.Add(string.Format($"update sBoxes set isUsed = 0{(mParam.mCommonParameters.isPallettEnable ? ", PallettId = -abs(PallettId), PallettNum = -abs(PallettNum)" : "")} where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and BoxNum = {mBox.BoxNum}"));

                    // The pallet loses the full box totals, e.g. WeightBox 1200 and Quantity 24
                    // subtract 1200 from Weight, 1 from BoxCount and 24 from ItemsCount; a box
                    // with PallettNum 0 or below changes no pallet.
                    if (mParam.mCommonParameters.isPallettEnable && mBox.PallettNum > 0)
                        LisrSql.Add(string.Format($"update sPallett set Weight = Weight -{mBox.WeightBox}, BoxCount = BoxCount-1, ItemsCount = ItemsCount-{mBox.Quantity} where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and PallettNum = {mBox.PallettNum}"));

                    // The non-short-circuit & on two bools gives the same result as &&; sCripto is
                    // touched only when both releaseCripto and isUploadQS are true.
                    if (releaseCripto & isUploadQS)
                    {
                        // The sCripto rows are chosen through DMatrix.cripto, so this statement is
                        // added before the DMatrix update that sets Cripto to 0; with GS_FreeType
                        // 0 only isCheck is cleared, otherwise isUsed is cleared as well.
                        sql = mParam.mSqlInfo.GS_FreeType == 0 ? string.Format($"update sCripto set isCheck = 0 where id in (select cripto from DMatrix where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and BoxNum = {mBox.BoxNum})") : string.Format($"update sCripto set isUsed = 0, isCheck = 0 where id in (select cripto from DMatrix where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and BoxNum = {mBox.BoxNum})");
                        LisrSql.Add(sql);
                        sql = string.Format($"update DMatrix set isDeleted=1, Cripto = 0 {sql_box} {sql_pallett} where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and BoxNum = {mBox.BoxNum}");
                        LisrSql.Add(sql);
                    }
                    else
                    {
                        // Without isUploadQS, releaseCripto only sets Cripto to 0 in DMatrix and
                        // leaves sCripto as it is; without releaseCripto the items are just marked
                        // deleted.
                        sql = releaseCripto ? string.Format($"update DMatrix set isDeleted=1, Cripto = 0 {sql_box} {sql_pallett} where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and BoxNum = {mBox.BoxNum}") : string.Format($"update DMatrix set isDeleted=1 {sql_box} {sql_pallett} where LineID = {mBox.LineId} and OrderId = {mBox.OrderId} and BoxNum = {mBox.BoxNum}");
                        LisrSql.Add(sql);
                    }

                    // The log label records which of the two modes failed; a false result from the
                    // batch becomes -1.
                    if (!SQL_ExecMultiQueryTransaction(sqConnection, null, LisrSql, IsolationLevel.ReadUncommitted, releaseCripto ? "DeleteBoxByKey (1)" : "DeleteBoxByKey (2)"))
                        return -1;

                    return 1;

                }
            }
            catch (Exception exc)
            {
                LogCatch(exc, "DeleteBoxByKey");
                return -1;
            }

        }

        public int DeleteBoxById(Int64 BoxId, bool releaseCripto)
        {
            return -1;
        }

        public int DeleteBoxById(Int32 BoxID)
        {
            return -1;
        }

        public int UpdateBox(Int64 BoxId, Int32 Weight, Int32 Quantity)
        {
            return -1;
        }

        /// <summary>
        /// Adds signed deltas to a box's WeigthBox and Quantity in one UPDATE without reading the
        /// row first. It returns the affected-row count from ExecuteNonQuery, so 0 means no box
        /// matched the key, and -1 means the connection did not open or an error occurred.
        /// </summary>
        public int UpdateBox(int LineID, Int64 OrderID, Int32 BoxNum, Int32 Weight, Int32 Quantity)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "UpdateBoxByKey");
                        return -1;
                    }
                    // The sign is written out explicitly: Weight 350 gives "WeigthBox+350", Weight
                    // -350 gives "WeigthBox-350" and Weight 0 gives "WeigthBox+0", which leaves
                    // the column unchanged.
                    string cWeigthBox = Weight >= 0 ? string.Format($"WeigthBox+{Weight}") : string.Format($"WeigthBox-{(-Weight)}");
                    string cQuantity = Quantity >= 0 ? string.Format($"Quantity+{Quantity}") : string.Format($"Quantity-{(-Quantity)}");
                    // Both columns change in a single statement, so the row never holds a new
                    // weight with an old quantity.
                    MySqlCommand cmd = new MySqlCommand(string.Format($"update sBoxes set WeigthBox = {cWeigthBox}, Quantity = {cQuantity} where LineID = {LineID} and ORDERID = {OrderID} and BoxNum = {BoxNum}"), sqConnection);
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateBoxByKey");
                return -1;
            }
        }

        public int UpdatePallett(Int64 PallettId, Int32 Weight, Int32 Quantity)
        {
            return -1;
        }

        /// <summary>
        /// Adds signed deltas to a pallet's Weight and BoxCount; the Quantity argument is applied
        /// to BoxCount, and ItemsCount is not changed. Returns the affected-row count, 0 when no
        /// pallet matched, or -1 on failure.
        /// </summary>
        public int UpdatePallett(int LineID, Int64 OrderID, Int32 PallettNum, Int32 Weight, Int32 Quantity)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "UpdatePallettByKey");
                        return -1;
                    }
                    string cWeight = Weight >= 0 ? string.Format($"Weight+{Weight}") : string.Format($"Weight-{(-Weight)}");
                    // For example Quantity -1 gives "BoxCount-1", which removes one box from the
                    // count, and Quantity 2 gives "BoxCount+2".
                    string cBoxCount = Quantity >= 0 ? string.Format($"BoxCount+{Quantity}") : string.Format($"BoxCount-{(-Quantity)}");
                    MySqlCommand cmd = new MySqlCommand(string.Format($"update sPallett set Weight = {cWeight}, BoxCount = {cBoxCount} where LineID = {LineID} and ORDERID = {OrderID} and PallettNum = {PallettNum}"), sqConnection);
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdatePallettByKey");
                return -1;
            }
        }
    }
}
