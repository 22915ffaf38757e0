using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using System;
using System.Text.Json;

using Avalonia.Platform.Storage;
using wline.Devices;
using wline.Classes;
using wline.Services;

using Avalonia.Media;
using Avalonia.Threading;
using System.Reactive;

namespace wline.Views
{
    public partial class F_ConfigWindow : Window
    {
        private MainWindow mParent;
        /// <summary>
        /// Public and starts false for each new window.
        /// </summary>
        public bool isNeedToReset = false;

        private Plk_Finder mPlkFinder;

        /// <summary>
        /// Static, so one delegate is shared by every instance of this window rather than held per
        /// window.
        /// </summary>
        private static Action<object> ut;
    }
}
