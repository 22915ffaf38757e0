/*
 * Checks scale verification and calibration in two ways: pure calculations on known weights, and
 * windows opened over a running Line. In the window tests, the controller object answers weights
 * and records the modes, frames and EEPROM blocks the program sends. Those tests call handlers by
 * name through Line.Invoke and read MainWindow's private parameters by reflection. They poll with
 * Ui.Pump until the controller state or a window field shows the expected value. Each test builds
 * its own Line, so the controller and database start fresh.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using Common;
using TalriRix;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class VerificationTests
    {
        [Fact]
        public void CheckResults_Calculate_OnKnownWeights()
        {
            // A new temporary folder for each run, so the log written below is the only input
            // Calculate reads.
            var p = new MainParameters(Path.Combine(Path.GetTempPath(), "wline-chk-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Path.Combine(p.InitDirectory, "Log"));
            // The log holds two readable measurements of 100 and 102 g, an error row and an
            // unreadable line. All four count as measurements and the last two as errors.
            File.WriteAllLines(Path.Combine(p.InitDirectory, "Log", "dataResult.txt"), new[]
            {
                "W=100; N=1.0; V=100.0; F1=0; F2=0; E=0",
                "W=102; N=3.0; V=102.0; F1=0; F2=0; E=0",
                "W=0; N=0.0; V=0.0; F1=0; F2=0; E=7",        // no weight: an error
                "broken line",
            });
            var r = CheckResults.Calculate(p, "шаг")!;
            Assert.Equal(4, r.FullMeasureCount);
            Assert.Equal(2, r.FullErrors);
            // Only 100 and 102 enter the statistics: mean 101, spread 102 − 100 = 2, and each
            // deviates from the mean by 1, which gives the 1.0 in SigmaSKO.
            Assert.Equal(101.0, r.WeightAvg, 3);
            Assert.Equal(2.0, r.WeightDelta, 3);
            Assert.Equal(2.0, r.Sigma, 3);
            Assert.Equal(2.0, r.SigmsDelta, 3);
            Assert.Equal(1.0, r.SigmaSKO, 3);
            // The unreadable line still yields a row, at index 3 of dataResult.
            Assert.Equal("0; 0.0; 0.0; 81", r.dataResult[3]);
            CheckResults.DeleteResults(p);
            // Once the results are deleted, Calculate returns null.
            Assert.Null(CheckResults.Calculate(p, "шаг"));
        }

        [Theory]
        [InlineData(15, 100, 1, 5, 15, 20)]      // up to 500 e: the division as it is
        [InlineData(15, 3000, 1, 10, 30, 80)]    // above 2000: doubled
        [InlineData(15, 1000, 2, 4, 12, 32)]     // two ranges: the lower range's division, load scaled to it
        public void GateRules_OnKnownWeights(int npv, int weight, int diaps, double e, double max, double delta)
        {
            // In every row Gate_Max is 3 divisions (15 = 3 × 5, 30 = 3 × 10, 12 = 3 × 4) and
            // Gate_Delta is 4 or 8 divisions (20, 80, 32).
            var g = Gate_Class.GetDeltas(npv, weight, diaps, false);
            Assert.Equal(e, g.Gate_e);
            Assert.Equal(max, g.Gate_Max);
            Assert.Equal(delta, g.Gate_Delta);
        }

        static void Click(object w, string handler) => Line.Invoke(w, handler);

        [AvaloniaFact]
        public void VerificationSteps_WithWeightsFromThePlc_WriteTheReport()
        {
            using var line = new Line();
            // mParemeters is read from the window by reflection, so the verification window gets
            // the parameters the program loaded.
            var param = (MainParameters)typeof(MainWindow).GetField("mParemeters", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(line.Window)!;
            string report = Path.Combine(line.Folder.Dir, "Log", "check.txt");
            var ver = new K_VerificationWindow(line.Window, param, line.Work.GetScaleInfoCopy());
            ver.Show();
            // Waits until the scale-type list is filled before any step runs.
            Ui.Pump(() => ver.verification_type_scale_2.ItemCount > 0);
            Click(ver, "CleanFileClicked");

            // start data
            ver.verification_serial_num_2.Text = "SN-77";
            // Each RespondClicked stores the current tab's data in check.txt and moves the tab
            // forward, here to index 2.
            Click(ver, "RespondClicked");
            Assert.Equal(2, ver.MainTabControl.SelectedIndex);
            Assert.Contains("Модель = ЧВ-02-C-15, SN = SN-77", File.ReadAllText(report));

            // corners: each button takes the controller's weight
            line.Plc.Command("weigh 5000");
            // weigh 5000 reaches the program as WeightCurrent 5.0, so the controller's grams
            // arrive as kilograms.
            Assert.True(Ui.Pump(() => line.Work.GetPlkHandler().GetLastScaleData()?.WeightCurrent == 5.0));
            ver.verification_step3_weight.Text = "5";
            // The wait ensures the corner handlers see 5 rather than the earlier value.
            Assert.True(Ui.Pump(() => ver.verification_step3_weight_lat.Text == "5"));   // TextChanged comes after the change
            foreach (var h in new[] { "SetAngleC_Clicked", "SetAngle1_Clicked", "SetAngle2_Clicked", "SetAngle3_Clicked", "SetAngle4_Clicked" })
                Click(ver, h);
            // Each corner button stores the controller's 5 kg, shown to four decimal places.
            Assert.Equal("5.0000", ver.verification_step3_weight_s4.Text);
            Click(ver, "RespondClicked");
            Assert.Contains("Угол 4 =5.0000 кг", File.ReadAllText(report));

            // minimum load: measurements logged while the window is open, computed, stored
            Assert.Equal(3, ver.MainTabControl.SelectedIndex);
            // Each weight must appear as a W= line in dataResult.txt before the next is sent,
            // because the minimum-load step computes from that log.
            foreach (var g in new[] { 101, 103, 102 })
            {
                line.Plc.Command($"weigh {g}");
                Assert.True(Ui.Pump(() => File.Exists(Path.Combine(line.Folder.Dir, "Log", "dataResult.txt")) &&
                    File.ReadAllLines(Path.Combine(line.Folder.Dir, "Log", "dataResult.txt")).Any(l => l.StartsWith($"W={g};"))));
            }
            ver.verification_step4_weight.Text = "0.1";
            Assert.True(Ui.Pump(() => ver.verification_step4_weight_lat.Text == "0.1"));
            Click(ver, "CalculateStep4_Clicked");
            // All three logged measurements are counted.
            Assert.Equal("3", ver.verification_step4_measure_count.Text);
            Click(ver, "RespondClicked");
            string text = File.ReadAllText(report);
            Assert.Contains("Проверка на минимальном весе.", text);
            // (101 + 103 + 102) / 3 = 102 g, written as 0.1020 кг, and the spread is 103 − 101 = 2
            // g.
            Assert.Contains("Среднее значение веса: 0.1020 кг", text);
            Assert.Contains("Разброс веса веса: 2.00 гр", text);
            Assert.Equal(4, ver.MainTabControl.SelectedIndex);

            // skip moves on without storing
            Click(ver, "SkipStep_Clicked");
            // Skipping advances to index 5, and the report text stays exactly as it was after the
            // minimum-load step.
            Assert.Equal(5, ver.MainTabControl.SelectedIndex);
            Assert.Equal(text, File.ReadAllText(report));
            ver.CloseWin();
        }

        [AvaloniaFact]
        public void AlignmentStages_ReachTheControllerAsModeFrames()
        {
            using var line = new Line();
            var param = (MainParameters)typeof(MainWindow).GetField("mParemeters", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(line.Window)!;
            var align = new K_CustomAlignment(line.Window, param, line.Work.GetPlkHandler(), 0, 0);
            align.Show();
            // Showing the alignment window sends mode 40 to the controller.
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("modes").EnumerateArray().Any(m => m.GetInt32() == 40)));
            var plk = line.Work.GetPlkHandler();
            foreach (var stage in new[] { WLineCommon.CalibrateStage.Calibrate_0, WLineCommon.CalibrateStage.Calibrate_Angle_1 })
            {
                // The zero and first-corner stages are sent with weight 0, and each call must
                // return true.
                Assert.True(plk.SendCalibrateStage(stage, 0));
                Ui.Pump(() => false, 300);
            }
            Assert.True(plk.SendCalibrateStage(WLineCommon.CalibrateStage.CalibrateWeight, 5000.5));
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("modes").EnumerateArray().Select(m => m.GetInt32()).Contains(44)));
            var modes = line.Plc.Command("state").GetProperty("modes").EnumerateArray().Select(m => m.GetInt32()).ToList();
            // The first four modes at 40 or above must be 40, 41, 42 and 44, in the order the
            // window and the three stages were sent.
            Assert.Equal(new[] { 40, 41, 42, 44 }, modes.Where(m => m >= 40).Take(4));
            // the weight goes in tenths of a gram, word-swapped: 50005 = 0x0000C355
            string frame = line.Plc.Command("state").GetProperty("frames").EnumerateArray().Select(f => f.GetString()!).Last(f => f.StartsWith("0040:002c"));
            // 5000.5 g × 10 = 50005 tenths of a gram.
            Assert.StartsWith("0040:002c0000c3550000", frame);
            Line.Invoke(align, "Cancel_Clicked");
            // Cancelling sends mode 11.
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("modes").EnumerateArray().Any(m => m.GetInt32() == 11)));
        }

        [AvaloniaFact]
        public void Alignment_ShowsTheControllersMaximumCodeAndLoad_AndZeroes()
        {
            using var line = new Line();
            // 6000 g is on the platform before the window opens, and it later shows as 6.0000 кг.
            line.Plc.Command("weigh 6000");
            // SetModeCalibrate's dialog needs MainWindow shown, which only the licence allows: the
            // window is joined to the line as it joins it, and the controller's info read again
            var param = (MainParameters)typeof(MainWindow).GetField("mParemeters", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(line.Window)!;
            var align = new K_CustomAlignment(line.Window, param, line.Work.GetPlkHandler(), 0, 0);
            typeof(Devices.MainWork_Class).GetField("mAlignment", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(line.Work, align);
            align.Show();
            // Reading the EEPROM again fills the window's controller fields, which the next
            // assertions check.
            line.Work.GetPlkHandler().SendReadEEprom();
            Assert.True(Ui.Pump(() => align.cust_align_custalign.Text == "000007"));
            Assert.Equal("НПВ=15кг, 1 диапазона", align.cust_align_0.Text);   // the maximum its 1/3 check reads
            Assert.Equal("BaseUmax_1 = 900000", align.cust_align_3.Text);
            Assert.True(Ui.Pump(() => align.cust_align_main_value.Text == "6.0000 кг"));
            Assert.Equal("3.0000 кг", align.cust_align_value0.Text);      // half the load on each sensor


            Line.Invoke(align, "SetZero_Clicked");                          // >0<
            Assert.True(Ui.Pump(() => align.cust_align_main_value.Text == "0.0000 кг"));
            // The controller has received exactly one zero request.
            Assert.Equal(1, line.Plc.Command("state").GetProperty("zero").GetInt32());
            Line.Invoke(align, "Cancel_Clicked");
        }

        [AvaloniaFact]
        public void ControllerParameters_WrittenFromVerification_AreReadBack_AndShownWhenReopened()
        {
            using var line = new Line();
            var param = (MainParameters)typeof(MainWindow).GetField("mParemeters", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(line.Window)!;
            var ver = new K_VerificationWindow(line.Window, param, line.Work.GetScaleInfoCopy());
            ver.Show();
            // Opens the parameter window through the verification window's handler. It waits until
            // a K_PLKParamWindow owned by that window appears, and the assignment inside the
            // condition captures it.
            K_PLKParamWindow Open()
            {
                Line.Invoke(ver, "PLKOpen_Clicked");
                K_PLKParamWindow? w = null;
                Assert.True(Ui.Pump(() => (w = Ui.Owned<K_PLKParamWindow>(ver)) != null));
                return w!;
            }
            var edit = Open();
            // 50 is the distance the controller holds before the edit.
            Assert.Equal("50", edit.plk_param_RejectorDistance.Text);
            edit.plk_param_RejectorDistance.Text = "75";
            Line.Invoke(edit, "StoreClicked");
            // the write reaches the CM4 EEPROM, and the program reads it back
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("cm4").GetString()!.Substring(56, 4) == "004b"));
            Assert.True(Ui.Pump(() => line.Work.GetScaleInfoCopy().RejectorDistance == 75));
            Assert.Equal(15, line.Work.GetScaleInfoCopy().NPV);             // CM7's part is kept
            // The store ends with a message box owned by the verification window, which the test
            // closes before reopening.
            Assert.True(Ui.Pump(() => Ui.Owned<K_MessageBox>(ver) != null));
            Ui.Owned<K_MessageBox>(ver)!.Close();
            // A newly opened window shows the stored 75.
            Assert.Equal("75", Open().plk_param_RejectorDistance.Text);
            ver.CloseWin();
        }

        [AvaloniaFact]
        public void BaseCalibration_WritesTheDlcEeprom_AndStoresIt()
        {
            using var line = new Line();
            var param = (MainParameters)typeof(MainWindow).GetField("mParemeters", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(line.Window)!;
            var calibrate = new eltador.Views.K_BaseCalibrate(line.Window, param, line.Work.GetScaleInfoCopy());
            calibrate.Show();
            // Opening the base calibration sends mode 37.
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("modes").EnumerateArray().Any(m => m.GetInt32() == 37)));
            Assert.True(Ui.Pump(() => calibrate.base_npv.SelectedIndex == 2));          // NPV 15 read from the EEPROM
            calibrate.base_npv.SelectedIndex = 3;                                        // 30 kg
            // Setting CurrentCulture to invariant makes 10.0 parse with the dot whatever the
            // machine's culture. The setting remains for the rest of the thread.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            calibrate.base_wcal.Text = "10.0";                                           // a dot as the decimal mark
            // After Calibrate_0, cm7 must hold the chosen 30 kg as 0x001e at characters 12 to 15.
            Line.Invoke(calibrate, "Calibrate_0_Clicked");
            // NPV is the fourth word of the CM7 block
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("cm7").GetString()!.Substring(12, 4) == "001e"));
            // 10 kg on the platform: each sensor rises 300000 counts, Umax = 600000 * 30 / 10
            line.Plc.Command("weigh 10000");
            // 400000 is the first sensor's reading with 10 kg on the platform.
            Assert.True(Ui.Pump(() => calibrate.base_adc_1.Text == "400000"));
            // Umax is stored for both sensors as 32-bit values, low word first: 7740 001b is
            // 0x001B7740 = 1800000 = 600000 × 30 / 10.
            Line.Invoke(calibrate, "Calibrate_Max_Clicked");
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("cm7").GetString()!.Substring(48, 16) == "7740001b7740001b"));
            Line.Invoke(calibrate, "Calibrate_EepromStore_Clicked");
            // Storing to the EEPROM sends mode 38.
            Assert.True(Ui.Pump(() => line.Plc.Command("state").GetProperty("modes").EnumerateArray().Any(m => m.GetInt32() == 38)));
            calibrate.Close();
        }
    }
}
