using Avalonia.Data.Converters; // Для IMultiValueConverter
using System.Globalization;     // Для CultureInfo
using Avalonia.Data;            // Для BindingNotification

namespace wline.ViewModels
{
    /// <summary>
    /// Holds no state; the parameterless constructor allows creation without arguments.
    /// </summary>
    public class F_ConfigWindowViewModel
    {
        public F_ConfigWindowViewModel()
        {
        }
    }
}
