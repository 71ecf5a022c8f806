/*
 * Downloads the files named in a repair plan into a fresh transaction folder under the staging
 * root, checks each one's byte count and SHA-256 against the manifest, and then applies managed
 * deletions and installs the replacements into the client root. ExecuteAsync runs the steps in a
 * fixed order: validate the inputs and both roots, take a per-root lock, recover pending journals,
 * rescan the client, download concurrently, write the journal, delete, install, commit, and
 * finally clean up. Any failure before the commit rolls back every deletion and install recorded
 * so far. Concurrent downloads share one set of progress counters, guarded by a single lock
 * object.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Result of a patch that completed. Warnings hold cleanup failures that happened after the commit.
/// The ExecuteAsync below sets DeletedFiles on success, using an empty list when there were no
/// deletions.
/// </summary>
public sealed record PatchExecutionResult(
    IReadOnlyList<PatchInstalledFile> Files,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<PatchDeletedFile>? DeletedFiles = null);

/// <summary>
/// Owns one HttpClient for the life of the instance, so dispose the executor when it is no longer
/// needed.
/// </summary>
public sealed class PatchExecutor : IDisposable
{
    /// <summary>
    /// Used for the copy buffer and for both file streams: 128 * 1024 = 131072 bytes.
    /// </summary>
    private const int BufferSize = 128 * 1024;
    private readonly HttpClient _httpClient;
    private readonly PatchExecutorOptions _options;

    /// <summary>
    /// The default handler does not follow redirects, so a 3xx reaches DownloadAndVerifyAsync and
    /// is rejected there. It also does not decompress, so the counted bytes and the hash cover the
    /// raw response body.
    /// </summary>
    public PatchExecutor(PatchExecutorOptions? options = null)
        : this(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        }, options)
    { }

    /// <summary>
    /// Options are validated before the HttpClient exists, so invalid options throw without
    /// creating a client. The client uses its default constructor, so it disposes the handler when
    /// the client is disposed.
    /// </summary>
    public PatchExecutor(HttpMessageHandler handler, PatchExecutorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _options = options ?? new PatchExecutorOptions();
        _options.Validate();
        _httpClient = new HttpClient(handler);
    }

    /// <summary>
    /// Runs the patch flow without managed deletions.
    /// </summary>
    /// <remarks>
    /// Callers that need removals must call <see cref="ExecuteAsync(string, string,
    /// PatchManifest, RepairPlan, IReadOnlyList{ManagedDeletionAction},
    /// IProgress{PatchDownloadProgress}?, CancellationToken)"/> with the deletions to apply.
    /// </remarks>
    public async Task<PatchExecutionResult> ExecuteAsync(
        string clientRoot,
        string stagingRoot,
        PatchManifest manifest,
        RepairPlan plan,
        IProgress<PatchDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An empty deletion array makes ValidateDeletions and the deletion loop no-ops, leaving a
        // transaction that only replaces files.
        return await ExecuteAsync(
                clientRoot,
                stagingRoot,
                manifest,
                plan,
                Array.Empty<ManagedDeletionAction>(),
                progress,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads and installs a repair plan, promoting every replacement only after all
    /// downloads and SHA-256 checks have succeeded, then journals and applies managed
    /// deletions in the same transaction.
    /// </summary>
    /// <remarks>
    /// Patch execution takes an exclusive per-client-root lock and requires both roots to
    /// be non-overlapping safe directories before staging. Hash mismatches and unsafe
    /// paths fail before promotion. If any file cannot be replaced or deleted,
    /// already-promoted repairs and deletions are rolled back from transaction backups.
    ///
    /// Pending recovery for <paramref name="clientRoot"/> and <paramref name="stagingRoot"/>
    /// is run under the lock before a new transaction is staged.
    /// </remarks>
    /// <param name="deletions">The managed deletions to apply, including their expected hashes.
    /// A path that the plan also repairs is rejected.</param>
    public async Task<PatchExecutionResult> ExecuteAsync(
        string clientRoot,
        string stagingRoot,
        PatchManifest manifest,
        RepairPlan plan,
        IReadOnlyList<ManagedDeletionAction> deletions,
        IProgress<PatchDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deletions);
        // Deletions are checked before the plan, so a malformed deletion fails without touching
        // the manifest or the file system.
        ValidateDeletions(deletions);
        // Checks the plan against the manifest and returns the total byte count, which is used as
        // the denominator for download progress.
        long totalDownloadSize = RepairPlanValidator.Validate(manifest, plan);
        // The comparison ignores case, so a deletion of "data/A.bin" conflicts with a repair of
        // "Data/a.bin".
        var repairPaths = plan.Actions.Select(action => action.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (deletions.Any(deletion => repairPaths.Contains(deletion.Path)))
        {
            throw new PatchManifestException(
                "A path cannot be replaced and deleted in the same patch transaction.");
        }
        var safeClientRoot = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
        var safeStagingRoot = PatchPathPolicy.RequireSafeRoot(
            stagingRoot,
            "Staging root");
        // Keeping staging outside the client root means the transaction folder is never itself a
        // file inside the client tree.
        PatchPathPolicy.EnsureDistinctNonOverlappingRoots(
            safeClientRoot,
            safeStagingRoot);
        // A cancelled call exits before it creates or holds the lock file, and before recovery can
        // change anything.
        cancellationToken.ThrowIfCancellationRequested();
        // The using declaration holds the lock until the method exits, which includes the rollback
        // in the catch block below. Another ExecuteAsync on the same root cannot interleave.
        using var transactionLock = PatchTransactionLock.Acquire(safeClientRoot);
        // Recovery runs before the rescan, so the repair reasons are compared against the client
        // state after any interrupted transaction has been resolved.
        PatchRecoveryJournal.RecoverPending(safeClientRoot, safeStagingRoot);
        // A stale plan throws here, before the transaction folder or the journal exists, so there
        // is nothing to roll back.
        await ValidateCurrentRepairReasonsAsync(
            safeClientRoot,
            manifest,
            plan,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The "N" format gives 32 hex digits with no hyphens. Each run therefore stages into its
        // own uniquely named folder and leaves other contents of the staging root alone.
        var transactionId = Guid.NewGuid().ToString("N");
        var transactionRoot = Path.Combine(
            safeStagingRoot,
            ".peldarex-patch-" + transactionId);
        // These two counters are read and written only under progressLock, because several
        // download tasks update them at once.
        long downloadedBytes = 0;
        int completedFiles = 0;
        var progressLock = new object();
        // These lists record exactly what has been applied. The catch block undoes only the
        // entries they contain.
        var installations = new List<PatchInstallation>();
        var appliedDeletions = new List<ManagedDeletionTransaction>();
        try
        {
            Directory.CreateDirectory(transactionRoot);
            // The check runs again after the folder is created, so the real directory on disk is
            // confirmed as a safe root before anything is written into it.
            PatchPathPolicy.RequireSafeRoot(transactionRoot, "Transaction staging root");
            progress?.Report(new PatchDownloadProgress(
                0,
                plan.Actions.Count,
                0,
                totalDownloadSize,
                string.Empty));

            // Select starts a task for every action at once. The semaphore then lets at most
            // MaximumConcurrentDownloads of them run past WaitAsync together.
            using var limiter = new SemaphoreSlim(
                _options.MaximumConcurrentDownloads,
                _options.MaximumConcurrentDownloads);
            await Task.WhenAll(plan.Actions.Select(async action =>
            {
                // WaitAsync is outside the try block, so a wait cancelled before it gets a slot
                // does not release a slot it never took.
                await limiter.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    string stagedPath = PatchPathPolicy.ResolveUnderRoot(
                        transactionRoot,
                        action.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
                    // The reparse-point check runs after the parent directories are created, so it
                    // sees every directory the staged file will be written through.
                    PatchPathPolicy.EnsureNoReparsePoints(
                        transactionRoot,
                        action.Path);
                    await DownloadAndVerifyAsync(
                        action,
                        stagedPath,
                        bytes =>
                        {
                            // Updating the counter and reporting inside one lock gives each report
                            // a consistent pair of byte and file counts. Without the lock,
                            // concurrent chunks could report out of order or lose increments.
                            lock (progressLock)
                            {
                                downloadedBytes += bytes;
                                progress?.Report(new PatchDownloadProgress(
                                    completedFiles,
                                    plan.Actions.Count,
                                    downloadedBytes,
                                    totalDownloadSize,
                                    action.Path));
                            }
                        },
                        cancellationToken).ConfigureAwait(false);
                    // A file counts as complete only after its hash check has passed inside
                    // DownloadAndVerifyAsync.
                    lock (progressLock)
                    {
                        completedFiles++;
                        progress?.Report(new PatchDownloadProgress(
                            completedFiles,
                            plan.Actions.Count,
                            downloadedBytes,
                            totalDownloadSize,
                            action.Path));
                    }
                }
                finally
                {
                    limiter.Release();
                }
            })).ConfigureAwait(false);
            // The journal is written only after every download has been verified, and before any
            // client file changes. A later RecoverPending call can then find this transaction if
            // the process stops partway through.
            PatchRecoveryJournal.Write(
                transactionRoot,
                transactionId,
                plan.Actions,
                deletions);
            // Deletions are applied before any install. Each one joins appliedDeletions only after
            // Delete returns, so a delete that throws is not rolled back by this method.
            foreach (var deletion in deletions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                appliedDeletions.Add(ManagedFileDeletion.Delete(
                    safeClientRoot,
                    deletion,
                    transactionId));
            }

            var installer = new PatchFileInstaller();
            int installed = 0;
            // Install happens after every file has downloaded and verified successfully.
            progress?.Report(new PatchDownloadProgress(
                0,
                plan.Actions.Count,
                0,
                0,
                string.Empty,
                PatchProgressStage.Installing));
            foreach (var action in plan.Actions)
            {
                // A cancellation raised here or at the end of the loop lands in the catch block,
                // which rolls back the installs and deletions already applied.
                cancellationToken.ThrowIfCancellationRequested();
                string sourcePath = PatchPathPolicy.ResolveUnderRoot(
                    transactionRoot,
                    action.Path);
                // The installation is recorded only after Install returns. A failed Install is
                // left to the catch block for whatever was applied before it.
                installations.Add(installer.Install(
                    safeClientRoot,
                    transactionRoot,
                    action,
                    sourcePath,
                    transactionId));
                installed++;
                progress?.Report(new PatchDownloadProgress(
                    installed,
                    plan.Actions.Count,
                    0,
                    0,
                    action.Path,
                    PatchProgressStage.Installing));
                cancellationToken.ThrowIfCancellationRequested();
            }
            progress?.Report(new PatchDownloadProgress(
                plan.Actions.Count,
                plan.Actions.Count,
                0,
                0,
                string.Empty,
                PatchProgressStage.Finalizing));
            // After the commit, failures in backup or staging cleanup become warnings instead of
            // triggering rollback, because the patch counts as applied.
            PatchRecoveryJournal.Commit(transactionRoot);

            var warnings = new List<string>();
            var deletedFiles = new List<PatchDeletedFile>(appliedDeletions.Count);
            // An index loop is used so the finalized installation can replace the original entry.
            // If finalizing fails, the original entry, with its backup path, stays in the result.
            for (int index = 0; index < installations.Count; index++)
            {
                var installation = installations[index];
                try
                {
                    installation = PatchFileInstaller.FinalizeBackup(installation);
                    installations[index] = installation;
                }
                catch (Exception ex)
                {
                    warnings.Add(
                        "Installed '" + installation.Action.Path +
                        "', but its transaction backup could not be removed: " +
                        ex.Message);
                }
            }
            foreach (var deletion in appliedDeletions)
            {
                // The file is already gone once the journal is committed, so it is listed even when
                // its backup cannot be removed, as installs are.
                deletedFiles.Add(new PatchDeletedFile(deletion.Action.Path));
                try
                {
                    ManagedFileDeletion.Finalize(deletion);
                }
                catch (Exception ex)
                {
                    warnings.Add(
                        "Deleted '" + deletion.Action.Path +
                        "', but its transaction backup could not be removed: " +
                        ex.Message);
                }
            }
            // The staging tree is removed last, after all backups are finalized. A failure here
            // only adds a warning.
            var cleanupException = TryDeleteTransactionRoot(transactionRoot);
            if (cleanupException is not null)
            {
                warnings.Add(
                    "Patch installation succeeded, but transaction staging cleanup was incomplete: " +
                    cleanupException.Message);
            }
            IReadOnlyList<PatchInstalledFile> files = installations
                .Select(installation => new PatchInstalledFile(
                    installation.Action.Path,
                    installation.OriginallyExisted,
                    installation.BackupPath))
                .ToList();
            return new PatchExecutionResult(files, warnings, deletedFiles);
        }
        catch (Exception executionException)
        {
            var rollbackErrors = new List<Exception>();
            // Undoing runs in reverse: the installs newest first, then the deletions newest first.
            // This mirrors the order in which they were applied, deletions first and installs
            // after.
            foreach (var installation in installations.AsEnumerable().Reverse())
            {
                try
                {
                    PatchFileInstaller.Rollback(installation);
                }
                catch (Exception ex)
                {
                    rollbackErrors.Add(ex);
                }
            }
            foreach (var deletion in appliedDeletions.AsEnumerable().Reverse())
            {
                try
                {
                    ManagedFileDeletion.Rollback(deletion);
                }
                catch (Exception ex)
                {
                    rollbackErrors.Add(ex);
                }
            }
            // The transaction folder is removed on failure as well, so staged downloads do not
            // pile up across attempts.
            var cleanupException = TryDeleteTransactionRoot(transactionRoot);
            if (cleanupException is not null)
            {
                rollbackErrors.Add(cleanupException);
            }
            if (rollbackErrors.Count > 0)
            {
                // The original failure comes first, followed by each rollback or cleanup error, so
                // the root cause is still visible.
                throw new AggregateException(
                    "Patch execution failed and rollback or transaction cleanup was incomplete.",
                    new[] { executionException }.Concat(rollbackErrors));
            }
            // When rollback was complete, the original exception is rethrown with its stack trace
            // intact. The throw after it is never reached.
            ExceptionDispatchInfo.Capture(executionException).Throw();
            throw;
        }
    }

    /// <summary>
    /// Validates a caller-supplied deletion action set. Each managed path must be canonical,
    /// unique after case-insensitive normalization, and carry a valid SHA-256 hash.
    /// </summary>
    private static void ValidateDeletions(
        IReadOnlyList<ManagedDeletionAction> deletions)
    {
        // Paths are compared ignoring case, so "Data/a.bin" followed by "data/A.bin" fails on the
        // second Add as a duplicate.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var deletion in deletions)
        {
            if (deletion is null)
            {
                throw new PatchManifestException(
                    "Managed deletion actions cannot be null.");
            }
            var normalizedPath = PatchPathPolicy.NormalizeManifestPath(deletion.Path);
            // A path must already equal its normalized form, not merely normalize to a valid one.
            // A hash that is not SHA-256 also fails, because deletions are hash-checked against
            // the file they remove.
            if (!string.Equals(normalizedPath, deletion.Path, StringComparison.Ordinal) ||
                !paths.Add(normalizedPath) ||
                !ManifestValuePolicy.IsSha256(deletion.PreviousSha256))
            {
                throw new PatchManifestException(
                    "Managed deletion action for '" + deletion.Path +
                    "' is invalid or duplicated.");
            }
        }
    }

    /// <summary>
    /// Re-scans each planned path against the manifest immediately before replacement and
    /// rejects the plan when a recorded repair reason no longer matches the current client
    /// state, before durable recovery records or staged content are produced.
    /// </summary>
    private static async Task ValidateCurrentRepairReasonsAsync(
        string clientRoot,
        PatchManifest manifest,
        RepairPlan plan,
        CancellationToken cancellationToken)
    {
        // An empty plan returns without scanning, since there are no reasons to confirm.
        if (plan.IsEmpty)
        {
            return;
        }
        // ToDictionary throws if the manifest lists the same path twice under case-insensitive
        // comparison. The indexer below expects every action path to be present in the manifest.
        var manifestFiles = manifest.Files.ToDictionary(
            file => file.Path,
            StringComparer.OrdinalIgnoreCase);
        // The scan covers only the planned files, so files outside the plan do not add scan work
        // or affect this check.
        var selectedManifest = new PatchManifest(
            manifest.SchemaVersion,
            manifest.Release,
            plan.Actions.Select(action => manifestFiles[action.Path]).ToArray());
        var scanner = new ClientScanner();
        var scan = await scanner.ScanAsync(
            clientRoot,
            selectedManifest,
            cancellationToken).ConfigureAwait(false);
        var currentReasons = scan.Files.ToDictionary(
            file => file.File.Path,
            file => file.State,
            StringComparer.OrdinalIgnoreCase);

        foreach (var action in plan.Actions)
        {
            // Suppose the plan recorded one state for a file but the file now scans as another,
            // for example because it changed after planning. The plan is then rejected rather than
            // repairing on out-of-date information.
            if (currentReasons[action.Path] != action.Reason)
            {
                throw new PatchManifestException(
                    "Repair reason for '" + action.Path +
                    "' is stale or does not match the current client state.");
            }
        }
    }

    private async Task DownloadAndVerifyAsync(
        RepairAction action,
        string stagedPath,
        Action<int> reportBytes,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, action.SourceUrl);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body streams straight
        // to disk instead of being buffered in memory.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Redirects are refused outright, so content comes only from the URL given in the
        // manifest.
        if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399)
        {
            throw new PatchManifestException(
                "Patch download redirected for '" + action.Path + "'.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new PatchManifestException(
                $"Patch download failed for '{action.Path}' with HTTP {(int)response.StatusCode}.");
        }
        long? contentLength = response.Content.Headers.ContentLength;
        // A wrong Content-Length fails before any bytes are written. When the header is missing,
        // the byte checks in the loop enforce the size instead.
        if (contentLength is { } size && size != action.DownloadSize)
        {
            throw new PatchManifestException(
                "Patch download Content-Length differs from the manifest for '" +
                action.Path + "'.");
        }
        // CreateNew throws if a file already exists at the staged path, so two actions can never
        // write into the same staged file.
        await using (var output = new FileStream(
            stagedPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            // Write-through and flush make the verified file durable before promotion.
            FileOptions.WriteThrough | FileOptions.SequentialScan |
            FileOptions.Asynchronous))
        {
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);

            var buffer = new byte[BufferSize];
            long bytesRead = 0;
            while (true)
            {
                int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // Written as a subtraction to avoid overflowing the sum. For example, with
                // DownloadSize 100, bytesRead 80 and read 30, the test is 80 > 70, which throws
                // before the extra bytes are written.
                if (bytesRead > action.DownloadSize - read)
                {
                    throw new PatchManifestException(
                        "Patch download exceeds the manifest byte size for '" + action.Path + "'.");
                }
                bytesRead += read;
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                reportBytes(read);
            }
            // Catches a body that ended early, including when no Content-Length header was sent.
            if (bytesRead != action.DownloadSize)
            {
                throw new PatchManifestException(
                    "Patch download is truncated for '" + action.Path + "'.");
            }
            // FlushAsync moves the buffered data into the file. Flush(true) then asks the OS to
            // write it through to the disk.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            output.Flush(true);
        }

        // The hash is computed from a fresh read of the file on disk, so what gets verified is
        // what was actually written.
        await using var staged = new FileStream(
            stagedPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The hash is converted to lowercase hex and compared ordinally, so ExpectedSha256 must
        // also be lowercase hex to match.
        string sha256 = Convert.ToHexString(
            await SHA256.HashDataAsync(staged, cancellationToken).ConfigureAwait(false))
            .ToLowerInvariant();
        if (!string.Equals(sha256, action.ExpectedSha256, StringComparison.Ordinal))
        {
            throw new PatchManifestException(
                "Patch download SHA-256 differs from the manifest for '" + action.Path + "'.");
        }
    }

    /// <summary>
    /// Deletes this transaction's staging tree, returning cleanup failure information so a
    /// caller can distinguish installation success from incomplete temp cleanup.
    /// </summary>
    private static Exception? TryDeleteTransactionRoot(string transactionRoot)
    {
        // Never throws. A missing folder counts as success, and any exception is returned for the
        // caller to turn into a warning or a rollback error.
        try
        {
            if (Directory.Exists(transactionRoot))
            {
                Directory.Delete(transactionRoot, recursive: true);
            }
            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    /// <summary>
    /// Disposing the client also disposes its handler, including the default handler built by the
    /// first constructor.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// An OS-level exclusive, delete-on-close lock file named by a hash of the
    /// normalized client root, guarding against concurrent patch transactions
    /// for the same root.
    /// </summary>
    private sealed class PatchTransactionLock : IDisposable
    {
        private readonly FileStream _stream;

        public PatchTransactionLock(FileStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// On Windows the root is uppercased, so paths that differ only in case map to the same
        /// lock file. On other systems the case is kept. Hashing the root gives a fixed-length file
        /// name that is safe to use on disk.
        /// </summary>
        public static PatchTransactionLock Acquire(string clientRoot)
        {
            var comparableRoot = OperatingSystem.IsWindows()
                ? clientRoot.ToUpperInvariant()
                : clientRoot;

            var lockRoot = Path.Combine(Path.GetTempPath(), "PELDAREX.Launcher", "patch-locks");
            Directory.CreateDirectory(lockRoot);
            var safeLockRoot = PatchPathPolicy.RequireSafeRoot(
                lockRoot,
                "Patch lock root");
            var digest = Convert.ToHexString(
                    SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(comparableRoot)))
                .ToLowerInvariant() + ".lock";
            PatchPathPolicy.EnsureNoReparsePoints(safeLockRoot, digest);
            var lockFile = PatchPathPolicy.ResolveUnderRoot(safeLockRoot, digest);
            try
            {
                // FileShare.None makes a second open of the same lock file fail with an
                // IOException while the first handle is held. DeleteOnClose removes the file when
                // the handle closes.
                var stream = new FileStream(
                    lockFile,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.DeleteOnClose);
                return new PatchTransactionLock(stream);
            }
            catch (IOException exception)
            {
                throw new PatchManifestException(
                    "An exclusive patch transaction lock could not be acquired for this client root.",
                    exception);
            }
        }

        /// <summary>
        /// Errors on release are swallowed, so disposing the lock never replaces the exception that
        /// is already leaving ExecuteAsync.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _stream.Dispose();
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// Everything needed to finalize or roll back one installed file: its action, its destination, its
/// backup if any, whether the file existed before, and the directories the install created.
/// </summary>
internal sealed record PatchInstallation(
    RepairAction Action,
    string DestinationPath,
    string? BackupPath,
    bool OriginallyExisted,
    IReadOnlyList<string> CreatedDirectories);
