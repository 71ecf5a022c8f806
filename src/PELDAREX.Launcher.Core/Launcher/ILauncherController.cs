using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Progress suitable for the one shared portrait and desktop view.</summary>
public sealed record LauncherProgress(
    int CompletedFiles,
    int TotalFiles,
    long CompletedBytes,
    long TotalBytes,
    string Path,
    PatchProgressStage Stage = PatchProgressStage.Downloading)
{
    /// <summary>
    /// Byte progress wins when a byte total is known; file counts are the fallback. The clamp keeps
    /// overshoot at 100, for example 5 of 4 files shows 100.
    /// </summary>
    public double Percentage => TotalBytes > 0
        ? Math.Clamp(CompletedBytes * 100.0 / TotalBytes, 0, 100)
        : TotalFiles > 0 ? Math.Clamp(CompletedFiles * 100.0 / TotalFiles, 0, 100) : 0;
}

/// <summary>One repairable manifest entry; never the whole user profile.</summary>
public sealed record StockRecoveryIssue(string Path, ClientFileState State);

/// <summary>
/// Headless launcher behavior consumed by both window adapters: the main-thread state and command
/// surface consumed by the native UI.
/// </summary>
public interface ILauncherController
{
    /// <summary>
    /// Snapshot holds the current state, and SnapshotChanged passes the replacement snapshot to
    /// handlers.
    /// </summary>
    LauncherSnapshot Snapshot { get; }
    bool ReducedMotion { get; }
    event EventHandler<LauncherSnapshot>? SnapshotChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SelectClientAsync(string clientRoot, CancellationToken cancellationToken = default);
    Task CheckAsync(CancellationToken cancellationToken = default);
    Task RepairAsync(CancellationToken cancellationToken = default);
    Task PlayAsync(CancellationToken cancellationToken = default);
    void SetReducedMotion(bool reducedMotion);
    /// <summary>
    /// Cancel is synchronous and returns no task to await.
    /// </summary>
    void Cancel();
}
