using System;
using System.Collections.Generic;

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
        LauncherPhase.Idle or
        LauncherPhase.UpToDate or
        LauncherPhase.RepairAvailable or
        LauncherPhase.Ready or
        LauncherPhase.Completed or
        LauncherPhase.Failed or
        LauncherPhase.Cancelled;
    /// <summary>
    /// The "or" chain is one pattern on Phase, so a null ClientRoot blocks checking in every phase.
    /// Unlike selection, checking stays off after Completed or Failed.
    /// </summary>
    public bool CanCheck => ClientRoot is not null &&
        Phase is LauncherPhase.ClientRequired or
        LauncherPhase.Idle or
        LauncherPhase.UpToDate or
        LauncherPhase.RepairAvailable or
        LauncherPhase.Ready or
        LauncherPhase.Cancelled;
    public bool CanRepair => Phase == LauncherPhase.RepairAvailable;
    public bool CanPlay => Phase == LauncherPhase.Ready;
    /// <summary>
    /// These are exactly the busy phases, which no other action allows.
    /// </summary>
    public bool CanCancel => Phase is LauncherPhase.Checking or LauncherPhase.Downloading or LauncherPhase.Repairing or LauncherPhase.FinalVerification;
}
