/*
 * Partial main window class with a helper that shows a modal dialog while dimming its owner to
 * half opacity, then restores it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using HikImageControl;
using Colors = System.Drawing.Color;
using System.Timers;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Input;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Data;

namespace wline.Views
{
    public partial class MainWindow : Window
    {
        private Devices.MainWork_Class mainWork;
        private bool GlobalClosingEnable = false;
        private K_VerificationWindow VerWindow;
        private Avalonia.Threading.Dispatcher mainDispatcher;
        private K_AdditionallyWindow OptionsSelect;

        /// <summary>
        /// Modal dialog over owner; the owner is dimmed until the dialog closes.
        /// </summary>
        public async System.Threading.Tasks.Task ShowDialogWithOverlayAsync(Window dialog, Window owner)
        {
            // Saves the owner's current opacity rather than assuming 1.0, so an owner at 0.8
            // returns to 0.8.
            double opacity = owner.Opacity;
            owner.Opacity = 0.5;
            try
            {
                // Awaiting ShowDialog suspends here until the dialog closes, so the owner stays
                // dimmed for the dialog's lifetime.
                await dialog.ShowDialog(owner);
            }
            finally
            {
                // Restoring in finally keeps the owner from staying at half opacity if showing the
                // dialog throws.
                owner.Opacity = opacity;
            }
        }
    }
}
