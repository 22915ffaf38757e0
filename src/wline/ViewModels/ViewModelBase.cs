/*
 * Shared base for view models; it adds nothing to ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace wline.ViewModels;

public class ViewModelBase : ObservableObject
{
    
}
