namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// One managed file that a release tombstones; it is deleted only while it still has the hash the
/// managed release left behind.
/// </summary>
public sealed record ManagedDeletionAction(string Path, string PreviousSha256);

/// <summary>
/// A deletion applied inside a patch transaction: the file sits at BackupPath until the
/// transaction is finalized or rolled back.
/// </summary>
public sealed record ManagedDeletionTransaction(
    ManagedDeletionAction Action,
    string DestinationPath,
    string BackupPath);

/// <summary>
/// Moves a tombstoned managed file aside under the recovery journal's deletion backup name, so an
/// interrupted transaction can put it back.
/// </summary>
public static class ManagedFileDeletion
{
    public static ManagedDeletionTransaction Delete(
        string clientRoot,
        ManagedDeletionAction action,
        string transactionId)
    {
        ArgumentNullException.ThrowIfNull(action);
        var root = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
        PatchPathPolicy.EnsureNoReparsePoints(root, action.Path);
        var destination = PatchPathPolicy.ResolveUnderRoot(root, action.Path);
        // A file changed since the scan is user content now, so it is refused rather than removed.
        if (!PatchRecoveryJournal.MatchesHash(destination, action.PreviousSha256))
        {
            throw new PatchManifestException(
                "Managed file '" + action.Path + "' no longer matches its tombstone and was not deleted.");
        }

        var backup = PatchRecoveryJournal.BackupPath(root, action.Path, transactionId, deletion: true);
        File.Move(destination, backup, overwrite: false);
        return new ManagedDeletionTransaction(action, destination, backup);
    }

    /// <summary>
    /// After this the deletion cannot be rolled back, because the moved-aside copy is gone.
    /// </summary>
    public static void Finalize(ManagedDeletionTransaction deletion)
    {
        ArgumentNullException.ThrowIfNull(deletion);
        if (File.Exists(deletion.BackupPath))
        {
            File.Delete(deletion.BackupPath);
        }
    }

    public static void Rollback(ManagedDeletionTransaction deletion)
    {
        ArgumentNullException.ThrowIfNull(deletion);
        if (!File.Exists(deletion.BackupPath))
        {
            throw new PatchManifestException($"Rollback backup is unavailable for deleted '{deletion.Action.Path}'.");
        }

        // The move does not overwrite, so a file recreated at the path is never replaced.
        File.Move(deletion.BackupPath, deletion.DestinationPath, overwrite: false);
    }
}
