/*
 * Shows the program's saved settings in a window with one page per device or topic, lets the user
 * edit them and writes them back. The constructor loads the settings into loadParams, fills every
 * page's controls from it in UpdateAllFields, and turns the plk page into a scales page.
 * MenuSwitch_clicked shows one page at a time, after CloseAll has hidden them all. StoreClicked
 * copies loadParams and lets each Update method overwrite its part from the controls, stopping at
 * the first one that fails. After the user confirms, it stores the result, sets isNeedToReset and
 * closes. Db_Type_Changed and UseDb_Changed keep the database page's visible fields in step with
 * its checkbox and type choice.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;

using System.Data.Common;
using System.IO;

namespace wline.Views
{
    public partial class F_ConfigWindow : Window
    {
        /// <summary>
        /// Records which settings page is shown. None (-1) is only the value the field starts with,
        /// before the constructor picks a page.
        /// </summary>
        private enum ConfigOpenedWindow : int
        {
            None = -1,
            DataBase = 0,
            Camera = 1,
            Printer = 2,
            BoxPrinter= 3,
            PalletPrinter = 4,
            Plk = 5,
            Scaner = 6,
            Task = 7,
            General = 8,
            LR4 = 9,
            Update = 10
        }

        /// <summary>
        /// Written whenever a page is opened, by the constructor and by MenuSwitch_clicked.
        /// </summary>
        ConfigOpenedWindow openedWindow = ConfigOpenedWindow.None;
        /// <summary>
        /// Holds the settings as loaded by the constructor. UpdateAllFields reads the controls'
        /// values from it, and StoreClicked starts each save from a copy, so this instance is never
        /// edited by the pages.
        /// </summary>
        private Common.MainParameters loadParams = new Common.MainParameters();
		private string PlkFullFileName = "";
		private string ip_plk_str = "";




		public F_ConfigWindow(MainWindow _parent, Common.MainParameters _param)
        {

			mParent = _parent;
			InitializeComponent();

			// Hides every page and enables the menu buttons, so the lines below start from a known
			// state. It touches named controls, so it must run after InitializeComponent.
			CloseAll();

            // The plk page opens first and its button is disabled, the same way MenuSwitch_clicked
            // marks an open page.
            config_plk_menu.IsVisible = true;
            config_plk_button.IsEnabled = false;
            openedWindow = ConfigOpenedWindow.DataBase;

            // InitDirectory is set before LoadConfig, so LoadConfig receives it through the ref
            // argument. The bool result is discarded, so a failed load is not reported and the
            // fields show whatever loadParams then holds.
            loadParams.InitDirectory = _param.InitDirectory;
            _ = Common.Common_Class.LoadConfig(ref loadParams);
            // UpdateAllFields adds the database type items without clearing them first, so it
            // relies on being called once, here.
            UpdateAllFields();


			// The plk page is relabelled for the scales. Its headings get scale texts, and the
			// address, port and time inputs and the page buttons are hidden, although
			// UpdateAllFields still fills them.
			config_plk_button_text.Text = "Весы";
			config_plk_head.Text = "Весы";
			config_plk_ip_head.Text = "COM порт весов";
			config_plk_port_head.Text = "Тип протокола";
			config_plk_time_head.Text = "Минимальный вес разделения измерений, г:";
			config_plk_ip.IsVisible = false;
			config_plk_port.IsVisible = false;
			config_plk_time.IsVisible = false;
			config_plk_buttons.IsVisible = false;
            // The camera button is disabled and given the b-icons-dis style. CloseAll never
            // re-enables it, so the camera page cannot be reached from the menu.
            config_camera_button.IsEnabled = false;
            config_camera_button.Classes.Clear();
            config_camera_button.Classes.Add("b-icons-dis");


			// Hides the controls for loading a plk update from a file.
			config_updateplkfromfile_head.IsVisible = false;
			config_updateplkfromfile_text.IsVisible = false;
			config_updateplkfromfile_button.IsVisible = false;
			config_updateplkfromfile_button1.IsVisible = false;


		}


		/// <summary>
		/// Extracts a ZIP archive into outputPath and returns that same path. A missing archive
		/// throws FileNotFoundException before anything is created. The target directory is created
		/// whether or not it exists. If extraction throws, for example because a file from the
		/// archive already exists there, the whole directory is deleted recursively, including
		/// anything it held before, and the exception is rethrown.
		/// </summary>
		public static string ExtractToTempDirectory(string zipFilePath, string outputPath)
		{
			// Проверяем существование исходного файла
			if (!File.Exists(zipFilePath))
			{
				throw new FileNotFoundException("ZIP-файл не найден: " + zipFilePath);
			}
			Directory.CreateDirectory(outputPath);
			try
			{
				System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, outputPath);
				return outputPath;
			}
			catch (Exception)
			{
				Directory.Delete(outputPath, recursive: true);
				throw;
			}
		}


		/// <summary>
		/// Shows the page named by the button's Tag and disables that button, so the open page
		/// cannot be reopened. A sender that is not a Button returns before anything changes. A Tag
		/// that is not a string, or matches no case, leaves every page hidden and openedWindow as
		/// it was.
		/// </summary>
		private void MenuSwitch_clicked(object? sender, RoutedEventArgs args)
        {
            Button? button = sender as Button;
            if (button == null) 
                return;

            // Hiding everything first means each case only has to show its own page and disable
            // its own button.
            CloseAll();
            if (button.Tag is string text)
            {
                switch (text)
                {

                    case "DB":
                        config_db_menu.IsVisible = true;
                        config_db_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.DataBase;
                        break;

                    case "CAMERA":
                        config_camera_menu.IsVisible = true;
                        config_camera_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.Camera;
                        break;

                    case "PRINTER":
                        config_printer_menu.IsVisible = true;
                        config_printer_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.Printer;
                        break;

                    case "BOX":
                        config_box_menu.IsVisible = true;
                        config_box_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.BoxPrinter;
                        break;

                    case "PALLET":
                        config_pallet_menu.IsVisible = true;
                        config_pallet_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.PalletPrinter;
                        break;

                    case "PLK":
                        config_plk_menu.IsVisible = true;
                        config_plk_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.Plk;
                        break;

                    case "SCANER":
                        config_scaner_menu.IsVisible = true;
                        config_scaner_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.Scaner;
                        break;

                    case "TASK":
                        config_task_menu.IsVisible = true;
                        config_task_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.Task;
                        break;

                    case "GENERAL":
                        config_general_menu.IsVisible = true;
                        config_general_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.General;
                        break;

                    case "UPDATE":
                        config_update_menu.IsVisible = true;
                        config_update_button.IsEnabled = false;
                        openedWindow = ConfigOpenedWindow.Update;
                        break;
                }
            }
        }

		/// <summary>
		/// Lets the user pick an .exe file and puts its full path into config_lr_filepath_text.
		/// Cancelling, or an empty selection, leaves the text as it was. The dialog is owned by
		/// mParent rather than by this window.
		/// </summary>
		private async void SearchLabelRedoFile_Clicked(object sender, RoutedEventArgs args)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "Выберите файл";
			ofd.AllowMultiple = false;
			ofd.Filters.Add(new FileDialogFilter { Name="Файл кодов ЧЗ", Extensions = { "exe" }});
            var result = await ofd.ShowAsync(mParent!);
            if (result == null || result.Length == 0) return;

            string path = result[0];
            config_lr_filepath_text.Text = path;
        }

		/// <summary>
		/// Hides every page and re-enables every menu button except the camera button, which stays
		/// as the constructor left it.
		/// </summary>
		private void CloseAll()
        {
            config_db_menu.IsVisible = false;
            config_camera_menu.IsVisible = false;
            config_printer_menu.IsVisible = false;
            config_box_menu.IsVisible = false;
            config_pallet_menu.IsVisible = false;
            config_plk_menu.IsVisible = false;
            config_scaner_menu.IsVisible = false;
            config_task_menu.IsVisible = false;
            config_general_menu.IsVisible = false;
            config_update_menu.IsVisible = false;

            config_db_button.IsEnabled = true;
            config_printer_button.IsEnabled = true;
            config_box_button.IsEnabled = true;
            config_pallet_button.IsEnabled = true;
            config_plk_button.IsEnabled = true;
            config_scaner_button.IsEnabled = true;
            config_task_button.IsEnabled = true;
            config_general_button.IsEnabled = true;
            config_update_button.IsEnabled = true;
        }


        private async void StoreClicked(object? sender, RoutedEventArgs args)
        {
			// The label-redo path goes into the shared static before any check runs. It therefore
			// changes even when a later check fails or the user answers No.
			if (config_lr_filepath_text != null && config_lr_filepath_text.Text != null)
			{
				Common.Common_Class.LabelRedo_FilePath = config_lr_filepath_text.Text;
            }

			// Starts from a copy of loadParams, so a value that no page shows is saved as it was
			// loaded. The Update methods below overwrite what the pages show.
			Common.MainParameters newParam = loadParams.Copy();
            // Sets InitDirectory explicitly, so the saved parameters keep the loaded directory
            // whatever Copy carries over.
            newParam.InitDirectory = loadParams.InitDirectory;

			// Each Update method copies one page's controls into newParam and returns false on bad
			// input. The first failure shows its message and returns, so nothing is stored, the
			// pages after it are not checked and the window stays open.
			if (!UpdateDbConfig(ref newParam))
			{

				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров Базы Даных", "Ошибка сохранения");
				return;
			}
			if (!UpdatePrinterLocalConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров основного принтера", "Ошибка сохранения");
				return;
			}
			if (!UpdatePrinterBoxConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров принтера коробок", "Ошибка сохранения");
				return;
			}
			if (!UpdatePrinterPallettConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров принтера палет", "Ошибка сохранения");
				return;
			}
			if (!UpdatePlkConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров весов", "Ошибка сохранения");
				return;
			}
			if (!UpdateScannerConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров ручного сканера", "Ошибка сохранения");
				return;
			}
			if (!UpdateOrderConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения параметров заказа", "Ошибка сохранения");
				return;
			}
			if (!UpdateCommonConfig(ref newParam))
			{
				Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения общих параметро", "Ошибка сохранения");
				return;
			}

			// Only a Yes answer stores the file. No leaves the window open with the edited
			// controls as they are.
			if (await Common.Common_Class.MessageBoxShowAsync(mParent!, "Обновить файл конфигурации? Программа будет перезагружена!", "Обновление конфигурации.", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question) == K_MessageBox.MessageBoxResult.Yes)
			{
				if (!Common.Common_Class.StoreConfig(newParam))
				{
					Common.Common_Class.MessageBoxShow(mParent!, "Ошибка сохранения файла конфигурации.", "Ошибка сохранения.");
					return;
				}
				else
				{
					// isNeedToReset is set only after StoreConfig succeeds and before Close, so
					// the flag is already true when the window closes.
					isNeedToReset = true;
					Close();				
				}
			}
		}

		/// <summary>
		/// Closes without calling any Update method or StoreConfig, so edits in the controls are
		/// not saved.
		/// </summary>
		private void CancelClicked(object? sender, RoutedEventArgs args)
        {
            System.Console.WriteLine("Отменить");
			Close();
        }

        /// <summary>
        /// Copies values from loadParams into the controls, page by page. Several checkboxes are
        /// first set to the opposite value and then to the loaded one. That forces a real change,
        /// so a property-change notification is raised even when the loaded value equals the
        /// control's current state.
        /// </summary>
        private void UpdateAllFields()
        {

            config_db_use_db.IsChecked = !loadParams.mCommonParameters.isDataBaseEn;
            config_db_use_db.IsChecked = loadParams.mCommonParameters.isDataBaseEn;
			config_db_local_db_file_text.Text = loadParams.mSqlInfo.LocalDBase;
			config_db_type.Items.Add("MSSQL");
			config_db_type.Items.Add("PGSQL");
            config_db_type.Items.Add("SQLITE");
			// The stored type is compared in upper case, so "sqlite" selects index 2. An unknown
			// type leaves the selection unchanged.
			switch (loadParams.mSqlInfo.DBType.ToUpper())
            {
                case "MSSQL": config_db_type.SelectedIndex = 0; break;
                case "PGSQL": config_db_type.SelectedIndex = 1; break;
                case "SQLITE": config_db_type.SelectedIndex = 2; break;
                default: break;
            }
			config_db_server.Text = loadParams.mSqlInfo.Server;
			config_db_name.Text = loadParams.mSqlInfo.DBase;
			config_db_user.Text = loadParams.mSqlInfo.Login;
			config_db_password.Text = loadParams.mSqlInfo.PWD;
			// GS_Store is an int flag: any positive value ticks the box, while 0 or less clears
			// it.
			config_db_gs_separator.IsChecked = loadParams.mSqlInfo.GS_Store > 0;
			config_db_storage_time.Text = loadParams.mSqlInfo.DbClearTime.ToString();
			config_db_update_rate.Text = loadParams.mSqlInfo.DbUpdateTime.ToString();


			// The address is stored as host and port joined by a colon. For example, "host:502"
			// gives "host" and "502", and a value without a colon gives an empty port.
			if (loadParams.mPlcInfo.IP_Address != "")
            {
                string[] ip_parts = loadParams.mPlcInfo.IP_Address.Split(':');
                config_plk_ip.Text = ip_parts != null && ip_parts.Length > 0 ? ip_parts[0] : "";
                config_plk_port.Text = ip_parts != null && ip_parts.Length > 1 ? ip_parts[1] : "";
            }
            else
            {
                config_plk_ip.Text = "";
                config_plk_port.Text = "";
            }
            config_scale_port.Text = loadParams.mScaleParam.ScaleComPort;
            // Protocol 0 selects the first item; every other value selects the second.
            config_scale_protokol_type.SelectedIndex = loadParams.mScaleParam.ScaleProtokol == 0 ? 0 : 1;

            config_plk_time.Text = loadParams.mScaleParam.StaticMeasureTime.ToString();
			config_scale_min.Text = loadParams.mScaleParam.PMin.ToString();


			config_camera_use_hikrobot.IsChecked = !loadParams.mCommonParameters.isCameraEn;
            config_camera_use_hikrobot.IsChecked = loadParams.mCommonParameters.isCameraEn;
            config_camera_ip.Text = loadParams.mHikRobotInfo.HikRobotIP;
            // LineTriggerIn is used directly as the item index.
            config_camera_trigger.SelectedIndex = loadParams.mHikRobotInfo.LineTriggerIn;
            config_camera_read_sucsses.SelectedIndex = loadParams.mHikRobotInfo.LineOutOk >= 3 && loadParams.mHikRobotInfo.LineOutOk <= 5 ? loadParams.mHikRobotInfo.LineOutOk - 3 : -1;
            config_camera_read_fail.SelectedIndex = loadParams.mHikRobotInfo.LineOutErr >= 3 && loadParams.mHikRobotInfo.LineOutErr <= 5 ? loadParams.mHikRobotInfo.LineOutErr - 3 : -1;


			config_printer_use_main.IsChecked = loadParams.mPrinterLocal.isUse == 0;
			config_printer_use_main.IsChecked = loadParams.mPrinterLocal.isUse > 0;
            config_printer_use_reprint.IsChecked = loadParams.mPrinterLocal.isUse_D == 0;
			config_printer_use_reprint.IsChecked = loadParams.mPrinterLocal.isUse_D > 0;
			config_printer_resolution.Text =loadParams.mPrinterLocal.PPM.ToString();
            config_printer_ip.Text = loadParams.mPrinterLocal.IP_Adress;
            config_printer_ip_reprint.Text = loadParams.mPrinterLocal.IP_Adress_D;

            // The model list is rebuilt from scratch, and the stored model is matched by substring
            // in upper case. If the model contains both names, GODEX wins because it is checked
            // second; if it contains neither, nothing is selected.
            config_printer_model.Items.Clear();
            config_printer_model.Items.Add("TSC");
            config_printer_model.Items.Add("GODEX");
			if (loadParams.mPrinterLocal.Model.ToUpper().Contains("TSC")) config_printer_model.SelectedIndex = 0;
			if (loadParams.mPrinterLocal.Model.ToUpper().Contains("GODEX")) config_printer_model.SelectedIndex = 1;

			config_printer_speed.Text = loadParams.mPrinterLocal.Speed.ToString();
			config_printer_density.Text = loadParams.mPrinterLocal.Density.ToString();
			config_printer_direction.Text = loadParams.mPrinterLocal.Direction.ToString();


			// Set to true first and then to the stored flag below, the same forced-change pattern
			// as the paired checkbox assignments.
			config_box_use_agrigation_main.IsChecked = true;
			config_box_use_main.IsChecked = loadParams.mPrinterResume.isUse == 0;
            config_box_use_main.IsChecked = loadParams.mPrinterResume.isUse > 0;
            config_box_use_reprint.IsChecked = loadParams.mPrinterResume.isUse_D == 0;
            config_box_use_reprint.IsChecked = loadParams.mPrinterResume.isUse_D > 0;
            config_box_use_agrigation_main.IsChecked = loadParams.mCommonParameters.isBoxEnable;

            config_box_resolution.Text = loadParams.mPrinterResume.PPM.ToString();
            config_box_ip.Text = loadParams.mPrinterResume.IP_Adress;
            config_box_ip_reprint.Text = loadParams.mPrinterResume.IP_Adress_D;

            config_box_model.Items.Clear();
            config_box_model.Items.Add("TSC");
            config_box_model.Items.Add("GODEX");
			if (loadParams.mPrinterResume.Model.ToUpper().Contains("TSC")) config_box_model.SelectedIndex = 0;
            if (loadParams.mPrinterResume.Model.ToUpper().Contains("GODEX")) config_box_model.SelectedIndex = 1;

			config_box_speed.Text = loadParams.mPrinterResume.Speed.ToString();
			config_box_density.Text = loadParams.mPrinterResume.Density.ToString();
			config_box_direction.Text = loadParams.mPrinterResume.Direction.ToString();
			config_box_canclose.IsChecked = loadParams.mPrinterResume.isCloseInWork;


			config_pallet_use_agrigate_main.IsChecked = true;
			config_pallet_use_main.IsChecked = loadParams.mPrinterPallett.isUse == 0;
            config_pallet_use_main.IsChecked = loadParams.mPrinterPallett.isUse > 0;
            config_pallet_use_agrigate_main.IsChecked = loadParams.mCommonParameters.isPallettEnable;
            config_pallet_resolution.Text = loadParams.mPrinterPallett.PPM.ToString();
            config_pallet_ip.Text = loadParams.mPrinterPallett.IP_Adress;

            config_pallet_model.Items.Clear();
            config_pallet_model.Items.Add("TSC");
            config_pallet_model.Items.Add("GODEX");
			if (loadParams.mPrinterPallett.Model.ToUpper().Contains("TSC")) config_pallet_model.SelectedIndex = 0;
            if (loadParams.mPrinterPallett.Model.ToUpper().Contains("GODEX")) config_pallet_model.SelectedIndex = 1;
			config_pallet_speed.Text = loadParams.mPrinterPallett.Speed.ToString();
			config_pallet_density.Text = loadParams.mPrinterPallett.Density.ToString();
			config_pallet_direction.Text = loadParams.mPrinterPallett.Direction.ToString();
			config_pallet_canclose.IsChecked = loadParams.mPrinterPallett.isCloseInWork;



			config_scaner_use.IsChecked = !loadParams.mScanner.isUse;
			config_scaner_use.IsChecked = loadParams.mScanner.isUse;
			// updated records whether the stored scanner port was found among the ports present
			// now.
			bool updated = false;
			config_scaner_com_port.Items.Clear();
			// Ports are matched without regard to case. A stored port that is not present, such as
			// "COM7" when only COM1 and COM3 exist, is appended and selected at index 2, so saving
			// again keeps it. An empty stored port selects nothing.
			string[] ports = System.IO.Ports.SerialPort.GetPortNames();
			if (ports != null && ports.Length > 0)
			{
				foreach (string p in ports)
				{
					config_scaner_com_port.Items.Add(p);
					if (p.ToUpper() == loadParams.mScanner.ScannerPort.ToUpper())
					{
						config_scaner_com_port.SelectedIndex = config_scaner_com_port.Items.Count - 1;
						updated = true;
					}
				}
			}
			if (!updated && loadParams.mScanner.ScannerPort != "")
			{
				config_scaner_com_port.Items.Add(loadParams.mScanner.ScannerPort);
				config_scaner_com_port.SelectedIndex = config_scaner_com_port.Items.Count - 1;
			}
			config_scaner_reprint.IsChecked = loadParams.mScanner.isReplyDefault;



			config_task_enable_auto_close.IsChecked = loadParams.mCommonParameters.isAutoCloseOrders;
			config_task_data_change_enable.IsChecked = loadParams.mCommonParameters.isEnableChangeDate;
			config_task_allow_split_order.IsChecked = loadParams.mCommonParameters.isSplitOrderEnable;

            
			config_line_num.Text = loadParams.LineID.ToString();


            config_general_enable_win_mode.IsChecked = loadParams.mCommonParameters.isScreenModeFull;

            config_general_enable_sound_signal.IsChecked = loadParams.mCommonParameters.isSound;
            config_general_enable_log.IsChecked = loadParams.mCommonParameters.isLog;
			config_general_enable_log_data.IsChecked = loadParams.mCommonParameters.isLogData;
            // This is the same textbox that StoreClicked copies into LabelRedo_FilePath.
            config_lr_filepath_text.Text = loadParams.mCommonParameters.LR4_Programm;



        }

        /// <summary>
        /// Index 2 is SQLITE, matching the order UpdateAllFields adds the items. A local file shows
        /// the file row, and any other type shows the server, name, user and password rows. When
        /// the use-database box is not ticked, all of them are hidden.
        /// </summary>
        private void Db_Type_Changed(object? sender, SelectionChangedEventArgs args)
        {
            bool islocalfile = config_db_type.SelectedIndex == 2;
            config_db_local_db_file.IsVisible = config_db_local_db_file_st.IsVisible = islocalfile & (config_db_use_db.IsChecked == true);
            config_db_server.IsVisible = config_db_name.IsVisible = config_db_server_st.IsVisible = 
                config_db_name_st.IsVisible = config_db_user.IsVisible = config_db_password.IsVisible = 
                config_db_user_st.IsVisible = config_db_password_st.IsVisible = !islocalfile & (config_db_use_db.IsChecked == true);
        }

        /// <summary>
        /// Applies the same rule as Db_Type_Changed, and also shows the type selector, storage
        /// time, GS option, update rate and box/pallet option only while the box is ticked. An
        /// unticked or null state hides them all.
        /// </summary>
        private void UseDb_Changed(object? sender, RoutedEventArgs e)
        {
            config_db_type.IsVisible = config_db_type_st.IsVisible = config_db_use_db.IsChecked == true;
            bool islocalfile = config_db_type.SelectedIndex == 2;
            config_db_local_db_file.IsVisible = config_db_local_db_file_st.IsVisible = islocalfile & (config_db_use_db.IsChecked == true);

			config_db_server.IsVisible = config_db_name.IsVisible = config_db_server_st.IsVisible =
                config_db_name_st.IsVisible = config_db_user.IsVisible = config_db_password.IsVisible =
                config_db_user_st.IsVisible = config_db_password_st.IsVisible = !islocalfile & (config_db_use_db.IsChecked == true);

			config_db_storage_time_st.IsVisible = config_db_storage_time.IsVisible = config_db_gs_separator.IsVisible = 
                (config_db_use_db.IsChecked == true);

			config_db_update_rate.IsVisible = config_db_update_rate_st.IsVisible = config_db_use_db.IsChecked == true;
            config_db_use_boxnpallet_id.IsVisible = config_db_use_db.IsChecked == true;
        }


		/// <summary>
		/// Reads the database page into newParams. isDataBaseEn is always written, from the
		/// checkbox with null treated as false, and it decides the rule. When the database is
		/// enabled, a missing type, a null text or an unparsable number returns false. When it is
		/// disabled, those gaps become "" or 0. An empty string is not null and passes. newParams
		/// may already be partly filled when false is returned.
		/// </summary>
		private bool UpdateDbConfig(ref Common.MainParameters newParams)
        {
            bool db_is_required = newParams.mCommonParameters.isDataBaseEn = config_db_use_db.IsChecked ?? false;

			if (config_db_type.SelectedValue == null) {if (db_is_required) return false; }
            // Stores the selected item's string form, one of the names UpdateAllFields added.
            newParams.mSqlInfo.DBType = config_db_type.SelectedValue?.ToString() ?? "";

			if (config_db_local_db_file_text.Text == null) { if (db_is_required) return false; }
			newParams.mSqlInfo.LocalDBase = config_db_local_db_file_text.Text != null ? config_db_local_db_file_text.Text : "";

			if (config_db_server.Text == null) { if (db_is_required) return false; }
            newParams.mSqlInfo.Server = config_db_server.Text != null ? config_db_server.Text : "";

			if (config_db_name.Text == null) { if (db_is_required) return false; }
			newParams.mSqlInfo.DBase = config_db_name.Text != null ? config_db_name.Text : "";

			if (config_db_user.Text == null) { if (db_is_required) return false; }
			newParams.mSqlInfo.Login = config_db_user.Text != null ? config_db_user.Text : "";

			if (config_db_password.Text == null) { if (db_is_required) return false; }
			newParams.mSqlInfo.PWD = config_db_password.Text != null ? config_db_password.Text : "";

			newParams.mSqlInfo.GS_Store = config_db_gs_separator.IsChecked == true ? 1 : 0;
            // Text such as "abc" or "" fails TryParse. With the database enabled this returns
            // false; otherwise 0 is stored. The same variable is reused for the update rate below.
            if (!int.TryParse(config_db_storage_time.Text, out int _storage_time)) { if (db_is_required) return false; _storage_time = 0; }
            newParams.mSqlInfo.DbClearTime = _storage_time;
			if (!int.TryParse(config_db_update_rate.Text, out _storage_time)) { if (db_is_required) return false; _storage_time = 0; }
			newParams.mSqlInfo.DbUpdateTime = _storage_time;

			return true;
		}

		/// <summary>
		/// Lets the user pick an .slf file and puts its full path into the local database field.
		/// Cancelling, or an empty selection, leaves the field as it was.
		/// </summary>
		private async void LocalDBSearchFile_clicked(object? sender, RoutedEventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "Выберите файл";
			ofd.AllowMultiple = false;
			ofd.Filters.Add(new FileDialogFilter { Name = "Файл локальной БД", Extensions = { "slf" }});
			var result = await ofd.ShowAsync(mParent!);
			if (result == null || result.Length == 0) return;

			string path = result[0];
			config_db_local_db_file_text.Text = path;
		}

	}
}
