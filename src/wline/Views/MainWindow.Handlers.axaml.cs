/*
 * Runs the main window's lifecycle and its menu and quick-menu handlers. The constructor loads
 * configuration into mParemeters, creates mainWork from it and hides every menu panel; the Loaded
 * handler checks the license, initializes devices and shows a modal login. Menu buttons hide all
 * panels through CloseAll and then reopen one by its Tag, and the timing fields write checked
 * values into mParemeters.mTiming and push them with mainWork.UpdateTiming. Closing goes through
 * several passes: it is refused while the line runs, asks for confirmation unless
 * GlobalClosingEnable is set, then cancels once, shuts the devices down and calls Close again.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Npgsql;
using static wline.Views.K_MessageBox;
using Devices;
using Common;
using TalriRix;
using System.IO;


namespace wline.Views
{

public partial class MainWindow : Window
{
    //частные параметры
    MainParameters mParemeters = new MainParameters();

    //общедоступные параметры
    public bool bGroupParemChangeEnable = true;      //разрешение измемения ПЛК паараметров меню

    /// <summary>
    /// Set just before device shutdown begins in OnClosing; while it is true, any further close
    /// attempt is cancelled so DeInit is not started a second time.
    /// </summary>
    private bool bDevicesDeInitStarted = false;      //остановка устройств при закрытии начата
    /// <summary>
    /// Set only after DeInit and the one-second wait have finished; it lets the repeated Close()
    /// pass straight to base.OnClosing.
    /// </summary>
    private bool bDevicesDeInitDone = false;         //устройства остановлены, окно можно закрыть

    /// <summary>
    /// Order matters: the configuration must be loaded before MainWork_Class is built from it, and
    /// mainWork must exist before CloseAll runs, because CloseAll calls mainWork.GetMainMode().
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Kept so that OpenConfig_Clicked can hand the UI dispatcher to mainWork.ResetDevices
        // later.
        mainDispatcher = Dispatcher.UIThread;

        Common_Class.LoadConfig(ref mParemeters);
        // Full-screen mode maximizes the window and locks its size; otherwise the user may resize
        // it.
        if (mParemeters.mCommonParameters.isScreenModeFull)
        {
            this.WindowState = Avalonia.Controls.WindowState.Maximized;
            this.CanResize = false;
        }
        else
        {
            this.CanResize = true;
        }
        mainWork = new MainWork_Class(this, mParemeters);

        // The license check, device start and login run on Loaded, after the window exists,
        // because they show dialogs owned by this window.
        this.Loaded += (sender, e) => MainWindow_Loaded(sender, e);

        start_stop_btn.IsEnabled = false;

        // Called with null arguments, which CloseAll never reads; it hides every panel and sets
        // the menu buttons' enabled state from the loaded configuration.
        CloseAll(null, null);
        if (mParemeters.mCommonParameters.isEnableChangeDate)
            order_date_button.IsVisible = true;
        else
            order_date_button.IsVisible = false;
        // The verification button is hidden and upd_btn is moved to grid row 4, which is
        // zero-based, so the fifth row.
        vrf_btn.IsVisible = false;
        Grid.SetRow(upd_btn, 4);
    }

    /// <summary>
    /// async void handler: when the license check fails, CloseAppNoAnswer skips the exit question,
    /// and devices are started only after the check passes.
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e) {
        // Лицензия проверяется до любой работы; без неё программа закрывается
        if (!await DataLocal.TestForLicense(this, mParemeters))
        {
            CloseAppNoAnswer();
            return;
        }
        mainWork.InitDevices();
        // The login dialog receives the staff record restored from the parameters; the call below
        // awaits it, so it stays modal over this window.
        eltador.Views.L_LogInForm login = new eltador.Views.L_LogInForm(this, Staff_Class.Restore(mParemeters), true, null, mParemeters);
        await login.ShowDialog(this);
    }

    //override
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // Final pass: devices are already stopped, so the window is allowed to close.
        if (bDevicesDeInitDone)
        {
            base.OnClosing(e);
            return;
        }
        // Shutdown is still being awaited, so any close request arriving in the meantime is
        // cancelled.
        if (bDevicesDeInitStarted)
        {
            e.Cancel = true;
            return;
        }

        // While the line is running (GetMainMode true), closing is refused without any message.
        if (mainWork.GetMainMode())
        {
            e.Cancel = true;
            return;
        }

        // First pass without confirmation: the close is cancelled, and CloseAppReAnswer asks the
        // user; on Yes it sets GlobalClosingEnable and calls Close, which re-enters here.
        if (!GlobalClosingEnable)
        {
            e.Cancel = true;                 //отмени штатное закрытие окна
            CloseAppReAnswer();
            return;
        }

        // The non-modal verification window is closed before the devices are shut down.
        if (VerWindow!=null)
        {
            VerWindow.CloseWin();
            VerWindow = null;
        }

        // Devices are shut down with the window still open; this close is cancelled and repeated
        // once the await below resumes.
        e.Cancel = true;
        // The flag is set before the await so that closes arriving during DeInit hit the branch
        // above. Example with the line stopped: the first X click is cancelled and asks; Yes leads
        // to a second pass that starts DeInit; after DeInit and 1 s the third pass closes.
        bDevicesDeInitStarted = true;
        // The window stays open and its dispatcher keeps running while DeInit(false) completes.
        await mainWork.DeInit(false);

        // Waits one second after device shutdown and before the window finishes closing.
        await Task.Delay(1000);

        bDevicesDeInitDone = true;
        // Re-enters OnClosing, which now takes the bDevicesDeInitDone branch.
        Close(); //продолжи закрытие окна

    }

    /// <summary>
    /// Answering No leaves GlobalClosingEnable false, so the next close attempt asks again.
    /// </summary>
    private async void CloseAppReAnswer()
    {
        if (!await IsWindowClose())
        {
            return;
        }
        GlobalClosingEnable = true;

        Close();

    }

    /// <summary>
    /// Skips only the exit question; the running-line check and the device shutdown in OnClosing
    /// still apply.
    /// </summary>
    public void CloseAppNoAnswer()
    {
        GlobalClosingEnable = true;
        Close();
    }

    /// <summary>
    /// Returns true only for Yes; any other result returns false.
    /// </summary>
    private async Task<bool> IsWindowClose()
    {
        if (await Common_Class.MessageBoxShowAsync(this, "Выйти из приложения?", "Выход из приложения", MessageBoxButtons.YesNo, MessageBoxType.Question) == MessageBoxResult.Yes)
        {
            return true;
        }
        return false;
    }


    //================= Элементы меню ==================

    //обработчик кнопок меню
    private void MenuButton_Clicked(object sender, RoutedEventArgs args)
    {
        Button? btn = sender as Button;
        if (btn == null) return;

        // While camera settings are open, all menu switching is blocked; only CameraStore_Clicked
        // and CameraCancel_Clicked clear this flag.
        if (mParemeters.mCommonParameters.CameraSetting_Opened)
        {
            Common_Class.MessageBoxShow(this, "Открыты настройки камеры!", "Ошибка", MessageBoxButtons.Ok, MessageBoxType.Warning);
            return;
        }
        //закрыть все окна
        CloseAll(sender, args);
        //обработка
        MenuSwitchButton(btn.Tag.ToString());

    }

    /// <summary>
    /// Shows the panel matching the tag and disables that panel's own button so it cannot be
    /// clicked again until CloseAll re-enables it. Matching is exact and case-sensitive, and an
    /// unknown tag changes nothing. It does not hide other panels; MenuButton_Clicked calls
    /// CloseAll first.
    /// </summary>
    private void MenuSwitchButton(string str)
    {
        switch (str)
        {
            case "SCALE":                   //весы
                scale_menu.IsVisible = true;
                scale_button.IsEnabled = false;
                break;
            case "PLK":                     //тайминги
                // The signal-control subpanel is hidden so the timings panel always opens on its
                // main page.
                plk_menu.IsVisible = true;
                plk_button.IsEnabled = false;
                plk_menu_signalcontrol.IsVisible = false;
                break;
            case "DB":                      //БД
                db_menu.IsVisible = true;
                db_button.IsEnabled = false;
                break;
            // Puts the camera panel back in its main view: the settings view, save, cancel and
            // reset are hidden, and only close and settings stay visible.
            case "CAMERA":                  //камера
                camera_menu.IsVisible = true;
                camera_button.IsEnabled = false;
                //главное меню
                camera_main_menu.IsVisible = true;
                camera_settings_menu.IsVisible = false;
                camera_b_save.IsVisible = false;
                camera_b_cancel.IsVisible = false;
                camera_b_close.IsVisible = true;
                camera_b_settings.IsVisible = true;
                camera_b_reset.IsVisible = false;
                break;
            case "PRINTER":                 //принтер
                printer_menu.IsVisible = true;
                printer_button.IsEnabled = false;
                break;
            case "BOX":                     //минитер (коробка)
                box_menu.IsVisible = true;
                box_button.IsEnabled = false;
                break;
            case "PALLET":                  //паллетайзер
                pallet_menu.IsVisible = true;
                pallet_button.IsEnabled = false;
                break;
            case "SCANER":                  //рачирователь
                scaner_menu.IsVisible = true;
                scaner_button.IsEnabled = false;
                break;
            case "SETTINGS":                //настройки
                settings_menu.IsVisible = true;
                settings_button.IsEnabled = false;
                break;
        }
    }

    //Клик на кнопке меню Настройки - Камера - изменить параметры
    private void CameraSettings_Clicked(object sender, RoutedEventArgs args)
    {
        // Switches the camera panel to its settings view: save, cancel and reset are shown, close
        // and settings are hidden.
        camera_settings_menu.IsVisible = true;
        camera_main_menu.IsVisible = true;

        camera_main_menu.IsVisible = false;
        camera_b_save.IsVisible = true;
        camera_b_cancel.IsVisible = true;
        camera_b_close.IsVisible = false;
        camera_b_settings.IsVisible = false;
        camera_b_reset.IsVisible = true;
        // The individual numeric controls and their labels are hidden, and reset is shown but
        // disabled.
        camera_step.IsVisible = false;
        camera_focus.IsVisible = false;
        camera_rate.IsVisible = false;
        camera_contrast.IsVisible = false;
        camera_gain.IsVisible = false;
        camera_light.IsVisible = false;
        camera_step_st.IsVisible = false;
        camera_focus_st.IsVisible = false;
        camera_rate_st.IsVisible = false;
        camera_contrast_st.IsVisible = false;
        camera_gain_st.IsVisible = false;
        camera_light_st.IsVisible = false;
        camera_b_reset.IsEnabled = false;
        // The camera is put into Calibrate mode before the settings dialog opens.
        mainWork.SetCameraMode(CamModes.Calibrate, false);

        // Blocks MenuButton_Clicked until store or cancel; the settings dialog below is not
        // awaited, so this method returns right away.
        mParemeters.mCommonParameters.CameraSetting_Opened = true;

        // Параметры считывания кодов
        new K_CameraSettings(mainWork).ShowDialog(this);
    }

    //Клик на кнопке меню Настройки - Камера - записать
    private void CameraStore_Clicked(object sender, RoutedEventArgs args)
    {
        Button? btn = sender as Button;
        if (btn == null) return;

        // The button's Tag chooses the panel that MenuSwitchButton reopens.
        MenuSwitchButton(btn.Tag.ToString());

        // Differs from cancel only in passing true as the second argument when returning the
        // camera to Normal mode.
        mainWork.SetCameraMode(CamModes.Normal, true);

        mParemeters.mCommonParameters.CameraSetting_Opened = false;
    }

    //Клик на кнопке меню Настройки - Камера - закрыть
    private void CameraCancel_Clicked(object sender, RoutedEventArgs args)
    {
        Button? btn = sender as Button;
        if (btn == null) return;

        MenuSwitchButton(btn.Tag.ToString());
        mainWork.SetCameraMode(CamModes.Normal, false);
        mParemeters.mCommonParameters.CameraSetting_Opened = false;
    }

    //Клик на кнопке меню Настройки - Камера - калибровать
    private void CameraFocusCalibrate_Clicked(object sender, RoutedEventArgs args)
    {
        // Passes the request straight to mainWork.
        mainWork.SetCametaCalibrate();
    }

    //Клик на кнопке меню Настройки - Камера - сбросить
    private void CameraReset_Clicked(object sender, RoutedEventArgs args)
    {
    }

    //Клик на камере step
    private void CameraStep_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
    }

    //Клик на камере focus
    private void CameraFocus_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
    }

    //Клик на камере rate
    private void CameraRate_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
    }

    //Клик на камере contrast
    private void CameraContrast_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
    }

    //Клик на камере gain
    private void CameraGain_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
    }

    //Клик на камере light
    private void CameraLight_Changed(object sender, RoutedEventArgs e)
    {
    }

    //==================БЫСТРОЕ МЕНЮ====================

    //Закрыть короб
    public void CloseBox(object sender, RoutedEventArgs args)
    {
        // The quick-menu path passes true; the manual-mode path in OnManualModeEvent passes false.
        mainWork.SetCloseBox(true);
    }

    //Закрыть паллет
    public void ClosePallett(object sender, RoutedEventArgs args)
    {
        mainWork.SetClosePallett(true);
    }

    //Закрыть все меню
    public void CloseAll(object? sender, RoutedEventArgs? args)
    {
        // Hides every panel, including server_menu, which no tag in MenuSwitchButton opens.
        scale_menu.IsVisible = false;
        plk_menu.IsVisible = false;
        db_menu.IsVisible = false;
        camera_menu.IsVisible = false;
        printer_menu.IsVisible = false;
        box_menu.IsVisible = false;
        pallet_menu.IsVisible = false;
        scaner_menu.IsVisible = false;
        server_menu.IsVisible = false;
        settings_menu.IsVisible = false;
        plk_menu_signalcontrol.IsVisible = false;

        // The scale button is always available.
        scale_button.IsEnabled = true;

        // The timings menu is open when a line controller is configured.
        plk_button.IsEnabled = mParemeters.mCommonParameters.isPlkEnable;

        // The checks below only ever set IsEnabled to true, so a button whose feature is off keeps
        // whatever state it already had.
        if (mParemeters.mCommonParameters.isDataBaseEn)
            db_button.IsEnabled = true;

        if (mParemeters.mCommonParameters.isCameraEn)
            camera_button.IsEnabled = true;

        // isUse is an integer here, and only the value 1 enables the printer button.
        if (mParemeters.mPrinterLocal.isUse == 1)
            printer_button.IsEnabled = true;

        if (mParemeters.mCommonParameters.isBoxEnable)
            box_button.IsEnabled = true;

        if (mParemeters.mCommonParameters.isPallettEnable)
            pallet_button.IsEnabled = true;

        if (mParemeters.mScanner.isUse)
            scaner_button.IsEnabled = true;

        // Settings cannot be reached while the line is running.
        if (!mainWork.GetMainMode())
            settings_button.IsEnabled = true;
    }

    //============ БЫСТРОЕ МЕНЮ =====================

    //выбор номенклатуры
    private async void OrderSelection_Clicked(object sender, RoutedEventArgs args)
    {
        // The selection dialog is given the shared parameters and mainWork's SQL handle.
        global::Views.F_ProductionSelect win = new global::Views.F_ProductionSelect(this, mParemeters, mainWork.mSql);
        await win.ShowDialog(this);
        // A product is applied only when the dialog reports success and has a selection.
        if (win._result && win.SelectedProduction != null)
        {
            mainWork.SetupNewProduct(win.SelectedProduction);
        }
    }

    //быстрое меню - выбор дополнительной функции
    private void AdditionallyFunc_Clicked(object sender, RoutedEventArgs args)
    {
        // Only one options window is allowed; OptionsSelect is cleared again in OnManualModeEvent.
        // The dialog is not awaited.
        if (OptionsSelect != null)
            return;

        OptionsSelect = new K_AdditionallyWindow(this, mParemeters);
        OptionsSelect.onManualModeEvent += new K_AdditionallyWindow.ManualModeEvent(OnManualModeEvent);
        OptionsSelect.ShowDialog((Window)this);
    }

    //внешний вызов Ручной режим 
    private void OnManualModeEvent(ManualChoiseSelected _modeSelected)
    {
        // Unsubscribes and clears the reference so that the next click can open a new options
        // window.
        if (OptionsSelect != null)
        {
            OptionsSelect.onManualModeEvent -= new K_AdditionallyWindow.ManualModeEvent(OnManualModeEvent);
            OptionsSelect = null;
        }

        switch (_modeSelected)
        {
            // Box and pallet closing pass false here, unlike the quick-menu buttons, which pass
            // true.
            case ManualChoiseSelected.CloseBox:
                mainWork.SetCloseBox(false);
                break;
            case ManualChoiseSelected.ClosePallett:
                mainWork.SetClosePallett(false);
                break;
            // All of these manual operations go to the same window, which is chosen by the mode
            // value.
            case ManualChoiseSelected.ManualDeleteBox:
            case ManualChoiseSelected.ManualDecompBox:
            case ManualChoiseSelected.ManualLocalReply:
            case ManualChoiseSelected.ManualBoxReply:
            case ManualChoiseSelected.ManualPallettReply:
            case ManualChoiseSelected.ManualReplace:
            case ManualChoiseSelected.ManualDeleteSingleItem:
            case ManualChoiseSelected.ManualDeletePalett:
            case ManualChoiseSelected.ManualItemInformation:
                mainWork.OpenManualWindow( _modeSelected );
                break;
            // Reprint requests; a false result means that nothing was reprinted, and the user is
            // told. Values not listed are ignored.
            case ManualChoiseSelected.PrintResumeReply:
            case ManualChoiseSelected.PrintLocalReply:
            case ManualChoiseSelected.PrintTwoLocalReply:
            case ManualChoiseSelected.PrintPallettReply:
                if (!mainWork.PrintReply(_modeSelected))
                    Common_Class.MessageBoxShow(this, "Нет этикетки для повтора или принтер не отвечает", "Повтор печати");
                break;
        }
    }

    //вход в окно конфигурации 
    private async void OpenConfig_Clicked(object sender, RoutedEventArgs args)
    {
        // The dialog is awaited so that isNeedToReset can be read after it closes.
        F_ConfigWindow win = new F_ConfigWindow(this, mParemeters);
        await win.ShowDialog(this);

        //попросить обработку сбросить устройства
        if (win.isNeedToReset)
        {
            //перезагрузить параметры
            Console.WriteLine("Требуется перезагрузка");
            // After a reset request, the configuration is reloaded, devices are restarted on the
            // captured UI dispatcher, and the date button's visibility is refreshed from the new
            // settings.
            Common_Class.LoadConfig(ref mParemeters);
            mainWork.ResetDevices(mainDispatcher);
            if (mParemeters.mCommonParameters.isEnableChangeDate)
                order_date_button.IsVisible = true;
            else
                order_date_button.IsVisible = false;
        }
    }

    //закрыть заказ
    private async void CloseOrder_Clicked(object sender, RoutedEventArgs args)
    {
        // An id of 0 means that no order is selected.
        int orderId = mainWork.GetCurrentOrderId();
        if (orderId == 0 || mainWork.GetMainMode())
        {
            // Whenever the line is running, that message wins, even if no order is selected.
            Common_Class.MessageBoxShow(this, mainWork.GetMainMode() ? "Остановите линию" : "Не выбран заказ", "Завершение задания");
            return;
        }
        if (await Common_Class.MessageBoxShowAsync(this, "Завершить текущее задание?", "Завершение задания", MessageBoxButtons.YesNo, MessageBoxType.Question) != MessageBoxResult.Yes)
            return;
        // The confirmation message is shown only when CloseOrder reports success.
        if (mainWork.CloseOrder(orderId))
            await Common_Class.MessageBoxShowAsync(this, "Задание завершено.", "Завершение задания", MessageBoxButtons.Ok, MessageBoxType.Information);
    }

    //Старт-стоп - старт остановка линии
    private async void StartStop_Clicked(object sender, RoutedEventArgs args)
    {
        // The start/stop toggle itself is done by mainWork.
        await mainWork.SetStartStop();
    }

    //==== БЫСТРОЕ МЕНЮ - Тайминги-ПЛК : контроль и управление ПЛК (WlineCasterPLK)

    ////1 - изменение Группы параметров
    private void PLKParamChange_Clicked(object sender, SelectionChangedEventArgs args)
    {
        // When false, selection changes are ignored, so the ComboBox can be changed without
        // sending a group to the controller.
        if (!bGroupParemChangeEnable)
            return;

        Console.WriteLine("ПЛК: изменены параметры");
        int iSel;
        // The index is zero-based and groups are one-based: index 0 sends group 1, and no
        // selection (-1) sends nothing.
        iSel = sender!= null ? ((ComboBox)sender).SelectedIndex : -1;
        if (iSel >= 0)
            mainWork.SetupGroupParameters(iSel + 1);
    }

    //У.1 - Задержки съемки камеры, мс   
    private void PLKCameraDelay_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // The value is parsed from the control's Text, not taken from the event args; values that
        // fail to parse or are below 10 are ignored and leave mTiming unchanged. Example: 5 is
        // dropped, 25 is stored and sent.
        int TriggerDelay;
        if (int.TryParse(plk_camera_delay.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 10)
            {
                mParemeters.mTiming.CamTriggerDelay = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //У.2 - Задержки работы сплиттера
    private void PLKSplitterDelay_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Same pattern as the camera delay, with a lower bound of 100.
        int TriggerDelay;
        if (int.TryParse(plk_splitter_delay.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 100)
            {
                mParemeters.mTiming.SplitterDelay = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //У.3 - Задержка отбраковщика, мс   
    private void PLKDelayReject_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Values below 100 are ignored.
        int TriggerDelay;
        if (int.TryParse(plk_delay_reject.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 100)
            {
                mParemeters.mTiming.PlkRejectDelay = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //У.4 - длительность отбраковки, мс   
    private void PLKRejectDuration_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Values below 100 are ignored.
        int TriggerDelay;
        if (int.TryParse(plk_reject_duration.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 100)
            {
                mParemeters.mTiming.PlkRejectDuration = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //У.5 - печать - задержка печати паллетной этикетки, мс   
    private void PLKPrintDelay_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Stored in PrintLocalFirstDelay; values below 100 are ignored.
        int TriggerDelay;
        if (int.TryParse(plk_print_delay.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 100)
            {
                mParemeters.mTiming.PrintLocalFirstDelay = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //У.6 - печать - задержка печати индивидуальной этикетки, мс   
    private void PLKPrintDelayDop_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Stored in PrintLocalSecondDelay; values below 100 are ignored.
        int TriggerDelay;
        if (int.TryParse(plk_print_delay_dop.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 100)
            {
                mParemeters.mTiming.PrintLocalSecondDelay = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //О.1 - скорость ленты, м/с   
    private void PLKVelocity_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        int TriggerDelay;
        if (int.TryParse(plk_velocity.Text, out TriggerDelay))
        {
            // Accepted only within 10–60 inclusive; for example, 65 is dropped.
            if ((TriggerDelay >= 10) && (TriggerDelay <= 60))
            {
                mParemeters.mTiming.Velocity = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //О.2 - антидребезг, мс   
    private void PLKAntiBounce_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        int TriggerDelay;
        if (int.TryParse(plk_antibounce.Text, out TriggerDelay))
        {
            // Accepted only within 5–70 inclusive.
            if ((TriggerDelay >= 5) && (TriggerDelay <= 70))
            {
                mParemeters.mTiming.AntiBounce = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //К.1 - минимальный вес упаковки, г.   
    private void PLKMinWeight_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // With the database enabled, weight limits are not taken from this field; the handler
        // returns before parsing.
        if (mParemeters.mCommonParameters.isDataBaseEn)
            return;
        int TriggerDelay;
        if (int.TryParse(plk_min_weight.Text, out TriggerDelay))
        {
            // Any value that is not negative is accepted, including 0.
            if (TriggerDelay >= 0)
            {
                mParemeters.mTiming.MinGate = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //К.2 - максимальный вес упаковки, г.   
    private void PLKMaxWeight_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Same rule as the minimum weight: ignored when the database is enabled, and any value
        // that is not negative is accepted.
        if (mParemeters.mCommonParameters.isDataBaseEn)
            return;
        int TriggerDelay;
        if (int.TryParse(plk_max_weight.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 0)
            {
                mParemeters.mTiming.MaxGate = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //А.1 - контрольный вес, г.   
    private void PLKFixWeight_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Ignored when the database is enabled.
        if (mParemeters.mCommonParameters.isDataBaseEn)
            return;
        int TriggerDelay;
        if (int.TryParse(plk_fix_weight.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 0)
            {
                mParemeters.mTiming.FixWeight = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //А.2 - вес тары, г.   
    private void PLKTareWeight_Changed(object sender, NumericUpDownValueChangedEventArgs e)
    {
        // Ignored when the database is enabled.
        if (mParemeters.mCommonParameters.isDataBaseEn)
            return;
        int TriggerDelay;
        if (int.TryParse(plk_tare_weight.Text, out TriggerDelay))
        {
            if (TriggerDelay >= 0)
            {
                mParemeters.mTiming.TareWeight = TriggerDelay;
                mainWork.UpdateTiming();
            }
        }
    }

    //кнопка управления кнопка дискретным вводом
    private void ControlSignal_Clicked(object sender, RoutedEventArgs args)
    {
        // Swaps the timings page for the signal-control subpanel; ControlSignal_Exit swaps back.
        plk_menu.IsVisible = false;
        plk_menu_signalcontrol.IsVisible = true;
    }
    private void ControlSignal_Exit(object sender, RoutedEventArgs args)
    {
        plk_menu.IsVisible = true;
        plk_menu_signalcontrol.IsVisible = false;
    }


    //- установка параметров записать параметры из элементов страницы в вайлы  
    private void PLKSetParam_Clicked(object sender, RoutedEventArgs args)
    {
        // Field handlers have already updated mParemeters.mTiming; this call asks mainWork to
        // store the user settings.
        mainWork.SetStoreUserSettings();
        Console.WriteLine("ПЛК: записать параметры");
    }

    //кнопка механической юстировки ПЛК
    private void CustomAlignment_Clicked(object sender, RoutedEventArgs args)
    {
        // The mechanical alignment uses zeros, whereas EnterUserCalibrate passes caller-supplied
        // values to the same call.
        mainWork.SetModeCalibrate(0, 0);
    }

    //настройки - кнопка обновить параметры устройств
    private void SettingsDeviceUpdate_Clicked(object sender, RoutedEventArgs args)
    {
        //перезагрузить параметры
        Common_Class.LoadConfig(ref mParemeters);
        // Unlike OpenConfig_Clicked, this path does not refresh the date button's visibility after
        // reloading.
        mainWork.ResetDevices(Dispatcher.UIThread);

        Console.WriteLine("Настройки: обновить параметры устройств");

    }

    //настройки открыть  редактор этикеток
    private void SettingsLabelRedoOpen_Clicked(object sender, RoutedEventArgs args)
    {
        try
        {

            // Path of the external label editor, taken from configuration.
            string sPath = mParemeters.mCommonParameters.LR4_Programm;
            string sbdFConn = "";

            // The connection arguments stay empty when there is no SQL handle or it returns no
            // info.
            if (mainWork.mSql != null)
            {
                DB_Info_Class? dbinfo = mainWork.mSql.GetInfo();
                if (dbinfo != null)
                {
                    // ToUpper makes the SQLite test case-insensitive, while the original DBType
                    // text is kept. Example: "sqlite" with file data.db gives " TYPE=sqlite
                    // DBFILE=data.db" (leading space); other types give the SRV/DB/LOGIN/PWD/TYPE
                    // form.
                    sbdFConn = (dbinfo.DBType.ToUpper() == "SQLITE") ? string.Format(" TYPE={1} DBFILE={0}", dbinfo.LocalDBase, dbinfo.DBType) :
                                        string.Format("SRV={0} DB={1} LOGIN={2} PWD={3} TYPE={4}", dbinfo.Server, dbinfo.DBase, dbinfo.Login, dbinfo.PWD, dbinfo.DBType);
                }
            }


            // An empty path or a missing file stops here with a message, before any process is
            // started.
            if (sPath == "")
            {
                Common_Class.MessageBoxShow(this, "Не выбран файл");
                return;
            }

            if (!File.Exists(sPath))
            {
                Common_Class.MessageBoxShow(this, "Файл программы не найден");
                return;
            }


            OpenExternalProgram(mParemeters,sPath, sbdFConn);
        }
        catch (Exception ex)
        {
            // Exceptions are logged only; no message is shown from this handler.
            Logging.LogCatch(mParemeters, ex, "SettingsLabelRedoOpen_Clicked");
        }
    }

    /*настройки открыть внешнюю программу для Linux */
    public void OpenExternalProgram(MainParameters mParam, string pathToExecutable, string sargs)
    {
        // The whole argument string is added as a single ArgumentList entry, so the program
        // receives it as one argument even though it contains spaces. The Process object is
        // neither kept nor waited for.
        try
        {
            var process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = pathToExecutable,
                    ArgumentList = { sargs },
                    WorkingDirectory = Path.GetDirectoryName(pathToExecutable)    //проблема запуска если иметь значение по умолчанию не смогут загрузиться .NET библиотеки
                }
            };
            process.Start();
        }
        catch (Exception Ex)
        {
            // A start failure is both logged and shown to the user.
            Logging.LogCatch(mParam, Ex, "OpenExternalProgram");
            Common_Class.MessageBoxShow(this, "Ошибка при запуске программы: " + Ex.Message);
        }
    }

    // вызов календаря
    private void ChangeDate_MainWindow(object sender, RoutedEventArgs args)
    {
        order_calendar_popup.IsOpen = true;
    }

    //вызавть окно ручного ввода даты - событие на календаре
    private void DateSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // A nullable date's ToString gives an empty string when nothing is selected; otherwise the
        // text follows the current culture's format.
        order_calendar_popup.IsOpen = false;
        order_date.Text = order_calendar.SelectedDate.ToString();
    }

    private void Verification_Clicked(object sender, RoutedEventArgs args)
    {
        // Only one verification window exists at a time; a second click brings the existing one to
        // the front.
        if (VerWindow == null)
        {
            WLineCommon.ScalePlkInfo scalePlkInfo = mainWork.GetScaleInfoCopy();
            // An empty module serial number is treated as no connection to the scale module.
            if (scalePlkInfo.Dlc_SN == "")
            {
                Common_Class.MessageBoxShow(this, "Нет соединения с модулем весов ПЛК");
                return;

            }

            // Non-modal window; isCheckCalibrate stays true until onCloseVerification clears it.
            VerWindow = new K_VerificationWindow(this, mParemeters, scalePlkInfo);
            VerWindow.onCloseWin += new K_VerificationWindow.onCloseEvent(onCloseVerification);
            VerWindow.Show( );
            mParemeters.mScaleParam.isCheckCalibrate = true;
        }
        else
        {
            VerWindow.Activate( );
        }
    }

    /// <summary>
    /// Raised by the verification window when it closes; it closes the window, drops the reference
    /// and clears the calibration-check flag.
    /// </summary>
    private void onCloseVerification()
    {
        if (VerWindow!=null)
        {
            VerWindow.CloseWin();
            VerWindow = null;
            mParemeters.mScaleParam.isCheckCalibrate = false;
        }
    }
    /// <summary>
    /// Exposes mainWork's controller command handler to other windows.
    /// </summary>
    public WLineCommands GetPlkHandler()
    {
        return mainWork.GetPlkHandler();
    }

    /// <summary>
    /// Lets other windows start calibration with their own values through mainWork.
    /// </summary>
    public void EnterUserCalibrate(int LatCal, int LatUser)
    {
        mainWork.SetModeCalibrate(LatCal, LatUser);
    }

    /// <summary>
    /// Gives other windows direct access to the shared MainWork_Class instance.
    /// </summary>
    public MainWork_Class GetMainWork()
    {
        return this.mainWork;
    }

}

}
