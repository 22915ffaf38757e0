using Common;
using TalriRix;
using Xunit;

namespace wline.Tests
{
    public class PlcTests
    {
        /// <summary>
        /// Parameters in a fresh temp folder, which is created here because MainParameters gets
        /// only its path. isPlkEnable is on; the Prot100 test turns it off to use the scale link
        /// instead.
        /// </summary>
        static MainParameters PlcParams()
        {
            var p = new MainParameters(Path.Combine(Path.GetTempPath(), "wline-plc-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(p.InitDirectory);
            p.mCommonParameters.isPlkEnable = true;
            return p;
        }

        [Fact]
        public async Task PlcSession_ReadsInfo_SendsTiming_AndRaisesWeighedItem()
        {
            using var plc = StandIn.Plc();
            var cmd = new WLineCommands(PlcParams());
            // TrySetResult is used because an event may be raised again. A second SetResult would
            // throw, while TrySetResult only returns false.
            var info = new TaskCompletionSource<WLineCommon.ScalePlkInfo>();
            var timing = new TaskCompletionSource<WLineCommon.TimingSettings>();
            var result = new TaskCompletionSource<WLineCommon.ScaleData>();
            cmd.onStartInfoEvent += i => info.TrySetResult(i);
            cmd.onPlkPosition += t => timing.TrySetResult(t);
            cmd.onScaleResult += d => result.TrySetResult(d);

            // StartPlk must report success before any event is awaited.
            Assert.True(await cmd.StartPlk("127.0.0.1", plc.Port));
            var i = await info.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(15, i.NPV);
            Assert.Equal("00A1B2C3", i.Dlc_SN);
            Assert.Equal(60, i.PlateLenthScale);

            // The written values come back through onPlkPosition, and three of them are checked.
            Assert.True(cmd.SendGroupParamsValues(new WLineCommon.TimingSettings { CamTriggerDelay = 35, PlkRejectDelay = 250, MinGate = 100, MaxGate = 600, FixWeight = 500 }));
            var t = await timing.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(35, t.CamTriggerDelay);
            Assert.Equal(250, t.PlkRejectDelay);
            Assert.Equal(600, t.MaxGate);

            int id = plc.Command("weigh 512.3").GetProperty("measure_id").GetInt32();
            var r = await result.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Compared to one decimal place.
            Assert.Equal(512.3, r.Result, 1);
            Assert.Equal(id, r.MeasureID);
            Assert.Equal(1, r.Flag);
            await cmd.StopPlk();
            Assert.False(cmd.isPlkWorking());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // SCALE=ip:port
        public async Task Prot100Scale_StableWeightAbovePmin_RaisesOneResult(bool tcp)
        {
            using var scale = StandIn.Scale(out string link, tcp);
            var p = PlcParams();
            p.mCommonParameters.isPlkEnable = false;
            // PMin 50 is below the 730 weighed later, so that weight is reported.
            p.mScaleParam.PMin = 50;
            var cmd = new WLineCommands(p);
            var info = new TaskCompletionSource<WLineCommon.ScalePlkInfo>();
            var results = new List<WLineCommon.ScaleData>();
            cmd.onStartInfoEvent += i => info.TrySetResult(i);
            // The list is locked because the handler may run on another thread than the test.
            cmd.onScaleResult += d => { lock (results) results.Add(d); };

            Assert.True(await cmd.StartPlk(link, 0));
            var i = await info.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("123456789A", i.Dlc_SN);
            Assert.Equal("5", i.e);

            scale.Command("weigh 730");
            // Polls up to 50 × 100 ms = 5 s for the first result.
            for (int n = 0; n < 50 && results.Count == 0; n++) await Task.Delay(100);
            await Task.Delay(800);   // the load stays on the platform: no second result
            await cmd.StopPlk();
            // One steady load must give exactly one result, with weight 730 and flag 1.
            Assert.Single(results);
            Assert.Equal(730, results[0].Result);
            Assert.Equal(1, results[0].Flag);
        }

        [Avalonia.Headless.XUnit.AvaloniaFact]
        public void PlkPage_ValuesGoToTheController_GroupReadBackRefillsThePage()
        {
            using var line = new Line();
            line.Plc.Command("state");
            Assert.True(line.Window.plk_button.IsEnabled);           // a PLC is configured
            line.Window.plk_camera_delay.Value = 45;                  // PLKCameraDelay_Changed
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("timing").GetProperty("CamTriggerDelay").GetInt32() == 45));
            Ui.Pump(() => false, 600);                                // the controller's read-back of the values
            Assert.Equal(45, line.Window.plk_camera_delay.Value);
            line.Window.plk_group.SelectedIndex = 2;                  // PLKParamChange_Clicked: group 3
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("group").GetInt32() == 3));
            // group 3 is empty in the controller: its read-back refills the page
            Assert.True(Ui.Pump(() => line.Window.plk_camera_delay.Value == 0 && line.Window.plk_group.SelectedIndex == 2));
            Assert.True(line.Window.bGroupParemChangeEnable);
            // The controller still holds 0 for group 3, so refilling the page did not write its
            // values back.
            Assert.Equal(0, line.Plc.Command("state").GetProperty("timing").GetProperty("CamTriggerDelay").GetInt32());
        }

        [Fact]
        public void Crc16Modbus_KnownFrames()
        {
            // Read of 32 registers from 0x0080: the frame Plk_Class carries with a fixed CRC
            Assert.Equal(0xFA45, Plk_Class.Crc16Modbus.CalculateCrc(new byte[] { 1, 3, 0, 0x80, 0, 32 }));
            // GetDataWithCRC returns the bytes with their CRC appended. FillCrc writes the CRC
            // into the last two bytes of a buffer already sized for it. Both must give the same 8
            // bytes.
            var framed = Plk_Class.Crc16Modbus.GetDataWithCRC(new byte[] { 1, 3, 0, 0xA0, 0, 0x7F });
            var filled = new byte[] { 1, 3, 0, 0xA0, 0, 0x7F, 0, 0 };
            Assert.True(Plk_Class.Crc16Modbus.FillCrc(ref filled));
            Assert.Equal(framed, filled);
            // Get16Int reads the high byte first, so {1,2} is 0x0102. Get32Int puts the second
            // 16-bit word on top, so {1,2,3,4} is 0x03040102.
            Assert.Equal(0x0102, Plk_Class.Crc16Modbus.Get16Int(new byte[] { 1, 2 }, 0));
            Assert.Equal(0x03040102, Plk_Class.Crc16Modbus.Get32Int(new byte[] { 1, 2, 3, 4 }, 0));

            // Prot100: tare 1234 g, CRC-16/0x1021 over command and payload, low byte first
            using var local = new ScalesSyrifenLocal("tty-none", 115200);
            Assert.Equal(11, local.CodeData(0xA3, new byte[] { 0xD2, 0x04, 0, 0 }, out byte[] tare));
            Assert.Equal(Convert.FromHexString("F855CE0500A3D20400000DD7"), tare);
        }

        /// <summary>A controller that answers the first EEPROM read with the given frame.</summary>
        static async Task<string> FirstErrorForReply(Func<byte[], byte[]> corrupt)
        {
            // Port 0 lets the OS choose a free loopback port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            var server = new Thread(() =>
            {
                using var c = listener.AcceptTcpClient();
                var s = c.GetStream();
                // Consumes the program's 8-byte Modbus read request: six bytes of request and two
                // CRC bytes.
                s.ReadExactly(new byte[8]);
                // The reply is slave 1, function 3 and byte count 64, then 64 zero bytes.
                // GetDataWithCRC appends a valid CRC, and corrupt may then alter the frame.
                var data = new byte[3 + 64];
                data[0] = 1; data[1] = 3; data[2] = 64;
                s.Write(corrupt(Plk_Class.Crc16Modbus.GetDataWithCRC(data)));
                // The socket stays open 500 ms after the reply, then closes when the thread ends.
                Thread.Sleep(500);
            });
            server.Start();
            var cmd = new WLineCommands(PlcParams());
            var errors = new List<string>();
            // The halted and plc arguments are ignored; only messages are collected, under a lock
            // as in the scale test.
            cmd.onError += (e, halted, plc) => { lock (errors) errors.Add(e); };
            await cmd.StartPlk("127.0.0.1", port);
            // Waits up to 50 × 50 ms = 2.5 s for two errors.
            for (int n = 0; n < 50 && errors.Count < 2; n++) await Task.Delay(50);
            await cmd.StopPlk();
            listener.Stop();
            // After a refused frame and StopPlk, the link must not be working.
            Assert.False(cmd.isPlkWorking());
            // The errors are joined with "|" so that a caller can search for one message.
            return string.Join("|", errors);
        }

        [Fact]
        public async Task PlcFrame_WithBadCrcOrWrongLength_IsRefused()
        {
            // Byte 10 lies in the payload, which is bytes 3 to 66 of the 69-byte frame. Flipping
            // it keeps the length but no longer matches the CRC.
            Assert.Contains("Ошибка контрольной суммы", await FirstErrorForReply(f => { f[10] ^= 0xFF; return f; }));
            var e2 = await FirstErrorForReply(f =>
            {
                // Dropping the two CRC bytes leaves 67. The byte count is set to 62 while 64
                // payload bytes remain, and a fresh CRC lets the frame pass its checksum, so only
                // the length check can refuse it.
                var d = f.Take(f.Length - 2).ToArray(); d[2] = 62;
                return Plk_Class.Crc16Modbus.GetDataWithCRC(d);
            });
            Assert.Contains("Ошибка длины данных", e2);
        }
    }
}
