/*
 * A verification and calibration window for a scale that is driven through a controller handler
 * obtained from the parent main window. Data logging is forced on while the window is open, and
 * the earlier setting is restored when it really closes. Ordinary close requests are cancelled
 * until a flag is set by CloseWin or by the close button when no onCloseWin subscriber exists.
 * Buttons open parameter and base-setup dialogs, write new controller parameters, start user
 * calibration and copy the latest measured weight into text boxes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using Common;
using System;
using TalriRix;
using eltador.Views;


namespace wline.Views;      // для компиляторов из под десктопа тоже надо указывать namespace wline.Views;
public partial class K_VerificationWindow : Window
{
    /// <summary>
    /// Checked in OnClosing: while false, every close request, such as the title-bar button, is
    /// cancelled.
    /// </summary>
    bool GlobalCloseEnable = false;

    MainWindow? mParent;

    public MainParameters mParam;

    /// <summary>
    /// Controller parameters handed to child dialogs; refreshed from the main work object just
    /// before the parameter dialog opens.
    /// </summary>
    WLineCommon.ScalePlkInfo mScaleInfo;

    /// <summary>
    /// These two values are passed unchanged to EnterUserCalibrate.
    /// </summary>
    int LatitudeCalibrate = 0;
    int LatitudeUser = 0;

    bool isFirstCheck;

    /// <summary>
    /// Logging flag found at construction, kept so OnClosing can restore it.
    /// </summary>
    bool lastLogData = false;

    Check_Results Result_Stage4;
    Check_Results Result_Stage5;
    Check_Results Result_Stage6;
    Check_Results Result_Stage7;

    static Action<object>? ach;

    public event onCloseEvent? onCloseWin;

    public K_VerificationWindow(MainWindow _parent,
                                MainParameters _param,
                                WLineCommon.ScalePlkInfo _info)
    {
        InitializeComponent();

        mParent = _parent;
        mParam = _param;
        mScaleInfo = _info;
        MainTabControl.SelectedIndex = 0;
        this.Topmost = false;

        this.Loaded += onLoaded;
 
        verification_calibrate_stage1.IsVisible = false;

        // Save first, then force logging on, so the old value is not lost.
        lastLogData = mParam.mCommonParameters.isLogData;
        mParam.mCommonParameters.isLogData = true;
    }

    private void onLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing makes stage initialization run only on the first Loaded event.
        this.Loaded -= onLoaded;

        InitStage(0);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (GlobalCloseEnable == false)
        {
            e.Cancel = true;
            return;
        }

        // Reached only when the close goes ahead, so cancelled attempts leave logging forced on.
        mParam.mCommonParameters.isLogData = lastLogData;
    }

    public void CloseWin()
    {
        GlobalCloseEnable = true;
        this.Close();
    }

    // Очистить файл отчета
    private void CleanFileClicked(object? sender, RoutedEventArgs args)
    {
        if (CheckResults.ClearReport(mParam) == true)
        {
            Common_Class.MessageBoxShow(this, "Файл отчета очищен", "Поверка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
        }
    }

    private void DefineType_Clicked(object? sender, RoutedEventArgs args)
    {

    }

    private async void BaseCalibrateEn_Changed(object? sender, RoutedEventArgs e)
    {
        // Only checking the box asks for a password; a wrong password unchecks it again and leaves
        // the latitude fields untouched.
        if (verification_init_settings.IsChecked == true)
        {
            L_PasswordWindow pwd_win = new L_PasswordWindow("PASSWORD_PLACEHOLDER");
            await pwd_win.ShowDialog(this);
            if (pwd_win.IsPwdTrue == false)
            {
                Common_Class.MessageBoxShow(this, "Ошибка пароля", "Ошибка");
                verification_init_settings.IsChecked = false;
                return;
            }

            // Enabling base settings switches latitude correction off, disables both latitude
            // fields and resets them to "0".
            verification_using_latitude.IsChecked = false;
            verification_latitude_calibrate.IsEnabled = false;
            verification_latitude_calibrate.Text = "0";          // Широта калибровки
            verification_latitude_using.IsEnabled = false;
            verification_latitude_using.Text = "0";          // Широта использования
        }
    }

    private void UsingLatitudeEn_Changed(object? sender, RoutedEventArgs e)
    {
        if (verification_using_latitude.IsChecked == true)
        {
            verification_latitude_calibrate.IsEnabled = true;       // Включить возможность задавать широту калибровки
            // "0" counts as unset, so the default below fills in only then and any other typed
            // value is kept; unchecking only disables the fields.
            if (verification_latitude_calibrate.Text == "0")
            {
                verification_latitude_calibrate.Text = "43";          // Широта калибровки
            }
            verification_latitude_using.IsEnabled = true;       // Включить возможность задавать широту использования
            if (verification_latitude_using.Text == "0")
            {
                verification_latitude_using.Text = "54";          // Широта использования
            }
        }
        else
        {
            verification_latitude_calibrate.IsEnabled = false;
            verification_latitude_using.IsEnabled = false;

        }
    }

    /// <summary>
    /// If mParent is null the previous mScaleInfo is kept. Parameters are written only when the
    /// dialog returns true and both the handler and the new info are non-null.
    /// </summary>
    private async void PLKOpen_Clicked(object? sender, RoutedEventArgs args)
    {
        // The controller's parameters as last read back from it
        mScaleInfo = mParent?.GetMainWork().GetScaleInfoCopy() ?? mScaleInfo;
        K_PLKParamWindow win = new K_PLKParamWindow(mParent, mParam, mScaleInfo);
        await win.ShowDialog(this);

        if (win.result == true)
        {
            WLineCommands? plk = mParent.GetPlkHandler();
            WLineCommon.ScalePlkInfo? ni = win.newScaleInfo;

            if ((plk != null) && (ni != null))
            {
                // The EEPROM write is sent before the mode command, and the user is then told to
                // restart the equipment.
                plk.SendWriteEEpromCm4(ni);
                plk.SendMode(56);

                Common_Class.MessageBoxShow(this, "Параметры отправлены на запись. Перезагрузите оборудование.", "Сохранение параметров", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            }
            else
            {
                Common_Class.MessageBoxShow(this, "Ошибка сохранения параметров.", "Сохранение параметров");
            }
        }
    }

    // *************** Первоначальная настройка поверяемого устройства
    private async void BaseCalibrateOpen_Clicked(object? sender, RoutedEventArgs args)
    {
        K_BaseCalibrate win = new K_BaseCalibrate(mParent, mParam, mScaleInfo);
        await win.ShowDialog(this);
    }

    private void CloseWindow_Clicked(object? sender, RoutedEventArgs args)
    {
        // A subscriber takes over closing completely, and the window stays open unless it calls
        // CloseWin.
        if (onCloseWin != null)
        {
            onCloseWin();
            return;
        }

        GlobalCloseEnable = true;
        this.Close();
    }

    //************************* Калибровка

    private void UserCalibrate_Clicked(object? sender, RoutedEventArgs args)
    {
        // Without a controller handler the click does nothing.
        WLineCommands? plk = mParent.GetPlkHandler();

        if (plk != null)
        {
            mParent.EnterUserCalibrate(LatitudeCalibrate, LatitudeUser);
        }
    }

    /// <summary>
    /// Shows the last weight with four decimals, e.g. 12.5 becomes "12.5000". It shows "---" and
    /// returns false when there is no handler or GetLastScaleData returns null.
    /// </summary>
    bool GetCurrWeight(TextBox tb)
    {
        WLineCommands? plk = mParent.GetPlkHandler();

        if (plk != null)
        {
            WLineCommon.ScaleData? dt = plk.GetLastScaleData();

            if (dt != null)
            {
                tb.Text = dt.WeightCurrent.ToString("0.0000");
                return true;
            }
        }
        tb.Text = "---";
        return false;
    }
    /// <summary>
    /// Each angle button copies the current weight into its own text box and ignores the returned
    /// flag.
    /// </summary>
    private void SetAngleC_Clicked(object? sender, RoutedEventArgs args)
    {
        GetCurrWeight(verification_step3_weight_center);
    }

    private void SetAngle1_Clicked(object? sender, RoutedEventArgs args)
    {
        GetCurrWeight(verification_step3_weight_s1);
    }

    private void SetAngle2_Clicked(object? sender, RoutedEventArgs args)
    {
        GetCurrWeight(verification_step3_weight_s2);
    }

    private void SetAngle3_Clicked(object? sender, RoutedEventArgs args)
    {
        GetCurrWeight(verification_step3_weight_s3);
    }

    private void SetAngle4_Clicked(object? sender, RoutedEventArgs args)
    {
        GetCurrWeight(verification_step3_weight_s4);
    }
}
