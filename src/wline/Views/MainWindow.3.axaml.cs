using Avalonia.Controls;

namespace wline.Views
{
    public partial class MainWindow : Window
    {
    }
}
