/*
 * Collects what a composite repair needs: the executor manifest, the repair plan, the stock files
 * to recover, the deletion actions, and the deletion and unknown-file conflicts, with any null
 * optional list exposed as empty.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record CompositeRepairPackage(
    PatchManifest ExecutorManifest,
    RepairPlan RepairPlan,
    IReadOnlyList<CompositeClientFileScan> StockRecoveryFiles,
    IReadOnlyList<ManagedDeletionAction>? ManagedDeletions = null,
    IReadOnlyList<CompositeManagedDeletionScan>? ManagedDeletionConflicts = null,
    IReadOnlyList<UnknownClientFileScan>? UnknownFileConflicts = null)
{
    public IReadOnlyList<ManagedDeletionAction> DeletionActions => ManagedDeletions ?? [];
    public IReadOnlyList<CompositeManagedDeletionScan> DeletionConflicts => ManagedDeletionConflicts ?? [];
    public IReadOnlyList<UnknownClientFileScan> UnknownConflicts => UnknownFileConflicts ?? [];
}
