/*
 * Holds the outcome of one composite client scan: a state for each manifest file, for each managed
 * deletion and for each unknown file found on disk. The computed members reduce these lists to a
 * single up-to-date flag and to separate counts of repairs, stock recoveries, deletions and
 * conflicts.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record UnknownClientFileScan(
    string Path,
    long Size,
    UnknownClientFileDisposition Disposition);

public sealed record CompositeClientScanResult(
    IReadOnlyList<CompositeClientFileScan> Files,
    IReadOnlyList<CompositeManagedDeletionScan>? Deletions = null,
    IReadOnlyList<UnknownClientFileScan>? UnknownFiles = null)
{
    /// <summary>
    /// A null Deletions or UnknownFiles list becomes an empty array here, so every member below can
    /// enumerate without null checks.
    /// </summary>
    public IReadOnlyList<CompositeManagedDeletionScan> ManagedDeletions => Deletions ?? [];
    public IReadOnlyList<UnknownClientFileScan> DiscoveredUnknownFiles => UnknownFiles ?? [];

    /// <summary>
    /// Empty lists satisfy All, so a scan with no files, no deletions and no unknown files counts
    /// as current.
    /// </summary>
    public bool IsCurrent => Files.All(static file => file.State == ClientFileState.Valid)
                             && ManagedDeletions.All(static deletion => deletion.State == ManagedDeletionState.AlreadyAbsent)
                             && DiscoveredUnknownFiles.All(static file => file.Disposition != UnknownClientFileDisposition.Conflict);

    /// <summary>
    /// Missing, size-mismatched and hash-mismatched files all count; only files with the Ilf
    /// authority are included.
    /// </summary>
    public int IlfRepairCount => Files.Count(static file =>
        file.File.Authority == EffectiveClientFileAuthority.Ilf &&
        file.State is not ClientFileState.Valid);

    public int StockRecoveryCount => Files.Count(static file =>
        file.File.Authority == EffectiveClientFileAuthority.Baseline &&
        file.State is not ClientFileState.Valid);

    /// <summary>
    /// Deletions in the Conflict state are left out here and counted separately below.
    /// </summary>
    public int ManagedDeletionCount => ManagedDeletions.Count(static deletion => deletion.State == ManagedDeletionState.Required);

    public int ManagedDeletionConflictCount =>
        ManagedDeletions.Count(static deletion => deletion.State == ManagedDeletionState.Conflict);

    public int UnknownFileConflictCount =>
        DiscoveredUnknownFiles.Count(static file => file.Disposition == UnknownClientFileDisposition.Conflict);
}
