/*
 * Runs headless Avalonia tests of the launcher's main view model and window, rendering real frames
 * with Skia. The assembly attribute registers HeadlessApp as the test application. Each test class
 * instance owns a StubRealm, which it disposes. The view model gets a RealmStatusClient whose HTTP
 * replies come from a StubHandler. One test walks client selection, verification and the ready
 * state through a coordinator built from the realm. The other opens the real window with an
 * unconfigured controller, checks its resources, status and notices, and then counts lit pixels in
 * a rendered atmosphere layer.
 */
using System.Net;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELDAREX.Launcher.App;
using PELDAREX.Launcher.App.Controls;
using PELDAREX.Launcher.App.ViewModels;
using PELDAREX.Launcher.App.Views;
using PELDAREX.Launcher.Core.Launcher;

[assembly: AvaloniaTestApplication(typeof(PELDAREX.Launcher.Tests.HeadlessApp))]

namespace PELDAREX.Launcher.Tests;

/// <summary>The window's App under the headless platform, drawn with Skia.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public sealed class WindowTests : IDisposable
{
    private readonly StubRealm _realm = new();

    public void Dispose() => _realm.Dispose();

    /// <summary>
    /// Every request gets answer(); an answer that throws makes the status request fail with that
    /// exception.
    /// </summary>
    private static RealmStatusClient Status(Func<HttpResponseMessage> answer) => new(
        new Uri("https://patch.example/status/server-status.json"),
        new HttpClient(new StubHandler((_, _) => Task.FromResult(answer()))));

    [AvaloniaFact]
    public async Task TheViewModelChoosesVerifiesAndOffersPlayOverTheRealCoordinator()
    {
        var status = Status(() => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent($$"""{"timestamp": {{DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600}}, "login": "ONLINE", "game": "OFFLINE"}"""),
        });
        // The coordinator comes from the realm's first publication.
        using var viewModel = new MainViewModel(_realm.Coordinator(await _realm.PublishAsync(1)), status);
        await viewModel.InitializeAsync();
        Assert.True(viewModel.NeedsClientSelection);
        Assert.Equal(("ONLINE (STALE)", "OFFLINE (STALE)"), (viewModel.LoginStatus, viewModel.GameStatus));

        await viewModel.SelectClientAsync(_realm.Client(withOverlay: true, withOldPatch: false));
        // Draining queued UI-thread jobs makes updates posted to the dispatcher visible before the
        // assertions run.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("VERIFY", true, false), (viewModel.UpdateButtonText, viewModel.CanUpdate, viewModel.NeedsClientSelection));
        await viewModel.UpdateCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(LauncherPhase.Ready, viewModel.Phase);
        Assert.True(viewModel.IsReady && viewModel.CanPlay && viewModel.PlayCommand.CanExecute(null));
        Assert.False(viewModel.CanUpdate || viewModel.CanRetry || viewModel.NeedsClientSelection || viewModel.CanCancel || viewModel.IsWaiting);
        Assert.Equal(100, viewModel.Progress);

        // A folder that does not exist produces a notice rather than an exception.
        await viewModel.SelectClientAsync(_realm.Temp.Path("missing-folder"));
        Assert.True(viewModel.HasNotice);
        Assert.Contains("does not exist", viewModel.NoticeText);
    }

    [AvaloniaFact]
    public async Task TheUnconfiguredWindowOpensWithItsResourcesAndShowsARefusalAsANotice()
    {
        var status = Status(() => throw new HttpRequestException("unreachable"));
        var viewModel = new MainViewModel(new ConfigurationRequiredLauncherController(), status);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The delay lets start-up work finish, including the failing status request, before queued
        // jobs are drained.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();

        Assert.NotNull(window.Icon);
        Assert.All(window.GetVisualDescendants().OfType<Image>(), image => Assert.NotNull(image.Source));
        Assert.Equal("PUBLICATION AUTHORITY AWAITS CONFIGURATION", viewModel.Headline);
        Assert.Equal(("UNKNOWN", "UNKNOWN"), (viewModel.LoginStatus, viewModel.GameStatus));
        // Exactly one visible button may carry the "gate" class.
        var gate = Assert.Single(window.GetVisualDescendants().OfType<Button>(), button => button.IsVisible && button.Classes.Contains("gate"));
        Assert.Equal("CHOOSE CLIENT", gate.Content);
        Assert.NotNull(window.CaptureRenderedFrame());

        // Even an existing folder is refused, because the controller has no configured authority.
        await viewModel.SelectClientAsync(_realm.Temp.Root);
        Assert.Equal("Production launcher authority is not configured.", viewModel.NoticeText);
        viewModel.ReducedMotion = true;
        Assert.Equal("MOTION: REDUCED", viewModel.MotionToggleText);
        window.Close();

        // Ash flakes several pixels across light far more of the near layer than one-pixel specks.
        var scene = new Window { Width = 800, Height = 450, Background = Brushes.Black, Content = new AtmosphereLayer { Depth = AtmosphereDepth.Near, IsAnimationEnabled = false } };
        scene.Show();
        Dispatcher.UIThread.RunJobs();
        using (var frame = scene.CaptureRenderedFrame()!)
        using (var pixels = frame.Lock())
        {
            // The size is RowBytes times the height, so the copy covers the whole locked buffer.
            var bytes = new byte[pixels.RowBytes * pixels.Size.Height];
            Marshal.Copy(pixels.Address, bytes, 0, bytes.Length);
            // Each 4-byte chunk is one pixel, and it counts as lit when any of its first three
            // channels exceeds 20; more than 1000 such pixels are required on the black
            // background.
            Assert.True(bytes.Chunk(4).Count(pixel => pixel.Take(3).Max() > 20) > 1000);
        }
        scene.Close();
    }
}
