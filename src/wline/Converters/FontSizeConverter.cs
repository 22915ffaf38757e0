/*
 * Computes a font size from a bound width and height. A positive numeric parameter acts as a
 * divisor. Without a usable parameter the size scales with width alone. Without two doubles the
 * result is 12.
 */
using Avalonia.Data.Converters;
using System.Globalization;
using System;
using Avalonia.Data;
using System.Collections.Generic;

namespace wline.Converters
{
    public class FontSizeConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values != null && values.Count > 1 && values[0] is double width && values[1] is double height)
            {
                double n;
                if (parameter is string strParam && 
                    double.TryParse(strParam, out n) &&
                    n > 0)
                {
                    // For example, width 300.7, height 50.2 and parameter "2" give min(2100, 600)
                    // / 2 / 7 ≈ 42.9, which is then kept within 10 to 72.
                    return Math.Clamp(Math.Min(7 * (int)width, 12 * (int)height) / n / 7, 10, 72);
                }

                // This branch is not clamped, so narrow or wide sources give very small or very
                // large sizes.
                return width / 30;
            }

            return 12;
        }
    }
}
