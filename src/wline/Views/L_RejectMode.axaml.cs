/*
 * Sizes the window to a quarter of the primary screen's width and height and centers it there. If
 * no primary screen is reported, the XAML sizes stay. The click handler closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace wline.Views;

public partial class L_RejectMode : Window
{
    
    public L_RejectMode()
    {
        InitializeComponent();
        Screen? screen = this.Screens.Primary;
        if(screen != null)
        {
            var workingArea = screen.Bounds;
            // Задаем размеры и позицию окна - центрируем в основном мониторе
            double windowWidth = workingArea.Width / 4;
            double windowHeight = workingArea.Height / 4;
            this.Width = windowWidth;
            this.Height = windowHeight;
            // For a 1920x1080 screen the window is 480x270, and its top-left corner lands at (720,
            // 405).
            this.Position = new Avalonia.PixelPoint(
                (int)(workingArea.Width - windowWidth) / 2, 
                (int)(workingArea.Height - windowHeight) / 2);
        }
    }

    private void CloseWindow_Clicked(object sender, RoutedEventArgs args)
    {
        Close();
    }
}
