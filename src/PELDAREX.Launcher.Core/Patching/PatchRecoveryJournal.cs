/*
 * Records and replays a crash-recovery journal for patch transactions. Write saves a versioned
 * document to the transaction directory, listing each installed file with its expected hash and
 * whether it existed before, together with the deletions. Commit removes that journal.
 * RecoverPending scans the staging root for transaction directories; for each one with a journal,
 * it validates the document, undoes installations and then deletions in reverse order using hidden
 * backup files beside the targets, and deletes the directory. BackupPath and CandidatePath derive
 * those hidden names from the client path and the transaction id, so recovery can find them again.
 */
namespace PELDAREX.Launcher.Core.Patching;

using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// OriginallyExisted decides whether recovery may delete a file at this path when no backup of it
/// exists.
/// </summary>
internal sealed record PatchRecoveryInstall(
    string Path,
    string ExpectedSha256,
    bool OriginallyExisted);

internal sealed record PatchRecoveryJournalDocument(
    int SchemaVersion,
    string TransactionId,
    IReadOnlyList<PatchRecoveryInstall> Installations,
    IReadOnlyList<ManagedDeletionAction> Deletions);

internal static class PatchRecoveryJournal
{
    private const string JournalName = "recovery-journal.json";
    private const int SchemaVersion = 1;

    /// <summary>
    /// FileMode.CreateNew makes a second journal in the same transaction root fail instead of
    /// overwriting the first. WriteThrough plus Flush(true) push the bytes to disk before the
    /// method returns.
    /// </summary>
    public static void Write(
        string transactionRoot,
        string transactionId,
        IReadOnlyList<RepairAction> installations,
        IReadOnlyList<ManagedDeletionAction> deletions)
    {
        var document = new PatchRecoveryJournalDocument(
            SchemaVersion,
            transactionId,
            installations.Select(action => new PatchRecoveryInstall(
                action.Path,
                action.ExpectedSha256,
                action.Reason != ClientFileState.Missing)).ToArray(),
            deletions.ToArray());
        var bytes = Encoding.UTF8.GetBytes(StrictManifestJson.Serialize(document));
        using (var stream = new FileStream(
            Path.Combine(transactionRoot, JournalName),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 16384,
            FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
    }

    public static void RecoverPending(string clientRoot, string stagingRoot)
    {
        var client = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
        var staging = PatchPathPolicy.RequireSafeRoot(stagingRoot, "Staging root");
        // Each matching directory is handled in turn, and an exception stops recovery of the
        // directories that remain.
        foreach (var transaction in Directory.EnumerateDirectories(staging, ".peldarex-patch-*"))
        {
            // A reparse-point transaction directory is refused before anything inside it is read.
            var attributes = File.GetAttributes(transaction);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new PatchManifestException("Recovery refused a reparse-point transaction root: '" + transaction + "'.");
            }

            var journalPath = Path.Combine(transaction, JournalName);
            // A directory without a journal is removed with no rollback; this matches what Commit
            // leaves behind.
            if (!File.Exists(journalPath))
            {
                DeleteSafeTransactionRoot(transaction);
                continue;
            }

            var document = StrictManifestJson.Parse<PatchRecoveryJournalDocument>(
                File.ReadAllText(journalPath),
                "Patch recovery journal");
            Validate(document);

            // Entries are replayed in reverse of their recorded order, so the last change is
            // undone first.
            foreach (var installation in document.Installations.Reverse())
            {
                RecoverInstallation(client, document.TransactionId, installation);
            }

            foreach (var deletion in document.Deletions.Reverse())
            {
                RecoverDeletion(client, document.TransactionId, deletion);
            }

            DeleteSafeTransactionRoot(transaction);
        }
    }

    /// <summary>
    /// Deleting the journal commits the transaction: a later RecoverPending deletes the directory
    /// without rolling anything back.
    /// </summary>
    public static void Commit(string transactionRoot)
    {
        var path = Path.Combine(transactionRoot, JournalName);
        if (!File.Exists(path))
        {
            throw new PatchManifestException("Patch recovery journal disappeared before transaction commit.");
        }

        File.Delete(path);
    }

    public static string BackupPath(string clientRoot, string path, string transactionId, bool deletion)
    {
        var resolved = PatchPathPolicy.ResolveUnderRoot(clientRoot, path);
        var directory = Path.GetDirectoryName(resolved)!;
        // Deletion backups and install backups use different suffixes, so both kinds can exist for
        // the same path in one transaction.
        var backupKind = deletion ? "peldarex-delete-backup" : "peldarex-backup";
        // Example: "data/a.pak" with id "abc" becomes "data/.a.pak.abc.peldarex-backup" beside the
        // original file.
        return Path.Combine(directory, $".{Path.GetFileName(resolved)}.{transactionId}.{backupKind}");
    }

    public static string CandidatePath(string clientRoot, string path, string transactionId)
    {
        var resolved = PatchPathPolicy.ResolveUnderRoot(clientRoot, path);
        return Path.Combine(
            Path.GetDirectoryName(resolved)!,
            $".{Path.GetFileName(resolved)}.{transactionId}.peldarex-candidate");
    }

    /// <summary>
    /// There are three cases. If a backup exists, it is restored over or into the destination.
    /// Otherwise, a file that did not exist before is removed, but only when its hash still
    /// matches. In every other case the file is left as it is. A leftover candidate file is deleted
    /// in all cases.
    /// </summary>
    private static void RecoverInstallation(
        string clientRoot,
        string transactionId,
        PatchRecoveryInstall installation)
    {
        var destination = PatchPathPolicy.ResolveUnderRoot(clientRoot, installation.Path);
        var backup = BackupPath(clientRoot, installation.Path, transactionId, deletion: false);
        var candidate = CandidatePath(clientRoot, installation.Path, transactionId);
        if (File.Exists(backup))
        {
            if (File.Exists(destination))
            {
                // File.Replace moves the backup's contents over the destination and removes the
                // backup; the null argument means no extra copy of the replaced file is kept.
                File.Replace(backup, destination, null, true);
            }
            else
            {
                File.Move(backup, destination);
            }
        }
        else if (!installation.OriginallyExisted && File.Exists(destination))
        {
            // The hash check stops recovery from deleting a file whose content is no longer what
            // the transaction installed.
            if (!MatchesHash(destination, installation.ExpectedSha256))
            {
                throw new PatchManifestException(
                    "Recovery refused to remove changed transaction file '" + installation.Path + "'.");
            }

            File.Delete(destination);
        }

        if (File.Exists(candidate))
        {
            File.Delete(candidate);
        }
    }

    private static void RecoverDeletion(
        string clientRoot,
        string transactionId,
        ManagedDeletionAction deletion)
    {
        var destination = PatchPathPolicy.ResolveUnderRoot(clientRoot, deletion.Path);
        var backup = BackupPath(clientRoot, deletion.Path, transactionId, deletion: true);
        // Without a deletion backup there is nothing to restore, so the path is left unchanged.
        if (!File.Exists(backup))
        {
            return;
        }

        if (File.Exists(destination))
        {
            throw new PatchManifestException(
                "Recovery refused to overwrite a file recreated at '" + deletion.Path + "'.");
        }

        File.Move(backup, destination);
    }

    private static void Validate(PatchRecoveryJournalDocument document)
    {
        // TryParseExact with "N" accepts uppercase hex, but ToString("N") is lowercase, so the
        // round-trip comparison rejects an id such as an uppercase one. Only canonical 32-digit
        // lowercase ids reach the backup file names.
        if (document.SchemaVersion != SchemaVersion ||
            !Guid.TryParseExact(document.TransactionId, "N", out var parsedTransactionId) ||
            !string.Equals(
                parsedTransactionId.ToString("N"),
                document.TransactionId,
                StringComparison.Ordinal) ||
            document.Installations is null ||
            document.Deletions is null)
        {
            throw new PatchManifestException("Patch recovery journal identity or schema is invalid.");
        }

        // One case-insensitive set covers both lists, so "Data/a.pak" and "data/A.pak", or a path
        // that is both installed and deleted, count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var installation in document.Installations)
        {
            if (installation is null)
            {
                throw new PatchManifestException("Patch recovery journal contains a null installation.");
            }

            var normalized = PatchPathPolicy.NormalizeManifestPath(installation.Path);
            // The stored path must already be in the exact form that NormalizeManifestPath
            // returns.
            if (!string.Equals(normalized, installation.Path, StringComparison.Ordinal) ||
                !ManifestValuePolicy.IsSha256(installation.ExpectedSha256) ||
                !paths.Add(normalized))
            {
                throw new PatchManifestException("Patch recovery journal contains an invalid installation.");
            }
        }

        foreach (var deletion in document.Deletions)
        {
            if (deletion is null)
            {
                throw new PatchManifestException("Patch recovery journal contains a null deletion.");
            }

            var normalized = PatchPathPolicy.NormalizeManifestPath(deletion.Path);
            if (!string.Equals(normalized, deletion.Path, StringComparison.Ordinal) ||
                !ManifestValuePolicy.IsSha256(deletion.PreviousSha256) ||
                !paths.Add(normalized))
            {
                throw new PatchManifestException("Patch recovery journal contains an invalid deletion.");
            }
        }
    }

    internal static bool MatchesHash(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        // The hash is compared as lowercase hex, so an expected value with uppercase digits never
        // matches.
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return string.Equals(actual, expected, StringComparison.Ordinal);
    }

    private static void DeleteSafeTransactionRoot(string transactionRoot)
    {
        // Every entry is checked before deleting, so a reparse point anywhere in the tree aborts
        // before the recursive delete.
        foreach (var entry in Directory.EnumerateFileSystemEntries(
            transactionRoot,
            "*",
            SearchOption.AllDirectories))
        {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
            {
                throw new PatchManifestException(
                    "Recovery refused reparse-point transaction content: '" + entry + "'.");
            }
        }

        Directory.Delete(transactionRoot, true);
    }
}
