/*
 * Shows a message window with one of four button sets and an error or plain colour scheme, and
 * records which button closed it. The constructors and SetData only store the text, buttons and
 * type in fields. MessageBox_Loaded copies those fields onto the controls when the window loads,
 * so SetData has to be called before the window is shown. Each button handler writes dataResult
 * and then closes the window, so callers read dataResult after it has closed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace wline.Views;

public partial class K_MessageBox : Window, IDisposable
{
    /// <summary>
    /// Stays None unless one of the four button handlers runs, for example when the window is
    /// closed through Dispose or the title bar.
    /// </summary>
    public MessageBoxResult dataResult = MessageBoxResult.None;
    private MessageBoxButtons DButtons;
    private MessageBoxType DType;
    private string sData = "";

    public K_MessageBox()
    {
        // Runs before InitializeComponent and sets Width to a quarter of the screen's working area
        // when a screen can be found for the window.
        AdjustWindowSize();
        InitializeComponent();
        sData = "";
        DButtons = MessageBoxButtons.Ok;
        DType = MessageBoxType.Error;
        Title = "";
        // The stored fields reach the controls only through this handler, which unsubscribes
        // itself so it runs once per window.
        Loaded += MessageBox_Loaded;
    }

    public K_MessageBox(string _data, string _title, MessageBoxButtons _buttons, MessageBoxType _dtype)
    {
        AdjustWindowSize();
        InitializeComponent();
        sData = _data;
        DButtons = _buttons;
        DType = _dtype;
        Title = _title;
        Loaded += MessageBox_Loaded;
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    ///     Параметры отображения на месте
    /// </summary>
    public void SetData(string _data, string _title, MessageBoxButtons _buttons, MessageBoxType _dtype)
    {
        sData = _data;
        DButtons = _buttons;
        DType = _dtype;
        Title = _title;
    }

    /// <summary>
    /// Uses the same defaults as the parameterless constructor, an Ok button with Error styling.
    /// </summary>
    public void SetData(string _data, string _title)
    {
        sData = _data;
        DButtons = MessageBoxButtons.Ok;
        DType = MessageBoxType.Error;
        Title = _title;
    }

    public void MessageBox_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= MessageBox_Loaded;
        msg_text.Text = sData;
        // Every button is hidden first, and the switch below then shows only the ones that belong
        // to DButtons.
        bError_Cancel.IsVisible = false;
        bError_NO.IsVisible = false;
        bError_OK.IsVisible = false;
        bError_YES.IsVisible = false;
        bError_OK.Classes.Clear();
        bError_OK.Classes.Add("b-right");
        msg_text.Classes.Clear();
        switch (DButtons)
        {
            case MessageBoxButtons.Ok:
                bError_OK.IsVisible = true;
                break;
            case MessageBoxButtons.OkCancel:
                bError_OK.IsVisible = true;
                bError_Cancel.IsVisible = true;
                break;
            case MessageBoxButtons.YesNo:
                bError_YES.IsVisible = true;
                bError_NO.IsVisible = true;
                break;
            case MessageBoxButtons.YesNoCancel:
                bError_YES.IsVisible = true;
                bError_NO.IsVisible = true;
                bError_Cancel.IsVisible = true;
                break;
        }

        // Only Error has its own look, with a dark red background, white text and the error style
        // classes. Warning, Information and Question all use the same white-background branch.
        if (DType == MessageBoxType.Error)
        {
            Background = new SolidColorBrush(0xFF8D2C2C);
            msg_text.Foreground = Brushes.White;
            bError_OK.Classes.Clear();
            bError_OK.Classes.Add("b-error");
            msg_text.Classes.Clear();
            msg_text.Classes.Add("txt-error");
            border_error.BorderBrush = new SolidColorBrush(0xFFE7312B);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            Background = Brushes.White;
            msg_text.Foreground = Brushes.Black;
            bError_OK.Classes.Clear();
            bError_OK.Classes.Add("b-right");
            msg_text.Classes.Clear();
        }

        // обновляем размер окна
        InvalidateMeasure();
        // Buttons and style classes have just changed, so the layout is measured again to fit the
        // window to its new content.
        UpdateLayout();
    }

    private void CloseWindowOk_Clicked(object sender, RoutedEventArgs args)
    {
        // Each handler stores its result before Close so that the value is set when the caller
        // reads it after the window closes.
        dataResult = MessageBoxResult.Ok;
        Close();
    }

    private void CloseWindowYes_Clicked(object sender, RoutedEventArgs args)
    {
        dataResult = MessageBoxResult.Yes;
        Close();
    }

    private void CloseWindowNo_Clicked(object sender, RoutedEventArgs args)
    {
        dataResult = MessageBoxResult.No;
        Close();
    }

    private void CloseWindowCancel_Clicked(object sender, RoutedEventArgs args)
    {
        dataResult = MessageBoxResult.Cancel;
        Close();
    }

    private void AdjustWindowSize()
    {
        // For example, a working area 1920 wide gives a Width of 480. If no screen is found, Width
        // keeps its previous value.
        var currentScreen = Screens.ScreenFromVisual(this);
        if (currentScreen != null)
        {
            double screenWidth = currentScreen.WorkingArea.Width;

            Width = screenWidth / 4;
        }
    }

    public enum MessageBoxButtons
    {
        //
        // Сводка:
        //     The message box displays an OK button.
        Ok,
        //
        // Сводка:
        //     The message box displays Yes and No buttons.
        YesNo,
        //
        // Сводка:
        //     The message box displays OK and Cancel buttons.
        OkCancel,
        //
        // Сводка:
        //     The message box displays Yes, No, and Cancel buttons.
        YesNoCancel
    }

    public enum MessageBoxResult
    {
        //
        // Сводка:
        //     The message box returns a value of Ok.
        Ok,
        //
        // Сводка:
        //     The message box returns a value of Yes.
        Yes,
        //
        // Сводка:
        //     The message box returns a value of No.
        No,
        //
        // Сводка:
        //     The message box returns a value of Cancel.
        Cancel,
        /// <summary>
        /// No button produces None, so it means the window closed without a button choice.
        /// </summary>
        None
    }

    public enum MessageBoxType
    {
        Error,
        Warning,
        Information,
        Question
    }
}
