using CommunityToolkit.Mvvm.ComponentModel;

namespace PELDAREX.Launcher.App.ViewModels;

/// <summary>
/// Base of every view model: the change notification and SetProperty that CommunityToolkit.Mvvm's
/// ObservableObject provides, and nothing more.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
