/*
 * Checks a client folder against an effective manifest in three passes: each file entry is tested
 * for presence, then size, then SHA-256; each tombstone is hashed to decide whether its file still
 * needs deleting; then the system subfolder is walked for files that no manifest list names. Each
 * entry's path passes PatchPathPolicy checks before the file is opened, and cancellation is
 * checked on every entry. The three lists are returned together as one CompositeClientScanResult.
 */
using System.Security.Cryptography;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Deep scanner for an already-effective stock-plus-ILF content set.
/// </summary>
public sealed class CompositeClientScanner
{
    public async Task<CompositeClientScanResult> ScanAsync(
        string clientRoot,
        EffectiveClientManifest manifest,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(manifest);

        var root = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
        var results = new List<CompositeClientFileScan>(manifest.Files.Count);

        foreach (var entry in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The path policy check runs before the path is resolved or opened, so a rejected
            // entry stops the scan before any read.
            PatchPathPolicy.EnsureNoReparsePoints(root, entry.Path);

            var localPath = PatchPathPolicy.ResolveUnderRoot(root, entry.Path);
            if (!File.Exists(localPath))
            {
                // A missing file records no hash, so the actual-hash value is null.
                results.Add(new CompositeClientFileScan(entry, ClientFileState.Missing, null));
                continue;
            }

            var info = new FileInfo(localPath);
            // Comparing length first avoids hashing a file whose size is wrong; for example, a
            // 10-byte file listed at 12 bytes becomes SizeMismatch without being read.
            if (info.Length != entry.Size)
            {
                results.Add(new CompositeClientFileScan(entry, ClientFileState.SizeMismatch, null));
                continue;
            }

            // The 128 KiB buffer and sequential-scan hint suit one forward pass over the whole
            // file, and FileShare.Read still lets other readers open it.
            await using var stream = new FileStream(
                localPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The digest is lowercased and compared ordinally, so it matches only when the
            // manifest stores lowercase hex.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))
                .ToLowerInvariant();
            var state = string.Equals(actual, entry.Sha256, StringComparison.Ordinal)
                ? ClientFileState.Valid
                : ClientFileState.HashMismatch;
            // The computed hash is kept for both outcomes, including mismatches.
            results.Add(new CompositeClientFileScan(entry, state, actual));
        }

        var deletions = new List<CompositeManagedDeletionScan>(manifest.Tombstones.Count);
        foreach (var tombstone in manifest.Tombstones)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PatchPathPolicy.EnsureNoReparsePoints(root, tombstone.Path);
            var localPath = PatchPathPolicy.ResolveUnderRoot(root, tombstone.Path);
            if (!File.Exists(localPath))
            {
                // If a tombstoned file is already gone, there is nothing to delete.
                deletions.Add(new CompositeManagedDeletionScan(tombstone, ManagedDeletionState.AlreadyAbsent, null));
                continue;
            }

            await using var stream = new FileStream(
                localPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))
                .ToLowerInvariant();
            // Matching the recorded previous hash means the file still holds the expected earlier
            // content and may be deleted; any other content is a Conflict. Tombstones get no size
            // precheck.
            var state = string.Equals(actual, tombstone.PreviousSha256, StringComparison.Ordinal)
                ? ManagedDeletionState.Required
                : ManagedDeletionState.Conflict;
            deletions.Add(new CompositeManagedDeletionScan(tombstone, state, actual));
        }

        // Non-enforced baseline files are never checked above but are still listed here, so they
        // are not reported as unknown; the set ignores case.
        var knownPaths = manifest.Files.Select(static file => file.Path)
            .Concat(manifest.NonEnforcedBaselineFiles.Select(static file => file.Path))
            .Concat(manifest.Tombstones.Select(static file => file.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknownFiles = EnumerateUnknownSystemFiles(root, knownPaths, cancellationToken);

        return new CompositeClientScanResult(results, deletions, unknownFiles);
    }

    private static IReadOnlyList<UnknownClientFileScan> EnumerateUnknownSystemFiles(
        string root,
        IReadOnlySet<string> knownPaths,
        CancellationToken cancellationToken)
    {
        // Only the system subfolder of the root is searched for unknown files.
        var systemRoot = Path.Combine(root, "system");
        if (!Directory.Exists(systemRoot))
        {
            // A client without a system folder reports no unknown files.
            return [];
        }

        if ((File.GetAttributes(systemRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new PatchManifestException("Client system directory cannot be a symbolic link or reparse point.");
        }

        var results = new List<UnknownClientFileScan>();
        // An explicit stack gives a depth-first walk without recursion.
        var pending = new Stack<string>();
        pending.Push(systemRoot);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();

            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                // Any reparse point among subfolders or files aborts the whole scan instead of
                // being skipped.
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new PatchManifestException($"Client system scan encountered a reparse point: '{child}'.");
                }
                pending.Push(child);
            }

            foreach (var file in Directory.EnumerateFiles(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new PatchManifestException($"Client system scan encountered a reparse point: '{file}'.");
                }

                // The path is made relative to the client root and given forward slashes, then
                // normalized, so it can match the manifest-style entries in knownPaths.
                var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                relative = PatchPathPolicy.NormalizeManifestPath(relative);
                if (knownPaths.Contains(relative))
                {
                    continue;
                }

                // Allowed runtime paths ending in .log, in any letter case, are logs; other
                // allowed paths are generated runtime files; anything else is a Conflict.
                var disposition = H5ClientRuntimePolicy.IsAllowedGeneratedRuntimePath(relative)
                    ? string.Equals(Path.GetExtension(relative), ".log", StringComparison.OrdinalIgnoreCase)
                        ? UnknownClientFileDisposition.AllowedRuntimeLog
                        : UnknownClientFileDisposition.AllowedGeneratedRuntimeFile
                    : UnknownClientFileDisposition.Conflict;
                results.Add(new UnknownClientFileScan(relative, new FileInfo(file).Length, disposition));
            }
        }

        // Sorting ordinally by path gives the same order no matter how the directory walk went.
        return results.OrderBy(static file => file.Path, StringComparer.Ordinal).ToArray();
    }
}
