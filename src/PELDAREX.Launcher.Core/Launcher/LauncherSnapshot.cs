namespace PELDAREX.Launcher.Core.Launcher;

public sealed record LauncherSnapshot(
    LauncherPhase Phase,
    string Status,
    string? ClientRoot = null,
    LauncherProgress? Progress = null,
    int IlfRepairCount = 0,
    int StockRecoveryCount = 0,
    int ManagedDeletionCount = 0,
    int UnknownFileCount = 0,
    string? UpdateName = null,
    DateTimeOffset? UpdatePublishedUtc = null,
    string? Detail = null,
    IReadOnlyList<StockRecoveryIssue>? StockRecoveryIssues = null)
{
    /// <summary>
    /// Selection is open in every resting phase, including after failure or cancellation, but never
    /// while work is running.
    /// </summary>
    public bool CanSelectClient => Phase is LauncherPhase.ClientRequired or
        LauncherPhase.RepairAvailable or
        LauncherPhase.Ready or
        LauncherPhase.StockRecoveryRequired or
        LauncherPhase.ManagedFileConflict or
        LauncherPhase.UnknownFileConflict or
        LauncherPhase.Offline or
        LauncherPhase.TrustFailure or
        LauncherPhase.RepairFailure;
    /// <summary>
    /// The "or" chain is one pattern on Phase, so a null ClientRoot blocks checking in every phase.
    /// Unlike selection, checking stays off after a conflict or failure.
    /// </summary>
    public bool CanCheck => ClientRoot is not null &&
        Phase is LauncherPhase.ClientRequired or
        LauncherPhase.RepairAvailable or
        LauncherPhase.Ready;
    public bool CanRepair => Phase == LauncherPhase.RepairAvailable;
    public bool CanPlay => Phase == LauncherPhase.Ready;
    /// <summary>
    /// These are exactly the busy phases, which no other action allows.
    /// </summary>
    public bool CanCancel => Phase is LauncherPhase.CheckingAuthority or LauncherPhase.Scanning or LauncherPhase.Repairing or LauncherPhase.VerifyingRepair or LauncherPhase.FinalVerification;
}
