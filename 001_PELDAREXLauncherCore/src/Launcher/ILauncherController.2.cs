namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Main-thread state and command surface consumed by the native UI.</summary>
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
