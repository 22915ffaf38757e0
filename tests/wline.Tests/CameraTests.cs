using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Devices;
using Xunit;

namespace wline.Tests
{
    public class CameraTests
    {
        const string Good = "0104600000000017215ABCDE\u001D93abcd";

        /// <summary>Hands one frame's codes to the camera stand-in ("" is a frame with no code).</summary>
        static void Frame(int port, string codes)
        {
            using var c = new TcpClient("127.0.0.1", port);
            using var w = new StreamWriter(c.GetStream()) { AutoFlush = true };
            w.WriteLine(codes);
        }

        [AvaloniaFact]
        public void CameraCodes_JoinTheItemCheck_ReadNoReadDuplicateAndForeignGtin()
        {
            int camPort = StandIn.FreePort();
            Environment.SetEnvironmentVariable("WLINE_CAMERA_PORT", camPort.ToString());
            using var line = new Line("SQLITE", "CAMERA_ENABLE=1\nHikRobot=127.0.0.1\n");
            Assert.Contains("Stand-in", line.Window.camera_info.Text);
            line.ChooseOrder();
            line.StartStop();

            void Item(string? code, double grams)
            {
                if (code != null) Frame(camPort, code);
                Ui.Pump(() => false, 300);
                line.Weigh(grams);
            }
            Item(Good, 300);                                        // read: accepted
            Assert.NotNull(line.Window.camera_image);
            Item("", 310);                                          // no code read
            Item(Good, 320);                                        // the same code again
            Item("0104600000009999215XYZ\u001D93ab", 330);          // another product's GTIN
            Item(null, 340);                                        // no frame at all
            Assert.Equal("5", line.Window.stat_measured.Text);
            Assert.Equal("4", line.Window.stat_rejected.Text);
            line.StartStop();
            Assert.True(Ui.Pump(() => line.Count("select count(*) from sReject") == 4 && line.Count("select count(*) from DMatrix") == 1, 15000));
            Assert.Equal(Good, line.Db.Scalar("select Code from DMatrix"));
            // the hand scanner finds the item by the camera's code (scanned with its symbology prefix)
            Assert.Contains("вес 0.300 кг", line.Work.ManualOperation("]d2" + Good, "", Common.ManualChoiseSelected.ManualItemInformation));
            Assert.Equal("Вложение удалено", line.Work.ManualOperation(Good, "", Common.ManualChoiseSelected.ManualDeleteSingleItem));
            Assert.Equal(1L, line.Count("select isDeleted from DMatrix"));
            Assert.Equal("Код не найден в текущем заказе", line.Work.ManualOperation(Good, "", Common.ManualChoiseSelected.ManualItemInformation));
            Assert.Equal(4L, line.Count("select count(*) from sReject where RejectCode in (3, 38, 39)"));
            // the controller was told each verdict
            var accepts = line.Plc.Command("state").GetProperty("camera_accepts");
            Assert.Equal(5, accepts.GetArrayLength());
            Assert.Equal(1, accepts[0][1].GetInt32());
            Assert.Equal(0, accepts[1][1].GetInt32());
        }

        [AvaloniaFact]
        public void CameraSettings_WrittenAndReadBack_AndUnreachableCameraReported()
        {
            Environment.SetEnvironmentVariable("WLINE_CAMERA_PORT", StandIn.FreePort().ToString());
            using (var line = new Line("SQLITE", "CAMERA_ENABLE=1\nHikRobot=127.0.0.1\n"))
            {
                var work = line.Work;
                var settings = work.GetCameraCurrentSettings()!;
                settings.ExposureTime = 1500; settings.Gain = 7.5f; settings.isEAN13 = true; settings.FocusStep = 12;
                work.SetCameraInitSettings(settings);
                var back = work.GetCameraCurrentSettings()!;
                Assert.Equal(1500, back.ExposureTime);
                Assert.Equal(7.5f, back.Gain);
                Assert.True(back.isEAN13);
                Assert.Equal(12, back.FocusStep);
            }
            // the stand-in reader is at 127.0.0.1: a camera configured elsewhere is not found
            using var other = new Line("SQLITE", "CAMERA_ENABLE=1\nHikRobot=127.0.0.9\n");
            Assert.Contains("Ошибка камеры", other.Window.camera_info.Text);
            Assert.Null(other.Work.GetCameraCurrentSettings());
        }

        [AvaloniaTheory]
        [InlineData("SQLITE")]
        [InlineData("PGSQL")]
        public void ScannedItemOfAnEarlierBox_ReprintsThatBoxsLabel(string engine)
        {
            int camPort = StandIn.FreePort();
            Environment.SetEnvironmentVariable("WLINE_CAMERA_PORT", camPort.ToString());
            using var printer = StandIn.Printer("127.0.0.2", out string jobs);
            using var line = new Line(engine, "CAMERA_ENABLE=1\nHikRobot=127.0.0.1\nRESUME=127.0.0.2\nRESUMETYPE=TSC\n");
            line.Db.Scalar("insert into sShilds (ShildName, SizeXmm, SizeYmm, Gap, isUse) values ('Короб', 58, 40, 2, 1)");
            line.Db.Scalar("insert into sFields (FieldName, ShildNum, isUse, Type, x, y, sFontSize, sFontName, content) values ('Итог', (select max(id) from sShilds), 1, 1, 2, 2, 10, 'ARIAL', 'Короб {BOX}: {COUNT} шт, {WEIGHT} кг')");
            line.Db.Scalar("update sProduction set ShildResumeID = (select max(id) from sShilds)");
            line.ChooseOrder();
            line.StartStop();
            string Code(int n) => $"01046000000000172100000{n}\u001D93ab";
            void Item(int n)
            {
                Frame(camPort, Code(n));
                Ui.Pump(() => false, 300);
                line.Weigh(300 + n);
            }
            for (int n = 1; n <= 4; n++) Item(n);                         // boxes 1 and 2, two items each
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix") == 4 && Directory.GetFiles(jobs, "*.prn").Length == 2, 15000));
            Item(5);
            line.StartStop();                                             // the open box 3 is written and links the items
            Assert.True(Ui.Pump(() => line.Count("select count(*) from DMatrix where BoxNum = 1 and Box > 0") == 2, 15000));
            Assert.Equal("Этикетка короба отправлена на печать", line.Work.ManualOperation(Code(2), "", Common.ManualChoiseSelected.ManualBoxReply));
            Assert.True(Ui.Pump(() => Directory.GetFiles(jobs, "*.prn").Length == 3));
            Assert.Contains("Короб 1: 2 шт, 0.603 кг", File.ReadAllText(Directory.GetFiles(jobs, "*.prn").OrderBy(f => f).Last()));
        }
    }
}
