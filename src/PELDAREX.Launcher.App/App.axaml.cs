/*
 * Starts the Avalonia app by loading its XAML. On a classic desktop lifetime, it builds a launcher
 * runtime from this assembly and the local application data folder, adds a realm status client,
 * and hands both to the main window's view model.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PELDAREX.Launcher.App.ViewModels;
using PELDAREX.Launcher.App.Views;
using PELDAREX.Launcher.Core.Launcher;

namespace PELDAREX.Launcher.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window or view model is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var localAppData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            var launcher = SealedLauncherRuntimeFactory.CreateOptional(
                typeof(App).Assembly,
                localAppData);
            var realmStatusClient = new RealmStatusClient(
                new Uri("https://patch.example/status/server-status.json"));
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(launcher, realmStatusClient)
            };
        }

        // Runs after MainWindow is assigned, so the base setup sees the window.
        base.OnFrameworkInitializationCompleted();
    }
}
