/*
 * Claims batches of UUID codes for a production order from sCripto, loads label templates (sShilds
 * with their sFields rows and sImage data) and fonts (sGFonts), and writes production results to
 * DMatrix and rejects to sReject. Each public method opens its own MySqlConnection from
 * sql_connection_string, waits at most CONNECTION_TIMEOUT for it and passes it to a private
 * overload or inline code. Once the connection is open, reads map columns by upper-cased name
 * through the GetValue* helpers; templates load in three levels: shields, then their fields, then
 * each image field's blob. Writes build multi-row statements, with string columns bound as per-row
 * parameters and numbers formatted inline. GetUuidCodes uses the class field mParam, while both
 * write methods take mParam as a parameter that hides it.
 */
using Common;
using DynamicData;
using MySql.Data.MySqlClient;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;

namespace DB_SQL
{
	internal partial class DB_MySQL_Class
	{
		public List<GS1_Content>? GetUuidCodes(Common.ProductionOrderInfo sProd, int CNT)
		{
			// Counts connection attempts; with the post-increment test at the loop end the body
			// runs at most four times (iCounter 0, 1, 2, 3).
			int iCounter = 0;
			// Progress marker filled by the inner overload through ref; it carries over between
			// attempts and is not read here.
			int CountSteps = 0;
			try
			{
				do
				{
					using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
					{
						// Wait gives up after CONNECTION_TIMEOUT without throwing, so the State
						// check below is what detects a connection that did not open in time.
						sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
						if (sqConnection.State != ConnectionState.Open)
						{
							LogCatch(GetConnectionErrorText(sqConnection), "GetUuidCodes");
							// A failed open ends the call at once instead of counting as a retry.
							return null;
						}
						// The inner overload returns null on a failed step and a list (possibly
						// empty) otherwise, so only null leads to another attempt on a fresh
						// connection.
						List<GS1_Content>? res = GetUuidCodes(sqConnection, sProd, CNT, ref CountSteps);
						if (res != null)
						{
							return res;
						}
					}
				} while (iCounter++ < 3);
			}
			catch (Exception Exc)
			{
				LogCatch(Exc, "GetUuidCodes");
			}
			return null;
        }

		/// <summary>
		/// Tops up the pool of free codes for the order to CNT, claims every free row of that line
		/// and order, reads them, then marks them used and records the last uuid in sOrders.
		/// Claimed rows carry isUsed = LineID + 2 as a temporary marker between the claim and the
		/// final update. Returns an empty list when sProd lacks order or production, and null when
		/// a step fails.
		/// </summary>
		private List<GS1_Content>? GetUuidCodes(MySqlConnection sqConnection, Common.ProductionOrderInfo sProd, int CNT, ref int StepCount)
		{
			List<GS1_Content> res = new List<GS1_Content>();

            // An empty list, unlike null, stops the outer retry loop, so incomplete order info is
            // not retried.
            if (sProd == null || sProd.order == null || sProd.production == null)
				return res;

			string sqQuery;
			int NeededCnt = 0;
			int iRowsCount;
			int LastUuid = 0;

			try
			{
                // COALESCE turns "no rows yet" into 0, so the first generated uuid for a new order
                // is 1.
                sqQuery = string.Format("select  COALESCE(max(uuid),0) from sCripto where LineId = {1} and OrderId = {0}   ", sProd.order.ID, mParam.LineID);
                if (!SQL_GetSingleIntTransaction(sqConnection, sqQuery, IsolationLevel.ReadUncommitted, "GetUuidCodes", out LastUuid))
                {
                    return null;
                }

                // Counts rows still free (isUsed = 0) for this line and order; only the shortfall
                // against CNT is generated below.
                sqQuery = string.Format("select COALESCE(count(id),0) from sCripto where OrderId = {0} and LineId = {1} and isUsed=0 ", sProd.order.ID, mParam.LineID);
                if (!SQL_GetSingleIntTransaction(sqConnection, sqQuery, IsolationLevel.ReadUncommitted, "GetUuidCodes (1)", out NeededCnt))
                {
                    return null;
                }

                string sInsertList = "";
                // Example: CNT = 10, 4 free rows, LastUuid = 120 gives six tuples with uuid 121 to
                // 126; when NeededCnt is at least CNT the loop does not run and nothing is
                // inserted.
                for (int i = 0; i < CNT - NeededCnt; i++)
                {
                    // The fifth value fills isUsed with LineID + 2, so new rows are inserted
                    // already carrying the claim marker and are read together with the rows marked
                    // by the update below.
                    sInsertList += string.Format(",({0},'{1}',{2},{3},{4}, {5}, 1)", sProd.production.ID, sProd.production.GTIN, mParam.LineID, sProd.order.ID, mParam.LineID + 2, ++LastUuid);
                }
                if (sInsertList != "")
                {
                    // Each tuple starts with a comma, so trimming spaces and commas at both ends
                    // leaves a valid VALUES list.
                    sqQuery = string.Format("insert into sCripto (Plu, GTIN,LineId, OrderId, isUsed, uuid, isEnable) values {0}", sInsertList.Trim(new[] { ' ', ',' }));
                    // The insert's outcome is not checked; a failed insert only reduces how many
                    // rows the later select finds.
                    SQL_Insert(sqConnection, sqQuery, IsolationLevel.ReadUncommitted, "GetUuidCodes(2)");
                }

                // StepCount goes to 1 here and to 3 after the read commits; its current value is
                // written into the rollback log message.
                StepCount = 1;
                // Marks every unused row of this line and order with LineID + 2 as its claim
                // marker. The filter is by line and order, so unused rows of other orders on the
                // same line are left alone.
                sqQuery = String.Format("update sCripto set isUsed={0} where isUsed =0 and LineId = {1} and OrderId = {2}", mParam.LineID + 2, mParam.LineID, sProd.order.ID);
                if (!SQL_ExecTransaction(sqConnection, null, sqQuery, IsolationLevel.ReadUncommitted, "GetUuidCodes (3)", out iRowsCount))
                {
                    return null;
                }

                // Keeps the uuid of the last row read; because rows come in id order this is the
                // newest row's uuid, and 1 if no rows are read.
                int ReadUuid = 1;
                int RollBackStepId = 0;
                bool IsOk = false;
                // Read loop: a MySqlException rolls back, waits 20 ms and tries again, up to four
                // attempts; any other exception ends the method with null.
                do
                {
                    MySqlTransaction mTrans = sqConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    try
                    {
                        // Clearing at the start of each attempt keeps rows from a rolled-back
                        // attempt from being added twice.
                        res.Clear();
                        // The select filters only by the marker, so it returns every row of this
                        // line holding LineID + 2, including marked rows left by an earlier call
                        // that stopped before the final update.
                        sqQuery = String.Format("select * from sCripto where isUsed ={0} order by id", mParam.LineID + 2);
                        using (MySqlDataReader dataReader = new MySqlCommand(sqQuery, sqConnection, mTrans).ExecuteReader())
                        {
                            if (dataReader.HasRows)
                            {
                                while (dataReader.Read())
                                {
                                    GS1_Content cur = new GS1_Content();
                                    // Each returned code is flagged as cryptographic, and only ID,
                                    // GTIN and UUID are copied from the row.
                                    cur.CriptoEn = true;

                                    int Count = dataReader.FieldCount;
                                    for (int i = 0; i < Count; i++)
                                    {
                                        string TypeName = dataReader.GetDataTypeName(i).ToUpper();
                                        object curValue = dataReader.GetValue(i);
                                        string curName = dataReader.GetName(i).ToUpper();
                                        try
                                        {
                                            switch (curName)
                                            {
                                                case "ID":
                                                    cur.CriptoID = GetValueLong(curValue, TypeName);
                                                    break;
                                                case "GTIN":
                                                    cur.s01_GTIN = GetValueString(curValue, TypeName);
                                                    break;
                                                case "UUID":
                                                    ReadUuid = cur.s99_uuid = GetValueInt(curValue, TypeName);
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        catch (Exception Exc) { LogCatch(Exc, "GetUuidCodes: field = " + curName); }
                                    }
                                    // The in-memory entries always start unused and unchecked,
                                    // whatever the database row holds.
                                    cur.isCheck = cur.isUsed = 0;
                                    res.Add(cur);
                                }
                            }
                        }
                        mTrans.Commit();
                        StepCount = 3;
                        IsOk = true;
                    }
                    catch (MySqlException Exc1551)
                    {
                        LogCatch(Exc1551, string.Format("Step RollBack = \"{0}\", Cnt = {1}", "GetUuidCodes (5)", StepCount));
                        mTrans.Rollback();
                        Thread.Sleep(20);
                    }
                    catch (Exception Exc)
                    {
                        LogCatch(Exc, string.Format("SQL_ExecTransaction:{0}:{1}", "GetUuidCodes (6)", sqQuery));
                        return null;
                    }
                } while (RollBackStepId++ < 3 && !IsOk);

                // Turns every marked row of this line into isUsed = 1, ending the claim; the rows
                // returned above are not handed out again by later calls.
                sqQuery = String.Format("update sCripto set isUsed = 1 where isUsed ={0}", mParam.LineID + 2);
                if (!SQL_ExecTransaction(sqConnection, null, sqQuery, IsolationLevel.ReadUncommitted, "GetUuidCodes (3)", out iRowsCount))
                {
                    LogCatch("Error GetUuidCodes (3)", string.Format("SQL_ExecTransaction:{0}:{1}", "GetUuidCodes (6)", sqQuery));
                    return null;
                }

                // Stores the newest uuid on the order; the result of this update is not checked
                // and the list is returned either way.
                sqQuery = String.Format("update sOrders set LastUuid = {1} where id = {0}", sProd.order.ID, ReadUuid);
                SQL_ExecTransaction(sqConnection, null, sqQuery, IsolationLevel.ReadUncommitted, "GetUuidCodes (4)", out iRowsCount);

                return res;
            }
            catch (Exception Exc)
			{
				LogCatch(Exc, "GetUuidCodes_2");
			}
			return null;
		}
		/// <summary>
		/// Returns null when the connection does not open or any exception occurs, since the
		/// private overload has no catch of its own.
		/// </summary>
		public List<ShildClass>? ReadShilds(long ShildID)
        {
			try
			{
				using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string)) 
				{
					sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
					if (sqConnection.State != ConnectionState.Open)
					{
						LogCatch(GetConnectionErrorText(sqConnection), "ReadShilds");
						return null;
					}
					return ReadShilds(sqConnection, ShildID);
				}
			} catch (Exception Exc) { LogCatch(Exc, "ReadShilds"); return null; }
        }
		/// <summary>
		/// A ShildID of zero or less loads every shield; otherwise only the row with that ID. Each
		/// shield then gets its field list.
		/// </summary>
		private List<ShildClass>? ReadShilds(MySqlConnection sqConnection, long ShildID)
        {
			string sqQuery = ShildID <= 0 ? String.Format("SELECT * FROM sShilds") : String.Format("SELECT * FROM sShilds where ID={0}", ShildID);
			MySqlCommand myCommand = new MySqlCommand(sqQuery, sqConnection);
			List<ShildClass> res = new List<ShildClass>();
			// Columns are matched by upper-cased name, so column order does not matter and unknown
			// columns are skipped.
			using (MySqlDataReader dataRdr = myCommand.ExecuteReader()) 
			{
				int count = dataRdr.FieldCount;
				while (dataRdr.Read())
				{
					ShildClass curShild = new ShildClass();

					for (int i = 0; i < count; i++)
					{
						string TypeName = dataRdr.GetDataTypeName(i).ToUpper();
						object curValue = dataRdr.GetValue(i);
						string curName = dataRdr.GetName(i).ToUpper();
						try
						{
							switch (curName)
                            {
								case "ID": curShild.id = GetValueLong(curValue, TypeName); break;
								case "ISUSE": curShild.isUse = GetValueInt(curValue, TypeName); break;
								case "SHILDNAME": curShild.shildName = GetValueString(curValue, TypeName); break;
								case "SIZEXMM": curShild.shildWidth = GetValueInt(curValue, TypeName); break;
								case "SIZEYMM": curShild.shildHeight = GetValueInt(curValue, TypeName); break;
								case "GAP": curShild.shildGap = GetValueInt(curValue, TypeName); break;
								case "PRINTERID": curShild.PrinterID = GetValueInt(curValue, TypeName); break;
								default: break;
                            }
						}
						catch (Exception Exc) { LogCatch(Exc, "ReadShilds: field = " + curName); }
                    }
					res.Add(curShild);
				}
			}
			// Fields are loaded only after the shield reader is disposed, because MySql Connector
			// allows one open data reader per connection.
			for(int i = 0; i < res.Count; i++)
            {
				// The shield's own id is passed on, so a stored id of zero or less would load the
				// fields of every shield.
				res[i].Fields = ReadFields(sqConnection, res[i].id);
            }
			return res;
        }
        /// <summary>
        /// Loads the fields of one shield in id order, or all fields when ShildID is zero or less,
        /// then attaches image data to image fields.
        /// </summary>
        private List<FieldClass>? ReadFields(MySqlConnection sqConnection, long ShildID)
        {
            string sqQuery = ShildID <= 0 ? string.Format("SELECT * FROM sFields  order by id") : String.Format("SELECT * FROM sFields where ShildNum = {0}  order by id", ShildID);
            MySqlCommand myCommand = new MySqlCommand(sqQuery, sqConnection);
            List<FieldClass> res = new List<FieldClass>();
            using (MySqlDataReader dataRdr = myCommand.ExecuteReader())
            {
                int count = dataRdr.FieldCount;
                while (dataRdr.Read())
                {
                    FieldClass curField = new FieldClass();

                    for (int i = 0; i < count; i++)
                    {
                        string TypeName = dataRdr.GetDataTypeName(i).ToUpper();
                        object curValue = dataRdr.GetValue(i);
                        string curName = dataRdr.GetName(i).ToUpper();
                        try
                        {
                            switch (curName)
                            {
                                case "ID": curField.id = GetValueLong(curValue, TypeName); break;
                                case "SHILDNUM": curField.ShildID = GetValueLong(curValue, TypeName); break;
                                case "ISUSE": curField.isUse = GetValueInt(curValue, TypeName); break;
                                // The stored integer is cast directly to FieldTypes with no check
                                // that it is a defined member.
                                case "TYPE": curField.fType = (FieldTypes)GetValueInt(curValue, TypeName); break;
                                case "ADDIN": curField.Addin = GetValueLong(curValue, TypeName); break;
                                case "FIELDNAME": curField.Name = GetValueString(curValue, TypeName); break;
                                case "X": curField.Xmm = GetValueInt(curValue, TypeName); break;
                                case "Y": curField.Ymm = GetValueInt(curValue, TypeName); break;
                                case "W": curField.Wmm = GetValueInt(curValue, TypeName); break;
                                case "H": curField.Hmm = GetValueInt(curValue, TypeName); break;
                                case "ANGLE": curField.Angle = GetValueInt(curValue, TypeName); break;
                                case "SFORMAT":
                                    curField.sFormat = GetValueString(curValue, TypeName);
                                    break;
								case "SFONTSIZE": curField.FontSize = GetValueInt(curValue, TypeName); break;
                                case "SFONTNAME": curField.FontName = GetValueString(curValue, TypeName); break;
                                case "CONTENT": curField.Content = GetValueString(curValue, TypeName); break;
                                default: break;
                            }
                        }
                        catch (Exception Exc) { LogCatch(Exc, "ReadFields: field = " + curName); }
                    }
                    res.Add(curField);
                }
            }
			// Images load in a second pass for the same one-reader-per-connection reason; only
			// Image fields with a positive Addin, which holds the sImage id, are looked up.
			for (int i = 0; i < res.Count; i++)
			{
                if (res[i].fType == FieldTypes.Image && res[i].Addin > 0)
				{
                    res[i].imageName = ReadImage(sqConnection, res[i].Addin, out res[i].image);
                }
            }
            return res;
        }
        /// <summary>
        /// Returns the image's file name and sets b_image to its bytes; every failure path returns
        /// an empty string and logs the case, so callers can test the name to know whether an image
        /// was loaded.
        /// </summary>
        private string ReadImage(MySqlConnection sqConnection, long dbIndex, out byte[] b_image)
        {
			string res = "";
            bool foundRow = false;
			// b_image stays null on every return that happens before the blob is read.
			b_image = null;
            string sqQuery = string.Format("select fileName from sImage where id = {0}", dbIndex);

			try
			{
                // The file name and the blob are fetched by two separate queries; the first
                // returns early when no row has this id.
                using (MySqlDataReader reader = new MySqlCommand(sqQuery, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        foundRow = true;
                        res = reader.GetString(0);
                    }
                    else
                    {
                        LogCatch($"Нет записи sImage по id={dbIndex}", "ReadImage");
                        return "";
                    }
                }

                sqQuery = string.Format("select imgData from sImage where id = {0}", dbIndex);

                using (MySqlDataReader reader = new MySqlCommand(sqQuery, sqConnection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if (reader.IsDBNull(0))
                        {
                            LogCatch($"Запись sImage по id={dbIndex} найдена, но imgData = NULL; fileName={res}", "ReadImage");
                            return "";
                        }

                        // A null column is handled above, and an empty blob is treated like a
                        // missing image.
                        b_image = ReadBlob(reader, 0);
                        if (b_image == null || b_image.Length == 0)
                        {
                            LogCatch($"Запись sImage по id={dbIndex} найдена, но imgData пуст; fileName={res}", "ReadImage");
                            return "";
                        }

                        return res;
                    }
                    else
                    {
                        if (foundRow)
                        {
                            LogCatch($"Запись sImage по id={dbIndex} найдена, но повторное чтение imgData не вернуло строку; fileName={res}", "ReadImage");
                        }
                        return "";
                    }
                }
            }
			catch (Exception Exc) { LogCatch(Exc, "ReadImage"); return ""; }
        }
        /// <summary>
        /// Returns null when the connection does not open or the inner read fails.
        /// </summary>
        public List<GFonts>? ReadGFonts()
        {
			try
			{
				using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string)) 
				{
					sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
					if (sqConnection.State != ConnectionState.Open)
					{
						LogCatch(GetConnectionErrorText(sqConnection), "ReadGFonts");
						return null;
					}
					return ReadGFonts(sqConnection);
				}
			} catch (Exception Exc) { LogCatch(Exc, "ReadGFonts"); return null; }
        }

		/// <summary>
		/// Reads every font row, then builds an SKTypeface for each font once the reader is closed;
		/// any exception returns null instead of a partial list.
		/// </summary>
		private List<GFonts>? ReadGFonts(MySqlConnection sqConnection)
        {
			try
            {
                string sqQuery = String.Format("SELECT * FROM sGFonts");
                MySqlCommand myCommand = new MySqlCommand(sqQuery, sqConnection);
                List<GFonts> res = new List<GFonts>();
                using (MySqlDataReader dataRdr = myCommand.ExecuteReader())
                {
                    int count = dataRdr.FieldCount;
                    while (dataRdr.Read())
                    {
                        GFonts curShild = new GFonts();

                        for (int i = 0; i < count; i++)
                        {
                            string TypeName = dataRdr.GetDataTypeName(i).ToUpper();
                            object curValue = dataRdr.GetValue(i);
                            string curName = dataRdr.GetName(i).ToUpper();

							try
                            {
                                switch (curName)
                                {
                                    case "ID": curShild.id = GetValueLong(curValue, TypeName); break;
                                    case "FILENAME":
                                        curShild.FileName = GetValueString(curValue, TypeName);
                                        // FontName is the upper-cased file name without its
                                        // extension, for example "Arial.ttf" gives "ARIAL".
                                        curShild.FontName = Path.GetFileNameWithoutExtension(curShild.FileName).ToUpper();
                                        break;
                                    case "TSC_NAME": curShild.TscName = GetValueString(curValue, TypeName); break;
                                    case "GODEX_NAME": curShild.GodexName = GetValueString(curValue, TypeName); break;
                                    case "ISUSER": curShild.isUser = GetValueInt(curValue, TypeName); break;
                                    // The blob is read straight from the reader at column index i
                                    // rather than through curValue.
                                    case "FONTDATA": curShild.fontData = ReadBlob(dataRdr, i); break;
                                    default: break;
                                }
                            }
							catch { }
						}
                        res.Add(curShild);
                    }
                }
                for(int i = 0; i < res.Count; i++)
				{
                    // GFonts.FillTypeFace builds the typeface from the loaded font record.
                    res[i].skTypeface = GFonts.FillTypeFace(res[i]);
                }
                return res;
			} catch (Exception Exc) { LogCatch(Exc, "ReadGFonts"); return null; }
        }
		/// <summary>
		/// Writes all results in one transaction together with the isCheck update of their sCripto
		/// codes, then resolves box and pallet ids. Returns 1 on success, -7 for a null or empty
		/// list, -1 when the connection does not open, -2 when opening throws, -4 when the
		/// transaction fails and -3 on any other exception.
		/// </summary>
		public int WriteResultProcess(Common.MainParameters mParam, List<Common.Results> results)
		{
			// Post-increment gives each call its own number, used only in log messages to tell
			// calls apart.
			int curThreadProcess = countprocess_glob++;

			int res = 0;
            int RollBackStep = 0;
            if (results == null) { return -7; }
            if (results.Count == 0) { return -7; }

            // Created outside a using block; the finally below disposes it on every return path,
            // early ones included.
            MySqlConnection sqConnection = new MySqlConnection(sql_connection_string);

            try
            {
                try
                {
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "WriteResultProcess");
                        res = -1;
                        return res;
                    }
                }
                catch(Exception Exc)
                {
                    LogCatch(Exc, "WriteResultProcess Connect Error");
                    res = -2;
                    return res;
                }

                try
                {
                    // Tag written into the error logs to show how far the method got.
                    RollBackStep = 1;


                    string SqlList = "";
                    int posList = 0;

                    List<Sql_Pars> ListPars = new List<Sql_Pars>();

                    // Distinct order, box and pallet numbers of this batch, used later to limit
                    // the box and pallet updates to the rows just written.
                    HashSet<long> usedOrderIds = new HashSet<long>();
                    HashSet<int> usedBoxNums = new HashSet<int>();
                    HashSet<int> usedPallettNums = new HashSet<int>();

                    foreach (Common.Results curItem in results)
                    {
                        // Box and Pallett are written as 0 here and replaced with real ids by the
                        // join updates below, which only touch rows still at 0; isRead is 1 while
                        // isClosed and isDeleted are 0.
                        SqlList += string.Format("({4},{0},{1},{5},@dateWork{12},{15},@dmCode{12},1,0,0,"
                                                + "{7},{8},{9},{10},{11},{13}, {14},@orderuuid{12} ),",

                                               curItem.ProdId, //0
                                               curItem.OrderId, // 1
                                               curItem.DateWork, // 2 не используется
                                               curItem.GlobalIndex, // 3 не используется
                                               mParam.LineID, // 4
                                               0, // 5
                                               curItem.OrderId,// 6 не используется
                                               curItem.Weight, //7
                                               0, // 8
                                               curItem.BoxNum, // 9
                                               curItem.PallettNum, // 10
                                               curItem.CriptoId, // 11
                                               posList, // 12
                                               curItem.isPrinted, // 13
                                               curItem.RealWeight, // 14
                                               curItem.MeasureCount //15
                                               );
                        usedOrderIds.Add(System.Convert.ToInt64(curItem.OrderId));
                        usedBoxNums.Add(System.Convert.ToInt32(curItem.BoxNum));
                        usedPallettNums.Add(System.Convert.ToInt32(curItem.PallettNum));
                        // Parameter names carry the row position, so row 0 binds @dateWork0,
                        // @dmCode0 and @orderuuid0 and no two rows share a name.
                        ListPars.Add(new Sql_Pars(string.Format("@dateWork{0}", posList), System.Convert.ToString(curItem.DateWork) ?? ""));
                        ListPars.Add(new Sql_Pars(string.Format("@dmCode{0}", posList), curItem.CameraData));
                        ListPars.Add(new Sql_Pars(string.Format("@orderuuid{0}", posList), curItem.OrderUUID));
                        posList++;
                    }
                    SqlList = SqlList.TrimEnd(',');
                    string SqlInsert = string.Format("insert into DMatrix (LineId, Prod , OrderId ,Box, DateWork , DateProduction, Code , isRead , isClosed, isDeleted, Weight, Pallett, BoxNum, PallettNum, Cripto , isPrinted, RealWeight, OrderUUID ) values {0}", SqlList);

                    // ParsList and QueryList are parallel: entry n of ParsList holds the
                    // parameters for query n, so the parameterless update gets a null entry.
                    List<List<Sql_Pars>> ParsList = new List<List<Sql_Pars>>();
                    List<string> QueryList = new List<string>();

                    ParsList.Add(ListPars);
                    QueryList.Add(SqlInsert);

                    string QuoteList = "";
                    // Only positive CriptoId values are collected; for example ids 15, 0 and 22
                    // give "15,22", and when none are positive the sCripto update is skipped.
                    foreach (Common.Results curResult in results)
                    {
                        if (curResult.CriptoId > 0)
                        {
                            QuoteList += curResult.CriptoId.ToString() + ",";
                        }
                    }
                    QuoteList = QuoteList.TrimEnd(',');
                    if (QuoteList != "")
                    {
                        string sqlUpdate = string.Format("update sCripto set isCheck=1 where id in ({0})", QuoteList);
                        QueryList.Add(sqlUpdate);
                        ParsList.Add(null);
                    }

                    // The insert and the isCheck update commit or fail together, so codes are
                    // marked checked only when their results were stored.
                    if (!SQL_ExecMultiQueryTransaction(sqConnection, ParsList, QueryList, IsolationLevel.ReadUncommitted, "WriteResultProcess (1)"))
                    {
                        LogCatch("SQL_ExecMultiQueryTransaction error", "Error WriteResultProcess_3 = " + RollBackStep + ", Cnt = " + curThreadProcess);
                        res = -4;
                        return res;
                    }

                    // Box and pallet ids are resolved after the main commit, and their results are
                    // not checked, so a failure here still leaves the inserted rows and the method
                    // returns 1.
                    if (mParam.mCommonParameters.isBoxEnable)
                    {
                        string filterounts = usedOrderIds.Count > 0 ? $" AND DMatrix.OrderId IN ({string.Join(",", usedOrderIds)})" : "";
                        string filterBoxNums = usedBoxNums.Count > 0 ? $" AND DMatrix.BoxNum IN ({string.Join(",", usedBoxNums)})" : "";

                        if (!mParam.mSqlInfo.isNotUseBoxAndPallettIds)
                        {
                            // Sets DMatrix.box to the SBoxes id matching the same box number,
                            // order and line, only for rows still at 0 on this line and within
                            // this batch's orders and box numbers.
                            string sqlBoxChange = string.Format("UPDATE DMatrix INNER JOIN SBoxes ON DMatrix.BoxNum = SBoxes.BoxNum AND DMatrix.OrderId = SBoxes.OrderId AND SBoxes.LineId = {0} SET DMatrix.box = SBoxes.id WHERE DMatrix.box = 0 AND DMatrix.LineId = {0}{1}{2}", mParam.LineID, filterounts, filterBoxNums);
                            SQL_ExecTransaction(sqConnection, null, sqlBoxChange, IsolationLevel.ReadUncommitted, "WriteResultProcess (3)");
                        }
                    }
                    if (mParam.mCommonParameters.isPallettEnable)
                    {
                        string filterounts = usedOrderIds.Count > 0 ? $" AND DMatrix.OrderId IN ({string.Join(",", usedOrderIds)})" : "";
                        string filterPallettNums = usedPallettNums.Count > 0 ? $" AND DMatrix.PallettNum IN ({string.Join(",", usedPallettNums)})" : "";

                        if (!mParam.mSqlInfo.isNotUseBoxAndPallettIds)
                        {
                            // Same resolution for pallets, matching sPallett on pallet number,
                            // order and line.
                            string sqlBoxChange = string.Format("UPDATE DMatrix INNER JOIN sPallett ON DMatrix.PallettNum = sPallett.PallettNum AND DMatrix.OrderId = sPallett.OrderId AND sPallett.LineId = {0} SET DMatrix.pallett = sPallett.id WHERE DMatrix.pallett = 0 AND DMatrix.LineId = {0}{1}{2}", mParam.LineID, filterounts, filterPallettNums);
                            SQL_ExecTransaction(sqConnection, null, sqlBoxChange, IsolationLevel.ReadUncommitted, "WriteResultProcess (4)");
                        }
                    }

                    res = 1;
                    return res;
                }
                catch (Exception Exc2)
                {
                    LogCatch(Exc2, "Error WriteResultProcess_2 = " + RollBackStep + ", Cnt = " + curThreadProcess);
                    res = -3;
                    return res;
                }
            }
            finally
            {
                if (sqConnection != null)
                    sqConnection.Dispose();
            }

        }
		/// <summary>
		/// Inserts all rejects in one statement; returns -7 for a null or empty list, -1 when the
		/// connection does not open or an exception occurs, and otherwise the value
		/// SQL_ExecTransaction gives through its out parameter.
		/// </summary>
		public int WriteRejectProcess(Common.MainParameters mParam, List<Common.Rejecting> rejectings)
		{
            string sqlQuery = "";
            int res = 0;
            if (rejectings == null) { return -7; }
            if (rejectings.Count == 0) { return -7; }

			try
			{
				using (MySqlConnection sqConnection = new MySqlConnection(sql_connection_string))
				{
                    sqConnection.OpenAsync().Wait(CONNECTION_TIMEOUT);
                    if (sqConnection.State != ConnectionState.Open)
                    {
                        LogCatch(GetConnectionErrorText(sqConnection), "WriteRejectingInfo");
                        return -1;
                    }

                    string SqlInsertList = "";
                    int bindPos = 0;
                    List<Sql_Pars> ListPars = new List<Sql_Pars>();
                    foreach (Common.Rejecting curItem in rejectings)
                    {
                        // WorkDate is written inline as a quoted day.month.year string with
                        // two-digit day and month, formatted with the invariant culture; isClosed
                        // is always 0.
                        SqlInsertList += String.Format("({0},{1},{2},'{3}',{4},0,{5},@rejectCode{6}, {7},@orderuuid{6}, {8} ),",
                                                   mParam.LineID, // 0
                                                   curItem.ProdId, // 1
                                                   curItem.OrderId, // 2
                                                   curItem.WorkDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), // 3
                                                   curItem.ErrorCode, // 4
                                                   curItem.outWeigth, // 5
                                                   bindPos, //6
                                                   curItem.isPrinted, //7
                                                   curItem.MeasureCount // 8
                                                   );
                        // The reject code and order UUID are bound as per-row parameters, with a
                        // null Code stored as an empty string.
                        ListPars.Add(new Sql_Pars(string.Format("@rejectCode{0}", bindPos), curItem.Code ?? ""));
                        ListPars.Add(new Sql_Pars(string.Format("@orderuuid{0}", bindPos), curItem.OrderUUId));
                        bindPos++;
                    }
                    SqlInsertList = SqlInsertList.TrimEnd(',');
                    sqlQuery = String.Format("insert into sReject (LineId,ProductionId,OrderId, DateWork, RejectCode,isClosed, Weight, Code, isPrinted, orderUuid, MeasureID) values {0}", SqlInsertList);
                    SQL_ExecTransaction(sqConnection, ListPars, sqlQuery, IsolationLevel.ReadUncommitted, "WriteRejectingInfo (1)", out res);
                    return res;
                }
			}
			catch (Exception Exc) { LogCatch(Exc, "WriteRejectingInfo"); }
			return -1;
		}
	}
}
