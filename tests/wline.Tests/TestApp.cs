/*
 * Points the Avalonia headless test runner at this builder, which registers the code-page
 * encodings and draws with Skia. Tests run one at a time.
 */
using Avalonia;
using Avalonia.Headless;
using System.Text;

[assembly: AvaloniaTestApplication(typeof(wline.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace wline.Tests
{
    public class TestApp
    {
        public static AppBuilder BuildAvaloniaApp()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return AppBuilder.Configure<App>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        }
    }
}
