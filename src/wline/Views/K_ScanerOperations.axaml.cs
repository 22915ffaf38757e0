/*
 * Shows a scanner window whose prompt depends on the chosen manual operation. Once the window has
 * loaded, it opens the serial scanner and passes each scanned code to subscribers through
 * onScanerOperationsData. The constructor sets the text and sizes the window. The Loaded handler
 * creates the Scanner_Class and hooks up its data and error events. OnClosing raises
 * onScanerOperationsClose, then unhooks, stops and disposes the scanner. In ManualReplace mode,
 * two scans are combined into one event: the first is kept in FirstData until the second arrives.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using System;
using Common;
using Devices;

namespace wline.Views;

public partial class K_ScanerOperations : Window
{
    public delegate void ScanerOperationsCloseEvent();
    public event ScanerOperationsCloseEvent? onScanerOperationsClose;
    /// <summary>
    /// The first argument is the scanned code and the second is empty except in ManualReplace. A
    /// null scan outside replace mode arrives as two empty strings with mode None.
    /// </summary>
    public delegate void ScanerOperationsEvent(String scanData, String str_second, ManualChoiseSelected scannnerMode);
    public event ScanerOperationsEvent? onScanerOperationsData;
    public delegate void ScanerOperationsError(String sError);
    public event ScanerOperationsError? onScanerOperationsError;

    private Scanner_Class mScanner;
    private MainParameters mParam;
    /// <summary>
    /// Set by FillWindow and read by ScannerDataRead to decide whether scans are paired.
    /// </summary>
    public Common.ManualChoiseSelected selected = Common.ManualChoiseSelected.None;
    /// <summary>
    /// Holds the first code of a ManualReplace pair, and an empty string means no scan is waiting.
    /// An empty first scan therefore leaves it empty, and the next scan is treated as the first
    /// again.
    /// </summary>
    private String FirstData = "";

    public K_ScanerOperations(MainParameters _mParam, ManualChoiseSelected _modeSelected, Boolean _StopMode)
    {
        // The prompt is filled in here, but the scanner port is opened only later in
        // ScannerWindow_Loaded.
        InitializeComponent();
        mParam = _mParam;
        FillWindow(_modeSelected);

        var rs = Screens.Primary;
        if (rs != null)
        {
            var tScreenRect = rs.Bounds;
            // The window takes a third of the primary screen in each dimension and is centred. For
            // example, 1920x1080 gives a 640x360 window at (640, 360). If there is no primary
            // screen, the default size and position stay.
            double tScreenWidth = tScreenRect.Width / 3;
            double tScreenHeight = tScreenRect.Height / 3;
            Width = tScreenWidth;
            Height = tScreenHeight;
            Position = new PixelPoint((int)(tScreenRect.Width - tScreenWidth) / 2, (int)(tScreenRect.Height - tScreenHeight) / 2);
        }

        this.Loaded += ScannerWindow_Loaded;
    }

    private void FillWindow(ManualChoiseSelected _modeSelected)
    {
        selected = _modeSelected;
        // Every case hides scan_op_btn_1, so only the prompt and the second button's text change.
        // The default case uses the same text as ManualDeleteSingleItem.
        switch (_modeSelected)
        {
            case Common.ManualChoiseSelected.ManualLocalReply:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке, которую нужно перепечатать";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualBoxReply:
                scan_op_text.Text = "Отсканируйте код Datamatrix вложения в короб, который нужно перепечатать.";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualPallettReply:
                scan_op_text.Text = "Отсканируйте код Datamatrix вложения в палету, которую нужно перепечатать";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualDeleteBox:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке из короба, который нужно удалить";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualDecompBox:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке из короба, который нужно расформировать";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualReplace:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке, которую надо удалить, а затем, которую добавить";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualDeleteSingleItem:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке, которую нужно отбраковать";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить отбраковку";
                break;
            case Common.ManualChoiseSelected.ManualDeletePalett:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке из палеты, которую нужно удалить";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            case Common.ManualChoiseSelected.ManualItemInformation:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке, информацию о которой нужно получить";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить сканирование";
                break;
            default:
                scan_op_text.Text = "Отсканируйте код Datamatrix на упаковке, которую нужно отбраковать";
                scan_op_btn_1.IsVisible = false; // Делаем невидимым
                scan_op_btn_text2.Text = "Завершить отбраковку";
                break;
        }
    }

    private void CloseWindow_Clicked(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private void ScannerWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Важно отписаться от _Loaded, иначе это произойдет снова при возврате на основную страницу
        this.Loaded -= ScannerWindow_Loaded;

        // The port comes from the shared parameters and the baud rate is fixed at 9600.
        mScanner = new Scanner_Class(mParam, mParam.mScanner.ScannerPort, 9600);
        mScanner.onScannerData += ScannerDataRead; // регистрируем обработчика чтения данных
        mScanner.onScannerError += ScannerDataError; // регистрируем обработчика ошибок чтения данных
        // If the port fails to open, the error is logged and the window closes. Closing goes
        // through OnClosing, so subscribers still get the close event.
        if (!mScanner.StartReading())
        {
            Logging.LogCatch(mParam, "Ошибка открытия порта сканера", "ScannerWindow_Loaded");
            Close();
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Subscribers are told about the close before the scanner is torn down.
        if (onScanerOperationsClose != null) { onScanerOperationsClose(); }

        // mScanner is still null if the window closes before Loaded has run.
        if (mScanner != null)
        {
            mScanner.onScannerData -= ScannerDataRead;// удаляем обработчика чтения данных
            mScanner.onScannerError -= ScannerDataError; // удаляем обработчика ошибок чтения данных
            mScanner.StopReading();
            mScanner.Dispose();
        }
        base.OnClosing(e);
    }

    private void ScannerDataRead(String data)
    {
        if (selected == ManualChoiseSelected.ManualReplace)
        {
            // The first scan of a pair is stored and no event is raised yet.
            if (FirstData == "")
            {
                FirstData = data ?? "";
                return;
            }
            else
            {
                // With no subscriber or a null scan, the second scan is dropped and FirstData is
                // kept, so the next scan pairs with the same first code.
                if (onScanerOperationsData != null && data != null)
                {
                    onScanerOperationsData(FirstData, data, selected);
                    // Cleared so the next scan starts a new pair.
                    FirstData = "";
                }
            }
        }
        else
        {
            if (onScanerOperationsData != null)
            {
                if (data != null)
                {
                    onScanerOperationsData(data, "", selected);
                }
                else
                {
                    // A null scan is reported with mode None so subscribers can tell it apart from
                    // a real code.
                    onScanerOperationsData("", "", Common.ManualChoiseSelected.None);
                }
            }
        }

    }
    private void ScannerDataError(String data)
    {
        // Errors are passed on as they are, and the scanner keeps running.
        if (onScanerOperationsError != null)
        {
            onScanerOperationsError(data);
        }
    }
}
