/*
 * Defines the backend steps the application layer calls. Repair takes the result of PrepareAsync,
 * so preparation must run first. Launch takes an optional callback that receives an int once the
 * game has started.
 */
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Small testable backend boundary for the application layer.</summary>
public interface ILauncherBackend
{
    Task<AuthorityPreparationResult> PrepareAsync(string clientRoot, CancellationToken cancellationToken);
    Task ExecuteRepairAsync(string clientRoot, AuthorityPreparationResult preparation,
        IProgress<PatchDownloadProgress>? progress, CancellationToken cancellationToken);
    Task LaunchAsync(string clientRoot, Action<int>? onStarted, CancellationToken cancellationToken);
}
