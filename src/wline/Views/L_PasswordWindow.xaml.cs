/*
 * Shows a password prompt sized and centred on the primary screen. It compares the typed text with
 * the password given to the constructor, stores the result in IsPwdTrue and then closes. Callers
 * read IsPwdTrue after the window closes. Cancel closes without touching it, so it stays false
 * unless OK was clicked with a match.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;

namespace wline.Views;

public partial class L_PasswordWindow : Window
{
    public bool IsPwdTrue = false;
    private string mPwd = "";

    public L_PasswordWindow(string _password)
    {
        mPwd = _password;
        this.InitializeComponent();
        pwd_heading.Text = "Введите пароль";

        Screen mainScreen = Screens.Primary!;
        if (mainScreen != null) 
        {
            PixelRect windowSize = mainScreen.Bounds;

            // A 1920×1080 screen gives a 384×180 window placed at (768, 450).
            double windowWidth = windowSize.Width / 5;
            double windowHeight = windowSize.Height / 6;
            this.Width = windowWidth;
            this.Height = windowHeight;
            this.Position = 
                new PixelPoint((int)(windowSize.Width - windowWidth)/2, 
                               (int)(windowSize.Height - windowHeight)/2);                              
        }
    }

    private void OKClicked(object sender, RoutedEventArgs args)
    {
        var pwd = pwd_password?.Text;
        if (pwd_password != null && pwd != null)
        {
            CheckPassword(pwd);
        }
        else 
        {
            IsPwdTrue = false;
        }

    }

    private void CanсelClicked(object sender, RoutedEventArgs args)
    {
        this.Close();
    }

    private void CheckPassword(string pwd) 
    {
        if (pwd == mPwd)
        {
            IsPwdTrue = true;
        }
        else
        {
            IsPwdTrue = false;
        }
        // The window closes on a mismatch too, so one OK click always ends the prompt.
        this.Close();
    }
}
