/*
 * Offers manual line actions and reports the one chosen. Each button stores its choice in selected
 * and closes the window. The Closed handler then raises onManualModeEvent with that value, so the
 * choice arrives once, however the window was closed. The scanner and ReplyShild buttons open a
 * nested dialog and adopt its choice, and this window stays open when that dialog returns None.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using Common;

namespace wline.Views;

public partial class K_AdditionallyWindow : Window
{
    public delegate void ManualModeEvent(ManualChoiseSelected _modeSelected);
    /// <summary>
    /// Raised once, when the window closes, with the chosen function (None when nothing was chosen).
    /// </summary>
    public event ManualModeEvent? onManualModeEvent;

    private MainWindow parent;
    private MainParameters mParam;
    private ManualChoiseSelected selected = ManualChoiseSelected.None;

    public K_AdditionallyWindow(MainWindow _parent, MainParameters _param)
    {
        parent = _parent;
        mParam = _param;

        InitializeComponent();
        // The window is sized to a quarter of the primary screen's width and half its height, then
        // centred: on 1920x1080 that is 480x540 at (720, 270). Without a primary screen, the sizes
        // from the layout stay.
        var screen = Screens.Primary;
        if (screen != null)
        {
            var screenWidth = screen.Bounds.Width;
            var screenHeight = screen.Bounds.Height;
            double w = screenWidth / 4;
            double h = screenHeight / 2;
            Width = w;
            Height = h;
            Position = new Avalonia.PixelPoint((int)(screenWidth - w) / 2, (int)(screenHeight - h) / 2);
        }
        close_box_button.IsEnabled = mParam.mCommonParameters.isBoxEnable;
        close_pallett_button.IsEnabled = mParam.mCommonParameters.isPallettEnable;
        // Closing by the title bar leaves selected at its initial None, so subscribers still get a
        // call.
        Closed += (s, e) => onManualModeEvent?.Invoke(selected);
    }

    private void CloseWindow_Clicked(object sender, RoutedEventArgs args)
    {
        selected = ManualChoiseSelected.None;
        Close();
    }

    private void CloseBox_Clicked(object sender, RoutedEventArgs args)
    {
        Console.WriteLine("Закрыть короб");
        selected = ManualChoiseSelected.CloseBox;
        Close();
    }

    private void ClosePallett_Clicked(object sender, RoutedEventArgs args)
    {
        Console.WriteLine("Закрыть палету");
        selected = ManualChoiseSelected.ClosePallett;
        Close();
    }

    private async void ScannerOperations_Clicked(object sender, RoutedEventArgs args)
    {
        K_ManualScannerChoise win = new K_ManualScannerChoise(parent, mParam);
        await win.ShowDialog(this);
        if (win.selected == ManualChoiseSelected.None) return;
        selected = win.selected;
        Close();
    }

    private async void ReplyShild_Clicked(object sender, RoutedEventArgs args)
    {
        K_SelectReplyShild win = new K_SelectReplyShild(mParam);
        await win.ShowDialog(this);
        if (win.selected == ManualChoiseSelected.None) return;
        selected = win.selected;
        Close();
    }
}
