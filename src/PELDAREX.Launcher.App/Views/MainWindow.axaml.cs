/*
 * Code-behind for the launcher's main window that starts and stops a set of animated scene layers
 * and passes user actions to the view model. Window, view-model and environment signals all lead
 * to SynchronizeAtmosphereState or SetAtmosphereEnabled, so animation runs only while motion is
 * allowed, the window is active and it is not minimized. When the window opens, it subscribes to
 * the view model's ReducedMotion notifications and then awaits its initialization. When it closes,
 * it stops animation, unsubscribes and disposes the data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using PELDAREX.Launcher.App.ViewModels;
using System.Diagnostics;

namespace PELDAREX.Launcher.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once per window at construction, so changing the environment variable later does not
    /// affect an existing window.
    /// </summary>
    private readonly bool _environmentAllowsMotion = !IsMotionDisabledByEnvironment();

    public MainWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            SynchronizeAtmosphereState();

            // Subscribing before InitializeAsync lets a ReducedMotion change raised during
            // initialization reach the window. Only the data context present at opening is
            // subscribed here.
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
                await viewModel.InitializeAsync();
            }
        };
        // Activation turns animation on only when motion is allowed and the window is not
        // minimized. Deactivation always turns it off.
        Activated += (_, _) => SetAtmosphereEnabled(IsMotionAllowed() && WindowState != WindowState.Minimized);
        Deactivated += (_, _) => SetAtmosphereEnabled(false);
        Closed += (_, _) =>
        {
            SetAtmosphereEnabled(false);
            // The view model is unsubscribed only when the data context is disposable, and always
            // before it is disposed.
            if (DataContext is IDisposable disposable)
            {
                if (DataContext is MainViewModel viewModel)
                {
                    viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }

                disposable.Dispose();
            }
        };
        PropertyChanged += OnWindowPropertyChanged;
        DataContextChanged += (_, _) => SynchronizeAtmosphereState();
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == WindowStateProperty)
        {
            SynchronizeAtmosphereState();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        if (change.PropertyName == nameof(MainViewModel.ReducedMotion))
        {
            SynchronizeAtmosphereState();
        }
    }

    private void SynchronizeAtmosphereState()
        => SetAtmosphereEnabled(IsMotionAllowed() && IsActive && WindowState != WindowState.Minimized);

    /// <summary>
    /// All six layers share one flag, so they always start and stop together.
    /// </summary>
    private void SetAtmosphereEnabled(bool isEnabled)
    {
        SceneIntegration.IsAnimationEnabled = isEnabled;
        DistantAtmosphere.IsAnimationEnabled = isEnabled;
        BrazierFlames.IsAnimationEnabled = isEnabled;
        NearAtmosphere.IsAnimationEnabled = isEnabled;
        GateSigil.IsAnimationEnabled = isEnabled;
        ReadySheen.IsAnimationEnabled = isEnabled;
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag; other buttons are ignored here.
        if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnMinimizeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnWebsiteClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => OpenExternalUri("https://realm-site.example");

    private void OnDiscordClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => OpenExternalUri("https://discord.gg/INVITE_CODE_PLACEHOLDER");

    private static void OpenExternalUri(string uri)
    {
        // UseShellExecute set to true lets the operating system open the URI with its default
        // handler instead of running it as a program.
        _ = Process.Start(new ProcessStartInfo
        {
            FileName = uri,
            UseShellExecute = true
        });
    }

    private void OnGatePointerEntered(object? sender, PointerEventArgs e)
        => GateSigil.IsEmphasized = true;

    private void OnGatePointerExited(object? sender, PointerEventArgs e)
        => GateSigil.IsEmphasized = false;

    private async void OnChooseClientClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the Lineage II High Five client folder",
            AllowMultiple = false
        });

        // Cancelling the picker returns an empty list, so nothing is selected. Otherwise the
        // folder's local file-system path is passed on.
        if (folders.Count == 1 && DataContext is MainViewModel viewModel)
        {
            await viewModel.SelectClientAsync(folders[0].Path.LocalPath);
        }
    }

    /// <summary>
    /// A null data context, or one that is not a MainViewModel, counts as allowing motion. Only
    /// ReducedMotion set to true, or the environment check, blocks it.
    /// </summary>
    private bool IsMotionAllowed()
        => _environmentAllowsMotion && DataContext is not MainViewModel { ReducedMotion: true };

    private static bool IsMotionDisabledByEnvironment()
    {
        string? value = Environment.GetEnvironmentVariable("PELDAREX_LAUNCHER_DISABLE_MOTION");
        // Matching ignores case, so "TRUE" or "Yes" disables motion. An unset variable or any
        // other value, such as "0", leaves motion on.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }
}
