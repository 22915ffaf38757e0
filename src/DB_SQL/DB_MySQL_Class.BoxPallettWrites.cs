/*
 * Writes box, pallet and barcode results for one production line to MySQL, along with an order's
 * running totals. Each public method opens its own connection and rejects a null or empty input
 * with -7. It then writes the rows and afterwards fills zero link columns in DMatrix, sBoxes and
 * sBoxCodes by joining on order id plus box or pallet number. Box and pallet writes update rows
 * that already have an ID one by one and batch every new row into one multi-row insert with
 * numbered parameters. Results are 0 or 1 on success, -1 for connection or exception failures, and
 * -8 or -9 for failed box or pallet statements.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DB_SQL
{
    partial class DB_MySQL_Class
    {
        /// <summary>
        /// Returns 0 on success, -7 for no records, -1 if the connection does not open or anything
        /// throws, -8 if an existing-box update fails and -9 if the batch insert fails. The box and
        /// pallet link updates run after the insert and their outcome does not affect the result.
        /// </summary>
        public int WriteResultBoxProcess(Common.MainParameters mParam, List<Common.ResultBox> resultBoxes)
        {
            String lsSql;
            int retValue = 0;
            // An empty list is rejected here, so the loop below runs at least once and the three
            // number sets are filled before the link updates use them.
            if (resultBoxes == null || resultBoxes.Count == 0)
            {
                return -7;
            }

            try
            {
                // A fresh connection per call; the using block disposes it on every return path,
                // including the early error returns.
                using (MySql.Data.MySqlClient.MySqlConnection cn =
                       new MySql.Data.MySqlClient.MySqlConnection(sql_connection_string))
                {
                    // Wait with a timeout returns false instead of throwing when the open is slow,
                    // so the state check below is what detects a failed or unfinished open.
                    cn.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (cn.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(cn), "WriteBoxCodesProcess");
                        return -1;
                    }

                    // insert
                    String sql = "";
                    int i = 0;
                    List<Sql_Pars> pari = new List<Sql_Pars>();
                    // These sets collect order ids, box numbers and pallet numbers from all
                    // records, updated and inserted alike, so the later link updates only touch
                    // rows for these orders and numbers.
                    HashSet<long> orderIds = new HashSet<long>();
                    HashSet<int> boxNums = new HashSet<int>();
                    HashSet<int> pallettNums = new HashSet<int>();
                    foreach (Common.ResultBox record in resultBoxes)
                    {
                        orderIds.Add(Convert.ToInt64(record.OrderId));
                        boxNums.Add(Convert.ToInt32(record.BoxNum));
                        pallettNums.Add(Convert.ToInt32(record.PallettNum));
                        // A non-zero ID means the box row already exists and is updated in place.
                        // An ID of 0 adds the record to the batch insert.
                        if (record.ID != 0)
                        {
                            List<Sql_Pars> _pari = new List<Sql_Pars>();
                            _pari.Add(new Sql_Pars("@code0", record.Code));
                            lsSql = String.Format(
                                " Update  sBoxes set WeigthBox = {1} ,Quantity={2},isClosed = {3} , isPrinted = {4}, Code = @code0, CriptoId = {5}, BoxDate= now() where id = {0}",
                                record.ID,
                                record.Weigth,
                                record.itemsCount, record.isClosed ? 1 : 0, record.isPrinted ? 1 : 0,
                                record.CriptoId);
                            // Each existing box gets its own statement and transaction. A failure
                            // returns -8 at once, so updates that already ran for earlier records
                            // are not undone here and later records are skipped.
                            if (SQL_ExecTransaction(cn, _pari, lsSql, IsolationLevel.ReadUncommitted,
                                    "WriteResultBoxProcess (1)") == false)
                            {
                                return -8;
                            }
                        }
                        else
                        {
                            // Builds one VALUES tuple. The code and order UUID go in as parameters
                            // suffixed with the batch index. For example, the second new record
                            // gets "@code1" and "@orderuuid1" as its last two parameter names,
                            // matching the parameters added below.
                            sql += String.Format(
                                "( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7},{8}, {9}, @code{10}, now(), @orderuuid{10}),",
                                mParam.LineID,
                                record.ProdId,
                                record.OrderId,
                                record.BoxNum,
                                record.PallettNum,
                                record.Weigth,
                                record.itemsCount,
                                record.isClosed ? 1 : 0,
                                record.isPrinted ? 1 : 0,
                                record.CriptoId,
                                i);
                            // add params fix '
                            pari.Add(new Sql_Pars(String.Format("@code{0}", i), record.Code));
                            pari.Add(new Sql_Pars(String.Format("@orderuuid{0}", i), record.OrderUUId));
                            // i counts only inserted records, not all records. With records [ID=5,
                            // ID=0, ID=0], the two new rows get suffixes 0 and 1.
                            i++;
                        }
                    }

                    // Every tuple ends with a comma, so the last one is trimmed off to make valid
                    // VALUES syntax.
                    sql = sql.TrimEnd(',');
                    // The string stays empty when every record had an ID; in that case no insert
                    // is sent.
                    if (sql != "")
                    {
                        lsSql = String.Format(
                            " insert into  sBoxes (LineID,ProdID,OrderID,BoxNum,PallettNum,WeigthBox,Quantity,isClosed,isPrinted,CriptoId,Code,BoxDate, OrderUUID) values  {0}",
                            sql);
                        // All new boxes go in one statement carrying the whole parameter list. A
                        // failure returns -9.
                        if (SQL_ExecTransaction(cn, pari, lsSql, IsolationLevel.ReadUncommitted,
                                "WriteResultBoxProcess (2)") == false)
                        {
                            return -9;
                        }
                    }

                    // update
                    // set boxes
                    String additionalOrderIdWhere = orderIds.Count > 0
                        ? String.Format(" AND DMatrix.OrderId IN ({0})", String.Join(",", orderIds))
                        : "";
                    // The IN lists are plain comma-joined numbers taken from the sets. For
                    // example, box numbers 3 and 7 give " AND DMatrix.BoxNum IN (3,7)".
                    String additionalBoxNumWhere = boxNums.Count > 0
                        ? String.Format(" AND DMatrix.BoxNum IN ({0})", String.Join(",", boxNums))
                        : "";
                    // When this flag is set, no id links are written at all. Only the box rows
                    // themselves are stored.
                    if (!mParam.mSqlInfo.isNotUseBoxAndPallettIds)
                    {
                        // Copies the sBoxes id into DMatrix rows whose box is still 0, matched by
                        // box number and order on this line. Rows already linked are left alone,
                        // so repeating the call is harmless.
                        lsSql = String.Format(
                            "UPDATE DMatrix INNER JOIN SBoxes ON DMatrix.BoxNum = SBoxes.BoxNum AND DMatrix.OrderId = SBoxes.OrderId AND SBoxes.LineId = {0} SET DMatrix.box = SBoxes.id WHERE DMatrix.box = 0 AND DMatrix.LineId = {0}{1}{2}",
                            mParam.LineID,
                            additionalOrderIdWhere,
                            additionalBoxNumWhere);
                        // The result of this link update is not checked. A failure here still lets
                        // the method continue and return 0.
                        SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted,
                            "WriteResultBoxProcess (5)");

                        // set boxes code
                        string additionalOrderIdWhere3 = orderIds.Count > 0
                            ? String.Format(" AND sBoxCodes.OrderId IN ({0})", String.Join(",", orderIds))
                            : "";
                        string additionalBoxNumWhere3 = boxNums.Count > 0
                            ? String.Format(" AND sBoxCodes.BoxNum IN ({0})", String.Join(",", boxNums))
                            : "";
                        // Gives the same box-id link to barcode rows in sBoxCodes whose boxId is
                        // still 0, joined to sBoxes the same way as the DMatrix update above.
                        lsSql = String.Format(
                            "UPDATE sBoxCodes INNER JOIN SBoxes ON sBoxCodes.BoxNum = SBoxes.BoxNum AND sBoxCodes.OrderId = SBoxes.OrderId AND SBoxes.LineId = {0} SET sBoxCodes.boxId = SBoxes.id WHERE sBoxCodes.boxId = 0 AND sBoxCodes.LineId = {0}{1}{2}",
                            mParam.LineID,
                            additionalOrderIdWhere3,
                            additionalBoxNumWhere3);
                        SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted,
                            "WriteResultBoxProcess (6)");
                    }

                    // set pallett
                    if (mParam.mCommonParameters.isPallettEnable)
                    {
                        // Pallet linking happens only when pallets are enabled. It sets
                        // sBoxes.pallettId from sPallett for boxes of these orders and pallet
                        // numbers that have no pallet id yet.
                        String additionalOrderIdWhere2 = orderIds.Count > 0
                            ? String.Format(" AND sBoxes.OrderId IN ({0})", String.Join(",", orderIds))
                            : "";
                        String additionalPallettNumWhere2 = pallettNums.Count > 0
                            ? String.Format(" AND sBoxes.PallettNum IN ({0})", String.Join(",", pallettNums))
                            : "";
                        // WriteResultPallettProcess runs the same sBoxes-to-sPallett update. The
                        // link is made whichever of the two writes runs second, provided the
                        // pallet row exists by then.
                        if (!mParam.mSqlInfo.isNotUseBoxAndPallettIds)
                        {
                            lsSql = String.Format(
                                "UPDATE sBoxes INNER JOIN sPallett ON sBoxes.PallettNum = sPallett.PallettNum AND sBoxes.OrderId = sPallett.OrderId AND sPallett.LineId = {0} SET sBoxes.pallettId = sPallett.id WHERE sBoxes.pallettId = 0 AND sBoxes.LineId = {0}{1}{2}",
                                mParam.LineID,
                                additionalOrderIdWhere2,
                                additionalPallettNumWhere2);
                            SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted,
                                "WriteResultProcess (3)");
                        }
                    }

                    // Reached only when the updates and the insert succeeded. The link updates
                    // above can fail without changing this 0.
                    return retValue;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the Convert calls on record fields, is logged
                // and ends in the -1 below.
                LogCatch(e, "WriteResultBoxProcess (3)");
            }

            return -1;
        }

        /// <summary>
        /// Stores barcode sets for boxes (any UnitType other than 2) and pallets (UnitType 2). Old
        /// live codes of the same units are soft-deleted first, then the new codes are inserted and
        /// box codes are linked to sBoxes ids. Every failure after the open returns -1. Returns 0
        /// on success and -7 for no records.
        /// </summary>
        public int WriteBoxCodesProcess(Common.MainParameters mParam, List<Common.BoxBarCodes> resultBoxCodes)
        {
            String lsSql;
            int retValue = 0;
            if (resultBoxCodes == null || resultBoxCodes.Count == 0)
            {
                return -7;
            }

            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection cn = new MySql.Data.MySqlClient.MySqlConnection(sql_connection_string))
                {
                    cn.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (cn.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(cn), "WriteBoxCodesProcess");
                        return -1;
                    }
                    // insert
                    String sql = "";
                    int i = 0;
                    List<Sql_Pars> pari = new List<Sql_Pars>();
                    // Each entry is one SQL condition text naming an order plus a box or pallet
                    // number. The sets drop duplicates when several records share a unit.
                    HashSet<string> oldUnitBoxConditions = new HashSet<string>();
                    HashSet<string> oldUnitPallettConditions = new HashSet<string>();
                    foreach (Common.BoxBarCodes record in resultBoxCodes)
                    {
                        // APP-1965 удаляем все штрихкоды короба или паллеты перед вставкой проверяем isDeleted = 0 потому при определенной скорости старт/стоп линии возможен ситуации, что упаковка не пишется
                        if (record.UnitType == 2)
                        {
                            // UnitType 2 records identify their unit by pallet number.
                            oldUnitPallettConditions.Add($"(sBoxCodes.OrderId = {record.OrderId} AND sBoxCodes.PallettNum = {record.PallettNum})");
                        }
                        else
                        {
                            // Every non-pallet UnitType lands here keyed by box number. The
                            // soft-delete below only matches such rows when their stored UnitType
                            // is 1.
                            oldUnitBoxConditions.Add($"(sBoxCodes.OrderId = {record.OrderId} AND sBoxCodes.BoxNum = {record.BoxNum})");
                        }
                        // One tuple per record with eight parameters suffixed by i and isDeleted
                        // fixed at 0. For example, the first record uses @ean13_0-style names
                        // "@ean130" through "@orderuuid0".
                        sql += $"  ({record.BoxId},{record.PallettId},{record.BoxNum},{record.PallettNum},{record.UnitType},{record.OrderId},@ean13{i},@itf14{i},@gs1128{i},@gs1databar{i},@sscc{i},@qrcode{i},@code128{i},0,{mParam.LineID},@orderuuid{i}),";
                        // Missing barcodes are stored as empty strings, not NULL. The order UUID
                        // is passed through unchanged.
                        pari.Add(new Sql_Pars(String.Format("@ean13{0}", i), record.EAN13 ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@itf14{0}", i), record.ITF14 ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@gs1128{0}", i), record.GS1_128 ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@gs1databar{0}", i), record.GS1DataBar ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@sscc{0}", i), record.SSCC ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@qrcode{0}", i), record.QRCode ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@code128{0}", i), record.Code_128 ?? ""));
                        pari.Add(new Sql_Pars(String.Format("@orderuuid{0}", i), record.OrderUUId));
                        i++;
                    }

                    sql = sql.TrimEnd(',');
                    if (sql != "")
                    {
                        // Builds at most two groups, one for boxes and one for pallets, each a
                        // chain of OR conditions. For example, boxes (order 10, box 1) and (10, 2)
                        // give "(sBoxCodes.UnitType = 1 AND ((…box 1…) OR (…box 2…)))".
                        var oldUnitConditions = new List<string>();
                        if (oldUnitBoxConditions.Count > 0)
                        {
                            oldUnitConditions.Add($"(sBoxCodes.UnitType = 1 AND ({String.Join(" OR ", oldUnitBoxConditions)}))");
                        }
                        if (oldUnitPallettConditions.Count > 0)
                        {
                            oldUnitConditions.Add($"(sBoxCodes.UnitType = 2 AND ({String.Join(" OR ", oldUnitPallettConditions)}))");
                        }
                        if (oldUnitConditions.Count > 0)
                        {
                            // The soft-delete must run before the insert. If it ran after, the new
                            // rows with isDeleted 0 would match the same conditions and be marked
                            // deleted too.
                            lsSql =
                                $"UPDATE sBoxCodes SET isDeleted = 1 WHERE sBoxCodes.LineId = {mParam.LineID} AND sBoxCodes.isDeleted = 0 AND ({String.Join(" OR ", oldUnitConditions)})";
                            if (SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (1)") == false)
                            {
                                return -1;
                            }
                        }
                        // Inserted as unlinked if the record's BoxId or PallettId was 0. The box
                        // link is filled by the update further down.
                        lsSql = $"insert into sBoxCodes   (BoxId,PallettId,BoxNum,PallettNum,UnitType,OrderId,EAN13,ITF14,GS1_128,GS1_DataBar,SSCC, QRCode, Code_128, isDeleted, LineId, OrderUUID) values  {sql}";

                        if (SQL_ExecTransaction(cn, pari, lsSql, IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (2)") == false)
                        {
                            return -1;
                        }
                    }

                    // update
                    String additionalWhere = oldUnitBoxConditions.Count > 0
                        ? $" AND ({String.Join(" OR ", oldUnitBoxConditions)})"
                        : "";
                    // additionalWhere limits the link to the boxes just written. If only pallet
                    // records came in, it is empty and the update covers every unlinked live box
                    // code on the line.
                    if (!mParam.mSqlInfo.isNotUseBoxAndPallettIds)
                    {
                        lsSql =
                            $"UPDATE sBoxCodes INNER JOIN SBoxes ON sBoxCodes.BoxNum = SBoxes.BoxNum AND sBoxCodes.OrderId = SBoxes.OrderId AND SBoxes.LineId = {mParam.LineID} SET sBoxCodes.boxId = SBoxes.id WHERE sBoxCodes.boxId = 0 AND sBoxCodes.UnitType = 1 AND sBoxCodes.isDeleted = 0 AND sBoxCodes.LineId = {mParam.LineID}{additionalWhere}";
                        // Unlike the box and pallet writes, a failed link update here is reported,
                        // as -1.
                        if (SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteBoxCodesProcess (3)") == false)
                        {
                            return -1;
                        }
                    }

                    return retValue;
                }
            }
            catch (Exception e)
            {
                LogCatch(e, "WriteBoxCodesProcess (3)");
            }
            return -1;
        }

        /// <summary>
        /// Returns 0 on success, -7 for no records, -9 if any pallet update or the batch insert
        /// fails, and -1 for connection failures or exceptions. Afterwards it fills pallet ids in
        /// DMatrix, sBoxes and sBoxCodes without checking the results.
        /// </summary>
        public int WriteResultPallettProcess(Common.MainParameters mParam, List<Common.ResultPallett> resultPallett)
        {
            String lsSql;
            int retValue = 0;
            if (resultPallett == null || resultPallett.Count == 0)
            {
                return -7;
            }

            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection cn =
                       new MySql.Data.MySqlClient.MySqlConnection(sql_connection_string))
                {
                    cn.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (cn.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(cn), "WriteResultPallettProcess");
                        return -1;
                    }


                    // insert
                    String sql = "";
                    int i = 0;
                    List<Sql_Pars> pari = new List<Sql_Pars>();
                    HashSet<long> orderIds = new HashSet<long>();
                    HashSet<int> pallettNums = new HashSet<int>();
                    foreach (Common.ResultPallett record in resultPallett)
                    {
                        orderIds.Add(Convert.ToInt64(record.OrderId));
                        pallettNums.Add(Convert.ToInt32(record.PallettNum));
                        // As with boxes, a non-zero ID updates the existing sPallett row and 0
                        // queues the record for the batch insert. isPrinted is written only on
                        // insert.
                        if (record.ID != 0)
                        {
                            lsSql = String.Format(
                                " Update  sPallett set Weight = {1} ,BoxCount={2},ItemsCount={3},isClosed = {4} ,PallettDate= now() where id = {0}", record.ID,
                                record.Weigth,
                                record.BoxCount,
                                record.ItemsCount,
                                record.isClosed ? 1 : 0);

                            // A failed update returns -9 immediately, leaving later records
                            // unwritten.
                            if (SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (1)") == false)
                            {
                                return -9;
                            }
                        }
                        else
                        {
                            // Eleven columns per tuple, with the order UUID as the only parameter.
                            // For example, the first new pallet ends its tuple with
                            // "now(),@orderuuid0".
                            sql += String.Format(
                                "( {0}, {1}, {2},{3}, {4}, {5}, {6}, {7}, {8}, now(),@orderuuid{9}),",
                                mParam.LineID,
                                record.ProdId,
                                record.OrderId,
                                record.PallettNum,
                                record.Weigth,
                                record.BoxCount,
                                record.ItemsCount,
                                record.isClosed ? 1 : 0,
                                record.isPrinted ? 1 : 0,
                                i);
                            // The parameter index matches the tuple just added, because i advances
                            // only for inserted pallets.
                            pari.Add(new Sql_Pars(String.Format("@orderuuid{0}", i), record.OrderUUId));
                            i++;
                        }
                    }


                    sql = sql.TrimEnd(',');
                    if (sql != "")
                    {
                        lsSql = String.Format(
                            " insert into  sPallett (LineID,ProdID,OrderID,PallettNum,Weight,BoxCount,ItemsCount,isClosed,isPrinted,PallettDate, OrderUUId) values  {0}",
                            sql);
                        // All new pallets go in one insert. A failure returns -9, the same code as
                        // a failed update.
                        if (SQL_ExecTransaction(cn, pari, lsSql, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)") == false)
                        {
                            return -9;
                        }
                    }

                    // update
                    String additionalOrderIdWhere = orderIds.Count > 0
                        ? String.Format(" AND DMatrix.OrderId IN ({0})", String.Join(",", orderIds))
                        : "";
                    String additionalPallettNumWhere = pallettNums.Count > 0
                        ? String.Format(" AND DMatrix.PallettNum IN ({0})", String.Join(",", pallettNums))
                        : "";
                    // The three link updates below run only when id linking is on. Each one fills
                    // only zeros, so rows already linked keep their values.
                    if (!mParam.mSqlInfo.isNotUseBoxAndPallettIds)
                    {
                        lsSql = String.Format(
                            "UPDATE DMatrix INNER JOIN sPallett ON DMatrix.PallettNum = sPallett.PallettNum AND DMatrix.OrderId = sPallett.OrderId AND sPallett.LineId = {0} SET DMatrix.pallett = sPallett.id WHERE DMatrix.pallett = 0 AND DMatrix.LineId = {0}{1}{2}",
                            mParam.LineID,
                            additionalOrderIdWhere,
                            additionalPallettNumWhere);
                        // DMatrix rows get the pallet id by order and pallet number. The result is
                        // ignored.
                        SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)");

                        // set boxes

                        String additionalOrderIdWhere2 = orderIds.Count > 0
                            ? String.Format(" AND sBoxes.OrderId IN ({0})", String.Join(",", orderIds))
                            : "";
                        String additionalPallettNumWhere2 = pallettNums.Count > 0
                            ? String.Format(" AND sBoxes.PallettNum IN ({0})", String.Join(",", pallettNums))
                            : "";
                        // Links boxes to pallets. The same statement runs in WriteResultBoxProcess
                        // when pallets are enabled, so boxes written before their pallet are
                        // linked here.
                        lsSql = String.Format(
                            "UPDATE sBoxes INNER JOIN sPallett ON sBoxes.PallettNum = sPallett.PallettNum AND sBoxes.OrderId = sPallett.OrderId AND sPallett.LineId = {0} SET sBoxes.pallettId = sPallett.id WHERE sBoxes.pallettId = 0 AND sBoxes.LineId = {0}{1}{2}",
                            mParam.LineID,
                            additionalOrderIdWhere2,
                            additionalPallettNumWhere2);
                        SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (2)");

                        // set boxes code
                        string additionalOrderIdWhere3 = orderIds.Count > 0
                            ? String.Format(" AND sBoxCodes.OrderId IN ({0})", String.Join(",", orderIds))
                            : "";
                        string additionalPallettNumWhere3 = pallettNums.Count > 0
                            ? String.Format(" AND sBoxCodes.PallettNum IN ({0})", String.Join(",", pallettNums))
                            : "";
                        // Only pallet-level barcode rows (UnitType 2) get PallettId here. Box
                        // barcode rows keep their pallet id as inserted.
                        lsSql = String.Format(
                            "UPDATE sBoxCodes INNER JOIN sPallett ON sBoxCodes.PallettNum = sPallett.PallettNum AND sBoxCodes.OrderId = sPallett.OrderId AND sPallett.LineId = {0} SET sBoxCodes.PallettId = sPallett.id WHERE sBoxCodes.PallettId = 0 AND sBoxCodes.UnitType = 2 AND sBoxCodes.LineId = {0}{1}{2}",
                            mParam.LineID,
                            additionalOrderIdWhere3,
                            additionalPallettNumWhere3);
                        SQL_ExecTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteResultPallettProcess (3)");
                    }

                    return retValue;
                }
            }
            catch (Exception e)
            {
                LogCatch(e, "WriteResultPallettProcess");
            }

            return -1;
        }

        /// <summary>
        /// Saves an order's totals and makes it the line's current order in two statements run
        /// together through SQL_ExecMultiQueryTransaction. Returns 1 if that call succeeds, 0 if it
        /// fails, -7 for a null input and -1 for connection failures or exceptions.
        /// </summary>
        public int WriteUpdateOrderProcess(Common.MainParameters mParam, Common.ResultOrderUpdate resultOrder)
        {
            List<String> lsSql = new List<string>();
            if (resultOrder == null)
            {
                return -7;
            }

            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection cn =
                       new MySql.Data.MySqlClient.MySqlConnection(sql_connection_string))
                {
                    cn.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (cn.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(cn), "WriteUpdateOrderProcess");
                        return -1;
                    }
                    // Format indexes: 0 is the id, 1 the items, 2 the weight, 3 the boxes and 5
                    // the pallets. CreateDate is set to now() on every call.
                    lsSql.Add(String.Format(
                        " Update  sOrders set ItemsCount = {1} ,WeigthCurrent={2},BoxCount = {3} ,PallettCount = {5},   CreateDate = now() where id = {0}",
                        resultOrder.Id, resultOrder.ItemsTotal, resultOrder.WeightTotal, resultOrder.BoxTotal,
                        resultOrder.WeightBox, resultOrder.PallettTotal, resultOrder.WeightPallett));
                    // Resets the line's current box and pallet ids to 0 and records the staff id
                    // from mParam. The WHERE clause picks the line by the parameter at index 7.
                    lsSql.Add(string.Format(
                        " UPDATE sLines SET CurrentOrderID = {0} ,CurrentBoxID = 0, CurrentStaffID = {8},CurrentPallettID=0, CurrentItemsCnt ={1}, CurrentWeight ={2}, CurrentBoxCnt = {3}, CurrentPallettCnt = {5} WHERE LineID= {7}",
                        resultOrder.Id, resultOrder.ItemsTotal, resultOrder.WeightTotal, resultOrder.BoxTotal,
                        resultOrder.WeightBox, resultOrder.PallettTotal, resultOrder.WeightPallett, mParam.LineID, mParam.mStaffInfo.ID));

                    // The statements run in one multi-query call. A false result gives 0, not a
                    // negative code.
                    return (SQL_ExecMultiQueryTransaction(cn, null, lsSql, IsolationLevel.ReadUncommitted, "WriteUpdateOrderProcess (1)") == true ? 1 : 0);
                }
            }
            catch (Exception e)
            {
                LogCatch(e, "WriteUpdateOrderProcess");
            }

            return -1;
        }
    }
}
