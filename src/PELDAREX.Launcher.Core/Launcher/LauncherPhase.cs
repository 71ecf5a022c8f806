/*
 * Lists the phases the launcher shows, from startup through scanning, repair, conflicts and
 * failures to launch, plus a two-value realm online or offline state.
 */
namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Every launcher-visible condition.</summary>
public enum LauncherPhase
{
    Starting,
    ConfigurationRequired,
    ClientRequired,
    CheckingAuthority,
    Scanning,
    RepairAvailable,
    Repairing,
    VerifyingRepair,
    StockRecoveryRequired,
    ManagedFileConflict,
    UnknownFileConflict,
    Offline,
    TrustFailure,
    RepairFailure,
    Ready,
    FinalVerification,
    Launching,
    GameRunning
}

public enum RealmServiceState
{
    Online,
    Offline
}
