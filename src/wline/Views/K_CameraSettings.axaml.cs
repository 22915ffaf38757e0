using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Devices;
using System;

namespace wline.Views;

public partial class K_CameraSettings : Window
{
    private CameraParameters_Class camParameters;
    private MainWork_Class mainWork;


    public K_CameraSettings(MainWork_Class _mainWork)
    {
        mainWork = _mainWork;

        InitializeComponent();
        var currscreen = Screens.Primary;
        if (currscreen != null)
        {
            var rect = currscreen.Bounds;
            double ww = rect.Width / 2, wh = rect.Height / 2;
            Width = ww;
            Height = wh;
            Position = new PixelPoint((int)(rect.Width - ww) / 2, (int)(rect.Height - wh) / 2);
        }

        Loaded += Local_Loaded;
    }

    private void Local_Loaded(object? sender, RoutedEventArgs e)
    {
        Loaded -= Local_Loaded;

        camParameters = mainWork.GetCameraCurrentSettings();
        if (camParameters != null)
        {
            UpdateParameters(camParameters);
        }
        else
        {
            Common.Common_Class.MessageBoxShow(this, "Ошибка чтения параметров камеры", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
        }
    }

    private void ResetSettings_Clicked(object sender, RoutedEventArgs args)
    {
        var defaultParameters = new CameraParameters_Class();
        UpdateParameters(defaultParameters);
    }

    private void UpdateParameters(CameraParameters_Class newcamParameters)
    {
        camera_frequency.Text = newcamParameters != null ? newcamParameters.MaxFrequency.ToString() : "";
        camera_exposure_time.Text = newcamParameters!=null ? newcamParameters.ExposureTime.ToString() : "";
        camera_gain.Text = newcamParameters != null ? String.Format("{0:0.0}", newcamParameters.Gain) : "";
        camera_reserv1.Text = "";
        camera_timeout.Text = newcamParameters != null ? newcamParameters.CamTimeout.ToString() : "";
        camera_focus_step.Text = newcamParameters != null ? newcamParameters.FocusStep.ToString() : "";
        camera_code_dmatrix.IsChecked = newcamParameters != null ? newcamParameters.isDMatrix : false;
        camera_code_qr.IsChecked = newcamParameters != null ? newcamParameters.isQRCode : false;
        camera_code_128.IsChecked = newcamParameters != null ? newcamParameters.isEAN128 : false;
        camera_code_ean13.IsChecked = newcamParameters != null ? newcamParameters.isEAN13 : false;
    }

    private void SelectCodes_Changed(object sender, RoutedEventArgs args)
    {
    }

    private async void StoreClicked(object sender, RoutedEventArgs args)
    {
        Common.ConsoleOut.WriteLine("Сохранить настройки камеры");

        var newcamParameters = new CameraParameters_Class();
        if (!Int32.TryParse(camera_frequency.Text, out newcamParameters.MaxFrequency) || newcamParameters.MaxFrequency < 4 || newcamParameters.MaxFrequency > 20)
        {
            await Common.Common_Class.MessageBoxShowAsync(this, "Частота срабатывания должна быть от 4 до 20", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            return;
        }

        if (!Int32.TryParse(camera_exposure_time.Text, out newcamParameters.ExposureTime) || newcamParameters.ExposureTime < 500 || newcamParameters.ExposureTime > 3000)
        {
            await Common.Common_Class.MessageBoxShowAsync(this, "Время экспозиции должно быть от 500 до 3000", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            return;
        }

        float newgain = -1;
        if (camera_gain.Text != null)
        {
            if (!Single.TryParse(camera_gain.Text.Replace('.', ','), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out newgain))
                if (!Single.TryParse(camera_gain.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out newgain))
                    newgain = -1;
        }
        if (newgain >= 0 && newgain <= 23)
        {
            newcamParameters.Gain = newgain;
        }
        else
        {
            await Common.Common_Class.MessageBoxShowAsync(this, "Усиление должно быть от 0.0 до 23.0", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            return;
        }

        if (!Int32.TryParse(camera_timeout.Text, out newcamParameters.CamTimeout) || newcamParameters.CamTimeout < 50 || newcamParameters.CamTimeout > 500)
        {
            await Common.Common_Class.MessageBoxShowAsync(this, "Максимальное время распознавания должно быть от 50 до 500", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            return;
        }

        if (!Int32.TryParse(camera_focus_step.Text, out newcamParameters.FocusStep) || newcamParameters.FocusStep < 2 || newcamParameters.FocusStep > 50)
        {
            await Common.Common_Class.MessageBoxShowAsync(this, "Шаг фокуса должен быть от 2 до 50", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            return;
        }

        newcamParameters.isDMatrix = camera_code_dmatrix.IsChecked == true;
        newcamParameters.isQRCode = camera_code_qr.IsChecked == true;
        newcamParameters.isEAN128 = camera_code_128.IsChecked == true;
        newcamParameters.isEAN13 = camera_code_ean13.IsChecked == true;

        mainWork.SetCameraInitSettings(newcamParameters);

        camParameters = mainWork.GetCameraCurrentSettings();
        if (camParameters != null)
        {
            UpdateParameters(camParameters);
        }
        else
        {
            Common.Common_Class.MessageBoxShow(this, "Ошибка чтения параметров камеры", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
            return;
        }
        Common.Common_Class.MessageBoxShow(this, "Параметры камеры сохранены", "Настройки камеры",
                K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
    }

    private void CancelClicked(object sender, RoutedEventArgs args)
    {
        Common.ConsoleOut.WriteLine("Отменить");
        Close();
    }
}
