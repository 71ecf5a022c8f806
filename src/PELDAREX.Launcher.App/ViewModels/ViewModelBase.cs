using CommunityToolkit.Mvvm.ComponentModel;

namespace PELDAREX.Launcher.App.ViewModels;

/// <summary>
/// IMPLEMENTATION_V1.md §5.1: MVVMエレメントはViewModelBaseを継承する。
/// A.1 骨格段階では PropertyChanged / SetProperty / RaisePropertyChanged 等
/// CommunityToolkit.Mvvm が提供する基本機能のみを公開する（§5.4 完成条件）。
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
