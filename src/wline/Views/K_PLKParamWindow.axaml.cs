/*
 * Edits the line-mechanics values of a ScalePlkInfo and hands back an edited copy. The constructor
 * shows eleven fields as text. Store parses them in a fixed order into a copy and stops at the
 * first bad one with a message, so the user fixes one field at a time. Only when all pass does it
 * set newScaleInfo and result and close. Cancel, or closing any other way, leaves result false and
 * newScaleInfo null. The passed object is never changed, so the caller decides whether to apply
 * newScaleInfo.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using TalriRix;

namespace wline.Views;

/// <summary>
/// Параметры механики линии из EEPROM контроллера (CM4).
/// </summary>
public partial class K_PLKParamWindow : Window
{
    private MainWindow? mParent;
    private MainParameters mParam;
    private WLineCommon.ScalePlkInfo mScaleInfo;

    public bool result = false;
    public WLineCommon.ScalePlkInfo? newScaleInfo = null;

    public K_PLKParamWindow(MainWindow? _parent, MainParameters _param, WLineCommon.ScalePlkInfo _info)
    {
        InitializeComponent();
        mParent = _parent;
        mParam = _param;
        mScaleInfo = _info;
        // Fields not shown here, such as the calibration values and reserves, travel unchanged
        // through Copy into newScaleInfo.
        plk_param_PlateLenthScale.Text = mScaleInfo.PlateLenthScale.ToString();
        plk_param_PlateLengthOut.Text = mScaleInfo.PlateLengthOut.ToString();
        plk_param_PhotoDistanceIn.Text = mScaleInfo.PhotoDistanceIn.ToString();
        plk_param_KCFC.Text = mScaleInfo.KCFC.ToString();
        plk_param_JCFC.Text = mScaleInfo.JCFC.ToString();
        plk_param_StopLengthAfterStop.Text = mScaleInfo.StopLengthAfterStop.ToString();
        plk_param_RejectorDistance.Text = mScaleInfo.RejectorDistance.ToString();
        plk_param_UserClientType.Text = mScaleInfo.UserClientType.ToString();
        plk_param_RejectorType.Text = mScaleInfo.RejectorType.ToString();
        plk_param_SplitterType.Text = mScaleInfo.SplitterType.ToString();
        plk_param_AutoStopMode.Text = mScaleInfo.AutoStopMode.ToString();
    }

    private void StoreClicked(object? sender, RoutedEventArgs args)
    {
        // Parsing writes straight into the copy's fields through out, and a failed TryParse sets
        // that field to 0. Working on a copy means a check that fails midway leaves mScaleInfo as
        // it was.
        WLineCommon.ScalePlkInfo info = mScaleInfo.Copy();
        // Each value must be an integer from 0 to 65535, the range of an unsigned 16-bit number.
        // int.TryParse uses the current culture and accepts surrounding spaces and a sign, so "
        // 120 " passes, while "70000", "-1" and "12a" show the message and keep the window open.
        if (!int.TryParse(plk_param_PlateLenthScale.Text, out info.PlateLenthScale) || info.PlateLenthScale < 0 || info.PlateLenthScale > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Длина весовой платформы, см", "Параметры контроллера");
            return;
        }
        // The same check repeats for each field, and the order of the blocks decides which message
        // appears when several values are bad.
        if (!int.TryParse(plk_param_PlateLengthOut.Text, out info.PlateLengthOut) || info.PlateLengthOut < 0 || info.PlateLengthOut > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Длина выходного конвейера, см", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_PhotoDistanceIn.Text, out info.PhotoDistanceIn) || info.PhotoDistanceIn < 0 || info.PhotoDistanceIn > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Расстояние до входного датчика, см", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_KCFC.Text, out info.KCFC) || info.KCFC < 0 || info.KCFC > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Коэффициент скорости", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_JCFC.Text, out info.JCFC) || info.JCFC < 0 || info.JCFC > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Коэффициент JCFC", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_StopLengthAfterStop.Text, out info.StopLengthAfterStop) || info.StopLengthAfterStop < 0 || info.StopLengthAfterStop > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Путь после останова, см", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_RejectorDistance.Text, out info.RejectorDistance) || info.RejectorDistance < 0 || info.RejectorDistance > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Расстояние до отбраковщика, см", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_UserClientType.Text, out info.UserClientType) || info.UserClientType < 0 || info.UserClientType > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Тип клиента", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_RejectorType.Text, out info.RejectorType) || info.RejectorType < 0 || info.RejectorType > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Тип отбраковщика", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_SplitterType.Text, out info.SplitterType) || info.SplitterType < 0 || info.SplitterType > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Тип сплиттера", "Параметры контроллера");
            return;
        }
        if (!int.TryParse(plk_param_AutoStopMode.Text, out info.AutoStopMode) || info.AutoStopMode < 0 || info.AutoStopMode > 65535)
        {
            Common_Class.MessageBoxShow(this, "Неверное значение: Режим автоостанова", "Параметры контроллера");
            return;
        }
        // Reached only when all eleven values have passed.
        newScaleInfo = info;
        result = true;
        Close();
    }

    private void CancelClicked(object? sender, RoutedEventArgs args)
    {
        result = false;
        Close();
    }
}
