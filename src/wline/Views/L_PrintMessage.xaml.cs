/*
 * Message window whose content is defined entirely by its markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace wline.Views;

public partial class L_PrintMessage : Window
{
    public L_PrintMessage()
    {
        InitializeComponent(); 
    }
}
