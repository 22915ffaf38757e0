/*
 * Runs the weighing line end to end in a headless Avalonia window. Line starts the program against
 * the Plc controller object and a fresh database, then inserts one product with an order of 2
 * items per box and 2 boxes per pallet. A test builds a Line, chooses the order and toggles
 * start/stop. It then feeds weights through Plc commands and polls the window's counters and the
 * database tables with Ui.Pump until they settle. Dispose stops a running line before it closes
 * the window and releases the controller, the folder and the database.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Common;
using Devices;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    /// <summary>The stand-in line: PLC stand-in, a new database, an order with its product.</summary>
    public sealed class Line : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Plc and its Port already exist
        /// when the configuration text is built.
        /// </summary>
        public readonly StandIn Plc = StandIn.Plc();
        public readonly NewDb Db;
        public readonly LineFolder Folder;
        /// <summary>
        /// Null until Open runs. Open replaces it, so a second Open, as after a restored database,
        /// points every helper at the new window.
        /// </summary>
        public MainWindow Window = null!;
        /// <summary>
        /// Read through the current Window on each access rather than stored, so it follows
        /// whichever window Open created last.
        /// </summary>
        public MainWork_Class Work => Window.GetMainWork();

        public Line(string engine = "SQLITE", string extraCfg = "")
        {
            Db = new NewDb(engine);
            // The database is created before the folder because its CfgLines are part of the
            // configuration text. extraCfg goes last, as the printer test does with its RESUME
            // lines.
            Folder = new LineFolder($"ID=1\nPLC=127.0.0.1:{Plc.Port}\nCAMERA_ENABLE=0\nBOX_ENABLE=1\nPALLETTE_ENABLE=1\nSCREENMODE=1\n" + Db.CfgLines + extraCfg);
            Open();
            // The product and its order, as the label editor puts them in the database
            Db.Scalar("insert into sProduction (ProdName, GTIN, WinMin, WinMax, isUseQS, isUseUuid, LineID) values ('Сыр', '04600000000017', 100, 1000, 0, 0, 1)");
            // ItemsInBox 2 and BoxInPallett 2 give the counts the tests assert: four accepted
            // items make two boxes and one pallet. max(id) points the order at the newest product
            // row.
            Db.Scalar("insert into sOrders (OrderNum, LineID, OrderName, Production, ItemsInBox, BoxInPallett, isUse, isClosed, Customer) values (7, 1, 'Заказ 7', (select max(id) from sProduction), 2, 2, 1, 0, 'Покупатель')");
        }

        /// <summary>
        /// Also called a second time on the same folder, after the database is restored, to start
        /// the program again.
        /// </summary>
        public void Open()
        {
            Window = Ui.Started();
            // Waits until the controller handler has received its first info, so later steps run
            // only after the program has heard from Plc. The result of this wait is not asserted.
            Ui.Pump(() => Work.GetPlkHandler().GetLastInfo() != null);
        }

        /// <summary>
        /// Finds a handler by name, public or not, and calls it with the given sender and a new
        /// RoutedEventArgs, so the handler must take exactly those two arguments. An unknown name
        /// throws NullReferenceException past the null-forgiving operator.
        /// </summary>
        public static void Invoke(object target, string handler, object? sender = null)
            => target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!
                .Invoke(target, new object?[] { sender, new RoutedEventArgs() });

        /// <summary>Chooses the first order in F_ProductionSelect, as OrderSelection_Clicked does.</summary>
        public void ChooseOrder()
        {
            // Loads the parameters from the line's folder, then opens the order dialog on the
            // program's own SQL connection, so it sees the rows the constructor inserted.
            var p = new MainParameters(Folder.Dir);
            Common_Class.LoadConfig(ref p);
            var select = new global::Views.F_ProductionSelect(Window, p, Work.mSql);
            // _result being true confirms that an order was found before SelectedProduction is
            // handed to the line.
            Invoke(select, "SetupProduct_Clicked");
            Assert.True(select._result);
            Work.SetupNewProduct(select.SelectedProduction!);
        }

        public void StartStop()
        {
            // The mode is read before the click and the wait is for any change, so the same helper
            // starts and stops the line and fails if the click does nothing.
            bool was = Work.GetMainMode();
            Ui.Click(Window.start_stop_btn);
            Assert.True(Ui.Pump(() => Work.GetMainMode() != was));
        }

        public void Weigh(double grams)
        {
            // The measured counter's text before the weight is the baseline, and a null text
            // counts as 0. Every item, accepted or rejected, must change it; that change is how
            // the helper knows the item was counted.
            string before = Window.stat_measured.Text ?? "0";
            Plc.Command($"weigh {grams}");
            Assert.True(Ui.Pump(() => Window.stat_measured.Text != before), $"item {grams} g not counted");
        }

        /// <summary>
        /// Convert.ToInt64 accepts whichever numeric type each engine returns for count and sum, so
        /// SQLite and PostgreSQL results both compare as long.
        /// </summary>
        public long Count(string sql) => Convert.ToInt64(Db.Scalar(sql));

        public void Dispose()
        {
            // A running line is stopped first through the same button, so the window is always
            // closed from the stopped state.
            if (Work.GetMainMode()) StartStop();
            Window.CloseAppNoAnswer();
            // The condition is never true, so this pumps the UI for the whole 300 to let the close
            // proceed. The controller, folder and database are then released in that order.
            Ui.Pump(() => false, 300);
            Plc.Dispose();
            Folder.Dispose();
            Db.Dispose();
        }
    }

    public class RunTests
    {
        [AvaloniaTheory]
        [InlineData("SQLITE")]
        [InlineData("PGSQL")]
        public void Run_ItemsFillBoxesAndPallet_RejectCounted_RowsInDatabase(string engine)
        {
            using var line = new Line(engine);
            line.ChooseOrder();
            Assert.True(line.Window.start_stop_btn.IsEnabled);
            // The work date chosen here, not today's, is what the last assertion expects in
            // DateWork, in day-month-year form.
            line.Window.order_calendar.SelectedDate = new DateTime(2026, 1, 15);   // the work date
            line.StartStop();
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("running").GetBoolean()));
            // 1000 matches the product's WinMax, which shows the order's limits reached the
            // controller.
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("timing").GetProperty("MaxGate").GetInt32() == 1000));

            // Four items are accepted (300 + 310 + 320 + 330 = 1260 g) and the 50 g one is
            // rejected.
            foreach (double g in new[] { 300.0, 310, 50, 320, 330 })
                line.Weigh(g);

            // Five items are measured, including the reject. With 2 items per box the four
            // accepted ones make 2 boxes, and 2 boxes make 1 pallet.
            Assert.Equal("5", line.Window.stat_measured.Text);
            Assert.Equal("1", line.Window.stat_rejected.Text);
            Assert.Equal("2", line.Window.order_box.Text);      // a box at every 2 items
            Assert.Equal("1", line.Window.order_pallet.Text);   // a pallet at 2 boxes
            // Closing the program is refused while the line runs
            var ctor = typeof(WindowClosingEventArgs).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0];
            // WindowClosingEventArgs has no public constructor. Its first non-public one is called
            // with true for each bool parameter and the zero value for every other parameter, each
            // of which must be an enum for Enum.ToObject to succeed.
            var closing = (WindowClosingEventArgs)ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType == typeof(bool) ? (object)true : Enum.ToObject(p.ParameterType, 0)).ToArray());
            // OnClosing is called directly, and Cancel being set to true is the refusal.
            typeof(MainWindow).GetMethod("OnClosing", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(line.Window, new object[] { closing });
            Assert.True(closing.Cancel);
            line.StartStop();
            Assert.True(Ui.Pump(() => !line.Plc.Command("state").GetProperty("running").GetBoolean()));

            // All four table counts are polled together for up to 15000: 4 accepted items, 1
            // reject, 2 boxes and 1 pallet.
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix") == 4 && line.Count("select count(*) from sReject") == 1
                && line.Count("select count(*) from sBoxes") == 2 && line.Count("select count(*) from sPallett") == 1, 15000));
            // The stored weights sum to the 1260 g of the four accepted items.
            Assert.Equal(1260L, line.Count("select sum(Weight) from DMatrix"));
            // All four rows carry the calendar date set before the start.
            Assert.Equal(4L, line.Count("select count(*) from DMatrix where DateWork like '15-01-2026%'"));
        }

        [AvaloniaTheory]
        [InlineData("SQLITE")]
        [InlineData("PGSQL")]
        public void QuickMenu_ClosesBoxesAndPallet_CountedAndStoredOnce(string engine)
        {
            using var line = new Line(engine);
            // With 3 boxes to a pallet, the two hand-closed boxes leave the pallet open until
            // Закрыть паллету is pressed.
            line.Db.Scalar("update sOrders set BoxInPallett = 3");            // the pallet is closed by hand
            line.ChooseOrder();
            line.StartStop();
            // Finds a quick-menu button among the start/stop button's siblings by its TextBlock
            // text. First throws if no button has that text.
            Avalonia.Controls.Button Quick(string text) => line.Window.start_stop_btn.Parent!.GetLogicalChildren().OfType<Avalonia.Controls.Button>().First(b => (b.Content as Avalonia.Controls.TextBlock)?.Text == text);
            foreach (string box in new[] { "2", "3" })
            {
                // Each box gets one item before it is closed by hand, so both are stored with
                // Quantity 1 and the box number moves to 2, then 3.
                line.Weigh(300);
                Ui.Click(Quick("Закрыть короб"));
                Assert.Equal(box, line.Window.info_box_num.Text);          // the next box
            }
            Assert.Equal("2", line.Window.order_box.Text);                 // both hand-closed boxes counted
            Assert.Equal("2", line.Window.info_pallett_items.Text);        // and on the pallet
            Ui.Click(Quick("Закрыть паллету"));
            // The hand-closed pallet moves the pallet number from 1 to 2 and counts one pallet on
            // the order.
            Assert.True(Ui.Pump(() => line.Window.info_pallett_num.Text == "2"));
            Assert.Equal("1", line.Window.order_pallet.Text);
            line.StartStop();
            // Both boxes must be stored closed with one item each, and the pallet stored closed
            // with its 2 boxes.
            Assert.True(Ui.Pump(() => line.Count("select count(*) from sBoxes where Quantity = 1 and isClosed = 1") == 2
                && line.Count("select count(*) from sPallett where BoxCount = 2 and isClosed = 1") == 1, 15000));
            // After a further wait the pallet must still be a single row, so a later write has not
            // inserted it again.
            Ui.Pump(() => false, 3500);                                    // one more write cycle
            Assert.Equal(1L, line.Count("select count(*) from sPallett"));
        }

        [AvaloniaFact]
        public void BoxClosedInRun_SendsOneBoxLabelToTheBoxPrinter()
        {
            using var printer = StandIn.Printer("127.0.0.2", out string jobs);
            using var line = new Line("SQLITE", "RESUME=127.0.0.2\nRESUMETYPE=TSC\nRESUMEPPM=8\n");
            line.Db.Scalar("insert into sShilds (ShildName, SizeXmm, SizeYmm, Gap, isUse) values ('Короб', 58, 40, 2, 1)");
            // One field on the 58 × 40 mm label, whose {BOX}, {COUNT} and {WEIGHT} are filled in
            // for the closed box. ShildResumeID then ties this label to the product.
            line.Db.Scalar("insert into sFields (FieldName, ShildNum, isUse, Type, x, y, sFontSize, sFontName, content) values ('Итог', (select max(id) from sShilds), 1, 1, 2, 2, 10, 'ARIAL', 'Короб {BOX}: {COUNT} шт, {WEIGHT} кг')");
            line.Db.Scalar("update sProduction set ShildResumeID = (select max(id) from sShilds)");
            line.ChooseOrder();
            line.StartStop();
            line.Weigh(300);
            line.Weigh(310);
            // Waits up to 5000 for exactly one job file, checking first that the directory exists.
            Assert.True(Ui.Pump(() => Directory.Exists(jobs) && Directory.GetFiles(jobs, "*.prn").Length == 1, 5000));
            string job = File.ReadAllText(Directory.GetFiles(jobs, "*.prn")[0]);
            // Two items fill the 2-item box: 300 + 310 g gives 0.610 кг, and PRINT 1 asks for one
            // copy.
            Assert.Contains("Короб 1: 2 шт, 0.610 кг", job);
            Assert.Contains("PRINT 1", job);
            Ui.Pump(() => false, 500);
            // A further 500 of pumping must not add a second job for the same box.
            Assert.Single(Directory.GetFiles(jobs, "*.prn"));
        }

        [AvaloniaFact]
        public void DatabaseDown_RecordsSpooledToLostData_AndWrittenAtNextStart()
        {
            using var line = new Line();
            line.ChooseOrder();
            line.StartStop();
            // The file's location comes from NewDb's private dir field.
            string file = (string)line.Db.GetType().GetField("dir", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(line.Db)! + "/wline.db";
            // Pooled SQLite connections are released so the file is not held open when it is
            // moved.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Move(file, file + ".away");
            // A directory at the file's path makes every attempt to open the database fail while
            // the line runs.
            Directory.CreateDirectory(file);                    // the database cannot be opened
            line.Weigh(400);
            // 20 g is under WinMin 100, so it goes to a Reject file, while 400 g goes to a Result
            // file.
            line.Weigh(20);                                     // a reject too
            line.StartStop();
            line.Window.CloseAppNoAnswer();
            // After the stop and the close, LostData is polled for up to 8000 until a Result*.json
            // appears; a Reject*.json must be there as well.
            Assert.True(Ui.Pump(() => Directory.GetFiles(Path.Combine(line.Folder.Dir, "LostData"), "Result*.json").Length > 0, 8000));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(line.Folder.Dir, "LostData"), "Reject*.json"));

            Directory.Delete(file);
            File.Move(file + ".away", file);
            line.Open();                                        // the next start restores them
            // Starting again on the restored database writes the spooled records, one accepted 400
            // g item and one reject, and then empties LostData.
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix") == 1 && line.Count("select count(*) from sReject") == 1, 15000));
            Assert.Equal(400L, line.Count("select sum(Weight) from DMatrix"));
            Assert.Empty(Directory.GetFiles(Path.Combine(line.Folder.Dir, "LostData")));
        }
    }
}
