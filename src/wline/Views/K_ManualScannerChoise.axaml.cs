/*
 * A modal-style window that offers manual scanner actions and reports the chosen one. Each button
 * handler writes a line to the console, stores its ManualChoiseSelected value in the public
 * selected field and closes the window, so the opener reads selected after the window closes. The
 * constructor sizes the window to a quarter of the primary screen's width and half its height, and
 * centres it.
 */
using Avalonia.Controls;
using System;
using Common;

namespace wline.Views;

public partial class K_ManualScannerChoise : Window
{

    private MainWindow parent;
    private MainParameters mParam;

    /// <summary>
    /// Starts as None; a close that runs no button handler leaves it that way.
    /// </summary>
    public ManualChoiseSelected selected = ManualChoiseSelected.None;

    public K_ManualScannerChoise(MainWindow _parent, MainParameters _param)
    {
        parent = _parent;
        mParam = _param;

        InitializeComponent();
        // If no primary screen is reported, the size and position from the layout stay in effect.
        var screen = Screens.Primary;
        if (screen != null)
        {
            var screenWidth = screen.Bounds.Width;
            var screenHeight = screen.Bounds.Height;
            
            // Example: a 1920x1080 screen gives a 480x540 window placed at (720, 270).
            double w = screenWidth / 4;
            double h = screenHeight / 2;
            Width = w;
            Height = h;
            Position = new Avalonia.PixelPoint((int)(screenWidth - w) / 2, (int)(screenHeight - h) / 2);
        }
    }


    private void CloseWindow_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        selected = ManualChoiseSelected.None;
        Close();
    }


    private void DeleteBox_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Console.WriteLine("Удалить короб, удалить вложения");
        // Each handler sets the choice before Close so the value is already in place when the
        // caller resumes.
        selected = ManualChoiseSelected.ManualDeleteBox;
        Close();
    }

    private void DisbandmentBox_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Console.WriteLine("Расформирование короба");
        selected = ManualChoiseSelected.ManualDecompBox;
        Close();
    }

    private void ReplaceInputsBox_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Console.WriteLine("Замена вложения в коробе");
        selected = ManualChoiseSelected.ManualReplace;
        Close();
    }


    private void DeletePackedBox_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Console.WriteLine("Удаление штучной упаковки");
        selected = ManualChoiseSelected.ManualDeleteSingleItem;
        Close();
    }

    private void DeletePallet_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Console.WriteLine("Удаление палеты");
        selected = ManualChoiseSelected.ManualDeletePalett;
        Close();
    }


    private void AttachmentInfo_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Console.WriteLine("Информация о вложении");
        selected = ManualChoiseSelected.ManualItemInformation;
        Close();
    }
}
