/*
 * Shows update progress in a window that refuses to close until CloseSafely is called; OnClosing
 * cancels every other close request, including the user's.
 */
using System;
using Avalonia.Controls;

namespace wline.Views;

public partial class L_PlkUpdateProgressWindow : Window
{
    private bool _allowClose = false;
    
    public L_PlkUpdateProgressWindow()
    {
        InitializeComponent();
    }
    
    public void UpdateProgress(string text, double progress)
    {
        progress_text.Text = text;
        // Values outside 0 to 100 are pinned to the nearest end, so 130 shows as 100 and -5 as 0.
        progress_bar.Value = Math.Clamp(progress, 0, 100);
    }
    
    public void CloseSafely()
    {
        _allowClose = true;
        Close();
    }
    
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }
        
        base.OnClosing(e);
    }
}
