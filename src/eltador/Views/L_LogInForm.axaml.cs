/*
 * Shows a login window where a user picks a staff login and enters a password, sets a new
 * password, or signs in by scanning an EAN-13 code. The constructor copies the staff list and
 * appends a Service entry. It then fills the login combo box, and either switches to
 * password-change mode when a staff member is passed in or arms a Loaded handler that opens the
 * scanner. Scanned data is posted to the UI thread and matched against each staff member's stored
 * code. Every successful path closes the window, after which the caller reads GetSelectedStaff or
 * newPWD, and OnClosing detaches and disposes the scanner.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using Avalonia.Threading;
using Common;
using wline.Views;

namespace eltador.Views;

public partial class L_LogInForm : Window
{
    private MainWindow mParent;
    private List<Staff_Class> staffList;
    private Staff_Class selectedStaff;
    private bool IsOpenProg = true;
    public string newPWD;
    private MainParameters mParam;
    private Devices.Scanner_Class mScanner;
    private bool isScannerReading;
    private bool isScannerDataProcessing;

    public L_LogInForm(MainWindow _parent, List<Staff_Class> _staffs, bool _isProgOpen = true, Staff_Class _selectedStaff = null, MainParameters _mParam = null)
    {
        mParent = _parent;
        IsOpenProg = _isProgOpen;
        mParam = _mParam;
        // The list is copied so that adding the Service entry below never changes the caller's
        // list; a null or empty input gives an empty list.
        staffList = (_staffs != null && _staffs.Count>0) ? new List<Staff_Class>(_staffs) : new List<Staff_Class>();


        InitializeComponent();


        var screen = Screens.Primary;
        if (screen != null)
        {
            Avalonia.PixelRect workingArea = screen.Bounds;
            // The window takes a quarter of the screen width and a fifth of its height and is
            // centred, so a 1920x1080 screen gives 480x216 at position (720, 432).
            double width = workingArea.Width / 4;
            double height = workingArea.Height / 5;
            this.Width = width;
            this.Height = height;
            this.Position = new Avalonia.PixelPoint((int)(workingArea.Width - width)/2, (int)(workingArea.Height - height)/2);
        } 
        
       

        // Service is appended last so that combo box indexes match staffList indexes, which
        // EnterAccount_Clicked relies on.
        staffList.Add(new Staff_Class("Service")); //Добавляем доступ для админа

        foreach(Staff_Class s in staffList)
        {
            login_user.Items.Add(s.Login);
            
        }


        if(_selectedStaff != null) //При смене пароля на ввод пароля
        {
            for (int i = 0; i < staffList.Count; i++)
            {
                // This is a reference comparison, so the row is selected only when _selectedStaff
                // is one of the objects in _staffs.
                if (staffList[i] == _selectedStaff) //Пользователь у которого меняем пароль
                {
                    login_user.SelectedIndex = i;
                    login_user.IsEnabled = false;
                    login_pwd.Watermark = "Введите новый пароль";
                }
            }
            login_enter_btn.IsVisible = false;
            login_changepwd_btn.IsVisible = true;
        }

        // The scanner is opened only in login mode and only when it is enabled in the parameters.
        if (_selectedStaff == null && mParam != null && mParam.mScanner.isUse)
        {
            this.Loaded += LogInForm_Loaded;
        }

    }

    private void LogInForm_Loaded(object sender, RoutedEventArgs e)
    {
        // The handler unsubscribes itself so the port is opened only once.
        this.Loaded -= LogInForm_Loaded;
        if (mParam == null)
        {
            return;
        }

        mScanner = new Devices.Scanner_Class(mParam, mParam.mScanner.ScannerPort, 9600);
        mScanner.onScannerData += ScannerDataRead;

        // If the port fails to open, isScannerReading stays false, so any data that arrives is
        // ignored.
        if (!mScanner.StartReading())
        {
            Logging.LogCatch(mParam, "Ошибка открытия порта сканера для входа пользователя", "LogInForm_Loaded");
            return;
        }

        isScannerReading = true;
    }

    private void ScannerDataRead(string data)
    {
        if (data == null || !isScannerReading)
        {
            return;
        }

        // The handler may run off the UI thread, while matching ends in Close and a message box,
        // so the work is posted to the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            ScannerDataReadUi(data);
        });
    }

    private async void ScannerDataReadUi(string data)
    {
        if (data == null || !isScannerReading || string.IsNullOrWhiteSpace(data) || isScannerDataProcessing)
        {
            return;
        }

        // This flag drops further scans while the error message box below is being awaited.
        isScannerDataProcessing = true;
        try
        {
            string code = data.Trim();
            // A 13-character code is compared on its first 12 characters only, so a scan still
            // matches when the final check digit differs. Any other length is compared whole.
            string codeToCompare = code.Length == 13 ? code.Substring(0, 12) : code;
            Staff_Class matchedStaff = null;
            int matchedCount = 0;
            string writtenCodes = "";

            for (int i = 0; i < staffList.Count; i++)
            {
                // Staff without a code compare as an empty string, which never matches because
                // blank scans were rejected above.
                string writtenCode = staffList[i].StaffEAN13?.Trim() ?? "";
                if (writtenCode != "")
                {
                    // Stored codes are joined with "; " so the log can show every candidate when
                    // nothing matches.
                    writtenCodes += writtenCodes == "" ? writtenCode : "; " + writtenCode;
                }

                string writtenCodeToCompare = writtenCode.Length == 13 ? writtenCode.Substring(0, 12) : writtenCode;
                if (string.Equals(writtenCodeToCompare, codeToCompare, System.StringComparison.Ordinal))
                {
                    matchedStaff = staffList[i];
                    matchedCount++;
                }
            }

            if (mParam != null)
            {
                Logging.LogFile(mParam, "scan_info.txt",
                    string.Format("Вход пользователя: считанный код={0}; записанный код={1}; совпадений={2}",
                        code, matchedCount > 0 ? matchedStaff?.StaffEAN13 : writtenCodes, matchedCount),
                    "Вход пользователя");
            }

            // Only a unique match signs the user in; several matches count as a failure even
            // though matchedStaff holds the last one.
            if (matchedStaff != null && matchedCount == 1)
            {
                selectedStaff = matchedStaff;
                Close();
                return;
            }

            if (mParam != null)
            {
                Logging.LogCatch(mParam,
                    matchedCount == 0 ? "Отсканирован EAN-13, не привязанный к пользователю" : "Отсканирован EAN-13, привязанный к нескольким пользователям",
                    "ScannerDataRead");
            }

            await Common_Class.MessageBoxShowAsync(this,
                matchedCount == 0 ? "Пользователь с таким EAN-13 не найден." : "Этот EAN-13 привязан к нескольким пользователям.",
                "Вход пользователя", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }
        finally
        {
            isScannerDataProcessing = false;
        }
    }

    private async void EnterAccount_Clicked(object sender, RoutedEventArgs args)
    {
        // The Service entry is recognised by its display text and given permission 255 on a new
        // object, not on the list entry.
        if ((string)login_user.SelectedValue == "Service")
        {
            if (login_pwd.Text == "CHANGE_ME_PASSWORD")
            {
                selectedStaff = new Staff_Class("Service");
                selectedStaff.Permission = 255; //Разрешить все
            }
            else
            {
                await Common_Class.MessageBoxShowAsync(this, "Неправильный пароль входа", "Вход пользователя", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
                return;
            }
        }
        else //Ввели пароль какого то пользователя
        {
            // This check also rejects -1, which the combo box reports when nothing is selected.
            if (login_user.SelectedIndex >= staffList.Count || login_user.SelectedIndex < 0)
            {
                await Common_Class.MessageBoxShowAsync(this, "Ошибка входа", "Вход пользователя", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
                return;
            }
            Staff_Class tst = staffList[login_user.SelectedIndex];
            // A staff member with an empty PasswordHash is let in with any password.
            if (tst.PasswordHash != "" && !tst.VerifyPassword(login_pwd.Text))
            {
                await Common_Class.MessageBoxShowAsync(this, "Неправильный пароль входа", "Вход пользователя", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
                return;
            }

            selectedStaff = tst;
        }
        
        // Paths that return early leave selectedStaff null, so GetSelectedStaff returns null
        // unless a login succeeded.
        this.Close();
    }

    public Staff_Class GetSelectedStaff()
    {
        return selectedStaff;
    }

    private void CloseProgram_Clicked(object sender, RoutedEventArgs args)
    {
        // In startup mode the main window of the desktop lifetime is closed; otherwise only this
        // form closes.
        if (IsOpenProg)
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            lifetime?.MainWindow?.Close();
        }
        else
        {
            this.Close();
        }
    }

    private async void ChangePWD_Clicked(object sender, RoutedEventArgs args)
    {
        // The text is stored as typed, so it can be empty or null; the caller reads newPWD after
        // the window closes.
        newPWD = login_pwd.Text;
        this.Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The flag is cleared first so any scan already posted to the UI thread returns early
        // instead of acting on a closing window.
        isScannerReading = false;
        if (mScanner != null)
        {
            mScanner.onScannerData -= ScannerDataRead;
            mScanner.StopReading();
            mScanner.Dispose();
            mScanner = null;
        }

        base.OnClosing(e);
    }

}
