/*
 * Presents a fixed ConfigurationRequired snapshot and refuses client selection, check, repair and
 * play with faulted tasks carrying InvalidOperationException. The snapshot is built once and never
 * replaced, so only the reduced-motion flag can change.
 */
namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>
/// Honest shell-only controller for builds without release authority values.
/// It displays installed-client information but blocks patch/play actions.
/// </summary>
public sealed class ConfigurationRequiredLauncherController : ILauncherController
{
    private readonly LauncherSnapshot _snapshot;

    /// <summary>
    /// A null detail falls back to the built-in message about the missing endpoint, key, trust
    /// floor and executable; any non-null string, even empty, replaces it.
    /// </summary>
    public ConfigurationRequiredLauncherController(string? detail = null)
    {
        // Phase stays ConfigurationRequired and every count is zero because no client check can run without
        // configuration.
        _snapshot = new LauncherSnapshot(
            LauncherPhase.ConfigurationRequired,
            "PUBLICATION AUTHORITY AWAITS CONFIGURATION",
            null,
            null,
            0, 0, 0, 0, null, null,
            detail ?? "No production endpoint, pinned root key, trust floor or game executable has been embedded.",
            null);
    }

    public LauncherSnapshot Snapshot => _snapshot;
    public bool ReducedMotion { get; private set; }
    public event EventHandler<LauncherSnapshot>? SnapshotChanged;

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The event fires only here, so handlers subscribed after initialization must read
        // Snapshot directly.
        SnapshotChanged?.Invoke(this, _snapshot);
        return Task.CompletedTask;
    }

    public Task SelectClientAsync(
        string clientRoot,
        CancellationToken cancellationToken = default) => NotConfigured();

    public Task CheckAsync(CancellationToken cancellationToken = default) => NotConfigured();
    public Task RepairAsync(CancellationToken cancellationToken = default) => NotConfigured();
    public Task PlayAsync(CancellationToken cancellationToken = default) => NotConfigured();
    public void SetReducedMotion(bool reducedMotion) => ReducedMotion = reducedMotion;
    /// <summary>
    /// Nothing can be running, so there is nothing to cancel.
    /// </summary>
    public void Cancel() { }

    /// <summary>
    /// Returning a faulted task instead of throwing means the exception surfaces when the caller
    /// awaits, not when the method is called.
    /// </summary>
    private static Task NotConfigured() =>
        Task.FromException(new InvalidOperationException(
            "Production launcher authority is not configured."));
}
