using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Common;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class ConfigTests
    {
        [AvaloniaFact]
        public void EachPage_StoredAndReadBack_ThroughStoreConfigAndLoadConfig()
        {
            using var dir = new LineFolder("ID=1\nSQL_EN=0\nSQL=0\nCAMERA_ENABLE=0\nSCREENMODE=1\nPLC=127.0.0.1:1111\nPHOTOLENGTH=300\n");
            var w = Ui.Started();
            var cfg = new F_ConfigWindow(w, new MainParameters(dir.Dir));
            // DB
            cfg.config_db_use_db.IsChecked = true;
            // Index 1 of the database type list is read back as DBType "PGSQL".
            cfg.config_db_type.SelectedIndex = 1;
            cfg.config_db_server.Text = "127.0.0.1"; cfg.config_db_name.Text = "wline"; cfg.config_db_user.Text = "op"; cfg.config_db_password.Text = "pw";
            cfg.config_db_update_rate.Text = "4"; cfg.config_db_storage_time.Text = "30";
            // printers
            cfg.config_printer_use_main.IsChecked = true; cfg.config_printer_ip.Text = "127.0.0.1"; cfg.config_printer_model.SelectedIndex = 1;
            cfg.config_printer_resolution.Text = "12"; cfg.config_printer_speed.Text = "4"; cfg.config_printer_density.Text = "9"; cfg.config_printer_direction.Text = "0";
            // Box model index 0 loads as "TSC", while printer model index 1 above loads as
            // "GODEX".
            cfg.config_box_use_agrigation_main.IsChecked = true; cfg.config_box_use_main.IsChecked = true; cfg.config_box_ip.Text = "127.0.0.2"; cfg.config_box_model.SelectedIndex = 0;
            cfg.config_box_canclose.IsChecked = true;
            // The pallet page is switched off so that false values are saved too: they load as
            // isPallettEnable false and isUse 0.
            cfg.config_pallet_use_agrigate_main.IsChecked = false; cfg.config_pallet_use_main.IsChecked = false;
            // scale
            cfg.config_scale_port.Text = "/tmp/wline-scale-tty"; cfg.config_scale_protokol_type.SelectedIndex = 1; cfg.config_scale_min.Text = "80";
            cfg.config_plk_ip.Text = "127.0.0.1"; cfg.config_plk_port.Text = "1200";
            // scanner
            cfg.config_scaner_use.IsChecked = true; cfg.config_scaner_com_port.Items.Add("/tmp/wline-scanner-tty"); cfg.config_scaner_com_port.SelectedItem = "/tmp/wline-scanner-tty";
            // The selected port name loads as ScannerPort, and the reprint box loads as
            // isReplyDefault.
            cfg.config_scaner_reprint.IsChecked = true;
            // order
            cfg.config_task_enable_auto_close.IsChecked = true; cfg.config_task_data_change_enable.IsChecked = true; cfg.config_task_allow_split_order.IsChecked = true;
            // The line number field overrides ID=1 from the starting file, so LineID reads back 3.
            cfg.config_line_num.Text = "3";
            // general and camera
            cfg.config_general_enable_win_mode.IsChecked = true; cfg.config_general_enable_sound_signal.IsChecked = true;
            cfg.config_general_enable_log.IsChecked = true; cfg.config_general_enable_log_data.IsChecked = true;
            cfg.config_lr_filepath_text.Text = "/opt/lr4/lr4";
            cfg.config_camera_use_hikrobot.IsChecked = true; cfg.config_camera_ip.Text = "127.0.0.1";
            // The camera lists are read back as line numbers. Trigger index 2 gives LineTriggerIn
            // 2, success index 1 gives LineOutOk 4, and failure index 2 gives LineOutErr 5.
            cfg.config_camera_trigger.SelectedIndex = 2; cfg.config_camera_read_sucsses.SelectedIndex = 1; cfg.config_camera_read_fail.SelectedIndex = 2;

            // StoreClicked's sequence, without its confirmation question
            var loaded = (MainParameters)typeof(F_ConfigWindow).GetField("loadParams", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cfg)!;
            // One args array is shared by all eight calls, so every page updates the same object,
            // and args[0] is read after the loop. MethodInfo.Invoke also writes a by-ref argument
            // back into this array, so reading args[0] works either way.
            object[] args = { loaded.Copy() };
            // Each page method must return true. The page name is the assert message, so a failure
            // names its page.
            foreach (string page in new[] { "UpdateDbConfig", "UpdatePrinterLocalConfig", "UpdatePrinterBoxConfig", "UpdatePrinterPallettConfig", "UpdatePlkConfig", "UpdateScannerConfig", "UpdateOrderConfig", "UpdateCommonConfig" })
                Assert.True((bool)typeof(F_ConfigWindow).GetMethod(page, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(cfg, args)!, page);
            // StoreConfig gets the object that all eight pages filled and must report success.
            Assert.True(Common_Class.StoreConfig((MainParameters)args[0]));

            // the correction file beside wline.cfg is read when the line's folder is not the working directory
            File.WriteAllBytes(Path.Combine(dir.Dir, "clbi.ini"), new byte[] { 0, 0, 0, 0, 0, 1, 0, 25 });
            Directory.SetCurrentDirectory(Path.GetTempPath());
            // A fresh MainParameters for the same folder, so every value below comes from the
            // saved wline.cfg and clbi.ini, not from the window.
            var p = new MainParameters(dir.Dir);
            Assert.True(Common_Class.LoadConfig(ref p));
            Assert.True(p.mCommonParameters.isDataBaseEn);
            Assert.False(p.mCommonParameters.isSqlExternal);       // SQL=0 survives a save
            // dCorrect comes from clbi.ini, not from wline.cfg; the test expects -0.25 from the
            // bytes written above.
            Assert.Equal(-0.25, p.mScaleParam.dCorrect);
            Assert.Equal("PGSQL", p.mSqlInfo.DBType);
            Assert.Equal("", p.mSqlInfo.LocalDBase);               // an empty value is not read from its comment
            Assert.Equal(("127.0.0.1", "wline", "op", "pw"), (p.mSqlInfo.Server, p.mSqlInfo.DBase, p.mSqlInfo.Login, p.mSqlInfo.PWD));
            Assert.Equal((4, 30), (p.mSqlInfo.DbUpdateTime, p.mSqlInfo.DbClearTime));
            // The printer's isUse is an int, 1 for the checked box, while the enable flags load as
            // bool.
            Assert.Equal((1, "127.0.0.1", "GODEX", 12, 4, 9, 0), (p.mPrinterLocal.isUse, p.mPrinterLocal.IP_Adress, p.mPrinterLocal.Model, p.mPrinterLocal.PPM, p.mPrinterLocal.Speed, p.mPrinterLocal.Density, p.mPrinterLocal.Direction));
            Assert.Equal((true, 1, "127.0.0.2", "TSC", true), (p.mCommonParameters.isBoxEnable, p.mPrinterResume.isUse, p.mPrinterResume.IP_Adress, p.mPrinterResume.Model, p.mPrinterResume.isCloseInWork));
            Assert.Equal((false, 0), (p.mCommonParameters.isPallettEnable, p.mPrinterPallett.isUse));
            Assert.Equal(("/tmp/wline-scale-tty", 1, 80), (p.mScaleParam.ScaleComPort, p.mScaleParam.ScaleProtokol, p.mScaleParam.PMin));
            Assert.Equal(("127.0.0.1:1200", true), (p.mPlcInfo.IP_Address, p.mCommonParameters.isPlkEnable));
            Assert.Equal(300, p.mScaleParam.PhotoRightLength);      // a value no page shows stays as loaded
            Assert.Equal((true, "/tmp/wline-scanner-tty", true), (p.mScanner.isUse, p.mScanner.ScannerPort, p.mScanner.isReplyDefault));
            Assert.Equal((true, true, true, 3), (p.mCommonParameters.isAutoCloseOrders, p.mCommonParameters.isEnableChangeDate, p.mCommonParameters.isSplitOrderEnable, p.LineID));
            // The win-mode checkbox is read back as isScreenModeFull true.
            Assert.Equal((true, true, true, true, "/opt/lr4/lr4"), (p.mCommonParameters.isScreenModeFull, p.mCommonParameters.isSound, p.mCommonParameters.isLog, p.mCommonParameters.isLogData, p.mCommonParameters.LR4_Programm));
            Assert.Equal((true, "127.0.0.1", 2, 4, 5), (p.mCommonParameters.isCameraEn, p.mHikRobotInfo.HikRobotIP, p.mHikRobotInfo.LineTriggerIn, p.mHikRobotInfo.LineOutOk, p.mHikRobotInfo.LineOutErr));
            w.CloseAppNoAnswer();
        }

        [Fact]
        public void EmptyOrMissingConfig_GivesDefaults()
        {
            // A unique folder name keeps runs from seeing each other's wline.cfg.
            string dir = Path.Combine(Path.GetTempPath(), "wline-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var missing = new MainParameters(dir);
            // With no wline.cfg, LoadConfig returns false.
            Assert.False(Common_Class.LoadConfig(ref missing));
            File.WriteAllText(Path.Combine(dir, "wline.cfg"), "");
            var empty = new MainParameters(dir);
            // For an empty file only the values are checked, not the return value.
            Common_Class.LoadConfig(ref empty);
            // A MainParameters never passed to LoadConfig gives the reference defaults.
            var defaults = new MainParameters(dir);
            // Both the missing and the empty case must leave these six fields at their default
            // values.
            foreach (var p in new[] { missing, empty })
            {
                Assert.Equal(defaults.LineID, p.LineID);
                Assert.Equal(defaults.mCommonParameters.isDataBaseEn, p.mCommonParameters.isDataBaseEn);
                Assert.Equal(defaults.mCommonParameters.isPlkEnable, p.mCommonParameters.isPlkEnable);
                Assert.Equal(defaults.mScaleParam.PMin, p.mScaleParam.PMin);
                Assert.Equal(defaults.mPrinterLocal.isUse, p.mPrinterLocal.isUse);
                Assert.Equal(defaults.mScanner.isUse, p.mScanner.isUse);
            }
            Directory.Delete(dir, true);
        }

        [AvaloniaFact]
        public void ChangedConfig_AppliedThroughResetDevices_ReconnectsToTheNewController()
        {
            using var line = new Line();
            using var other = StandIn.Plc();
            string cfg = Path.Combine(line.Folder.Dir, "wline.cfg");
            // Only the PLC entry is rewritten in wline.cfg. The assert below shows the running
            // program still holds its one connection to line.Plc until the settings are applied.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace($"PLC=127.0.0.1:{line.Plc.Port}", $"PLC=127.0.0.1:{other.Port}"));
            Assert.Equal(1, line.Plc.Command("state").GetProperty("clients").GetInt32());
            Line.Invoke(line.Window, "SettingsDeviceUpdate_Clicked");
            Assert.True(Ui.Pump(() => other.Command("state").GetProperty("clients").GetInt32() == 1, 8000));
            // isPlkWorking confirms the controller handler runs again after the switch to the new
            // address.
            Assert.True(Ui.Pump(() => line.Work.GetPlkHandler().isPlkWorking()));
        }
    }
}
