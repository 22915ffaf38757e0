/*
 * Routes all database work of the program to one of three backend objects (MSSQL, SQLite,
 * PostgreSQL). DB_Init picks one once from the configured type string, and every later call picks
 * it again by the DBType field. Synchronous methods forward their arguments unchanged; when no
 * backend handles the call they fall back to null, false, -1, an empty list or the local clock.
 * The ...Asinc methods run a backend call on a new foreground thread whose field doubles as a busy
 * flag, and they report back through the onSqlStoreResultOk, onSqlStoreResultError and
 * onSqlListCripto events. DB_Init must run first; until then DBType is Unknown and every forwarder
 * returns its fallback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using Microsoft.Data.Sqlite;
using Npgsql;
using wline.Views;

namespace DB_SQL
{
    public partial class DB_SQL_Class
    {
        public const int CRIPTO_CODES_STEK = 50;
        public const int CRIPTO_CODES_STEK_MIN = 10;
        /// <summary>
        /// A public delegate field rather than an event, so outside code can replace or invoke it
        /// directly. DB_Init raises it with null when nothing is configured or the type string is
        /// not recognised. Otherwise it raises it with the current db_info, and it does so even
        /// when the structure test fails.
        /// </summary>
        public SQL_InitEvent? onDB_InitData = null;
        /// <summary>
        /// Starts as a fresh MainParameters, so the logging calls in the crypto read threads have a
        /// non-null object even before DB_Init replaces it with the caller's parameters.
        /// </summary>
        private MainParameters mParam = new MainParameters();
        /// <summary>
        /// Connection info kept for the UI. DB_Init sets it from a copy of the configured info, the
        /// backend TestDB receives it by ref, and DB_DeInit blanks it field by field.
        /// </summary>
        private DB_Info_Class? db_info = null;
        private DB_Info_Class? db_info_copy = null;
        private MainWindow mParent;
        /// <summary>
        /// DB_Init sets this to Connected just before the structure test, and DB_TestStructure then
        /// overwrites it with the test outcome; DB_DeInit resets it to NotConnected.
        /// </summary>
        public DB_Status status = DB_Status.NotConnected;
        public enum DB_Status : int
        {
            NotConnected = 0,
            Connected = 1,
            ErrorStructure = 2
        }
        /// <summary>
        /// Chooses the backend for every forwarding method and is Unknown until DB_Init matches a
        /// type string. Only the backend field that matches this value is consulted, so a backend
        /// object left over from an earlier DB_Init with another type is ignored.
        /// </summary>
        public SqlTypes DBType = SqlTypes.Unknown;
        /// <summary>
        /// Each DB_Init call creates at most one of these three backends. Every forwarder checks
        /// its field for null and returns its fallback instead of throwing.
        /// </summary>
        private DB_MSSQL_Class? DB_MSSQL = null;
        private DB_SQLite_Class? DB_SQLite = null;
        private DB_PgSQL_Class? DB_PgSQL = null;

        public delegate void SQL_InitEvent(DB_Info_Class? sql_info);

        public delegate void SQL_ResultEvent(long indexResult, List<int> indexCripto, int status);
        /// <summary>
        /// lResults is typed object so one handler signature can carry whichever list failed
        /// (results, rejects, boxes, box codes, palletts) or the single order update. Every raise
        /// in this class passes true for isClearThread.
        /// </summary>
        public delegate void SQL_ResultEventError(object lResults, WriteAsyncTarget target, bool isClearThread);
        public event SQL_ResultEventError? onSqlStoreResultError = null;

        /// <summary>
        /// Raised on the worker thread, not on the caller's thread, after a backend write returns
        /// zero or more.
        /// </summary>
        public delegate void SQL_ResultEventOk(WriteAsyncTarget target);
        public event SQL_ResultEventOk? onSqlStoreResultOk = null;

        /// <summary>
        /// Raised on the read thread with the list fetched by GetCriptoCodes or GetUuidCodes; the
        /// Uuid path can deliver null.
        /// </summary>
        public delegate void SQL_CriptoEvent(List<GS1_Content> listCripto);
        public event SQL_CriptoEvent? onSqlListCripto = null;

        public delegate void SQL_BoxEvent(bool isOk, BoxInfo_Class newBox, int step, bool isNeedToStop);
        public event SQL_BoxEvent? onSqlBox = null;

        public delegate void SQL_PallettEvent(PallettInfo_Class newPallett);
        public event SQL_PallettEvent? onSqlPallett = null;

        public delegate void SQL_RejectEvent(bool isOk);
        public event SQL_RejectEvent? onSqlReject = null;

        public delegate void SQL_OrderEvent(OrderClass order);
        public event SQL_OrderEvent? onSqlOrderStatistic = null;

        /// <summary>
        /// Gets only the exception message. It is raised from the line-info and product lookups,
        /// the only forwarders here that catch backend exceptions; the others let them reach the
        /// caller.
        /// </summary>
        public delegate void SQL_ErrorEvent(string Message);
        public event SQL_ErrorEvent? onSqlError = null;

        /// <summary>
        /// One field per asynchronous target. A non-null value means a job for that target was
        /// started and not yet acknowledged, and the matching ...Asinc method refuses new work
        /// while it is set. Write threads never clear their own field; AcceptResultAsinc does that,
        /// so it must be called after the Ok or Error event or the target stays busy.
        /// </summary>
        private Thread? mWriteResultThread = null;
        private Thread? mWriteRejectThread = null;
        private Thread? mWriteBoxThread = null;
        private Thread? mWriteBoxCodesThread = null;
        private Thread? mWritePallettThread = null;
        private Thread? mUpdateOrderThread = null;
        /// <summary>
        /// Shared by the crypto-code read and the Uuid read, so only one of the two can be in
        /// flight at a time. Unlike the write fields, the read thread clears this one itself when
        /// it ends.
        /// </summary>
        private Thread? mCriptoThread = null;

        /// <summary>
        /// Job number that appears only in log text. It is incremented inside the thread lambda, so
        /// the value is taken when the new thread runs, not when the ...Asinc method is called. The
        /// first result write logs index 0 and the next logs 1. Only result and reject writes
        /// advance it.
        /// </summary>
        private long CountWriteProcess = 0;

        /// <summary>
        /// Keeps the window only to pass it to whichever backend DB_Init creates; no connection is
        /// opened here.
        /// </summary>
        public DB_SQL_Class(MainWindow _parent)
        {
            mParent = _parent;
        }

        public void Close()
        {

        }

        /// <summary>
        /// Creates the backend named by mSqlInfo.DBType, tests it and publishes the info through
        /// onDB_InitData; it returns true only when the test passes. Example: DBType "PgSQL" is
        /// upper-cased to "PGSQL", a DB_PgSQL_Class is built and DBType becomes PgSQL. If TestDB
        /// then succeeds, mSqlInfo is replaced by the tested info and the line info for
        /// mParam.LineID is read.
        /// </summary>
        public bool DB_Init(MainParameters _param)
        {
            // With no SQL settings at all it returns here, without raising onDB_InitData and
            // before mParam is replaced.
            if (_param.mSqlInfo == null)
            {
                return false;
            }

            mParam = _param;
            bool res = false;
            // An empty server together with an empty type means no database is configured.
            // Listeners get null, and DBType keeps whatever value it held before.
            if (_param.mSqlInfo.Server == "" && _param.mSqlInfo.DBType == "")
            {
                onDB_InitData?.Invoke(null);
                return false;
            }

            // ToUpper makes the match case-insensitive, so "sqlite" and "SQLite" both select
            // SQLite. Any other string goes to default, including an empty type with a non-empty
            // server.
            switch (_param.mSqlInfo.DBType.ToUpper())
            {
                case "MSSQL":
                    DB_MSSQL = new DB_MSSQL_Class(mParent, mParam);
                    DBType = SqlTypes.MSSQL;
                    break;
                case "SQLITE":
                    DB_SQLite = new DB_SQLite_Class(mParent, mParam);
                    DBType = SqlTypes.SQLite;
                    break;
                case "PGSQL":
                    DB_PgSQL = new DB_PgSQL_Class(mParent, mParam);
                    DBType = SqlTypes.PgSQL;
                    break;
                default:
                    // Setting DBType to Unknown makes every forwarder return its fallback from now
                    // on, and listeners are told with null.
                    DBType = SqlTypes.Unknown;
                    res = true;
                    onDB_InitData?.Invoke(null);
                    return false;
            }
            status = DB_Status.Connected;
            // db_info starts from a copy of the configured info; the backend TestDB gets it by ref
            // and may fill it in or replace it.
            db_info = _param.mSqlInfo.Copy();

            res = DB_TestStructure(out DB_Info_Class? info);
            // On a failed test the version is blanked before listeners see db_info, so the
            // published info carries no version string.
            if (!res || info == null)
            {
                status = DB_Status.NotConnected;
                db_info.Version = "";
                onDB_InitData?.Invoke(db_info);
                return false;
            }

            // On success the tested object becomes the program-wide setting. db_info is then
            // reassigned from mSqlInfo.Copy() before it is published.
            _param.mSqlInfo = info;
            db_info = _param.mSqlInfo.Copy();
            onDB_InitData?.Invoke(db_info);
            // The returned line info is not kept; if it throws, the failure surfaces only as an
            // onSqlError message, and DB_Init still returns true.
            GetLineInfo(mParam.LineID);

            return res;
        }

        /// <summary>
        /// Returns db_info only while DBType names one of the three backends. With Unknown it
        /// returns null, even if db_info was set by an earlier call.
        /// </summary>
        public DB_Info_Class? GetInfo()
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return db_info;
                case SqlTypes.SQLite:
                    return db_info;
                case SqlTypes.PgSQL:
                    return db_info;
            }
            return null;
        }

        /// <summary>
        /// Marks the cached info as disconnected and sets status, but keeps DBType and the backend
        /// object, so the forwarding methods still reach the backend after this call. If db_info is
        /// null, only status changes.
        /// </summary>
        public void DB_DeInit()
        {
            if (db_info != null)
            {
                db_info.Message = "Нет подключения";
                db_info.isConnected = false;
                db_info.Version = "";
                db_info.DBType = "";
            }
            status = DB_Status.NotConnected;
        }

        /// <summary>
        /// Runs the selected backend's TestDB against db_info, creating db_info empty first if it
        /// is null, and returns its result. A missing backend object counts as a failed test. For a
        /// DBType with no case it returns false with a fresh object holding the unknown-type
        /// message, and status stays as it was.
        /// </summary>
        public bool DB_TestStructure(out DB_Info_Class? info)
        {
            bool res = false;
            info = new DB_Info_Class();
            if (db_info == null)
            {
                db_info = new DB_Info_Class();
            }
            info.Message = "Неизвестный тип БД";

            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    res = DB_MSSQL != null ? DB_MSSQL.TestDB(ref db_info) : false;
                    break;
                case SqlTypes.PgSQL:
                    res = DB_PgSQL != null ? DB_PgSQL.TestDB(ref db_info) : false;
                    break;
                case SqlTypes.SQLite:
                    res = DB_SQLite != null ? DB_SQLite.TestDB(ref db_info) : false;
                    break;
                default:
                    return false;
            }
            // From here info and db_info are the same object, so the message set below is written
            // into the cached info too.
            info = db_info;
            // The outcome of the test, not the earlier DB_Init assignment, decides the final
            // status.
            status = res ? DB_Status.Connected : DB_Status.NotConnected;
            if (info != null)
            {
                info.Message = res ? "Подключено" : "Ошибка соединения";
            }
            return res;
        }

        /// <summary>
        /// Reads the server clock for MSSQL and PostgreSQL. SQLite, MySQL, Unknown and a missing
        /// backend all fall back to this machine's local time, so the result does not tell the
        /// caller which clock it came from.
        /// </summary>
        public DateTime GetServerDate()
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetServerDate() : DateTime.Now;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetServerDate() : DateTime.Now;
                case SqlTypes.MySQL:
                case SqlTypes.SQLite:
                    return DateTime.Now;
            }
            return DateTime.Now;
        }
        /// <summary>
        /// A DBType of MySQL falls through to the PostgreSQL backend. A backend exception is
        /// caught, its message goes to onSqlError, and null is returned, so null covers both a
        /// missing backend and a caught error.
        /// </summary>
        public LineInfo_Class? GetLineInfo(int LineId)
        {
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        return DB_MSSQL != null ? DB_MSSQL.GetLineInfo(LineId) : null;
                    case SqlTypes.MySQL:
                    case SqlTypes.PgSQL:
                        return DB_PgSQL != null ? DB_PgSQL.GetLineInfo(LineId) : null;
                    case SqlTypes.SQLite:
                        return DB_SQLite != null ? DB_SQLite.GetLineInfo(LineId) : null;
                }
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Routed the same way as GetLineInfo, MySQL to the PostgreSQL backend included. False
        /// covers an unmatched type, a missing backend and a caught exception; only the last also
        /// raises onSqlError.
        /// </summary>
        public bool SetLineInfo(int LineId, LineInfo_Class lineInfo)
        {
            try
            {

                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        return DB_MSSQL != null ? DB_MSSQL.SetLineInfo(LineId, lineInfo) : false;
                    case SqlTypes.MySQL:
                    case SqlTypes.PgSQL:
                        return DB_PgSQL != null ? DB_PgSQL.SetLineInfo(LineId, lineInfo) : false;
                    case SqlTypes.SQLite:
                        return DB_SQLite != null ? DB_SQLite.SetLineInfo(LineId, lineInfo) : false;
                }
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Passes the three filters to the backend unchanged. Unlike the line-info methods it has
        /// no MySQL case, so that type returns null. Exceptions become onSqlError plus null.
        /// </summary>
        public List<ProductionOrderInfo>? GetProductsWithOrders(int LineId, int OrderId, bool ignoreOrders)
        {
            try
            {

                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        return DB_MSSQL != null ? DB_MSSQL.GetProductsWithOrders(LineId, OrderId, ignoreOrders) : null;
                    case SqlTypes.PgSQL:
                        return DB_PgSQL != null ? DB_PgSQL.GetProductsWithOrders(LineId, OrderId, ignoreOrders) : null;
                    case SqlTypes.SQLite:
                        return DB_SQLite != null ? DB_SQLite.GetProductsWithOrders(LineId, OrderId, ignoreOrders) : null;
                }
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Same catch-and-report pattern as GetProductsWithOrders: an exception gives onSqlError
        /// and null, and so does an unmatched type.
        /// </summary>
        public List<ProductionClass>? GetListProducts()
        {
            try
            {

                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        return DB_MSSQL != null ? DB_MSSQL.GetListProducts() : null;
                    case SqlTypes.PgSQL:
                        return DB_PgSQL != null ? DB_PgSQL.GetListProducts() : null;
                    case SqlTypes.SQLite:
                        return DB_SQLite != null ? DB_SQLite.GetListProducts() : null;
                }
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// This layer never produces null itself: an unmatched type or missing backend yields an
        /// empty list, so ReadCriptoThread hands its event a list object. Backend exceptions are
        /// not caught here and go to the caller.
        /// </summary>
        public List<GS1_Content> GetCriptoCodes(ProductionOrderInfo sProd, int CNT)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetCriptoCodes(sProd, CNT) : new List<GS1_Content>();
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetCriptoCodes(sProd, CNT) : new List<GS1_Content>();
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetCriptoCodes(sProd, CNT) : new List<GS1_Content>();
            }
            return new List<GS1_Content>();
        }

        /// <summary>
        /// Unlike GetCriptoCodes, a missing backend gives null while an unmatched DBType gives an
        /// empty list, so callers must handle both.
        /// </summary>
        public List<GS1_Content>? GetUuidCodes(ProductionOrderInfo sProd, int CNT)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetUuidCodes(sProd, CNT) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetUuidCodes(sProd, CNT) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetUuidCodes(sProd, CNT) : null;
            }
            return new List<GS1_Content>();
        }

        /// <summary>
        /// Looks codes up by a single id instead of by order and count. It follows the same
        /// null-or-empty split as GetUuidCodes.
        /// </summary>
        public List<GS1_Content>? GetCroptoCodes(int CriptoId)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetCroptoCodes(CriptoId) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetCroptoCodes(CriptoId) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetCroptoCodes(CriptoId) : null;
            }
            return new List<GS1_Content>();
        }

        /// <summary>
        /// Returns the backend's list for the given id, or null for an unmatched type or missing
        /// backend.
        /// </summary>
        public List<ShildClass>? ReadShilds(int ShildID)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.ReadShilds(ShildID) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.ReadShilds(ShildID) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.ReadShilds(ShildID) : null;
            }
            return null;
        }

        /// <summary>
        /// -1 means no backend handled the call; otherwise the backend's own return value is passed
        /// through.
        /// </summary>
        public int ReleaseCriptoCodes(ProductionOrderInfo sProd)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.ReleaseCriptoCodes(sProd) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.ReleaseCriptoCodes(sProd) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.ReleaseCriptoCodes(sProd) : -1;
            }
            return -1;
        }

        /// <summary>
        /// Returns null for an unmatched type or missing backend; backend exceptions go to the
        /// caller.
        /// </summary>
        public List<GFonts>? ReadGFonts()
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.ReadGFonts() : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.ReadGFonts() : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.ReadGFonts() : null;
            }
            return null;
        }

        /// <summary>
        /// Passes the raw scanned text, the isUseQs flag and the order id to the backend and
        /// returns its id list. It returns null when no backend handles the call.
        /// </summary>
        public List<int>? GetCriptoIdFromScannerData(string Data, bool isUseQs, int OrderId)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetCriptoIdFromScannerData(Data, isUseQs, OrderId) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetCriptoIdFromScannerData(Data, isUseQs, OrderId) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetCriptoIdFromScannerData(Data, isUseQs, OrderId) : null;
            }
            return null;
        }

        /// <summary>
        /// Same as GetCriptoIdFromScannerData without the isUseQs flag; null when no backend
        /// handles the call.
        /// </summary>
        public List<int>? GetBoxesFromScannerData(string Data, int OrderId)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetBoxesFromScannerData(Data, OrderId) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetBoxesFromScannerData(Data, OrderId) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetBoxesFromScannerData(Data, OrderId) : null;
            }
            return null;
        }
        /// <summary>
        /// Passes isNotClosed to the backend unchanged; null when no backend handles the call.
        /// </summary>
        public BoxInfo_Class? GetBoxInfo(int BoxID, bool isNotClosed)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetBoxInfo(BoxID, isNotClosed) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetBoxInfo(BoxID, isNotClosed) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetBoxInfo(BoxID, isNotClosed) : null;
            }
            return null;
        }

        /// <summary>
        /// This overload takes its own MainParameters argument, which hides the mParam field inside
        /// the method, and passes isCreateNewPallett through to the backend.
        /// </summary>
        public PallettInfo_Class? GetPallettInfo(int PallettID, ProductionOrderInfo prod, MainParameters mParam, bool isCreateNewPallett)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetPallettInfo(PallettID, prod, mParam, isCreateNewPallett) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetPallettInfo(PallettID, prod, mParam, isCreateNewPallett) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetPallettInfo(PallettID, prod, mParam, isCreateNewPallett) : null;
            }
            return null;
        }

        /// <summary>
        /// The two-argument overload, chosen by argument count, passes only the id and isNotClosed
        /// to the backend.
        /// </summary>
        public PallettInfo_Class? GetPallettInfo(int PallettID, bool isNotClosed)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetPallettInfo(PallettID, isNotClosed) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetPallettInfo(PallettID, isNotClosed) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetPallettInfo(PallettID, isNotClosed) : null;
            }
            return null;
        }

        /// <summary>
        /// False means an unmatched type or missing backend, or the backend's own false; exceptions
        /// go to the caller.
        /// </summary>
        public bool UpdateDMatrix(Results result, bool isDelete, bool releaseCripto)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.UpdateDMatrix(result, isDelete, releaseCripto) : false;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.UpdateDMatrix(result, isDelete, releaseCripto) : false;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.UpdateDMatrix(result, isDelete, releaseCripto) : false;

            }
            return false;
        }

        /// <summary>
        /// Passes isWork and isClosed through unchanged; false also when no backend handles the
        /// call.
        /// </summary>
        public bool UpdateOrder(int OrderId, int LineId, bool isWork, bool isClosed)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.UpdateOrder(OrderId, LineId, isWork, isClosed) : false;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.UpdateOrder(OrderId, LineId, isWork, isClosed) : false;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.UpdateOrder(OrderId, LineId, isWork, isClosed) : false;

            }
            return false;
        }

        /// <summary>
        /// Returns null when no backend handles the call.
        /// </summary>
        public OrderClass? ReadOrder(int OrderId, int LineId, bool isAll)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.ReadOrder(OrderId, LineId, isAll) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.ReadOrder(OrderId, LineId, isAll) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.ReadOrder(OrderId, LineId, isAll) : null;

            }
            return null;
        }

        /// <summary>
        /// Shorthand for the two-argument overload with isDeleted false.
        /// </summary>
        public List<Results> GetInfoFromGS(int CriptoId)
        {
            return GetInfoFromGS(CriptoId, false);
        }

        /// <summary>
        /// Returns null when no backend handles the call, so callers must check for it even though
        /// the return type is a plain list.
        /// </summary>
        public List<Results> GetInfoFromGS(int CriptoId, bool isDeleted)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetInfoFromGS(CriptoId, isDeleted) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetInfoFromGS(CriptoId, isDeleted) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetInfoFromGS(CriptoId, isDeleted) : null;
            }
            return null;
        }

        /// <summary>
        /// -1 means no backend ran; Weight and releaseCripto go to the backend unchanged.
        /// </summary>
        public int DeleteItemByCryptoId(int CriptoId, int Weight, bool releaseCripto)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.DeleteItemByCryptoId(CriptoId, Weight, releaseCripto) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.DeleteItemByCryptoId(CriptoId, Weight, releaseCripto) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.DeleteItemByCryptoId(CriptoId, Weight, releaseCripto) : -1;

            }
            return -1;
        }

        /// <summary>
        /// Null when no backend handles the call.
        /// </summary>
        public PallettInfo_Class? GetPallettInfoByBoxId(int BoxId)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetPallettInfoByBoxId(BoxId) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetPallettInfoByBoxId(BoxId) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetPallettInfoByBoxId(BoxId) : null;
            }
            return null;
        }

        /// <summary>
        /// -1 means no backend ran; otherwise the backend's code is returned.
        /// </summary>
        public int DeleteBoxByCryptoId(int CriptoId, bool releaseCripto)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.DeleteBoxByCryptoId(CriptoId, releaseCripto) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.DeleteBoxByCryptoId(CriptoId, releaseCripto) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.DeleteBoxByCryptoId(CriptoId, releaseCripto) : -1;

            }
            return -1;
        }

        /// <summary>
        /// Same -1 convention as DeleteBoxByCryptoId, keyed by box id instead of crypto id.
        /// </summary>
        public int DeleteBoxById(int BoxId, bool releaseCripto)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.DeleteBoxById(BoxId, releaseCripto) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.DeleteBoxById(BoxId, releaseCripto) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.DeleteBoxById(BoxId, releaseCripto) : -1;

            }
            return -1;
        }

        /// <summary>
        /// Same -1 convention; isReleaseCripto goes to the backend unchanged.
        /// </summary>
        public int DeletePallettById(int PallettId, bool isReleaseCripto)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.DeletePallettById(PallettId, isReleaseCripto) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.DeletePallettById(PallettId, isReleaseCripto) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.DeletePallettById(PallettId, isReleaseCripto) : -1;

            }
            return -1;
        }

        /// <summary>
        /// Clears the busy field for one write target so the matching ...Asinc method accepts new
        /// work. It only drops the reference and does not wait for or stop the thread. QSCodes has
        /// no field here, and no target clears mCriptoThread. Example: after WriteResultAsinc
        /// returns true, a second call returns false until
        /// AcceptResultAsinc(WriteAsyncTarget.Result) runs.
        /// </summary>
        public void AcceptResultAsinc(WriteAsyncTarget target)
        {
            switch (target)
            {
                case WriteAsyncTarget.Result:
                    mWriteResultThread = null;
                    break;
                case WriteAsyncTarget.Reject:
                    mWriteRejectThread = null;
                    break;
                case WriteAsyncTarget.Boxes:
                    mWriteBoxThread = null;
                    break;
                case WriteAsyncTarget.Pallettes:
                    mWritePallettThread = null;
                    break;
                case WriteAsyncTarget.Orders:
                    mUpdateOrderThread = null;
                    break;
                case WriteAsyncTarget.BoxCodes:
                    mWriteBoxCodesThread = null;
                    break;
                case WriteAsyncTarget.QSCodes:
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Null when no backend handles the call.
        /// </summary>
        public Collate.OrderStatisticClass? GetOrderStatistic(int OrderId)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.GetOrderStatistic(OrderId) : null;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.GetOrderStatistic(OrderId) : null;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.GetOrderStatistic(OrderId) : null;
            }
            return null;
        }

        /// <summary>
        /// True only when no result, reject, box, pallett or box-code write awaits acknowledgement.
        /// A pending order update or crypto read is not checked.
        /// </summary>
        public bool isAsyncDataFree()
        {
            if (mWriteResultThread != null)
            {
                return false;
            }
            if (mWriteRejectThread != null)
            {
                return false;
            }
            if (mWriteBoxThread != null)
            {
                return false;
            }
            if (mWritePallettThread != null)
            {
                return false;
            }
            if (mWriteBoxCodesThread != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a foreground thread that writes the results through the selected backend and
        /// returns true. It returns false without starting anything if a result write is still
        /// unacknowledged or DBType is Unknown. The list is passed by reference, so the caller
        /// should leave it unchanged until the Ok or Error event arrives.
        /// </summary>
        public bool WriteResultAsinc(MainParameters mParam, List<Results> result)
        {
            if (mWriteResultThread != null)
            {
                return false;
            }
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                case SqlTypes.MySQL:
                case SqlTypes.PgSQL:
                case SqlTypes.SQLite:
                    // CountWriteProcess++ runs inside the lambda on the new thread, so the index
                    // is read when the thread starts.
                    mWriteResultThread = new Thread(() => WriteResultThread(mParam, result, CountWriteProcess++));
                    // As a foreground thread it keeps the process alive until the write finishes.
                    mWriteResultThread.IsBackground = false;
                    mWriteResultThread.Start();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the worker thread. A backend return of zero or more raises
        /// onSqlStoreResultOk(Result). A negative value, a missing backend (counted as -1) or an
        /// exception raises onSqlStoreResultError with the same list. Neither outcome clears
        /// mWriteResultThread.
        /// </summary>
        private void WriteResultThread(MainParameters mParam, List<Results> results, long index)
        {
            List<int> indexCripto = new List<int>();
            foreach (Results r in results)
            {
                indexCripto.Add(r.CriptoId);
            }
            // The event handlers run inside this try, so an exception thrown by an Ok handler is
            // caught below and also raises the Error event for the same batch.
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        if ((DB_MSSQL != null ? DB_MSSQL.WriteResultProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Result);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Result, true);
                        }
                        break;
                    case SqlTypes.PgSQL:
                        if ((DB_PgSQL != null ? DB_PgSQL.WriteResultProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Result);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Result, true);
                        }
                        break;
                    case SqlTypes.SQLite:
                        if ((DB_SQLite != null ? DB_SQLite.WriteResultProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Result);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Result, true);
                        }
                        break;
                }
            }

            catch (ThreadAbortException ex)
            {
                // An abort is only logged; neither event is raised for this batch.
                Logging.LogCatch(mParam, ex, "WriteResultThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                // index ties this log entry to the job number captured at thread start; after
                // logging, the batch goes back to listeners through the Error event.
                Logging.LogSqlCatch(mParam, ex, "AddDMatrixThread: Result step = " + 2 + ", index = " + index + "\r\n" +
                    "WriteResultThread");
                onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Result, true);
            }
        }
        //=============================================================================================
        public bool WriteRejectAsinc(MainParameters mParam, List<Rejecting> result)
        {
            // Same pattern as WriteResultAsinc, for reject records: one unacknowledged reject
            // write at a time, cleared by AcceptResultAsinc(Reject), and each started job takes
            // the next CountWriteProcess value.
            if (mWriteRejectThread != null)
            {
                return false;
            }
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                case SqlTypes.MySQL:
                case SqlTypes.PgSQL:
                case SqlTypes.SQLite:
                    mWriteRejectThread = new Thread(() => WriteRejectThread(mParam, result, CountWriteProcess++));
                    mWriteRejectThread.IsBackground = false;
                    mWriteRejectThread.Start();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors WriteResultThread for the Reject target: a non-negative backend code means Ok;
        /// anything else, a missing backend or an exception means Error with the original list.
        /// </summary>
        private void WriteRejectThread(MainParameters mParam, List<Rejecting> results, long index)
        {
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        if ((DB_MSSQL != null ? DB_MSSQL.WriteRejectProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Reject);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Reject, true);
                        }
                        break;
                    case SqlTypes.PgSQL:
                        if ((DB_PgSQL != null ? DB_PgSQL.WriteRejectProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Reject);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Reject, true);
                        }
                        break;
                    case SqlTypes.SQLite:
                        if ((DB_SQLite != null ? DB_SQLite.WriteRejectProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Reject);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Reject, true);
                        }
                        break;
                }
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogCatch(mParam, ex, "WriteResultThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "AddDMatrixThread: Result step = " + 2 + ", index = " + index + "\r\n" +
                    "WriteRejectThread");
                onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Reject, true);
            }
        }
        //=============================================================================================
        public bool WriteResBoxesAsinc(MainParameters mParam, List<ResultBox> result)
        {
            // Box results use the same busy-flag pattern with mWriteBoxThread but pass no job
            // index, so box writes are not numbered in the logs.
            if (mWriteBoxThread != null)
            {
                return false;
            }
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                case SqlTypes.MySQL:
                case SqlTypes.PgSQL:
                case SqlTypes.SQLite:
                    mWriteBoxThread = new Thread(() => WriteResBoxesThread(mParam, result));
                    mWriteBoxThread.IsBackground = false;
                    mWriteBoxThread.Start();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, unlike the box writes. It returns the
        /// backend's code, or -1 when no backend handles the call.
        /// </summary>
        public int UpdateBox(int BoxId, int Weight, int Quantity)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.UpdateBox(BoxId, Weight, Quantity) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.UpdateBox(BoxId, Weight, Quantity) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.UpdateBox(BoxId, Weight, Quantity) : -1;


            }
            return -1;
        }

        /// <summary>
        /// Synchronous like UpdateBox, with the same -1 convention.
        /// </summary>
        public int UpdatePallett(int PallettId, int Weight, int Quantity)
        {
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                    return DB_MSSQL != null ? DB_MSSQL.UpdatePallett(PallettId, Weight, Quantity) : -1;
                case SqlTypes.PgSQL:
                    return DB_PgSQL != null ? DB_PgSQL.UpdatePallett(PallettId, Weight, Quantity) : -1;
                case SqlTypes.SQLite:
                    return DB_SQLite != null ? DB_SQLite.UpdatePallett(PallettId, Weight, Quantity) : -1;


            }
            return -1;
        }

        /// <summary>
        /// Worker for box results: the backend code decides between onSqlStoreResultOk and
        /// onSqlStoreResultError with target Boxes, and an exception also leads to Error.
        /// </summary>
        private void WriteResBoxesThread(MainParameters mParam, List<ResultBox> results)
        {
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        if ((DB_MSSQL != null ? DB_MSSQL.WriteResultBoxProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Boxes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Boxes, true);
                        }
                        break;
                    case SqlTypes.PgSQL:
                        if ((DB_PgSQL != null ? DB_PgSQL.WriteResultBoxProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Boxes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Boxes, true);
                        }
                        break;
                    case SqlTypes.SQLite:
                        if ((DB_SQLite != null ? DB_SQLite.WriteResultBoxProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Boxes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Boxes, true);
                        }
                        break;
                }
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogCatch(mParam, ex, "WriteResultThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "AddDMatrixThread: Result step = " + 2 + "\r\n" + "WriteResBoxesThread");
                onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Boxes, true);
            }
        }
        //=============================================================================================
        public bool WriteBoxCodesAsinc(MainParameters mParam, List<BoxBarCodes> result)
        {
            // Box barcodes have their own busy field, so a box-code write can run while a
            // box-result write is still pending.
            if (mWriteBoxCodesThread != null)
            {
                return false;
            }
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                case SqlTypes.MySQL:
                case SqlTypes.PgSQL:
                case SqlTypes.SQLite:
                    mWriteBoxCodesThread = new Thread(() => WriteBoxCodesThread(mParam, result));
                    mWriteBoxCodesThread.IsBackground = false;
                    mWriteBoxCodesThread.Start();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Worker for box barcodes; same outcome rules as the other write threads, with target
        /// BoxCodes.
        /// </summary>
        private void WriteBoxCodesThread(MainParameters mParam, List<BoxBarCodes> results)
        {
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        if ((DB_MSSQL != null ? DB_MSSQL.WriteBoxCodesProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.BoxCodes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.BoxCodes, true);
                        }
                        break;
                    case SqlTypes.PgSQL:
                        if ((DB_PgSQL != null ? DB_PgSQL.WriteBoxCodesProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.BoxCodes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.BoxCodes, true);
                        }
                        break;
                    case SqlTypes.SQLite:
                        if ((DB_SQLite != null ? DB_SQLite.WriteBoxCodesProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.BoxCodes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.BoxCodes, true);
                        }
                        break;
                }
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogCatch(mParam, ex, "WriteResultThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "AddDMatrixThread: Result step = " + 2 + "\r\n" + "WriteResBoxesThread");
                onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.BoxCodes, true);
            }
        }

        //=============================================================================================
        public bool WriteResPallettAsinc(MainParameters mParam, List<ResultPallett> result)
        {
            // Pallett results have their own busy field, cleared by AcceptResultAsinc(Pallettes);
            // no job index is passed.
            if (mWritePallettThread != null)
            {
                return false;
            }
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                case SqlTypes.MySQL:
                case SqlTypes.PgSQL:
                case SqlTypes.SQLite:
                    mWritePallettThread = new Thread(() => WriteResPallettThread(mParam, result));
                    mWritePallettThread.IsBackground = false;
                    mWritePallettThread.Start();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Worker for pallett results; same outcome rules, with target Pallettes.
        /// </summary>
        private void WriteResPallettThread(MainParameters mParam, List<ResultPallett> results)
        {
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        if ((DB_MSSQL != null ? DB_MSSQL.WriteResultPallettProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Pallettes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Pallettes, true);
                        }
                        break;
                    case SqlTypes.PgSQL:
                        if ((DB_PgSQL != null ? DB_PgSQL.WriteResultPallettProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Pallettes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Pallettes, true);
                        }
                        break;
                    case SqlTypes.SQLite:
                        if ((DB_SQLite != null ? DB_SQLite.WriteResultPallettProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Pallettes);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Pallettes, true);
                        }
                        break;
                }
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogCatch(mParam, ex, "WriteResultThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "AddDMatrixThread: Result step = " + 2 + "\r\n" + "WriteResBoxesThread");
                onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Pallettes, true);
            }
        }

        //=============================================================================================
        public bool GetCriptoCodesAsinc(ProductionOrderInfo sProd, int count)
        {
            // There is no DBType check here, so the thread starts even with no backend, and
            // GetCriptoCodes then gives an empty list. Example: with DBType Unknown and count 50,
            // the handler receives an empty list and mCriptoThread is cleared afterwards.
            if (mCriptoThread != null)
            {
                return false;
            }
            mCriptoThread = new Thread(() => ReadCriptoThread(sProd, count));
            mCriptoThread.IsBackground = false;
            mCriptoThread.Start();
            return true;
        }

        public bool GetUuidCodesAsinc(ProductionOrderInfo sProd, int count)
        {
            // Shares mCriptoThread with GetCriptoCodesAsinc, so a Uuid read is refused while a
            // crypto read is running, and the other way round.
            if (mCriptoThread != null)
            {
                return false;
            }
            mCriptoThread = new Thread(() => ReadUuidThread(sProd, count));
            mCriptoThread.IsBackground = false;
            mCriptoThread.Start();
            return true;
        }

        /// <summary>
        /// Fetches codes on the worker thread and hands them to onSqlListCripto. Exceptions from
        /// the backend or from the handler are logged with the count and are not reported through
        /// any event.
        /// </summary>
        private void ReadCriptoThread(ProductionOrderInfo sProd, int count)
        {
            try
            {
                List<GS1_Content> listCripto = GetCriptoCodes(sProd, count);
                onSqlListCripto?.Invoke(listCripto);
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogSqlCatch(mParam, ex, "ReadCriptoThread:  step = " + 2 + ", count = " + count + "\r\n",
                    "ReadCriptoThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "ReadCriptoThread:  step = " + 2 + ", count = " + count + "\r\n",
                    "ReadCriptoThread");
            }
            // Cleared only after the handler returns, so a handler that calls GetCriptoCodesAsinc
            // again from inside the event gets false. The line is reached both on success and
            // after any caught exception.
            mCriptoThread = null;
        }

        /// <summary>
        /// Same as ReadCriptoThread, except that the list handed to onSqlListCripto can be null
        /// when the backend object is missing.
        /// </summary>
        private void ReadUuidThread(ProductionOrderInfo sProd, int count)
        {
            try
            {
                List<GS1_Content>? listCripto = GetUuidCodes(sProd, count);
                onSqlListCripto?.Invoke(listCripto);
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogSqlCatch(mParam, ex, "ReadUuidThread:  step = " + 2 + ", count = " + count + "\r\n",
                    "ReadUuidThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "ReadUuidThread:  step = " + 2 + ", count = " + count + "\r\n",
                    "ReadUuidThread");
            }
            mCriptoThread = null;
        }

        //=============================================================================================
        public bool WriteUpdateOrderAsinc(MainParameters mParam, ResultOrderUpdate result)
        {
            // Takes a single ResultOrderUpdate rather than a list. Its busy state lives in
            // mUpdateOrderThread, which AcceptResultAsinc(Orders) clears and isAsyncDataFree does
            // not check.
            if (mUpdateOrderThread != null)
            {
                return false;
            }
            switch (DBType)
            {
                case SqlTypes.MSSQL:
                case SqlTypes.MySQL:
                case SqlTypes.PgSQL:
                case SqlTypes.SQLite:
                    mUpdateOrderThread = new Thread(() => WritepdateOrderThread(mParam, result));
                    mUpdateOrderThread.IsBackground = false;
                    mUpdateOrderThread.Start();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The MSSQL branch passes results.Copy() to the backend, while the PostgreSQL and SQLite
        /// branches pass results itself. In every branch the Error event carries the object that
        /// was passed in.
        /// </summary>
        private void WritepdateOrderThread(MainParameters mParam, ResultOrderUpdate results)
        {
            try
            {
                switch (DBType)
                {
                    case SqlTypes.MSSQL:
                        if ((DB_MSSQL != null ? DB_MSSQL.WriteUpdateOrderProcess(mParam, results.Copy()) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Orders);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Orders, true);
                        }
                        break;
                    case SqlTypes.PgSQL:
                        if ((DB_PgSQL != null ? DB_PgSQL.WriteUpdateOrderProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Orders);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Orders, true);
                        }
                        break;
                    case SqlTypes.SQLite:
                        if ((DB_SQLite != null ? DB_SQLite.WriteUpdateOrderProcess(mParam, results) : -1) >= 0)
                        {
                            onSqlStoreResultOk?.Invoke(WriteAsyncTarget.Orders);
                        }
                        else
                        {
                            onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Orders, true);
                        }
                        break;
                }
            }
            catch (ThreadAbortException ex)
            {
                Logging.LogCatch(mParam, ex, "WriteResultThread ThreadAbortException");
            }
            catch (Exception ex)
            {
                Logging.LogSqlCatch(mParam, ex, "AddDMatrixThread: Result step = " + 2 + "\r\n" + "WriteResBoxesThread");
                onSqlStoreResultError?.Invoke(results, WriteAsyncTarget.Orders, true);
            }
        }
    }
}
