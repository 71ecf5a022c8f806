/*
 * Builds a publication directory from signed inputs and returns a list of every file's path, size
 * and SHA-256. A pinned root key verifies the key set, the key set verifies the current
 * publication, and that document names the baseline and release to verify next. Overlay files are
 * checked against the release and copied with all signed inputs into a hidden staging directory.
 * The staged tree is inventoried, a sums file is written, and every listed file is rehashed. Only
 * then is staging renamed to the output path; on any exception staging is deleted.
 */
using System.Security.Cryptography;
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Materializes one verified, retention-complete publication tree from signed
/// production inputs and exact static object sources.
///
/// <para>All bytes are copied, hashed, and independently reverified before the
/// immutable roots publish. Mutable current projections are written last only
/// as derivatives of verified exact roots. No release root is trusted until its
/// signature verifies.</para>
/// </summary>
public static class PublicationCandidateAssembler
{
    /// <summary>
    /// Builds a publication tree and returns its canonical root inventory.
    /// </summary>
    public static async Task<IReadOnlyList<PublicationInventoryEntry>> AssembleAsync(
        PublicationAssemblyRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The output must not exist as a file or directory, so an earlier publication is never
        // merged into or overwritten.
        var output = Path.GetFullPath(request.OutputRoot);
        if (Directory.Exists(output) || File.Exists(output))
            throw new PatchManifestException("Publication output already exists.");
        var parent = Directory.GetParent(output)?.FullName
            ?? throw new PatchManifestException("Publication output must have a parent directory.");
        // The parent is created before RequireSafeRoot runs, and the path that call returns is
        // what staging is built from.
        Directory.CreateDirectory(parent);
        parent = PatchPathPolicy.RequireSafeRoot(parent, "Publication parent");
        // Staging sits beside the output under a dot-prefixed name with a fresh GUID, so
        // concurrent runs do not collide and the final Directory.Move stays on one volume, which
        // that call requires.
        var staging = Path.Combine(parent,
            $".{Path.GetFileName(output)}.building-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            var rootKey = await File.ReadAllBytesAsync(
                request.RootPublicKeyPath, cancellationToken);
            P256KeyIdentity.ValidateSubjectPublicKeyInfo(rootKey);
            // The registry holds only the single key read from RootPublicKeyPath, so every later
            // verification traces back to that one key.
            var verifier = new SignedAuthorityVerifier(new PinnedRootKeyRegistry([rootKey]));
            var keySetBytes = await ReadAsync(
                request.TrustedKeySetPayloadPath, cancellationToken);
            var keySetEnvelope = await ReadEnvelopeAsync(
                request.TrustedKeySetSignaturePath, cancellationToken);
            // The verified key set is passed to each later verify call, so current, baseline and
            // release are all checked against it.
            var keySet = verifier.VerifyTrustedKeySet(keySetBytes, keySetEnvelope);

            var currentBytes = await ReadAsync(
                request.CurrentPayloadPath, cancellationToken);
            var currentEnvelope = await ReadEnvelopeAsync(
                request.CurrentSignaturePath, cancellationToken);
            var current = verifier.VerifyCurrentPublication(
                currentBytes, currentEnvelope, keySet);
            // Only the file names of the supplied paths are matched to the names the current
            // document references; directories may differ.
            RequireSourceName(request.BaselinePayloadPath,
                current.Document.Baseline.PayloadPath);
            RequireSourceName(request.BaselineSignaturePath,
                current.Document.Baseline.SignaturePath);
            RequireSourceName(request.ReleasePayloadPath,
                current.Document.Release.PayloadPath);
            RequireSourceName(request.ReleaseSignaturePath,
                current.Document.Release.SignaturePath);
            var baselineBytes = await ReadAsync(
                request.BaselinePayloadPath, cancellationToken);
            var baselineEnvelope = await ReadEnvelopeAsync(
                request.BaselineSignaturePath, cancellationToken);
            // The baseline is verified against the reference and publication sequence taken from
            // the current document, not from the request.
            var baseline = verifier.VerifyBaseline(
                current.Document.Baseline,
                current.Document.Baseline.PayloadPath,
                current.Document.Baseline.SignaturePath,
                baselineBytes,
                baselineEnvelope,
                keySet,
                current.Document.PublicationSequence);
            var releaseBytes = await ReadAsync(
                request.ReleasePayloadPath, cancellationToken);
            var releaseEnvelope = await ReadEnvelopeAsync(
                request.ReleaseSignaturePath, cancellationToken);
            // The release verification receives the whole verified current publication rather than
            // just its sequence.
            var release = verifier.VerifyRelease(
                current.Document.Release,
                current.Document.Release.PayloadPath,
                current.Document.Release.SignaturePath,
                releaseBytes,
                releaseEnvelope,
                keySet,
                current);
            // Both the baseline id and its inventory hash must match ordinally, so a release built
            // on a different baseline is rejected even if each signature is valid.
            if (!string.Equals(release.BaselineId, baseline.BaselineId, StringComparison.Ordinal)
                || !string.Equals(release.BaselineInventorySha256,
                    baseline.InventorySha256, StringComparison.Ordinal))
            {
                throw new PatchManifestException(
                    "Release does not identify the verified baseline.");
            }

            // Keys compare case-insensitively, so two overlay files whose paths differ only in
            // case make ToDictionary throw ArgumentException.
            var overlayFiles = EnumerateSafeFiles(request.OverlayRoot)
                .ToDictionary(item => item.RelativePath,
                    item => item.SourcePath, StringComparer.OrdinalIgnoreCase);
            // Equal counts plus the removal of each release path below mean the overlay matches
            // the release file set exactly; a repeated release path also fails, because its second
            // Remove finds nothing.
            if (overlayFiles.Count != release.Files.Count)
                throw new PatchManifestException("Overlay contains missing or extra files.");
            foreach (var file in release.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!overlayFiles.Remove(file.Path, out var source))
                    throw new PatchManifestException(
                        $"Overlay is missing '{file.Path}'.");
                // Each overlay file's size and hash are checked against the release entry before
                // it is copied.
                await VerifyFileAsync(
                    source, file.Size, file.Sha256, cancellationToken);
                // Objects are stored under their ObjectPath inside a directory named by the
                // release id, not under their overlay path.
                await CopyAsync(source, staging,
                    $"releases/{release.ReleaseId}/{file.ObjectPath}",
                    cancellationToken);
            }

            // D20 zero-pads the sequence, so 7 becomes 00000000000000000007 and ordinal sorting of
            // non-negative sequences matches numeric order.
            await CopyBytesAsync(keySetBytes, staging,
                $"keysets/{keySet.Document.KeySetSequence:D20}/trusted-key-set.json",
                cancellationToken);
            await CopyAsync(request.TrustedKeySetSignaturePath, staging,
                $"keysets/{keySet.Document.KeySetSequence:D20}/trusted-key-set.sig.json",
                cancellationToken);
            // Payloads are written from the bytes that were verified rather than read again from
            // disk.
            await CopyBytesAsync(baselineBytes, staging,
                current.Document.Baseline.PayloadPath, cancellationToken);
            await CopyAsync(request.BaselineSignaturePath, staging,
                current.Document.Baseline.SignaturePath, cancellationToken);
            await CopyBytesAsync(releaseBytes, staging,
                current.Document.Release.PayloadPath, cancellationToken);
            await CopyAsync(request.ReleaseSignaturePath, staging,
                current.Document.Release.SignaturePath, cancellationToken);
            await CopyBytesAsync(currentBytes, staging,
                $"publications/{current.Document.PublicationSequence:D20}/current.json",
                cancellationToken);
            await CopyAsync(request.CurrentSignaturePath, staging,
                $"publications/{current.Document.PublicationSequence:D20}/current.sig.json",
                cancellationToken);
            // The same current payload and signature are written twice: once under the numbered
            // publication directory and once under the fixed current directory.
            await CopyBytesAsync(currentBytes, staging, "current/current.json",
                cancellationToken);
            await CopyAsync(request.CurrentSignaturePath, staging, "current/current.sig.json",
                cancellationToken);
            // The inventory is taken before the sums file is written, so PUBLIC-SHA256SUMS does
            // not list itself.
            var inventory = await InventoryAsync(staging, cancellationToken);
            // Each line is the hash, two spaces, the size, two spaces, the path and a newline, for
            // example "<hash>  1024  current/current.json\n".
            var canonical = string.Concat(inventory.Select(entry =>
                $"{entry.Sha256}  {entry.Size}  {entry.Path}\n"));
            await CopyBytesAsync(Encoding.UTF8.GetBytes(canonical), staging,
                "PUBLIC-SHA256SUMS", cancellationToken);
            // Every staged file is read back and rehashed before the rename, confirming what was
            // written to disk.
            await VerifyInventoryAsync(staging, inventory, cancellationToken);
            // The rename is the last step, so the output path appears only once the whole tree has
            // passed verification.
            Directory.Move(staging, output);
            return inventory;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial staging tree before
            // rethrowing, leaving no output behind.
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Each input is checked to be a regular file, with no reparse point in its name, before its
    /// bytes are read.
    /// </summary>
    private static async Task<byte[]> ReadAsync(
        string path, CancellationToken cancellationToken)
    {
        EnsureRegularFile(path);
        return await File.ReadAllBytesAsync(path, cancellationToken);
    }

    private static async Task<SignedPayloadEnvelope> ReadEnvelopeAsync(
        string path, CancellationToken cancellationToken)
    {
        // The second argument makes invalid UTF-8 throw instead of being replaced, so a corrupted
        // envelope fails before parsing.
        var utf8 = new UTF8Encoding(false, true);
        var bytes = await ReadAsync(path, cancellationToken);
        return SignedPayloadEnvelopeJson.Parse(utf8.GetString(bytes));
    }

    /// <summary>
    /// Compares file names only; for example "/in/x/release.json" matches
    /// "releases/r1/release.json", and the comparison ignores case on Windows.
    /// </summary>
    private static void RequireSourceName(string source, string expectedRelativePath)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!string.Equals(
            Path.GetFileName(source),
            Path.GetFileName(expectedRelativePath),
            comparison))
        {
            throw new PatchManifestException(
                "Signed artifact source name does not match its publication reference.");
        }
    }

    /// <summary>
    /// Walks the overlay depth-first with an explicit stack and yields each file's normalized,
    /// slash-separated relative path with its full source path.
    /// </summary>
    private static IEnumerable<(string RelativePath, string SourcePath)> EnumerateSafeFiles(
        string rootPath)
    {
        var root = PatchPathPolicy.RequireSafeRoot(
            Path.GetFullPath(rootPath), "Overlay root");
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                // A directory that is a reparse point throws before it is pushed, so the walk
                // never descends through a link.
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                    throw new PatchManifestException(
                        $"Overlay contains a reparse point: '{child}'.");
                pending.Push(child);
            }
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                EnsureRegularFile(file);
                // Separators are turned into '/' before normalization, so results compare directly
                // with release manifest paths.
                var relative = Path.GetRelativePath(root, file)
                    .Replace(Path.DirectorySeparatorChar, '/');
                relative = PatchPathPolicy.NormalizeManifestPath(relative);
                PatchPathPolicy.EnsureNoReparsePoints(root, relative);
                yield return (relative, file);
            }
        }
    }

    /// <summary>
    /// Requires the parent to pass RequireSafeRoot and the file name to have no reparse point, then
    /// rejects directories and reparse points by attribute.
    /// </summary>
    private static void EnsureRegularFile(string path)
    {
        var full = Path.GetFullPath(path);
        PatchPathPolicy.EnsureNoReparsePoints(
            PatchPathPolicy.RequireSafeRoot(
                Path.GetDirectoryName(full) ?? throw new PatchManifestException(
                    "Publication input has no parent directory."), "Publication input parent"),
            Path.GetFileName(full));
        var attributes = File.GetAttributes(full);
        if ((attributes & FileAttributes.Directory) != 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new PatchManifestException(
                $"Publication input is not a regular file: '{path}'.");
        }
    }

    private static async Task VerifyFileAsync(
        string path,
        long expectedSize,
        string expectedHash,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // The length check runs first, so a size mismatch fails without hashing the whole file.
        if (info.Length != expectedSize)
            throw new PatchManifestException(
                $"Publication object size mismatch: '{path}'.");
        await using var stream = new FileStream(path,
            FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The hash is lowercase hex compared ordinally, so expected hashes must also be lowercase
        // to match.
        var actual = Convert.ToHexStringLower(
            await SHA256.HashDataAsync(stream, cancellationToken));
        if (!string.Equals(actual, expectedHash, StringComparison.Ordinal))
            throw new PatchManifestException(
                $"Publication object SHA-256 mismatch: '{path}'.");
    }

    /// <summary>
    /// Reads the source through ReadAsync, so it gets the same regular-file checks, then writes it
    /// through CopyBytesAsync.
    /// </summary>
    private static async Task CopyAsync(
        string source,
        string root,
        string relativePath,
        CancellationToken cancellationToken)
    {
        await CopyBytesAsync(
            await ReadAsync(source, cancellationToken),
            root,
            relativePath,
            cancellationToken);
    }

    private static async Task CopyBytesAsync(
        byte[] bytes,
        string root,
        string relativePath,
        CancellationToken cancellationToken)
    {
        // The relative path is normalized by the same policy as manifest paths before it is joined
        // to the root.
        var normalized = PatchPathPolicy.NormalizeManifestPath(relativePath);
        var destination = Path.GetFullPath(Path.Combine(
            root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // A trailing separator on the prefix keeps a sibling such as "stage2" from passing as
        // inside "stage".
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
            + Path.DirectorySeparatorChar;
        // An existing destination is rejected, so two inputs mapped to the same path throw instead
        // of overwriting each other.
        if (!destination.StartsWith(prefix, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal)
            || File.Exists(destination))
        {
            throw new PatchManifestException(
                $"Publication destination is unsafe or duplicated: '{relativePath}'.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await File.WriteAllBytesAsync(destination, bytes, cancellationToken);
    }

    /// <summary>
    /// Hashes every file under the staging root and returns the entries sorted by ordinal path, so
    /// the result and the sums file do not depend on enumeration order.
    /// </summary>
    private static async Task<IReadOnlyList<PublicationInventoryEntry>> InventoryAsync(
        string root, CancellationToken cancellationToken)
    {
        var entries = new List<PublicationInventoryEntry>();
        foreach (var file in Directory.EnumerateFiles(
            root, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, file)
                .Replace(Path.DirectorySeparatorChar, '/');
            await using var stream = File.OpenRead(file);
            var hash = Convert.ToHexStringLower(
                await SHA256.HashDataAsync(stream, cancellationToken));
            entries.Add(new PublicationInventoryEntry(
                relative, new FileInfo(file).Length, hash));
        }
        return entries.OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray();
    }

    private static async Task VerifyInventoryAsync(
        string root,
        IReadOnlyList<PublicationInventoryEntry> inventory,
        CancellationToken cancellationToken)
    {
        // Reuses VerifyFileAsync, so each entry is checked for size and then hash.
        foreach (var entry in inventory)
            await VerifyFileAsync(
                Path.Combine(root, entry.Path.Replace('/', Path.DirectorySeparatorChar)),
                entry.Size,
                entry.Sha256,
                cancellationToken);
    }
}
