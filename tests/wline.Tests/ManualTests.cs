using Avalonia.Headless.XUnit;
using Common;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class ManualTests
    {
        [AvaloniaFact]
        public void ScannedBoxCode_DeletesTheBox_UnknownCodeChangesNothing_BoxLabelReprinted()
        {
            using var printer = StandIn.Printer("127.0.0.2", out string jobs);
            using var scanner = StandIn.Scanner(out string link);
            using var line = new Line("SQLITE", $"RESUME=127.0.0.2\nRESUMETYPE=TSC\nSCANNER={link}\n");
            line.Db.Scalar("insert into sShilds (ShildName, SizeXmm, SizeYmm, Gap, isUse) values ('Короб', 58, 40, 2, 1)");
            line.Db.Scalar("insert into sFields (FieldName, ShildNum, isUse, Type, x, y, h, sFontSize, sFormat, content) values ('SSCC', (select max(id) from sShilds), 1, 5, 2, 2, 10, 2, 'GS1-128', '(00)04600000000000000{BOX}')");
            line.Db.Scalar("update sProduction set ShildResumeID = (select max(id) from sShilds)");
            line.ChooseOrder();
            line.StartStop();
            foreach (double g in new[] { 300.0, 310, 320 }) line.Weigh(g);   // box 1 closed, box 2 open
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix") == 3, 15000));
            line.StartStop();                                                // the open box is written and linked
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix where Box > 0") == 3 && line.Count("select count(*) from sBoxCodes") == 1, 15000));
            Assert.Equal("3", line.Window.stat_measured.Text);

            // An unknown code is reported and changes nothing
            Assert.Equal("Код не найден в текущем заказе", line.Work.ManualOperation("0000000000", "", ManualChoiseSelected.ManualDeleteBox));
            Assert.Equal(0L, line.Count("select count(*) from DMatrix where isDeleted = 1"));

            // The box code read by the hand scanner deletes that box and its items
            K_ScanerOperations win = line.Work.CreateManualWindow(ManualChoiseSelected.ManualDeleteBox);
            win.Show();
            Ui.Pump(() => false, 300);
            scanner.Command("00046000000000000001");
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix where isDeleted = 1") == 2));
            Assert.Equal(0L, line.Count("select isUsed from sBoxes where BoxNum = 1"));
            Assert.True(Ui.Pump(() => line.Window.stat_deleted.Text == "2"));
            win.Close();

            // The last box label again
            int before = Directory.GetFiles(jobs, "*.prn").Length;
            Assert.True(line.Work.PrintReply(ManualChoiseSelected.PrintResumeReply));
            Assert.True(Ui.Pump(() => Directory.GetFiles(jobs, "*.prn").Length == before + 1));
            Assert.Equal(File.ReadAllBytes(Directory.GetFiles(jobs, "*.prn").OrderBy(f => f).First()), File.ReadAllBytes(Directory.GetFiles(jobs, "*.prn").OrderBy(f => f).Last()));
        }
    }
}
