/*
 * Sizes a window as fractions of the logical working area of its owner's screen, or of the primary
 * screen when there is no owner, keeps a 32-unit margin, and centers the window.
 */
using Avalonia.Controls;

namespace Common
{
    public static class WindowLayout
    {
        /// <summary>Привязывает пропорции окна к реальной рабочей области его монитора.</summary>
        public static void ApplyRelative(Window window, Window? owner, double widthRatio, double heightRatio)
        {
            const double WindowMargin = 32;
            var screen = owner is null ? window.Screens.Primary : window.Screens.ScreenFromWindow(owner);
            if (screen is null || screen.Scaling <= 0) return;
            // WorkingArea is in physical pixels, and dividing by Scaling gives logical units.
            // Example: 1920x1080 at scaling 1.5 is 1280x720. Ratios 0.8 and 1.0 then give a width
            // of 1024 and a height of min(688, 720) = 688.
            var workLogicalWidth = screen.WorkingArea.Width / screen.Scaling;
            var workLogicalHeight = screen.WorkingArea.Height / screen.Scaling;
            var maxWidth = Math.Max(1, workLogicalWidth - WindowMargin);
            var maxHeight = Math.Max(1, workLogicalHeight - WindowMargin);
            window.Width = Math.Min(maxWidth, workLogicalWidth * widthRatio);
            window.Height = Math.Min(maxHeight, workLogicalHeight * heightRatio);
            window.WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;
        }
    }
}
