/*
 * Reads product, marking-record and crypto-code rows from a MySQL database, and reserves or
 * releases crypto codes for a production order. Each public method that reaches the database opens
 * its own connection from sql_connection_string and waits up to CONNECTION_TIMEOUT for it to open.
 * If the open fails, it logs through LogCatch and returns null, or -1 in ReleaseCriptoCodes. Rows
 * become objects column by column: each column name is upper-cased, matched in a switch and
 * converted by the GetValueLong, GetValueInt, GetValueString or GetValueGuid helpers. A conversion
 * error on one column is logged and the loop moves on to the next column. In sCripto, the
 * reserving GetCriptoCodes overload locks free rows and sets isUsed to 1 in one transaction, and
 * ReleaseCriptoCodes later sets isUsed back to 0 for reserved IDs whose isCheck is still 0.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using MySql.Data.MySqlClient;
using Common;

namespace DB_SQL
{
    internal partial class DB_MySQL_Class
    {
        #region Production


        /// <summary>
        /// Чтение таблицы Production из основной базы
        /// </summary>
        private List<Common.ProductionClass> ReadProduction(MySqlConnection sqConnection, long ProductionId)
        {
            // A ProductionId of zero or below selects every row, and a positive one selects only
            // that ID; for example 0 gives "SELECT * FROM sProduction " and 5 gives "... where
            // ID=5 ". The connection must already be open, and the method never opens or closes
            // it.
            string queryString = ProductionId <= 0 ? string.Format("SELECT * FROM sProduction ") : string.Format("SELECT * FROM sProduction where ID={0} ", ProductionId);
            MySqlCommand tpCommand = new MySqlCommand(queryString, sqConnection);
            List<Common.ProductionClass> tpList = new List<Common.ProductionClass>();
            using (MySqlDataReader sqReader = tpCommand.ExecuteReader())
            {
                // All rows of one result share the same columns, so the count is read once before
                // the row loop.
                int FieldCount = sqReader.FieldCount;
                while (sqReader.Read())
                {
                    // Properties whose columns are absent from the result, or whose conversion
                    // throws, keep the values set by this constructor.
                    Common.ProductionClass itemProduction = new ProductionClass(0);
                    for (int i = 0; i < FieldCount; i++)
                    {
                        // Both the type name and the column name are upper-cased, so the switch
                        // matches whatever case the server reports; a column named "ProdName"
                        // becomes "PRODNAME".
                        string type = sqReader.GetDataTypeName(i).ToUpper();
                        object val = sqReader.GetValue(i);
                        string fieldName = sqReader.GetName(i).ToUpper();
                        // This try covers one column only, so a value that fails to convert is
                        // logged with its column name and the remaining columns of the same row
                        // are still filled.
                        try
                        {
                            // The match is by column name, and several columns feed differently
                            // named properties: SHILDNUM goes to ShildID, DAYSOFOUT to StorLife,
                            // SERTNAME to SerName, ISSTATICMEASURE to isStaticWeigth and
                            // CAMERAPOSITION to ParametrGroup. Columns with no case fall to
                            // default and are ignored.
                            switch (fieldName)
                            {
                                case "ID":
                                    itemProduction.ID = GetValueLong(val, type);
                                    break;
                                case "SHILDNUM":
                                    itemProduction.ShildID = GetValueLong(val, type);
                                    break;
                                case "ISUSE":
                                    itemProduction.isUse = GetValueInt(val, type);
                                    break;
                                case "PRODNAME":
                                    itemProduction.Name = GetValueString(val, type);
                                    break;
                                case "CAPTION":
                                    itemProduction.Caption = GetValueString(val, type);
                                    break;
                                case "COMPOUND":
                                    itemProduction.Compound = GetValueString(val, type);
                                    break;
                                case "COMMENT":
                                    itemProduction.Comment = GetValueString(val, type);
                                    break;
                                case "PRICE":
                                    itemProduction.Price = GetValueInt(val, type);
                                    break;
                                case "TARE":
                                    itemProduction.Tare = GetValueInt(val, type);
                                    break;
                                case "BOXTARE":
                                    itemProduction.BoxTare = GetValueInt(val, type);
                                    break;
                                case "SHRINK":
                                    itemProduction.Shrink = GetValueInt(val, type);
                                    break;
                                case "PLU":
                                    itemProduction.PLU = GetValueInt(val, type);
                                    break;
                                case "DAYSOFOUT":
                                    itemProduction.StorLife = GetValueInt(val, type);
                                    break;
                                case "PREF":
                                    itemProduction.Prefix  = GetValueInt(val, type);
                                    break;
                                case "GTIN":
                                    itemProduction.GTIN = GetValueString(val, type);
                                    break;
                                case "GTIN_2":
                                    itemProduction.GTIN_2 = GetValueString(val, type);
                                    break;
                                case "NAMEFORSHILD":
                                    itemProduction.NameForShild = GetValueString(val, type);
                                    break;
                                case "SERTDATE":
                                    itemProduction.SertDate = GetValueString(val, type);
                                    break;
                                case "SERTNAME":
                                    itemProduction.SerName = GetValueString(val, type);
                                    break;
                                case "SERTNUM":
                                    itemProduction.SertNum = GetValueString(val, type);
                                    break;
                                case "TNVD":
                                    itemProduction.Tnvd = GetValueString(val, type);
                                    break;
                                case "VSD":
                                    itemProduction.VSD = GetValueString(val, type);
                                    break;
                                case "CODE1C":
                                    itemProduction.Code1C = GetValueString(val, type);
                                    break;
                                case "ISUSEQS":
                                    itemProduction.isUseQS = GetValueInt(val, type); ;
                                    break;
                                case "ISUSEUUID":
                                    itemProduction.isUseUuid = GetValueInt(val, type);
                                    break;
                                case "SHILDRESUMEID":
                                    itemProduction.ShildResumeID = GetValueLong(val, type);
                                    break;
                                case "SHILDPALLETID":
                                    itemProduction.ShildPalletID = GetValueLong(val, type);
                                    break;
                                case "WINMAX":
                                    itemProduction.WinMax = GetValueInt(val, type);
                                    break;
                                case "WINMIN":
                                    itemProduction.WinMin = GetValueInt(val, type);
                                    break;
                                case "FIELD1":
                                    itemProduction.Field1 = GetValueString(val, type);
                                    break;
                                case "FIELD2":
                                    itemProduction.Field2 = GetValueString(val, type);
                                    break;
                                case "FIELD3":
                                    itemProduction.Field3 = GetValueString(val, type);
                                    break;
                                case "FIELD4":
                                    itemProduction.Field4 = GetValueString(val, type);
                                    break;
                                case "FIELD5":
                                    itemProduction.Field5 = GetValueString(val, type);
                                    break;
                                case "FIELD6":
                                    itemProduction.Field6 = GetValueString(val, type);
                                    break;
                                case "FIELD7":
                                    itemProduction.Field7 = GetValueString(val, type);
                                    break;
                                case "FIELD8":
                                    itemProduction.Field8 = GetValueString(val, type);
                                    break;
                                case "FIELD9":
                                    itemProduction.Field9 = GetValueString(val, type);
                                    break;
                                case "FIELD10":
                                    itemProduction.Field10 = GetValueString(val, type);
                                    break;
                                case "FIELD11":
                                    itemProduction.Field11 = GetValueString(val, type); ;
                                    break;
                                case "FIELD12":
                                    itemProduction.Field12 = GetValueString(val, type); ;
                                    break;
                                case "FIELD13":
                                    itemProduction.Field13 = GetValueString(val, type); ;
                                    break;
                                case "FIELD14":
                                    itemProduction.Field14 = GetValueString(val, type); ;
                                    break;
                                case "FIELD15":
                                    itemProduction.Field15 = GetValueString(val, type); 
                                    break;
                                case "LINEID":
                                    itemProduction.LineId = GetValueInt(val, type);
                                    break;
                                case "FIXWEIGHT":
                                    itemProduction.FixWeight = GetValueInt(val, type); ;
                                    break;
                                case "FIXBOXWEIGHT":
                                    itemProduction.FixBoxWeight = GetValueInt(val, type); ;
                                    break;
                                case "ISSTATICMEASURE":
                                    itemProduction.isStaticWeigth = GetValueInt(val, type);
                                    break;
                                case "INN":
                                    itemProduction.INN = GetValueString(val, type);
                                    break;
                                case "GSP":
                                    itemProduction.GSP = GetValueString(val, type);
                                    break;
                                case "ISNOTCHECKBARCODE":
                                    itemProduction.isNotCheckBarCode = GetValueInt(val, type);
                                    break;
                                case "CAMERAPOSITION":
                                    itemProduction.ParametrGroup = GetValueInt(val, type);
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogCatch(ex, "ReadProduction: field = " + fieldName);
                        }
                    }
                    // Each row read is added, even when some of its columns failed to convert.
                    tpList.Add(itemProduction);
                }
            }
            // When nothing matches, the result is an empty list, not null.
            return tpList;
        }

        #endregion
        #region GS1_Content

        /// <summary>
        /// Returns the DMatrix rows for one Cripto value that have isError 0 and the requested
        /// deleted state. It returns null when the connection cannot be opened or any exception
        /// escapes, and an empty list when nothing matches, so callers can tell failure from no
        /// data.
        /// </summary>
        public List<Common.Results> GetInfoFromGS(long CriptoID, bool isDeleted)
        {
            try
            {
                using (MySqlConnection sqCon = new MySqlConnection(sql_connection_string))
                {
                    // Task.Wait takes milliseconds here. If the open has not finished within
                    // CONNECTION_TIMEOUT, the state check below sees the connection as not open
                    // and the method returns null.
                    sqCon.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqCon.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqCon), "GetInfoFromGS");
                        return null;
                    }
                    // The flag becomes 1 or 0 in the text; CriptoID 42 with isDeleted false gives
                    // "... where Cripto=42 and isError=0 and isDeleted=0".
                    string queryString = string.Format("select * FROM DMatrix where Cripto={0} and isError=0 and isDeleted={1}",
                        CriptoID, isDeleted ? 1 : 0);
                    List<Common.Results> tpList = new List<Common.Results>();
                    int n = 0;
                    MySqlCommand sqCommand = new MySqlCommand(queryString, sqCon);
                    // CommandTimeout is in seconds, so a query running longer than five seconds
                    // throws and ends in the outer catch with a null result.
                    sqCommand.CommandTimeout = 5;
                    using (MySqlDataReader sqReader = sqCommand.ExecuteReader())
                    {
                        // The early return covers positive IDs only; for a CriptoID of zero or
                        // below with no rows, the loop simply does not run, so both paths give an
                        // empty list.
                        if (sqReader.HasRows == false && CriptoID > 0)
                        {
                            return new List<Results>();
                        }
                        // Declared once outside the row loop and reused for each CODEDATE value
                        // parsed from text.
                        DateTime? Dt;
                        while (sqReader.Read())
                        {
                            Common.Results sItem = new Common.Results();
                            int FieldCount = sqReader.FieldCount;
                            for (int i = 0; i < FieldCount; i++)
                            {
                                string type = sqReader.GetDataTypeName(i).ToUpper();
                                object val = sqReader.GetValue(i);
                                string fieldName = sqReader.GetName(i).ToUpper();
                                try
                                {
                                    switch (fieldName)
                                    {
                                        case "ID":
                                            sItem.ID = GetValueLong(val, type);
                                            break;
                                        case "PROD":
                                            sItem.ProdId = GetValueLong(val, type);
                                            break;
                                        case "ORDERID":
                                            sItem.OrderId = GetValueLong(val, type);
                                            break;
                                        case "LINEID":
                                            sItem.LineId = GetValueInt(val, type);
                                            break;
                                        case "CRIPTO":
                                            sItem.CriptoId = GetValueLong(val, type);
                                            break;
                                        case "WEIGHT":
                                            sItem.Weight = GetValueInt(val, type);
                                            break;
                                        case "REALWEIGHT":
                                            sItem.RealWeight = GetValueInt(val, type);
                                            break;
                                        case "DATEWORK":
                                            sItem.DateWork = GetValueString(val, type);
                                            // DATEWORK is kept as its raw string and also parsed
                                            // into rDate. If parsing gives no value, rDate keeps
                                            // what it had.
                                            var d = Common.Common_Class.GetDateTime(sItem.DateWork); sItem.rDate = d.HasValue ? d.Value : sItem.rDate ;
                                            break;
                                        case "CODEDATE":
                                            // A NULL CODEDATE leaves createDate untouched. A
                                            // native DateTime is taken as is, and anything else is
                                            // read as a string and parsed; a string that does not
                                            // parse also leaves createDate unchanged.
                                            if (val != null && val != DBNull.Value)
                                            {
                                                if (val is DateTime)
                                                {
                                                    sItem.createDate = (DateTime)val;
                                                }
                                                else
                                                {
                                                    Dt = Common.Common_Class.GetDateTime(GetValueString(val, type));
                                                    if (Dt != null) sItem.createDate = Dt.Value;
                                                }
                                            }
                                            break;
                                        case "BOX":
                                            sItem.BoxID = GetValueLong(val, type);
                                            break;
                                        case "BOXNUM":
                                            sItem.BoxNum = GetValueInt(val, type);
                                            break;
                                        case "PALLETT":
                                            sItem.PallettID = GetValueLong(val, type);
                                            break;
                                        case "PALLETTNUM":
                                            sItem.PallettNum = GetValueInt(val, type);
                                            break;
                                        case "ISDELETED":
                                            sItem.isDeleted = GetValueInt(val, type);
                                            break;
                                        case "CODE":
                                            // The CODE column holds the scanned data and is stored
                                            // as CameraData; GetInfoFromScannerData searches on
                                            // this same column.
                                            sItem.CameraData = GetValueString(val, type);
                                            break;
                                        case "ISPRINTED":
                                            sItem.isPrinted = GetValueInt(val, type);
                                            break;
                                        case "GLOBALINDEX":
                                            sItem.GlobalIndex = GetValueInt(val, type);
                                            break;
                                        case "MEASUREID":
                                            sItem.MeasureId = GetValueInt(val, type);
                                            break;
                                        case "ORDERUUID":
                                            sItem.OrderUUID = GetValueGuid(val, type);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogCatch(ex, "GetInfoFromGS: field = " + fieldName);
                                }
                            }
                            // A row whose Cripto column did not yield a positive value gets the
                            // requested ID, so a row read as 0 for a request of 42 comes back with
                            // CriptoId 42. With a requested ID of zero or below, the row keeps its
                            // own value.
                            if (sItem.CriptoId<=0 && CriptoID >0)
                                sItem.CriptoId = CriptoID;
                            n++;
                            tpList.Add(sItem);
                        }
                    }
                    return tpList;
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening, querying or reading ends here, and the caller gets
                // null instead of a partial list.
                LogCatch(ex, "GetInfoFromGS"); return null;
            }
        }
        /// <summary>
        /// Получить информацию о принятой камерой КМ используя данные поля Code в таблице DMatrix;
        /// </summary>
        /// <param name="isDeleted">выбраковано</param>
        public List<Common.Results> GetInfoFromScannerData(int LineId, long OrderId, string Data, bool isDeleted)
        {
            // Finds DMatrix rows on one line and order whose Code equals the scanned data, with or
            // without the character 29 separators. It returns an empty list when none match and
            // null on connection failure or exception.
            try
            {
                using (MySqlConnection sqCon = new MySqlConnection(sql_connection_string))
                {
                    sqCon.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqCon.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqCon), "GetInfoFromScannerData");
                        return null;
                    }
                    // Null Data is treated as an empty string, so neither of the two parameters
                    // built from it is ever null.
                    var r_data = Data ?? "";
                    // Every character with code 29 (the GS the variable name refers to) is
                    // removed; data of "A" + char 29 + "B" becomes "AB".
                    var r_data_no_GS = r_data.Replace(((char)29).ToString(), "");

                    // The two OR branches let a stored code match whether the scanner kept or
                    // dropped the separators. The second branch strips CHAR(29) from the stored
                    // Code and compares it with the stripped input, so stored "A<29>B" matches a
                    // scan of "AB".
                    string queryString = "select * from DMatrix where LineId = @LineId and OrderId = @OrderId and isError = 0 and isDeleted = @IsDeleted and (Code = @RData or replace(Code, CHAR(29), '') = @RDataNoGs)";

                    List<Common.Results> tpList = new List<Common.Results>();
                    {
                        // CommandTimeout is again five seconds; a slow query throws and is turned
                        // into a null result by the outer catch.
                        var sqCommand = new MySqlCommand(queryString, sqCon);
                        sqCommand.CommandTimeout = 5;
                        // The values are bound as parameters rather than formatted into the SQL,
                        // so the scanned text reaches the server as data whatever characters it
                        // contains.
                        sqCommand.Parameters.AddWithValue("@LineId", LineId);
                        sqCommand.Parameters.AddWithValue("@OrderId", OrderId);
                        sqCommand.Parameters.AddWithValue("@IsDeleted", isDeleted ? 1 : 0);
                        sqCommand.Parameters.AddWithValue("@RData", r_data);
                        sqCommand.Parameters.AddWithValue("@RDataNoGs", r_data_no_GS);

                        using (MySqlDataReader sqReader = sqCommand.ExecuteReader())
                        {
                            // Without rows there is nothing to map, so the still-empty list is
                            // returned straight away.
                            if (sqReader.HasRows == false)
                            {
                                return tpList;
                            }
                            while (sqReader.Read())
                            {
                                Common.Results sItem = new Common.Results();
                                int FieldCount = sqReader.FieldCount;
                                for (int i = 0; i < FieldCount; i++)
                                {
                                    string type = sqReader.GetDataTypeName(i).ToUpper();
                                    object val = sqReader.GetValue(i);
                                    string fieldName = sqReader.GetName(i).ToUpper();
                                    try
                                    {
                                        // Mirrors the column mapping of GetInfoFromGS case for
                                        // case. Unlike that method, nothing is filled in after the
                                        // column loop, so CriptoId is only what the row holds.
                                        switch (fieldName)
                                        {
                                            case "ID":
                                                sItem.ID = GetValueLong(val, type);
                                                break;
                                            case "PROD":
                                                sItem.ProdId = GetValueLong(val, type);
                                                break;
                                            case "ORDERID":
                                                sItem.OrderId = GetValueLong(val, type);
                                                break;
                                            case "LINEID":
                                                sItem.LineId = GetValueInt(val, type);
                                                break;
                                            case "CRIPTO":
                                                sItem.CriptoId = GetValueLong(val, type);
                                                break;
                                            case "WEIGHT":
                                                sItem.Weight = GetValueInt(val, type);
                                                break;
                                            case "REALWEIGHT":
                                                sItem.RealWeight = GetValueInt(val, type);
                                                break;
                                            case "DATEWORK":
                                                sItem.DateWork = GetValueString(val, type);
                                                var d = Common.Common_Class.GetDateTime(sItem.DateWork); sItem.rDate = d.HasValue ? d.Value : sItem.rDate;
                                                break;
                                            case "CODEDATE":
                                                if (val != null && val != DBNull.Value)
                                                {
                                                    if (val is DateTime)
                                                    {
                                                        sItem.createDate = (DateTime)val;
                                                    }
                                                    else
                                                    {
                                                        // Same fallback as in GetInfoFromGS: a non-DateTime
                                                        // value is parsed as text, and a failed parse keeps
                                                        // the earlier createDate.
                                                        var dt = Common.Common_Class.GetDateTime(GetValueString(val, type));
                                                        if (dt != null) sItem.createDate = dt.Value;
                                                    }
                                                }
                                                break;
                                            case "BOX":
                                                sItem.BoxID = GetValueLong(val, type);
                                                break;
                                            case "BOXNUM":
                                                sItem.BoxNum = GetValueInt(val, type);
                                                break;
                                            case "PALLETT":
                                                sItem.PallettID = GetValueLong(val, type);
                                                break;
                                            case "PALLETTNUM":
                                                sItem.PallettNum = GetValueInt(val, type);
                                                break;
                                            case "ISDELETED":
                                                sItem.isDeleted = GetValueInt(val, type);
                                                break;
                                            case "CODE":
                                                sItem.CameraData = GetValueString(val, type);
                                                break;
                                            case "ISPRINTED":
                                                sItem.isPrinted = GetValueInt(val, type);
                                                break;
                                            case "GLOBALINDEX":
                                                sItem.GlobalIndex = GetValueInt(val, type);
                                                break;
                                            case "MEASUREID":
                                                sItem.MeasureId = GetValueInt(val, type);
                                                break;
                                            case "ORDERUUID":
                                                sItem.OrderUUID = GetValueGuid(val, type);
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogCatch(ex, "GetInfoFromScannerData: field = " + fieldName);
                                    }
                                }
                                tpList.Add(sItem);
                            }
                        }
                    }
                    return tpList;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetInfoFromScannerData"); return null;
            }
        }

        /// <summary>
        /// Returns the non-blank Code strings of DMatrix rows marked as read for the order's line,
        /// order and product, skipping error rows. It returns null on connection failure or
        /// exception, including when sProd or the objects it reaches are null, since those reads
        /// happen inside the try.
        /// </summary>
        public List<string> GetReadedCodesQS(Common.ProductionOrderInfo sProd)
        {
            try
            {
                using (MySqlConnection sqCon = new MySqlConnection(sql_connection_string))
                {
                    sqCon.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqCon.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqCon), "GetReadedCodesQS");
                        return null;
                    }
                    // When mParam.mSqlInfo.GS_FreeType is above zero, rows that are both deleted
                    // and have a Cripto of zero or below are left out. At zero or below the clause
                    // is not appended and such rows are returned too.
                    var sql_q = "select Code from DMatrix where LineID=@lineId and OrderId=@orderId and Prod=@prodId and isError=0 and isRead=1 and Code<>''" + ((mParam.mSqlInfo.GS_FreeType > 0) ? " and not (isDeleted=1 and Cripto<=0)" : "");
                    List<string> lresult = new List<string>();
                    using (MySqlCommand sqCommand = new MySqlCommand(sql_q, sqCon))
                    {
                        // The three filter values come from the line, order and production objects
                        // held by sProd.
                        sqCommand.Parameters.AddWithValue("@lineId", sProd.lineInfo.LineID);
                        sqCommand.Parameters.AddWithValue("@orderId", sProd.order.ID);
                        sqCommand.Parameters.AddWithValue("@prodId", sProd.production.ID);

                        using (MySqlDataReader reader = sqCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL Code becomes an empty string; the test below then drops
                                // it along with values made only of whitespace, which the SQL
                                // condition Code<>'' would still let through.
                                string s = !reader.IsDBNull(0) ? (Convert.ToString(reader.GetValue(0)) ?? "") : "";
                 
                                if (!string.IsNullOrWhiteSpace(s))
                                {
                                    lresult.Add(s);
                                }
                            }
                        }
                    }
                    // Codes are returned in the order the server delivers them, and repeated codes
                    // are kept.
                    return lresult;
                }
            }
            catch (Exception ex)
            {
                LogCatch(ex, "GetReadedCodesQS");
                return null;
            }
        }
        /// <summary>
        /// Получить коды
        /// </summary>
        public List<Common.GS1_Content> GetCriptoCodes(Common.ProductionOrderInfo sProd, int CNT, bool isItemCode = true)
        {
            // step marks how far the method got before an exception and is appended to the log
            // tag: 1 while opening, 2 during reservation, 3 after it. A failure inside the
            // reservation logs "GetCroptoCodes2".
            int step = 0;
            List<GS1_Content> lresult = null;

            try
            {
                using (MySqlConnection sqCon = new MySqlConnection(sql_connection_string))
                {
                    step = 1;
                    sqCon.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqCon.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqCon), "GetCroptoCodes");
                        return null;
                    }

                    step = 2;
                    // The private overload does the transactional reservation and sets lresult to
                    // null on any failure, which makes this method return null too.
                    GetCriptoCodes(sqCon, sProd, CNT, isItemCode, out lresult);
                    step = 3;
                    // A null lresult falls through the using block to the final return null.
                    if (lresult != null)
                        return lresult;
                }
            }
            catch (Exception ex) { LogCatch(ex, "GetCroptoCodes" + step.ToString()); }
            return null;
        }

        /// <summary>
        /// Returns -1 when both stacks are null, the connection fails or an exception is caught, 0
        /// when there are no IDs to release, and otherwise the number of rows the update changed.
        /// </summary>
        public int ReleaseCriptoCodes(Common.ProductionOrderInfo sProd)
        {
            if ((sProd.mCriptoStack == null)&&(sProd.mCriptoBoxStack ==null))
                return -1;
            try
            {
                List<long> ss = new List<long>();
                // IDs from the item stack come first and IDs from the box stack are appended after
                // them; either stack may be null, but not both.
                if (sProd.mCriptoStack != null) ss = sProd.mCriptoStack.GetNotChecketIDs(false);
                else ss = new List<long>();

                if (sProd.mCriptoBoxStack != null)
                { var sbb = sProd.mCriptoBoxStack.GetNotChecketIDs(false); if (sbb.Count > 0) ss.AddRange(sbb); }

                if (ss.Count > 0)
                {
                    using (MySqlConnection sqCon = new MySqlConnection(sql_connection_string))
                    {
                        sqCon.OpenAsync().Wait(CONNECTION_TIMEOUT);
                        if (sqCon.State != System.Data.ConnectionState.Open)
                        {
                            LogCatch(GetConnectionErrorText(sqCon), "ReleaseCriptoCodes");
                            return -1;
                        }

                        string s = "";
                        for (int i = 0; i < ss.Count; i++)
                        {
                            // Builds a comma list with a trailing comma that is trimmed below; IDs
                            // 5 and 7 give "5,7," and then "5,7".
                            s += string.Format("{0},", ss[i]);
                        }

                        // Only rows whose isCheck is still 0 are reset, so codes already checked
                        // stay used. The count returned can therefore be smaller than the number
                        // of IDs sent.
                        return new MySqlCommand(string.Format("update sCripto set isUsed = 0 where isCheck= 0 and id in ({0})", s.TrimEnd(',')), sqCon).ExecuteNonQuery();
                    }
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex) { LogCatch(ex, "ReleaseCriptoCodes"); return -1; }
        }


        /// <summary>
        /// Получить коды
        /// </summary>
        public List<Common.GS1_Content> GetCroptoCodes(long CriptoId)
        {
            // Fetches the single sCripto row with the given ID on a fresh connection. It returns
            // an empty list when the row is missing or lacks a required field, and null on
            // connection failure or exception.
            try
            {
                using (MySqlConnection sqCon = new MySqlConnection(sql_connection_string))
                {
                    sqCon.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqCon.State != System.Data.ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqCon), "GetCroptoCodes");
                        return null;
                    }

                    // The private overload returns null on its own exceptions, which falls through
                    // to the final return null here.
                    List<GS1_Content> lresult = GetCriptoCodes(sqCon, CriptoId);
                    if (lresult != null)
                        return lresult;
                }
            }
            catch (Exception ex) { LogCatch(ex, "GetCroptoCodes id"); }
            return null;
        }

        /// <summary>
        /// Reads the sCripto row with the given ID on an already open connection into GS1_Content
        /// items. Rows missing any of the five required fields are logged and left out.
        /// </summary>
        private List<GS1_Content> GetCriptoCodes(MySqlConnection sqConnection, long CriptoId)
        {
            List<GS1_Content> tpList = new List<GS1_Content>();
            try
            {
                MySqlCommand sqCommand = new MySqlCommand(string.Format("select * from sCripto where ID ={0}",CriptoId), sqConnection);
                sqCommand.CommandTimeout = 5;
                using (MySqlDataReader sqReader = sqCommand.ExecuteReader())
                {
                    if (sqReader.HasRows)
                    {
                        while (sqReader.Read())
                        {
                            GS1_Content sn = new GS1_Content();
                            sn.CriptoEn = true;
                            // These flags record whether GTIN, SERIAL, CRIPTO91, CRIPTO92 and
                            // CRIPTO93 were non-NULL. A row is kept only when all five are set.
                            bool b0 = false, b1 = false, b2 = false, b3 = false, b4 = false;
                            int FieldCount = sqReader.FieldCount;
                            for (int i = 0; i < FieldCount; i++)
                            {
                                string type = sqReader.GetDataTypeName(i).ToUpper();
                                object val = sqReader.GetValue(i);
                                string fieldName = sqReader.GetName(i).ToUpper();
                                try
                                {
                                    switch (fieldName)
                                    {
                                        case "ID":
                                            sn.CriptoID = GetValueLong(val, type);
                                            break;
                                        case "GTIN":
                                            // The flag is set before conversion, so a non-NULL
                                            // value whose conversion throws still counts as
                                            // present and the row is kept with that field unset.
                                            b0 = !(val == DBNull.Value);
                                            sn.s01_GTIN = GetValueString(val, type);
                                            break;
                                        case "SERIAL":
                                            b1 = !(val == DBNull.Value);
                                            sn.s21_SN = GetValueString(val, type);                                              
                                            break;
                                        case "CRIPTO91":
                                            b2 = !(val == DBNull.Value);
                                            sn.s91_CriptoKey = GetValueString(val, type);
                                            break;
                                        case "CRIPTO92":
                                            b3 = !(val == DBNull.Value);
                                            sn.s92_CriptoTail = GetValueString(val, type);
                                            break;
                                        case "CRIPTO93":
                                            b4 = !(val == DBNull.Value);
                                            sn.s93_CriptoCode = GetValueString(val, type);
                                            break;
                                        case "UUID":
                                            // The UUID column is converted as an integer into
                                            // s99_uuid.
                                            sn.s99_uuid = GetValueInt(val, type);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogCatch(ex, "GetCriptoCodes: field = "+fieldName);
                                }
                            }

                            if (!b0 || !b1 || !b2 || !b3 || !b4)
                            {
                                LogCatch(String.Format("NULL in sCripto required fields, id={0}", sn.CriptoID), "GetCriptoCodes");
                            }
                            else
                            {
                                // The usage flags are reset on the object itself; they are not
                                // taken from any column.
                                sn.isUsed = sn.isCheck = 0;
                                tpList.Add(sn);
                            }
                        }
                    }
                }
                // An empty list means no row with that ID or a row rejected for NULL fields; null
                // comes only from the catch below.
                return tpList;
            }
            catch (Exception ex) { LogCatch(ex, "GetCroptoCode"); }
            return null;
        }
        /// <summary>
        /// Reserves up to CNT free codes for the order in one transaction, marks them used, and
        /// returns true with the list sorted by ID. It returns false with a null list when sProd,
        /// its order or its production is null, or when any step fails.
        /// </summary>
        private bool GetCriptoCodes(MySqlConnection sqConnection, Common.ProductionOrderInfo sProd, int CNT, bool isItemCode, out List<GS1_Content> lResult)
        {
            // Cnt takes the current counter value before incrementing it and appears only in log
            // texts to tell calls apart; the first call logs 0, the next 1.
            int Cnt = criptocount_glob++;
            bool write_log = false;
            if (sProd == null || sProd.order == null || sProd.production == null)
            {
                lResult = null;
                return false;
            }

            List<GS1_Content> tpList = new List<GS1_Content>();

            int step = 0;
            try
            {
                // Item codes match a CodeType of NULL or 0, and any other request matches CodeType
                // 1 only.
                string qcode = isItemCode ? "(CodeType IS NULL OR CodeType = 0)" : "CodeType = 1";
                // A second GTIN is searched only for non-item codes and only when the production
                // has a non-blank GTIN_2.
                bool doubleGtins = !isItemCode && !string.IsNullOrWhiteSpace(sProd.production.GTIN_2);

                // The query picks rows that are unused, unchecked, unsent and enabled, and still
                // valid. A CodeLife of NULL or 0 never expires; CodeDate ten days ago with
                // CodeLife 7 is excluded. Rows must belong to this order or to order 0, and ORDER
                // BY id with LIMIT CNT takes the lowest IDs. FOR UPDATE SKIP LOCKED locks the
                // chosen rows and passes over rows other transactions hold, so parallel callers
                // get different codes. CNT of 0 returns no rows.
                string reserveQuery = string.Format(@"
                        SELECT * FROM sCripto
                        WHERE isUsed = 0 AND isCheck = 0 AND isSend = 0 AND isEnable = 1
                          AND (ifnull(CodeLife, 0) = 0 or DATE_ADD(CodeDate, INTERVAL CodeLife DAY) >= NOW())
                          AND {2}
                          AND {3}
                          AND (OrderID = {0} OR OrderID = 0)
                        ORDER BY id
                        LIMIT {1}
                        FOR UPDATE SKIP LOCKED;", sProd.order.ID, CNT, qcode, doubleGtins ? @"(GTIN LIKE @gtin OR GTIN LIKE @gtin2)" : @"GTIN LIKE @gtin");

            // The transaction keeps the selected rows locked from the SELECT until the isUsed
            // update is committed.
            using (var Trans = sqConnection.BeginTransaction())
            {
                try
                {
                            List<long> lids = new List<long>();

                            using (var reserveCmd = new MySqlCommand(reserveQuery, sqConnection, Trans))
                            {
                                // The GTINs are bound as parameters but compared with LIKE, so any
                                // % or _ in them acts as a pattern character.
                                reserveCmd.Parameters.AddWithValue("@gtin", sProd.production.GTIN);
                                if (doubleGtins)
                                {
                                    reserveCmd.Parameters.AddWithValue("@gtin2", sProd.production.GTIN_2);
                                }

                                using (var reader = reserveCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        GS1_Content sn = new GS1_Content();
                                        sn.CriptoEn = true;
                                        bool b0 = false, b1 = false, b2 = false, b3 = false, b4 = false;
                                        int fieldCount = reader.FieldCount;
                                        for (int i = 0; i < fieldCount; i++)
                                        {
                                            string type = reader.GetDataTypeName(i).ToUpper();
                                            object val = reader.GetValue(i);
                                            string fieldName = reader.GetName(i).ToUpper();
                                            try
                                            {
                                                switch (fieldName)
                                                {
                                                    case "ID":
                                                        sn.CriptoID = GetValueLong(val, type);
                                                        break;
                                                    case "GTIN":
                                                        b0 = !(val == DBNull.Value);
                                                        sn.s01_GTIN = GetValueString(val,type);
                                                        break;
                                                    case "SERIAL":
                                                        b1 = !(val == DBNull.Value);
                                                        sn.s21_SN = GetValueString(val, type);
                                                        break;
                                                    case "CRIPTO91":
                                                        b2 = !(val == DBNull.Value);
                                                        sn.s91_CriptoKey = GetValueString(val, type);
                                                        break;
                                                    case "CRIPTO92":
                                                        b3 = !(val == DBNull.Value);
                                                        sn.s92_CriptoTail = GetValueString(val, type);
                                                        break;
                                                    case "CRIPTO93":
                                                        b4 = !(val == DBNull.Value);
                                                        sn.s93_CriptoCode = GetValueString(val, type);
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                            catch (Exception ex) {            
                                            LogCatch(ex, "GetCriptoCodes reserve: field = " + fieldName);}
                                        }

                                        // A rejected row is not added to lids, so it is not marked
                                        // used and stays available once the transaction ends.
                                        if (!b0 || !b1 || !b2 || !b3 || !b4)
                                        {
                                            LogCatch(String.Format("NULL in sCripto required fields, id={0}", sn.CriptoID), "GetCriptoCodes");
                                        }
                                        else
                                        {
                                            sn.isUsed = sn.isCheck = 0;
                                            tpList.Add(sn);
                                            lids.Add(sn.CriptoID);
                                        }

                                    }
                                }
                            }

                            // Only accepted rows are marked used, inside the same transaction.
                            // After the commit, other callers' queries exclude them because they
                            // require isUsed = 0.
                            if (lids.Count > 0)
                            {
                                string idsStr = string.Join(",", lids);
                                using (var updateCmd = new MySqlCommand(string.Format("UPDATE sCripto SET isUsed = 1 WHERE id IN ({0})",idsStr), sqConnection, Trans))
                                {
                                    updateCmd.ExecuteNonQuery();
                                }
                            }

                            // Committing makes the isUsed changes visible and releases the row
                            // locks.
                            Trans.Commit();
                            if (write_log)
                                LogCatch(string.Format("{0}  ;count =  {1}; Cnt = {2} ", "Release  GetCroptoCodes (3) OK ", step, Cnt), "GetCroptoCodes (3)");
                        }
                        catch (MySqlException MyEx)
                        {
                            // Rolling back leaves every selected row unused and unlocked, so
                            // nothing is lost from the pool when reservation fails.
                            Trans.Rollback();
                            LogCatch(MyEx, (string.Format("GetCriptoCodes (3) Step RollBack = {0}, Cnt = {1}", step, Cnt)));
                            write_log = true;
                            lResult = null;
                            Thread.Sleep(20);
                            return false;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged first and then rolled back, and the
                            // caller gets false with a null list.
                            LogCatch(ex, (string.Format("GetCriptoCodes (3) Error Step = {0}, Cnt = {1}", step, Cnt)));
                            write_log = true;
                            lResult = null;
                            Trans.Rollback();
                            return false;
                        }

                        if (tpList != null)
                        {
                            // Sorting by CriptoID keeps the returned codes in ascending ID order.
                            tpList.Sort((a, b) => a.CriptoID.CompareTo(b.CriptoID));
                        }
            }
            // The list may hold fewer than CNT codes, or none, when not enough free codes match;
            // that still counts as success.
            lResult = tpList;
            return true;
            }
            catch (Exception ex) {
                // Catches failures outside the inner try, such as BeginTransaction throwing, and
                // reports them the same way as a failed reservation.
                LogCatch(ex, (string.Format("GetCriptoCodes_2 Error Step = {0}, Cnt = {1}", step, Cnt))); 
                write_log = true;
                lResult = null;
                return false;
            }
    
        }
        #endregion
    }
}
