/*
 * Declares part of the partial verification window class. This part adds only a delegate type for
 * a close callback that takes no arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Timer = System.Timers.Timer;
using Avalonia.Input;
using Avalonia.VisualTree;
using wline.Views;
using Avalonia.Markup.Xaml;

namespace wline.Views;

public partial class K_VerificationWindow : Window
{
    /// <summary>
    /// This part neither declares nor raises an event of this type.
    /// </summary>
    public delegate void onCloseEvent();
}
