/*
 * Copies each settings page of the window into a Common.MainParameters value passed by ref, one
 * private method per page, and each method returns false when a required entry is empty or will
 * not parse. The local, box and pallet printer pages all go through UpdatePrinterConfig, and the
 * page methods add their own flags first. Every method writes fields before it runs its checks. A
 * false result can therefore leave newParams partly changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using System;
using System.Text.Json;

using Avalonia.Platform.Storage;
using Devices;

using Avalonia.Media;
using Avalonia.Threading;
using System.Reactive;

namespace wline.Views
{
    public partial class F_ConfigWindow : Window
    {
        private MainWindow mParent;
        public bool isNeedToReset = false;

        private TalriRix.ScaleProt100Finder mPlkFinder;

        private static Action<object> ut;
        /// <summary>
        /// Reads one printer page. The numbers must parse while the printer is in use; otherwise an
        /// unparsable value keeps the loaded one.
        /// </summary>
        private static bool UpdatePrinterConfig(Common.PrinterInfo_Class printer, bool isUse, bool isUse_D, string? ppm, string? ip,
            string? ip_D, object? model, string? speed, string? density, string? direction)
        {
            // The checkboxes are stored as 1 or 0 integers, not as bools.
            printer.isUse = isUse ? 1 : 0;
            printer.isUse_D = isUse_D ? 1 : 0;
            // Null text from an empty box becomes "", which is what the address check below tests
            // for.
            printer.IP_Adress = ip ?? "";
            printer.IP_Adress_D = ip_D ?? "";
            printer.Model = model?.ToString() ?? "";
            // The method returns at the first field that fails while the printer is in use, so the
            // numbers after it are not parsed and keep their old values. For example, a bad speed
            // leaves density and direction untouched, although the flags, addresses and model are
            // already written.
            if (int.TryParse(ppm, out int _ppm)) printer.PPM = _ppm; else if (isUse) return false;
            if (int.TryParse(speed, out int _speed)) printer.Speed = _speed; else if (isUse) return false;
            if (int.TryParse(density, out int _density)) printer.Density = _density; else if (isUse) return false;
            if (int.TryParse(direction, out int _direction)) printer.Direction = _direction; else if (isUse) return false;
            // The address is checked only after all four numbers parse, and only for a printer in
            // use.
            if (isUse && printer.IP_Adress == "") return false;
            return true;
        }

        private bool UpdatePrinterLocalConfig(ref Common.MainParameters newParams)
        {
            // The reprint ("_D") checkbox and address for this printer come from controls on the
            // page.
            return UpdatePrinterConfig(newParams.mPrinterLocal, config_printer_use_main.IsChecked == true, config_printer_use_reprint.IsChecked == true,
                config_printer_resolution.Text, config_printer_ip.Text, config_printer_ip_reprint.Text, config_printer_model.SelectedItem,
                config_printer_speed.Text, config_printer_density.Text, config_printer_direction.Text);
        }

        private bool UpdatePrinterBoxConfig(ref Common.MainParameters newParams)
        {
            // The aggregation and close-in-work flags are set before validation, so they stay set
            // even when the printer check fails.
            newParams.mCommonParameters.isBoxEnable = config_box_use_agrigation_main.IsChecked == true;
            newParams.mPrinterResume.isCloseInWork = config_box_canclose.IsChecked == true;
            return UpdatePrinterConfig(newParams.mPrinterResume, config_box_use_main.IsChecked == true, config_box_use_reprint.IsChecked == true,
                config_box_resolution.Text, config_box_ip.Text, config_box_ip_reprint.Text, config_box_model.SelectedItem,
                config_box_speed.Text, config_box_density.Text, config_box_direction.Text);
        }

        private bool UpdatePrinterPallettConfig(ref Common.MainParameters newParams)
        {
            newParams.mCommonParameters.isPallettEnable = config_pallet_use_agrigate_main.IsChecked == true;
            newParams.mPrinterPallett.isCloseInWork = config_pallet_canclose.IsChecked == true;
            // The pallet page has no reprint controls, so the current isUse_D and IP_Adress_D are
            // passed back in and written again. A stored isUse_D of 2 comes back as 1.
            return UpdatePrinterConfig(newParams.mPrinterPallett, config_pallet_use_main.IsChecked == true, newParams.mPrinterPallett.isUse_D > 0,
                config_pallet_resolution.Text, config_pallet_ip.Text, newParams.mPrinterPallett.IP_Adress_D, config_pallet_model.SelectedItem,
                config_pallet_speed.Text, config_pallet_density.Text, config_pallet_direction.Text);
        }

        /// <summary>
        /// The scale page: port, protocol and minimum weight. The controller address is kept as
        /// "host:port", the form LoadConfig reads.
        /// </summary>
        private bool UpdatePlkConfig(ref Common.MainParameters newParams)
        {
            newParams.mScaleParam.ScaleComPort = config_scale_port.Text ?? "";
            // Index 0 gives protocol 0, any later index gives 1, and no selection (-1) also gives
            // 0.
            newParams.mScaleParam.ScaleProtokol = config_scale_protokol_type.SelectedIndex > 0 ? 1 : 0;
            // The port and protocol are already written when this check fails. "0" is accepted and
            // "-1" is rejected.
            if (!int.TryParse(config_scale_min.Text, out int _pmin) || _pmin < 0) return false;
            newParams.mScaleParam.PMin = _pmin;
            // The measure time is optional: unparsable text keeps the old value and does not fail
            // the page.
            if (int.TryParse(config_plk_time.Text, out int _time)) newParams.mScaleParam.StaticMeasureTime = _time;
            string ip = (config_plk_ip.Text ?? "").Trim();
            string port = (config_plk_port.Text ?? "").Trim();
            newParams.mPlcInfo.IP_Address = (ip == "" || port == "") ? ip : $"{ip}:{port}";
            return true;
        }

        private bool UpdateScannerConfig(ref Common.MainParameters newParams)
        {
            newParams.mScanner.isUse = config_scaner_use.IsChecked == true;
            // The text of the selected item is used, and no selection gives "".
            newParams.mScanner.ScannerPort = config_scaner_com_port.SelectedItem?.ToString() ?? "";
            newParams.mScanner.isReplyDefault = config_scaner_reprint.IsChecked == true;
            // A port is required only when the scanner is enabled.
            if (newParams.mScanner.isUse && newParams.mScanner.ScannerPort == "") return false;
            return true;
        }

        private bool UpdateOrderConfig(ref Common.MainParameters newParams)
        {
            newParams.mCommonParameters.isAutoCloseOrders = config_task_enable_auto_close.IsChecked == true;
            newParams.mCommonParameters.isEnableChangeDate = config_task_data_change_enable.IsChecked == true;
            newParams.mCommonParameters.isSplitOrderEnable = config_task_allow_split_order.IsChecked == true;
            // The line number must be positive, and the three order flags are already written when
            // it fails.
            if (!int.TryParse(config_line_num.Text, out int _line) || _line <= 0) return false;
            newParams.LineID = _line;
            return true;
        }

        /// <summary>
        /// The general page and the camera page. Output lines 3 to 5 are list indexes 0 to 2.
        /// </summary>
        private bool UpdateCommonConfig(ref Common.MainParameters newParams)
        {
            newParams.mCommonParameters.isScreenModeFull = config_general_enable_win_mode.IsChecked == true;
            newParams.mCommonParameters.isSound = config_general_enable_sound_signal.IsChecked == true;
            newParams.mCommonParameters.isLog = config_general_enable_log.IsChecked == true;
            newParams.mCommonParameters.isLogData = config_general_enable_log_data.IsChecked == true;
            newParams.mCommonParameters.LR4_Programm = config_lr_filepath_text.Text ?? "";

            newParams.mCommonParameters.isCameraEn = config_camera_use_hikrobot.IsChecked == true;
            newParams.mHikRobotInfo.HikRobotIP = config_camera_ip.Text ?? "";
            // The trigger line is stored as the raw index, while no selection (-1) keeps the
            // loaded value.
            if (config_camera_trigger.SelectedIndex >= 0) newParams.mHikRobotInfo.LineTriggerIn = config_camera_trigger.SelectedIndex;
            if (config_camera_read_sucsses.SelectedIndex >= 0) newParams.mHikRobotInfo.LineOutOk = config_camera_read_sucsses.SelectedIndex + 3;
            if (config_camera_read_fail.SelectedIndex >= 0) newParams.mHikRobotInfo.LineOutErr = config_camera_read_fail.SelectedIndex + 3;
            // The camera address is required only when the camera is enabled.
            if (newParams.mCommonParameters.isCameraEn && newParams.mHikRobotInfo.HikRobotIP == "") return false;
            return true;
        }
    }
}
