/*
 * Starts the Avalonia desktop app with App, platform detection, trace logging and ReactiveUI,
 * after registering the code-page provider so legacy code-page encodings become available.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System;
using System.Text;

namespace wline
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();
    }
}
