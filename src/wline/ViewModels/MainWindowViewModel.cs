/*
 * View model for the main window. It holds no state beyond an empty constructor, and its change
 * notification comes from ViewModelBase.
 */
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace wline.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        public MainWindowViewModel()
        {
        }
    }
}
