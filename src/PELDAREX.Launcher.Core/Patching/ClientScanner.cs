/*
 * Compares a client directory with a manifest without writing to it. Each entry is checked for
 * reparse points, resolved under the root, and classified as missing, wrong size, or hashed and
 * compared by SHA-256. The size check comes first so that wrong-length files are never read. The
 * result record reports whether every entry is valid and how many need repair.
 */
using System.Security.Cryptography;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>Scan result for one manifest entry.</summary>
public sealed record ClientFileScan(
    PatchFileEntry File,
    ClientFileState State,
    string? ActualSha256 = null);

/// <summary>
/// Complete read-only inspection of a client directory against one signed manifest.
/// </summary>
public sealed record ClientScanResult(IReadOnlyList<ClientFileScan> Files)
{
    /// <summary>
    /// An empty file list counts as current, with RepairCount zero.
    /// </summary>
    public bool IsCurrent => Files.All(file => file.State == ClientFileState.Valid);

    public int RepairCount => Files.Count(file => file.State != ClientFileState.Valid);
}

/// <summary>
/// Streams client files and verifies exact size plus SHA-256 content.
/// The service is read-only and intentionally does not create or modify anything.
/// </summary>
public sealed class ClientScanner
{
    public async Task<ClientScanResult> ScanAsync(
        string clientRoot,
        PatchManifest manifest,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        PatchManifestValidator.Validate(manifest);

        var root = Path.GetFullPath(clientRoot);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Client root does not exist: '{root}'.");

        var results = new List<ClientFileScan>(manifest.Files.Count);
        foreach (var entry in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reparse points along the entry path are rejected before the path is resolved and
            // opened.
            PatchPathPolicy.EnsureNoReparsePoints(root, entry.Path);
            var candidate = PatchPathPolicy.ResolveUnderRoot(root, entry.Path);
            if (!File.Exists(candidate))
            {
                results.Add(new ClientFileScan(entry, ClientFileState.Missing));
                continue;
            }

            var info = new FileInfo(candidate);
            // A length mismatch is reported without hashing, so ActualSha256 stays null for
            // missing and wrong-size files.
            if (info.Length != entry.Size)
            {
                results.Add(new ClientFileScan(entry, ClientFileState.SizeMismatch));
                continue;
            }

            await using var stream = new FileStream(
                candidate,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Hashing streams the file in 128 KiB buffered sequential reads rather than loading it
            // whole.
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            var actual = Convert.ToHexString(hash).ToLowerInvariant();
            // The lowercase hex digest is compared ordinally and kept in the result for both valid
            // and mismatched files.
            var state = string.Equals(actual, entry.Sha256, StringComparison.Ordinal)
                ? ClientFileState.Valid
                : ClientFileState.HashMismatch;
            results.Add(new ClientFileScan(entry, state, actual));
        }

        return new ClientScanResult(results);
    }
}
