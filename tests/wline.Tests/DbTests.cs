using Avalonia.Headless.XUnit;
using Common;
using DB_SQL;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class DbTests
    {
        const string NoDevices = "ID=1\nSQL_EN=0\nCAMERA_ENABLE=0\nSCREENMODE=1\n";

        /// <summary>The facade of a window built in dir, initialised on db.</summary>
        static (MainWindow, MainParameters, DB_SQL_Class) Init(LineFolder dir, NewDb db)
        {
            var w = Ui.Started();
            var p = new MainParameters(dir.Dir);
            db.Apply(p);
            var sql = new DB_SQL_Class(w);
            Assert.True(sql.DB_Init(p));
            return (w, p, sql);
        }

        [AvaloniaTheory]
        [InlineData("SQLITE")]
        [InlineData("PGSQL")]
        public void DbInit_OnNewDatabase_CreatesSchemaAndLine(string engine)
        {
            using var dir = new LineFolder(NoDevices);
            using var db = new NewDb(engine);
            var (w, p, sql) = Init(dir, db);
            Assert.Equal($"{SQL_Base_Class.Version}.{SQL_Base_Class.Revision}", sql.GetInfo()!.Version);
            Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from sVer")));
            Assert.NotNull(sql.GetLineInfo(1));
            w.CloseAppNoAnswer();
        }

        [AvaloniaTheory]
        [InlineData(3, 0, false, "3.0")]     // refused
        [InlineData(5, 0, true, "5.19")]     // upgraded
        [InlineData(5, 19, true, "5.19")]    // accepted as it is
        public void DbInit_VersionRules(int version, int revision, bool accepted, string after)
        {
            using var dir = new LineFolder(NoDevices);
            using var db = new NewDb("SQLITE");
            db.Scalar($"create table sVer (id INTEGER PRIMARY KEY AUTOINCREMENT, Version INT NOT NULL, Revision INT NOT NULL); insert into sVer (Version, Revision) values ({version}, {revision})");
            var w = Ui.Started();
            var p = new MainParameters(dir.Dir);
            db.Apply(p);
            var sql = new DB_SQL_Class(w);
            Assert.Equal(accepted, sql.DB_Init(p));
            Assert.Equal(after, $"{db.Scalar("select Version from sVer")}.{db.Scalar("select Revision from sVer")}");
            // Only the upgrade creates the tables
            Assert.Equal(revision == 0 && accepted ? 1L : 0L, Convert.ToInt64(db.Scalar("select count(*) from sqlite_master where name = 'DMatrix'")));
            w.CloseAppNoAnswer();
        }

        /// <summary>Waits for one asynchronous write to be accepted by the engine.</summary>
        static void Write(DB_SQL_Class sql, WriteAsyncTarget target, Func<bool> start)
        {
            bool done = false, failed = false;
            DB_SQL_Class.SQL_ResultEventOk ok = t => { if (t == target) done = true; };
            DB_SQL_Class.SQL_ResultEventError err = (l, t, c) => { if (t == target) failed = true; };
            sql.onSqlStoreResultOk += ok;
            sql.onSqlStoreResultError += err;
            Assert.True(start());
            Assert.True(Ui.Pump(() => done || failed));
            sql.onSqlStoreResultOk -= ok;
            sql.onSqlStoreResultError -= err;
            sql.AcceptResultAsinc(target);
            Assert.False(failed, $"{target} write refused");
        }

        [AvaloniaTheory]
        [InlineData("SQLITE")]
        [InlineData("PGSQL")]
        public void Writes_ReadBackThroughTheEngine_AndCountInOrderStatistic(string engine)
        {
            using var dir = new LineFolder(NoDevices);
            using var db = new NewDb(engine);
            var (w, p, sql) = Init(dir, db);
            db.Scalar("insert into sProduction (ProdName, GTIN, LineID) values ('Сыр', '04600000000017', 1)");
            db.Scalar("insert into sOrders (OrderNum, LineID, OrderName, Production, isUse, isClosed) values (7, 1, 'Заказ 7', (select max(id) from sProduction), 1, 0)");
            int order = Convert.ToInt32(db.Scalar("select max(id) from sOrders"));
            int prod = Convert.ToInt32(db.Scalar("select max(id) from sProduction"));
            db.Scalar("insert into sCripto (GTIN, Serial, OrderID, isUsed) values ('04600000000017', 'ABC', " + order + ", 1)");
            int cripto = Convert.ToInt32(db.Scalar("select max(id) from sCripto"));
            string date = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");

            Write(sql, WriteAsyncTarget.Result, () => sql.WriteResultAsinc(p, new List<Results>
            {
                new Results { ProdId = prod, OrderId = order, Weigth = 500, GlobalIndex = 1, BoxNum = 1, PallettNum = 1, CriptoId = cripto, CameraData = "0104600000000017 21ABC", DateWork = date, isPrinted = 1 },
                new Results { ProdId = prod, OrderId = order, Weigth = 700, GlobalIndex = 2, BoxNum = 1, PallettNum = 1, DateWork = date },
            }));
            Write(sql, WriteAsyncTarget.Reject, () => sql.WriteRejectAsinc(p, new List<Rejecting> { new Rejecting(1, order, prod, 3, DateTime.Now, ScaleErrors.ErrorMaxGate, 1500, false) }));
            Write(sql, WriteAsyncTarget.Boxes, () => sql.WriteResBoxesAsinc(p, new List<ResultBox> { new ResultBox(1, order, prod, 0, 1, 2, 1200, 1, DateTime.Now, true, true) }));
            int box = Convert.ToInt32(db.Scalar("select max(id) from sBoxes"));
            Write(sql, WriteAsyncTarget.BoxCodes, () => sql.WriteBoxCodesAsinc(p, new List<BoxBarCodes> { new BoxBarCodes(1) { SSCC = "00046000000000000017" } }));
            Write(sql, WriteAsyncTarget.Pallettes, () => sql.WriteResPallettAsinc(p, new List<ResultPallett> { new ResultPallett(1, order, prod, 0, 1, 1, 1200, DateTime.Now, true, true) }));
            Write(sql, WriteAsyncTarget.Orders, () => sql.WriteUpdateOrderAsinc(p, new ResultOrderUpdate { Id = order, ItemsTotal = 2, WeightTotal = 1200, BoxTotal = 1, PallettTotal = 1, isUpdate = true }));

            // the hand scanner's code finds its marking code, and the item through it
            Assert.Equal(new List<int> { cripto }, sql.GetCriptoIdFromScannerData("0104600000000017" + "21ABC", true, order));
            var item = Assert.Single(sql.GetInfoFromGS(cripto));
            Assert.Equal(500, item.Weigth);
            Assert.Equal(box, item.BoxID);                       // linked to its box by number
            BoxInfo_Class boxInfo = sql.GetBoxInfo(box, false)!;
            Assert.Equal(2, boxInfo.Quantity);
            Assert.Equal(1200, boxInfo.WeightBox);
            Assert.Equal(new List<int> { box }, sql.GetBoxesFromScannerData("00046000000000000017", order));
            int pallett = Convert.ToInt32(db.Scalar("select max(id) from sPallett"));
            Assert.Equal(1, sql.GetPallettInfo(pallett, false)!.PallettNum);
            Assert.Equal(2, sql.ReadOrder(order, 1, true)!.ItemsCount);

            // the unload counts of the order and its unload to files
            var unload = sql.GetUnloadInfo(order)!;
            Assert.Equal((2, 1, 1, 1, 1), (unload.dMatrix, unload.sReject, unload.sBoxes, unload.sBoxCodes, unload.sPallett));
            string outDir = Path.Combine(dir.Dir, "unload");
            Assert.True(sql.UnloadDataToFile(order, "Заказ 7", new Unload_Params("FILE", outDir, "CSV")));
            Assert.Equal(3, File.ReadAllLines(Path.Combine(outDir, "Заказ 7_DMatrix.csv")).Length);

            // the staff list round trip
            var staff = new List<Staff_Class> { new Staff_Class("op1") { FullName = "Оператор", Permission = 255 }, new Staff_Class("op2") };
            Assert.True(sql.UpdateStaff(ref staff));
            Assert.Equal(new[] { ("op1", "Оператор", 255), ("op2", "", 0) }, sql.GetStaffList()!.Select(s => (s.Login, s.FullName, s.Permission)));
            Assert.True(staff[1].ID > staff[0].ID);

            var stat = sql.GetOrderStatistic(order)!;
            Assert.Equal(2, stat.items_full_readed);
            Assert.Equal(1, stat.items_full_reject);
            Assert.Equal(3, stat.items_full_count);
            Assert.Equal(1200, stat.items_full_weight);

            // an order of line 0 that lists this line is offered here; its uuid codes are its own
            db.Scalar("insert into sOrders (OrderNum, LineID, ListLines, OrderName, Production, isUse, isClosed) values (8, 0, '1, 3', 'Заказ 8', (select max(id) from sProduction), 1, 0)");
            var order8 = Assert.Single(sql.GetProductsWithOrders(1, 0, false)!, o => o.order.OrderNum == 8);
            db.Scalar("insert into sCripto (GTIN, LineId, OrderId, isUsed, uuid, isEnable) values ('04600000000017', 1, " + order + ", 0, 1, 1)");
            var owners = sql.GetUuidCodes(order8, 2)!.Select(c => Convert.ToInt32(db.Scalar("select OrderId from sCripto where id = " + c.CriptoID)));
            Assert.Equal(new[] { order8.order.ID, order8.order.ID }, owners);
            w.CloseAppNoAnswer();
        }
    }
}
