/*
 * A cancellable wait window that records why it closed: IsCanceledByUser stays false only when
 * CloseAsCompleted closes it, and the cancel button or any other close marks a user cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace wline.Views;

public partial class L_ScannerWaitWindow : Window
{
    private bool _isInternalClose;

    public L_ScannerWaitWindow()
    {
        InitializeComponent();
    }

    public bool IsCanceledByUser { get; private set; }

    public void SetMessage(string message)
    {
        wait_message_text.Text = message;
    }

    public void CloseAsCompleted()
    {
        // Set before Close because OnClosing reads it to decide whether this close counts as a
        // cancel.
        _isInternalClose = true;
        Close();
    }

    private void CancelButton_Clicked(object? sender, RoutedEventArgs e)
    {
        IsCanceledByUser = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Пользователь закрыл окно вручную (например, крестиком)
        if (!_isInternalClose)
        {
            IsCanceledByUser = true;
        }

        base.OnClosing(e);
    }
}
