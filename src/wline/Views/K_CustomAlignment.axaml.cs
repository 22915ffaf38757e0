/*
 * Window that walks an operator through adjusting a two-channel scale and shows its live readings.
 * On load it sizes itself to half the primary screen, centres itself, sets the latitude option and
 * puts the controller into the Enter calibration stage. SetWeight is called from outside with each
 * new reading and marshals display updates onto the UI thread. The adjustment button sends the
 * zero, corner 1, corner 2 and load stages in order, each only after the operator confirms a
 * prompt. Store sends StoreCalibrate and closes, while Cancel clears controller errors and closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Threading;
using TalriRix;
using Common;
using static wline.Views.K_MessageBox;

namespace wline.Views;

public partial class K_CustomAlignment : Window
{
    private MainWindow mParent;
    private MainParameters mParam;
    private WLineCommands mScalePlk;
    /// <summary>
    /// Latitudes passed in by the caller: loading enables correction only when both are above zero,
    /// and the adjustment button also requires each to be below 90.
    /// </summary>
    private int LatitudeCal;
    private int LatitudeUser;
    /// <summary>
    /// Set by a SetWeight call with a null argument and cleared once the parameter labels are
    /// refreshed, so those labels stay unchanged until such a call arrives.
    /// </summary>
    private bool isReset;

    public K_CustomAlignment(MainWindow _parent, MainParameters _param, WLineCommands _ScalePlk, int _latCal, int _latUser)
    {
        InitializeComponent();

        mParent = _parent;
        mParam = _param;
        mScalePlk = _ScalePlk;
        LatitudeCal = _latCal;
        LatitudeUser = _latUser;
        // Window sizing and the first Enter stage are deferred to the Loaded handler rather than
        // done here.
        Loaded += Local_Loaded;
    }

    void Local_Loaded(object sender, RoutedEventArgs e)
    {
        // отписываемся, так как дальше обработчик не нужен
        this.Loaded -= Local_Loaded;
        // Размер экрана

        var prim = Screens.Primary;
        if (prim != null)
        {
            // Example: a 1920x1080 primary screen gives a 960x540 window placed at (480, 270).
            var wa = prim.Bounds;
            var w = wa.Width / 2;
            var h = wa.Height / 2;
            this.Width = w;
            this.Height = h;
            this.Position = new PixelPoint((int)(wa.Width - w) / 2, (int)(wa.Height - h) / 2);
        }
        if (LatitudeCal > 0 && LatitudeUser > 0)
        {
            // The checkbox is both ticked and enabled only when both latitudes are positive, so
            // correction cannot be switched on otherwise.
            cust_use_latitude.IsChecked = cust_use_latitude.IsEnabled = true;
            cust_use_latitude_st.Text = String.Format("Поправка на широту {0}", LatitudeUser);
        }
        else
        {
            cust_use_latitude.IsChecked = cust_use_latitude.IsEnabled = false;
        }
        // Enter carries a value of 0; only the CalibrateWeight stage sends a real value.
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.Enter, 0);
    }

    void SetZero_Clicked(object sender, RoutedEventArgs args)
    {
        mScalePlk.SendSetZero();
    }

    /// <summary>
    /// Отображение веса
    /// </summary>
    /// <param name="sd"></param>
    /// <param name="scaleInfo"></param>
    public void SetWeight(WLineCommon.ScaleData sd, WLineCommon.ScalePlkInfo scaleInfo)
    {
        // A null argument only arms the label refresh; the next call with data rewrites the
        // calibration parameter labels.
        if (sd == null || scaleInfo == null)
        {
            isReset = true;
            return;
        }

        Action act_1 = () =>
        {
            // The main value is the sum of the two channel readings, e.g. 1.2 and 0.8 show as
            // "2.0000 кг".
            cust_align_main_value.Text = String.Format("{0:0.0000} кг", sd.DlC1_User + sd.DlC2_User);
            cust_align_value0.Text = String.Format("{0:0.0000} кг", sd.DlC1_User);
            cust_align_value1.Text = String.Format("{0:0.0000} кг", sd.DlC2_User);

            if (isReset)
            {
                isReset = false;
                // The calibration code is zero-padded to six digits, e.g. 42 shows as "000042".
                cust_align_custalign.Text = String.Format("{0:000000}", scaleInfo.CalCode);
                cust_align_0.Text = String.Format("НПВ={0}кг, {1} диапазона", mParam.mScaleParam.Pmax, mParam.mScaleParam.Diap);
                cust_align_1.Text = String.Format("BaseU0_1 = {0}", scaleInfo.BaseU0_1);
                cust_align_2.Text = String.Format("BaseU0_2 = {0}", scaleInfo.BaseU0_2);
                cust_align_3.Text = String.Format("BaseUmax_1 = {0}", scaleInfo.BaseUmax_1);
                cust_align_4.Text = String.Format("BaseUmax_2 = {0}", scaleInfo.BaseUmax_2);
                cust_align_5.Text = String.Format("UserU0_1 = {0}", scaleInfo.UserU0_1);
                cust_align_6.Text = String.Format("UserU0_2 = {0}", scaleInfo.UserU0_2);
                cust_align_7.Text = String.Format("UserUmax_1 = {0}", scaleInfo.UserUmax_1);
                cust_align_8.Text = String.Format("UserUmax_2 = {0}", scaleInfo.UserUmax_2);
            }
        };

        try
        {
            // Invoke blocks the caller until the update has run on the UI thread; any exception is
            // logged and not rethrown.
            Avalonia.Threading.Dispatcher.UIThread.Invoke(act_1);
        }
        catch (Exception ex)
        {
            Common.Logging.LogCatch(mParam, ex, "SetWeight");
        }
    }

    async void SetZeroAlignmemt_Clicked(object sender, RoutedEventArgs args)
    {
        double iCalWeight = 0;

        if ((cust_align_weight.Text == null) || (cust_align_weight.Text == ""))
        {
            await Common.Common_Class.MessageBoxShowAsync(mParent, "Ошибка ввода веса юстировки.", "Юстировка");
            return;
        }
        string temp = cust_align_weight.Text;
        // Parsing is tried with both decimal separators, so input such as "12,5" or "12.5" can be
        // read whatever the current culture.
        if (!double.TryParse(temp.Replace(',', '.'), out iCalWeight) &&
            !double.TryParse(temp.Replace('.', ','), out iCalWeight) &&
            !(iCalWeight > 0))
        {
            await Common.Common_Class.MessageBoxShowAsync(mParent, "Ошибка ввода веса юстировки.", "Юстировка");
            return;
        }
        // The reference weight must be at least a third of Pmax, e.g. Pmax 60 needs 20 kg or more.
        if (iCalWeight < mParam.mScaleParam.Pmax/3)
        {
            await Common.Common_Class.MessageBoxShowAsync(mParent, "Вес юстировки должен быть больше 1/3 от максимального.", "Юстировка");
            return;
        }
        //переводим в граммы
        iCalWeight *= 1000;

        if (cust_use_latitude.IsChecked == true && LatitudeCal > 0 && LatitudeUser > 0 && LatitudeCal < 90 && LatitudeUser < 90)
        {
            // The correction is applied to the gram value, so the weight sent in the final stage
            // already includes it.
            iCalWeight = Latitude.GetLatWeight(iCalWeight, LatitudeCal, LatitudeUser);
        }
        // Enter is sent again before the sequence so each run starts from the same stage.
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.Enter, 0);

        // Any result other than 0 (Ok) ends the handler, so no later stage command is sent.
        if ((int)(await Common.Common_Class.MessageBoxShowAsync(mParent, "Снимите груз с платформы и нажмите \"Ok\" для юстировки без нагрузки", "Юстировка",
            K_MessageBox.MessageBoxButtons.OkCancel, K_MessageBox.MessageBoxType.Question)) != 0)
            return;
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.Calibrate_0, 0);
        if ((int)(await Common.Common_Class.MessageBoxShowAsync(mParent, "Установите груз на дальнюю часть платформы и нажмите \"Ok\" для юстировки угла 1", "Юстировка",
           K_MessageBox.MessageBoxButtons.OkCancel, K_MessageBox.MessageBoxType.Question)) != 0)
            return;
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.Calibrate_Angle_1, 0);
        if ((int)(await Common.Common_Class.MessageBoxShowAsync(mParent, "Установите груз на ближнюю часть платформы и нажмите \"Ok\" для юстировки угла 2", "Юстировка",
          K_MessageBox.MessageBoxButtons.OkCancel, K_MessageBox.MessageBoxType.Question)) != 0)
            return;
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.Calibrate_Angle_2, 0);
        if ((int)(await Common.Common_Class.MessageBoxShowAsync(mParent, "Установите груз на центр платформы и нажмите \"Ok\" для юстировки на нагрузке", "Юстировка",
          K_MessageBox.MessageBoxButtons.OkCancel, K_MessageBox.MessageBoxType.Question)) != 0)
            return;
        // The CalibrateWeight stage is the only one that carries the weight in grams; the stages
        // before it send 0.
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.CalibrateWeight, iCalWeight);
        await Common.Common_Class.MessageBoxShowAsync(mParent, "Юстировка завершена, сохраните юстировку после проверки.", 
            "Юстировка", K_MessageBox.MessageBoxButtons.OkCancel, K_MessageBox.MessageBoxType.Information);
    }

    void Restart_Clicked(object sender, RoutedEventArgs args)
    {
        mScalePlk.SendPlkReload();
        // After the reload command the thread waits one second before sending Enter again.
        Thread.Sleep(1000);
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.Enter, 0);
    }
    void Corner1_Clicked(object sender, RoutedEventArgs args)
    {
    }

    void Cancel_Clicked(object sender, RoutedEventArgs args)
    {
        // Controller errors are cleared before the window closes, without storing the adjustment.
        mScalePlk.SendErrorClear();
        this.Close();
    }
    async void Store_Clicked(object sender, RoutedEventArgs args)
    {
        // Cancelling this prompt returns without sending any store command.
        if ((int)(await Common.Common_Class.MessageBoxShowAsync(mParent, "Внимание! При сохранении юстировки изменится контрольный код. Сохранить?\r\n Cнимите груз с платформы и нажмите \"Ок\". ", 
            "Юстировка", K_MessageBox.MessageBoxButtons.OkCancel, K_MessageBox.MessageBoxType.Question)) != 0)
            return;
        // The store command is sent before the window closes.
        mScalePlk.SendCalibrateStage(WLineCommon.CalibrateStage.StoreCalibrate, 0);
        this.Close(); //закрыть форму и вернуться в меню
    }
}
