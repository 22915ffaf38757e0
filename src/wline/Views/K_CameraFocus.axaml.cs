/*
 * A dialog window for tuning camera focus: its buttons send autofocus, one-step manual focus and
 * store requests to the shared MainWork_Class object, and log each action to the console. The
 * position number passed in only labels the parameter group. The store result is reported in a
 * message box, and Cancel just closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using Devices;
using static wline.Views.K_MessageBox;

namespace wline.Views;

public partial class K_CameraFocus : Window
{
    /// <summary>
    /// Only used for the caption text; none of the button handlers pass it on.
    /// </summary>
    private int CamPosition;
    private MainWork_Class mainWork;

    public K_CameraFocus(MainWork_Class _mainWork, int _position)
    {
        InitializeComponent();

        mainWork = _mainWork;
        CamPosition = _position;
        
        // размещаем в центре
        var screen = this.Screens.Primary;
        // Without a primary screen the window keeps its default size and position.
        if (screen != null)
        {
            var bounds = screen.Bounds;

            double w = bounds.Width / 4;
            double h = bounds.Height / 2.8;

            Width = w;
            Height = h;

            
            // For 1920x1080 the size is 480x385.7, so the position is (720, 347).
            Position = new PixelPoint((int)(bounds.Width - w)/2, (int)(bounds.Height - h) / 2);
        }
        
        focus_param_group.Text = $"Группа параметров: Позиция {_position}";
    }

    private void AutoFocus_Clicked(object? sender, RoutedEventArgs args)
    {
        mainWork.SetCameraCalibrate();
        ConsoleOut.WriteLine("Автофокус");
    }

    private void FocusPlus_Clicked(object? sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Фокус: ближе");
        // Per the log text, -1 moves focus nearer and +1 (below) moves it farther.
        mainWork.ManualFocusPosition(-1);
    }

    private void FocusMinus_Clicked(object? sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Фокус: дальше");
        mainWork.ManualFocusPosition(1);
    }

    private void StoreClicked(object? sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Сохранить");
        
        // сохраняем
        if (!mainWork.StoreFocusPosition())
        {
            // The window stays open after either message, so the user can keep adjusting.
            Common_Class.MessageBoxShow(this, "Ошибка сохранения фокуса камеры", "Настройки камеры",
                MessageBoxButtons.Ok, MessageBoxType.Error);
        }
        else
        {
            Common_Class.MessageBoxShow(this, "Параметры фокуса сохранены", "Настройки камеры",
                MessageBoxButtons.Ok, MessageBoxType.Information);
        }
    }

    private void CancelClicked(object? sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Выйти");
        Close();
    }
}
