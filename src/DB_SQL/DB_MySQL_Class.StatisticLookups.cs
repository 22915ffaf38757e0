/*
 * Builds production statistics for one order on the configured line and resolves scanned data to
 * code, box and cripto records in MySQL. Each public method opens its own connection and waits up
 * to CONNECTION_TIMEOUT for it to open. If the connection is not open, or an exception occurs, the
 * method logs through LogCatch and returns null, false or -1. GetOrderStatistic reads DMatrix,
 * sReject, sBoxes and sPallett in order, then works out the current open box and pallet, or the
 * next number to use. UpdateDMatrix marks a code as deleted by storing negated box and pallet
 * references, and the statistic queries read those back with abs().
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace DB_SQL
{
    internal partial class DB_MySQL_Class
    {
        #region Методы

        /// <summary>
        /// Returns null if the connection cannot be opened or any step throws. Every query runs
        /// through SQL_GetCustomIntTransaction with ReadUncommitted isolation and is filtered by
        /// mParam.LineID and the given order.
        /// </summary>
        public Collate.OrderStatisticClass GetOrderStatistic(long OrderId)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    // Wait returns after CONNECTION_TIMEOUT even if opening has not finished, so
                    // the State check below decides whether to go on.
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetOrderStatistic");
                        return null;
                    }

                    #region DMatrix statistics
              
                    string sqlQuery = "";
                    List<List<int>> result;
                    List<int> tmp;
                    int dmatrix_items_count = 0;
                    int dmatrix_items_weight = 0;
                    int dmatrix_box_num = 0;
                    int dmatrix_pallett_num = 0;
                    int dmatrix_items_printed = 0;
                    int dmatrix_box_count_raw = 0;
                    int dmatrix_pallett_count_raw = 0;
                    int dmatrix_items_deleted = 0;
                    int dmatrix_deleted_box_num = 0;

                    //Общее количество и вес кодов потока (Общее число активных кодов)
                    sqlQuery = string.Format("select count(id), COALESCE(sum(weight),0), COALESCE(count(distinct(boxnum)),0), COALESCE(count(distinct(pallettnum)),0), COALESCE(sum(isprinted),0), COALESCE(max(boxnum),0), COALESCE(max(pallettnum),0) from DMatrix where LineId={0} and OrderId={1} and isDeleted=0",
                        mParam.LineID, OrderId);
                    SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1)", out result);
                    // A missing row is replaced by seven zeros, so each index guard below yields 0
                    // instead of throwing.
                    tmp = result != null && result.Count > 0 ? result[0] : new List<int>(new int[7]);
                    dmatrix_items_count = tmp.Count > 0 ? tmp[0] : 0;
                    dmatrix_items_weight = tmp.Count > 1 ? tmp[1] : 0;
                    dmatrix_box_count_raw = tmp.Count > 2 ? tmp[2] : 0;
                    dmatrix_pallett_count_raw = tmp.Count > 3 ? tmp[3] : 0;
                    dmatrix_items_printed = tmp.Count > 4 ? tmp[4] : 0;
                    dmatrix_box_num = tmp.Count > 5 ? tmp[5] : 0;
                    dmatrix_pallett_num = tmp.Count > 6 ? tmp[6] : 0;
                    // Negative maxima are clamped to 0 so that the later "> 0" tests treat them as
                    // "no box" or "no pallet yet".
                    if (dmatrix_box_num < 0) dmatrix_box_num = 0;
                    if (dmatrix_pallett_num < 0) dmatrix_pallett_num = 0;

                    //Удалённые
                    sqlQuery = string.Format("select COALESCE(count(id),0), COALESCE(max(abs(boxnum)),0) from DMatrix where LineId={0} and OrderId={1} and isDeleted=1",
                        mParam.LineID, OrderId);
                    SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (1.1)", out result);
                    tmp = result != null && result.Count > 0 ? result[0] : new List<int>(new int[2]);
                    dmatrix_items_deleted = tmp.Count > 0 ? tmp[0] : 0;
                    dmatrix_deleted_box_num = tmp.Count > 1 ? tmp[1] : 0;

                    //Суммарное количество кодов бракованных
                    int reject_count_all = 0;
                    int reject_count_server = 0;
                    int reject_count_gate = 0;
                    int reject_count_camera = 0;
                    // One row per RejectCode: count, code and printed sum. Rows with any other
                    // shape are skipped by the Count == 3 test.
                    sqlQuery = string.Format("select count(id),RejectCode, COALESCE(sum(isprinted),0) from sReject where LineId={0} and OrderId={1} group by RejectCode",
                                        mParam.LineID, OrderId);
                    SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (2)", out result);
                    foreach (List<int> item in result)
                    {
                        if (item.Count == 3)
                        {
                            // Every reject row adds to the total. Code 1 also adds its count to
                            // reject_count_gate and its printed sum to reject_count_camera. Code 9
                            // adds its count to reject_count_server. Other codes count only toward
                            // the total.
                            reject_count_all = reject_count_all + item[0];
                            switch (item[1])
                            {
                                case 1:
                                    reject_count_gate = reject_count_gate + item[0];
                                    reject_count_camera = reject_count_camera + item[2];
                                    break;
                                case 9:
                                    reject_count_server = reject_count_server + item[0];
                                    break;
                            }
                        }
                    }
                    #endregion

                    #region SBoxes statistics
                    // The current box is the highest box number among active codes. When every
                    // code has been deleted, the highest deleted box number is used, so a box that
                    // was emptied can still be looked up.
                    int curr_box_num = dmatrix_box_num;
                    if (curr_box_num == 0 && dmatrix_deleted_box_num > 0)
                        curr_box_num = dmatrix_deleted_box_num;

                    int box_id = 0;
                    int box_items_count = 0;
                    int box_items_weight = 0;
                    int box_is_completed = 0;
                    int sboxes_items_count_total = 0;
                    int sboxes_weight_total = 0;
                    if (curr_box_num > 0)
                    {
                        // Four scalar subqueries read the first used sBoxes row with this box
                        // number. The derived table bt sums Quantity and WeigthBox over all used
                        // boxes of the order. ifnull turns a missing row into 0.
                        sqlQuery = string.Format("select ifnull((select id from sBoxes where LineId = {0} and OrderID = {1} and BoxNum = {2} and isUsed = 1 limit 1), 0), ifnull((select Quantity from sBoxes where LineId = {0} and OrderID = {1} and BoxNum = {2} and isUsed = 1 limit 1), 0), ifnull((select WeigthBox from sBoxes where LineId = {0} and OrderID = {1} and BoxNum = {2} and isUsed = 1 limit 1), 0), ifnull((select isClosed from sBoxes where LineId = {0} and OrderID = {1} and BoxNum = {2} and isUsed = 1 limit 1), 0), ifnull(bt.ItemsCountTotal, 0), ifnull(bt.WeightTotal, 0) from (select ifnull(sum(Quantity), 0) as ItemsCountTotal, ifnull(sum(WeigthBox), 0) as WeightTotal from sBoxes where LineId = {0} and OrderID = {1} and isUsed = 1) bt",
                            mParam.LineID, OrderId, curr_box_num);
                        SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (3)", out result);
                        // Six zeros stand in for a missing row, which leaves box_id at 0 and sends
                        // the box section to the "new box" branch.
                        tmp = result != null && result.Count > 0 ? result[0] : new List<int>(new int[6]);
                        box_id = tmp.Count > 0 ? tmp[0] : 0;
                        box_items_count = tmp.Count > 1 ? tmp[1] : 0;
                        box_items_weight = tmp.Count > 2 ? tmp[2] : 0;
                        box_is_completed = tmp.Count > 3 ? tmp[3] : 0;
                        sboxes_items_count_total = tmp.Count > 4 ? tmp[4] : 0;
                        sboxes_weight_total = tmp.Count > 5 ? tmp[5] : 0;
                    }
                    #endregion

                    #region SPallett statistics
                    // Only the highest pallet number of active codes is used. Unlike boxes, there
                    // is no fallback to numbers of deleted codes.
                    int curr_pallett_num = dmatrix_pallett_num;

                    int pallett_id = 0;
                    int pallett_boxes_count = 0;
                    int pallett_items_count = 0;
                    int pallett_boxes_weight = 0;
                    int pallett_is_completed = 0;
                    int spallett_items_count_total = 0;
                    if (curr_pallett_num > 0)
                    {
                        // The per-pallet subqueries do not filter on isUsed, but the
                        // ItemsCountTotal sum counts only used pallets.
                        sqlQuery = string.Format("select ifnull((select id from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} limit 1), 0), ifnull((select BoxCount from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} limit 1), 0), ifnull((select ItemsCount from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} limit 1), 0), ifnull((select Weight from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} limit 1), 0), ifnull((select isClosed from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} limit 1), 0), ifnull(pt.ItemsCountTotal, 0) from (select ifnull(sum(ItemsCount), 0) as ItemsCountTotal from sPallett where LineId = {0} and OrderID = {1} and isUsed = 1) pt",
                            mParam.LineID, OrderId, curr_pallett_num);
                        SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (4)", out result);
                        tmp = result != null && result.Count > 0 ? result[0] : new List<int>(new int[6]);
                        pallett_id = tmp.Count > 0 ? tmp[0] : 0;
                        pallett_boxes_count = tmp.Count > 1 ? tmp[1] : 0;
                        pallett_items_count = tmp.Count > 2 ? tmp[2] : 0;
                        pallett_boxes_weight = tmp.Count > 3 ? tmp[3] : 0;
                        pallett_is_completed = tmp.Count > 4 ? tmp[4] : 0;
                        spallett_items_count_total = tmp.Count > 5 ? tmp[5] : 0;
                    }

                    // When the pallet was not found or is closed, the next candidate number is
                    // probed for an open, used row. For example, if pallet 2 is closed, pallet 3
                    // is checked. If pallet 3 exists with isClosed = 0, it becomes the current
                    // pallet.
                    int empty_pallett_num = curr_pallett_num;
                    if (pallett_id <= 0 || pallett_is_completed != 0)
                    {
                        // A missing but non-zero pallet number is probed as it stands, while a
                        // closed pallet or number 0 moves on to the next number.
                        if (pallett_is_completed > 0 || empty_pallett_num == 0)
                            empty_pallett_num = empty_pallett_num + 1;

                        if (empty_pallett_num > 0)
                        {
                            sqlQuery = string.Format("select ifnull((select id from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} and isUsed = 1 and isClosed = 0 limit 1), 0), ifnull((select BoxCount from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} and isUsed = 1 and isClosed = 0 limit 1), 0), ifnull((select ItemsCount from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} and isUsed = 1 and isClosed = 0 limit 1), 0), ifnull((select Weight from sPallett where LineId = {0} and OrderID = {1} and PallettNum = {2} and isUsed = 1 and isClosed = 0 limit 1), 0)",
                                mParam.LineID, OrderId, empty_pallett_num);
                            SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (4.1)", out result);
                            tmp = result != null && result.Count > 0 ? result[0] : new List<int>(new int[4]);
                            int tmp_v = tmp.Count > 0 ? tmp[0] : 0;
                            // The probe result is adopted only when an id was found, so a failed
                            // probe leaves the earlier pallet values unchanged.
                            if (tmp_v > 0)
                            {
                                pallett_id = tmp_v;
                                curr_pallett_num = empty_pallett_num;
                                pallett_boxes_count = tmp.Count > 1 ? tmp[1] : 0;
                                pallett_items_count = tmp.Count > 2 ? tmp[2] : 0;
                                pallett_boxes_weight = tmp.Count > 3 ? tmp[3] : 0;
                                pallett_is_completed = 0;
                            }
                        }
                    }

                    // The highest pallet number ever recorded for the order, taken with abs() so
                    // negated, deleted entries count. It keeps a new pallet number from colliding
                    // with an existing one.
                    sqlQuery = string.Format("select COALESCE((select max(abs(PallettNum)) from sPallett where LineId={0} and OrderId={1}),0)",
                        mParam.LineID, OrderId);
                    SQL_GetCustomIntTransaction(sqConnection, sqlQuery, IsolationLevel.ReadUncommitted, "GetOrderStatistic (4.2)", out result);
                    tmp = result != null && result.Count > 0 ? result[0] : new List<int>(new int[1]);
                    int max_pallett_num = tmp.Count > 0 ? tmp[0] : 0;
                    #endregion

                    #region Собираем статистику
                    Collate.OrderStatisticClass os = new Collate.OrderStatisticClass();
                    os.items_full_readed = dmatrix_items_count;
                    os.items_full_weight = dmatrix_items_weight;
                    // The printed total adds the printed sum from RejectCode 1 rejects to the
                    // printed sum of active codes.
                    os.items_full_printed = dmatrix_items_printed + reject_count_camera;
                    os.items_full_reject = reject_count_all;
                    os.items_gate_reject = reject_count_server;
                    os.items_cameraread_reject = reject_count_gate;
                    os.items_full_deleted = dmatrix_items_deleted;
                    // All codes seen equal active plus deleted plus rejected. For example, 100
                    // active, 3 deleted and 5 rejected give 108.
                    os.items_full_count = dmatrix_items_count + dmatrix_items_deleted + reject_count_all;

                    os.dmatrix_box_count_raw = dmatrix_box_count_raw;
                    os.dmatrix_pallett_count_raw = dmatrix_pallett_count_raw;
                    os.sboxes_items_count_total = sboxes_items_count_total;
                    os.sboxes_weight_total = sboxes_weight_total;
                    os.spallett_items_count_total = spallett_items_count_total;
                    #endregion

                    #region box
                    // box_count starts as the number of distinct box numbers among active codes,
                    // and an open current box is then excluded from it.
                    os.box_count = dmatrix_box_count_raw;
                    if (box_id > 0 && box_is_completed == 0)
                    {
                        //коробка открыта
                        os.box_ID = box_id;
                        os.box_num = curr_box_num;
                        os.box_items_count = box_items_count;
                        os.box_items_weight = box_items_weight;
                        // The count is lowered only when the open box is the one taken from active
                        // codes. A box reached through the deleted-number fallback was never part
                        // of dmatrix_box_count_raw.
                        if (curr_box_num > 0 && curr_box_num == dmatrix_box_num)
                            os.box_count--;
                    }
                    else
                    {
                        //коробка закрыта или ещё не существует = делаем номер коробки пустым
                        int new_box_num = curr_box_num;
                        if (box_is_completed > 0 || new_box_num == 0)
                            new_box_num = new_box_num + 1;
                        if (dmatrix_deleted_box_num > 0 && dmatrix_deleted_box_num >= new_box_num)
                            new_box_num = dmatrix_deleted_box_num + 1;

                        os.box_num = new_box_num;
                    }

                    #endregion

                    #region pallett
                    // Same rule as boxes: pallett_count holds the other pallets, so an open
                    // current pallet is subtracted from it.
                    os.pallett_count = dmatrix_pallett_count_raw;
                    if (pallett_id > 0 && pallett_is_completed == 0)
                    {
                        //кипета открыта - берём в обработку её
                        os.pallett_ID = pallett_id;
                        os.pallett_num = curr_pallett_num;
                        os.pallett_boxes_count = pallett_boxes_count;
                        os.pallett_items_count = pallett_items_count;
                        os.pallett_boxes_weight = pallett_boxes_weight;

                        if (curr_pallett_num > 0 && curr_pallett_num == dmatrix_pallett_num)
                            os.pallett_count--;
                    }
                    else
                    {
                        // A pallet number taken from active codes that has no open, used sPallett
                        // row is still reported as the current number and removed from the count.
                        if (curr_pallett_num > 0 && pallett_is_completed == 0 && dmatrix_pallett_count_raw > 0)
                        {
                            os.pallett_num = curr_pallett_num;
                            os.pallett_count--;
                        } else
                        {
                            // Otherwise the probed number is used, raised past max_pallett_num
                            // when needed. For example, with empty_pallett_num 3 and max 5, the
                            // new pallet number is 6.
                            int new_pallett_num = empty_pallett_num;
                            if (max_pallett_num > 0 && max_pallett_num >= empty_pallett_num)
                                new_pallett_num = max_pallett_num + 1;
                            os.pallett_num = new_pallett_num;
                        }
                    }

                    #endregion

                    return os;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetOrderStatistic(OrderId=" + OrderId + ")");
                return null;
            }
        }

        /// <summary>
        /// Returns matching ids as a list. The list is empty when nothing matches, and null on
        /// connection failure or an exception. The GS separator (0x1D) is removed from the scan
        /// before comparison.
        /// </summary>
        public List<long> GetCriptoIdFromScannerData(string Data, bool isUseQS, long OrderId)
        {
            try
            {
                List<long> result = new List<long>();
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetCriptoIdFromScannerData");
                        return null;
                    }
                    if (isUseQS)
                    {
                        // With isUseQS, an sCripto row matches when its Serial, GTIN and CRIPTO93
                        // all occur inside the scanned text. BINARY makes the search case- and
                        // byte-sensitive. Rows with OrderId 0 are accepted alongside those of the
                        // given order.
                        MySqlCommand multipleId = new MySqlCommand("select id "
                                                                    + "from sCripto "
                                                                    + string.Format("where isUsed = 1 and CodeType = 0 and (OrderId=0 or OrderId = {0}) ", OrderId)
                                                                    + "and LOCATE(BINARY Serial, BINARY @RData) > 0  "
                                                                    + "and LOCATE(BINARY GTIN, BINARY @RData) > 0 "
                                                                    + "and LOCATE(BINARY CRIPTO93, BINARY @RData) > 0", sqConnection)
                        { CommandTimeout = 5 };

                        MySqlParameter parameterRData = new MySqlParameter();
                        parameterRData.ParameterName = "@RData";
                        // The scanned text is passed as a parameter, so it is not spliced into the
                        // SQL string.
                        parameterRData.Value = Data.Replace("\x1D", "");
                        parameterRData.DbType = DbType.String;
                        parameterRData.Direction = ParameterDirection.Input;
                        multipleId.Parameters.Add(parameterRData);

                        using (MySqlDataReader reader = multipleId.ExecuteReader())
                        {
                            if (!reader.HasRows)
                            {
                                return result;
                            }                            

                            while (reader.Read())
                            {
                                // The column type name is passed with each value so GetValueLong
                                // can convert it.
                                string fieldTypeName0 = reader.GetDataTypeName(0).ToUpper();
                                long valueId = GetValueLong(reader.GetValue(0), fieldTypeName0);                                
                                result.Add(valueId);
                            }
                        }

                        return result;
                    }
                    else
                    {
                        // Without isUseQS, the whole scan must equal a DMatrix code of the order
                        // exactly, and the method returns that row's cripto column rather than an
                        // sCripto id.
                        MySqlCommand multipleId = new MySqlCommand("select cripto "
                                                                    + "from dmatrix "
                                                                    + string.Format("where orderId = {0} ", OrderId)
                                                                    + "and BINARY code = BINARY @RData", sqConnection)
                        { CommandTimeout = 5 };

                        MySqlParameter parameterRData = new MySqlParameter();
                        parameterRData.ParameterName = "@RData";
                        parameterRData.Value = Data.Replace("\x1D", "");
                        parameterRData.DbType = DbType.String;
                        parameterRData.Direction = ParameterDirection.Input;
                        multipleId.Parameters.Add(parameterRData);

                        using (MySqlDataReader reader = multipleId.ExecuteReader())
                        {
                            if (!reader.HasRows)
                            {
                                return result;
                            }

                            while (reader.Read())
                            {
                                string fieldTypeName0 = reader.GetDataTypeName(0).ToUpper();
                                long valueId = GetValueLong(reader.GetValue(0), fieldTypeName0);
                                result.Add(valueId);
                            }
                        }

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetCriptoIdFromScannerData");
                return null;
            }
        }

        /// <summary>
        /// Returns distinct ids of used boxes of the order whose box codes (UnitType 1, not
        /// deleted) match the scan exactly in any of the seven barcode columns. The box is matched
        /// on line, order and number, and the order filter applies to sBoxes only.
        /// </summary>
        public List<long> GetBoxesFromScannerData(string Data, long OrderId)
        {
            try
            {
                List<long> result = new List<long>();
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetBoxesFromScannerData");
                        return null;
                    }
                   
                    MySqlCommand multipleId = new MySqlCommand("select distinct b.id "
                                                                   + "from sBoxCodes c, sBoxes b "
                                                                   + "where (BINARY c.EAN13 = BINARY @RData or BINARY c.ITF14 = BINARY @RData or BINARY c.GS1_128 = BINARY @RData or BINARY c.GS1_DataBar = BINARY @RData or BINARY c.SSCC = BINARY @RData  or BINARY c.QRCode = BINARY @RData or BINARY c.Code_128 = BINARY @RData) "
                                                                   + string.Format("and c.UnitType = 1 and c.isDeleted = 0 and c.LineId = b.LineId and c.OrderId = b.OrderId and c.BoxNum = b.BoxNum and b.OrderID = {0} and b.isUsed = 1", OrderId), sqConnection)
                    { CommandTimeout = 5 };

                    MySqlParameter parameterRData = new MySqlParameter();
                    parameterRData.ParameterName = "@RData";
                    parameterRData.Value = Data.Replace("\x1D", "");
                    parameterRData.DbType = DbType.String;
                    parameterRData.Direction = ParameterDirection.Input;
                    multipleId.Parameters.Add(parameterRData);

                    using (MySqlDataReader reader = multipleId.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            return result;
                        }

                        while (reader.Read())
                        {
                            string fieldTypeName0 = reader.GetDataTypeName(0).ToUpper();
                            long valueId = GetValueLong(reader.GetValue(0), fieldTypeName0);
                            result.Add(valueId);
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxesFromScannerData");
                return null;
            }
        }

        /// <summary>
        /// Returns distinct box numbers instead of ids. Besides the sBoxCodes columns, it also
        /// compares the box's own Code with char(29) removed, so a box with no code rows can still
        /// match.
        /// </summary>
        public List<int> GetBoxNumsFromScannerData(string Data, long OrderId)
        {
            try
            {
                List<int> result = new List<int>();
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetBoxNumsFromScannerData");
                        return null;
                    }

                    // Because the WHERE clause requires one of the comparisons to be true, a box
                    // whose joined code columns are null can match only through b.Code.
                    MySqlCommand multipleId = new MySqlCommand("select distinct b.BoxNum "                                                               
                                                                   + "from sBoxes b left join sBoxCodes c on c.LineId = b.LineId and c.OrderId = b.OrderId and c.BoxNum = b.BoxNum and c.UnitType = 1 and c.isDeleted = 0 "
                                                                   + string.Format("where b.OrderID = {0} and b.isUsed = 1 and (BINARY c.EAN13 = BINARY @RData or BINARY c.ITF14 = BINARY @RData or BINARY c.GS1_128 = BINARY @RData or BINARY c.GS1_DataBar = BINARY @RData or BINARY c.SSCC = BINARY @RData or BINARY c.QRCode = BINARY @RData or BINARY c.Code_128 = BINARY @RData or BINARY replace(ifnull(b.Code,''), char(29), '') = BINARY @RData)", OrderId), sqConnection)
                    { CommandTimeout = 5 };

                    MySqlParameter parameterRData = new MySqlParameter();
                    parameterRData.ParameterName = "@RData";
                    parameterRData.Value = Data.Replace("\x1D", "");
                    parameterRData.DbType = DbType.String;
                    parameterRData.Direction = ParameterDirection.Input;
                    multipleId.Parameters.Add(parameterRData);

                    using (MySqlDataReader reader = multipleId.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            return result;
                        }

                        while (reader.Read())
                        {
                            string fieldTypeName0 = reader.GetDataTypeName(0).ToUpper();
                            int valueId = GetValueInt(reader.GetValue(0), fieldTypeName0);
                            result.Add(valueId);
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxNumsFromScannerData");
                return null;
            }
        }

        /// <summary>
        /// Result codes: 1 when the box's cripto is marked checked, -1 on connection failure or
        /// exception, -2 when no box matches, -3 when more than one matches, -4 when the matched
        /// box has no positive CriptoId, and -5 when marking did not take effect.
        /// </summary>
        public int ValidateBoxCriptoCode(string Data, int LineId, long OrderId)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "ValidateBoxCriptoCode");
                        return -1;
                    }

                    MySqlCommand cmd = new MySqlCommand("select b.CriptoId "
                                                       + "from sBoxes b "
                                                       + "where b.LineID = @LineId and b.OrderID = @OrderId and b.isUsed = 1 and BINARY replace(ifnull(b.Code,''), char(29), '') = BINARY @RData", sqConnection)
                    { CommandTimeout = 5 };
                    cmd.Parameters.AddWithValue("@LineId", LineId);
                    cmd.Parameters.AddWithValue("@OrderId", OrderId);
                    cmd.Parameters.AddWithValue("@RData", Data.Replace("\x1D", ""));

                    long CriptoId = 0;
                    int found = 0;
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            found++;
                            // Reading stops at the second row, so an ambiguous scan returns -3
                            // before any update is made.
                            if (found > 1)
                            {
                                return -3;
                            }
                            else
                            {
                                string fieldTypeName0 = reader.GetDataTypeName(0).ToUpper();
                                CriptoId = GetValueLong(reader.GetValue(0), fieldTypeName0);
                            }
                        }
                    }

                    if (found == 0)
                        return -2;

                    if (CriptoId <= 0)
                        return -4;

                    // Marks the cripto record as checked. This update is the only write the method
                    // makes.
                    MySqlCommand cmd_c = new MySqlCommand("update sCripto set isCheck = 1 where id = @CriptoId", sqConnection)
                    { CommandTimeout = 5 };
                    cmd_c.Parameters.AddWithValue("@CriptoId", CriptoId);

                    if (cmd_c.ExecuteNonQuery() > 0)
                        return 1;

                    // When the update reports no affected rows, this count tells whether the row
                    // already has isCheck = 1. In that case the code still counts as validated and
                    // yields 1.
                    MySqlCommand ifcheck_c = new MySqlCommand("select ifnull(count(id), 0) from sCripto where id = @CriptoId and isCheck = 1", sqConnection)
                    { CommandTimeout = 5 };
                    ifcheck_c.Parameters.AddWithValue("@CriptoId", CriptoId);

                    return Convert.ToInt32(ifcheck_c.ExecuteScalar()) > 0 ? 1 : -5;                    
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "ValidateBoxCriptoCode");
                return -1;
            }
        }

        /// <summary>
        /// Rewrites one DMatrix row's box, pallet and cripto links and its isDeleted flag, then
        /// optionally releases the cripto record. Returns false for a non-positive result.ID, when
        /// no DMatrix row was updated, when the cripto update affected nothing, or on failure.
        /// </summary>
        public bool UpdateDMatrix(Common.Results result, bool isDelete, bool releaseCripto)
        {
            try
            {
                if (result.ID <= 0)
                {
                    return false;
                }

                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "UpdateDMatrix");
                        return false;
                    }

                    int count = 0;

                    // On delete, positive references are negated instead of cleared, so the
                    // original numbers survive. For example, BoxNum 4 becomes -4. Values that are
                    // already zero or negative are kept as they are.
                    long boxId = (isDelete && result.BoxID > 0) ? -result.BoxID : result.BoxID;
                    int boxNum = (isDelete && result.BoxNum > 0) ? -result.BoxNum : result.BoxNum;

                    long pallettId = (isDelete && result.PallettID > 0) ? -result.PallettID : result.PallettID;
                    int pallettNum = (isDelete && result.PallettNum > 0) ? -result.PallettNum : result.PallettNum;

                    // The cripto reference is negated only when the code is both deleted and
                    // released.
                    long criptoId = (isDelete && releaseCripto && result.CriptoId > 0) ? -result.CriptoId : result.CriptoId;

                    using (MySqlCommand cmd = new MySqlCommand($"update DMatrix set Box = {boxId}, BoxNum = {boxNum}, Pallett = {pallettId},PallettNum = {pallettNum}, Cripto = {criptoId}, isDeleted = {(isDelete ? 1 : 0)} where id = {result.ID}", sqConnection))
                    {
                        count = cmd.ExecuteNonQuery();
                    }

                    // The cripto record is not touched when the DMatrix row was not updated.
                    if (count <= 0)
                        return false;

                    if (releaseCripto)
                    {
                        // The absolute value is used because result.CriptoId may already hold a
                        // negated reference.
                        long toupdate_id = (result.CriptoId > 0) ? result.CriptoId : (-result.CriptoId);
                        // GS_FreeType 0 keeps the cripto marked used but disabled. Any other value
                        // returns it to the pool as unused and enabled. isCheck is reset in both
                        // cases.
                        string qs_query = mParam.mSqlInfo.GS_FreeType == 0
                           ? $"update sCripto set isUsed = 1, isCheck = 0, isEnable = 0 where id = {toupdate_id}"
                           : $"update sCripto set isUsed = 0, isCheck = 0, isEnable = 1 where id = {toupdate_id}";

                        using (MySqlCommand cmd_qs = new MySqlCommand(qs_query, sqConnection))
                        {
                            count = cmd_qs.ExecuteNonQuery();
                        }
                    }

                    // count now holds the result of the cripto update when one ran, otherwise the
                    // result of the DMatrix update.
                    return count > 0;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "UpdateDMatrix");
                return false;
            }
        }

        public Common.BoxInfo_Class GetBoxInfo(long BoxID, bool isNotClosed)
        {
            return null;
        }

        /// <summary>
        /// All three keys must be positive. Otherwise null is returned without querying, even
        /// though the connection was opened. Log entries use the tag "GetBoxInfoByKey".
        /// </summary>
        public Common.BoxInfo_Class GetBoxInfo(int LineID, long OrderID, int BoxNum, bool isNotClosed)
        {
            try
            {
                using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "GetBoxInfoByKey");
                        return null;
                    }

                    Common.BoxInfo_Class box_info = null;
                    if (LineID > 0 && OrderID > 0 && BoxNum > 0)
                    {
                        // The lookup is handed to an overload that takes the already open
                        // connection.
                        box_info = GetBoxInfo(sqConnection, LineID, OrderID, BoxNum, isNotClosed);
                    }

                    return box_info;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetBoxInfoByKey");
                return null;
            }
        }

        /// <summary>
        /// Reads a single sBoxes row by id, optionally only when it is not closed, and returns null
        /// when no row matches.
        /// </summary>
        private Common.BoxInfo_Class GetBoxInfo(MySqlConnection sqConnection, long BoxID, bool isNotClosed)
        {
            Common.BoxInfo_Class res = new Common.BoxInfo_Class();

            MySqlCommand cmd = new MySqlCommand(isNotClosed ? $"SELECT * FROM sBoxes where isClosed=0 and id = {BoxID}" : $"SELECT * FROM sBoxes where id = {BoxID}", sqConnection)
            { CommandTimeout = 5 };

            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                int cols_cnt = reader.FieldCount;
                // Only the first row is read.
                if (reader.Read())
                {
                    for (int i = 0; i < cols_cnt; i++)
                    {
                        string fieldTypeName = reader.GetDataTypeName(i).ToUpper();
                        object value = reader.GetValue(i);

                        // Columns are matched by upper-cased name, so the table's column order
                        // does not matter. Columns not listed in the switch are ignored.
                        string fieldNameUC = reader.GetName(i).ToUpper();

                        // A value that fails to convert is skipped, and that property keeps its
                        // default while the other columns are still read.
                        try
                        {
                            switch (fieldNameUC)
                            {
                                case "ID":
                                    res.ID = GetValueLong(value, fieldTypeName);
                                    break;
                                case "ORDERID":
                                    res.OrderId = GetValueLong(value, fieldTypeName);
                                    break;
                                case "ORDERUUID":
                                    res.OrderUUId = GetValueGuid(value, fieldTypeName);
                                    break;
                                case "LINEID":
                                    res.LineId = GetValueInt(value, fieldTypeName);
                                    break;
                                case "BOXNUM":
                                    res.BoxNum = GetValueInt(value, fieldTypeName);
                                    break;
                                // The column is matched by its spelling WEIGTHBOX and stored in
                                // WeightBox.
                                case "WEIGTHBOX":
                                    res.WeightBox = GetValueInt(value, fieldTypeName);
                                    break;
                                case "QUANTITY":
                                    res.Quantity = GetValueInt(value, fieldTypeName);
                                    break;
                                case "PALLETTID":
                                    res.PallettId = GetValueLong(value, fieldTypeName);
                                    break;
                                case "PALLETTNUM":
                                    res.PallettNum = GetValueInt(value, fieldTypeName);
                                    break;
                                case "CODE":
                                    res.Code = GetValueString(value, fieldTypeName);
                                    break;
                                case "CRIPTOID":
                                    res.CriptoId = GetValueLong(value, fieldTypeName);
                                    break;
                                case "ISPRINTED":
                                    res.isPrinted = GetValueInt(value, fieldTypeName);
                                    break;
                                case "ISCLOSED":
                                    res.isClosed = GetValueInt(value, fieldTypeName);
                                    break;
                                case "ISUSED":
                                    res.isUsed = GetValueInt(value, fieldTypeName);
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch { }
                    }

                    return res;
                }
            }

            return null;
        }

        #endregion

    }
}
