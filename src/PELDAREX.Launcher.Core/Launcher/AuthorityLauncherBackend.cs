/*
 * Runs the three launcher stages for one client folder. Preparation either initializes first-run
 * trust state or prepares from existing state. Repair hands the prepared package to the patch
 * executor, using a staging directory. Launch starts the game and waits for it to exit.
 * ExecuteRepairAsync takes the result returned by PrepareAsync, so preparation must come first.
 */
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>
/// Combines authority preparation with the already-safe patch executor and
/// bounded game detachment. It does not publish manifests/keys as trust roots.
/// </summary>
public sealed class AuthorityLauncherBackend : ILauncherBackend, IDisposable
{
    private readonly AuthorityPreparationService _preparation;
    private readonly TrustStateStore _trustState;
    private readonly PatchExecutor _executor;
    private readonly GameProcessLauncher _game;
    private readonly string _stagingRoot;
    private readonly Func<string> _installationIdFactory;

    public AuthorityLauncherBackend(
        AuthorityPreparationService preparation,
        TrustStateStore trustState,
        PatchExecutor executor,
        GameProcessLauncher game,
        string stagingRoot,
        Func<string>? installationIdFactory = null)
    {
        _preparation = preparation ?? throw new ArgumentNullException(nameof(preparation));
        _trustState = trustState ?? throw new ArgumentNullException(nameof(trustState));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _game = game ?? throw new ArgumentNullException(nameof(game));
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        // The staging path is made absolute once here, so later changes to the process's current
        // directory do not move it.
        _stagingRoot = Path.GetFullPath(stagingRoot);
        // Without a factory, each first run gets a new GUID in hyphenated "D" form. The factory is
        // only invoked on the first-run branch of PrepareAsync.
        _installationIdFactory = installationIdFactory ?? (() => Guid.NewGuid().ToString("D"));
    }

    public Task<AuthorityPreparationResult> PrepareAsync(
        string clientRoot,
        CancellationToken cancellationToken)
    {
        // Either the state file or its ".bak" sibling counts as existing state. A surviving backup
        // therefore keeps the launcher off the first-run path even when the main file is gone.
        var stateExists = File.Exists(_trustState.StatePath) ||
            File.Exists(_trustState.StatePath + ".bak");
        return stateExists
            ? _preparation.PrepareExistingAsync(clientRoot, cancellationToken)
            : _preparation.InitializeFirstRunAsync(
                clientRoot, _installationIdFactory(), cancellationToken);
    }

    public async Task ExecuteRepairAsync(
        string clientRoot,
        AuthorityPreparationResult preparation,
        IProgress<PatchDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        // Creates the staging directory before each repair; CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(_stagingRoot);
        await _executor.ExecuteAsync(
            clientRoot,
            _stagingRoot,
            preparation.RepairPackage.ExecutorManifest,
            preparation.RepairPackage.RepairPlan,
            preparation.RepairPackage.DeletionActions,
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task LaunchAsync(
        string clientRoot,
        Action<int> onStarted,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onStarted);
        // Cancellation is checked before the game starts, because afterwards the token can only
        // end the wait.
        cancellationToken.ThrowIfCancellationRequested();
        // Disposing the Process object on exit or error releases its handle but does not terminate
        // the game.
        using var process = _game.Launch(clientRoot);
        onStarted(process.Id);
        // A cancelled token makes this wait throw OperationCanceledException while the game itself
        // keeps running.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Only the preparation service and executor are disposed; the trust store and game
        // launcher are left to their owner.
        _preparation.Dispose();
        _executor.Dispose();
    }
}
