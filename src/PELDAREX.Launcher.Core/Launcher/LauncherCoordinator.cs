/*
 * Runs a game-client launcher as a state machine that exposes its state as snapshots. Select,
 * check, repair and play pass one at a time through a semaphore gate, and each gets a linked
 * cancellation source that Cancel trips. Check, repair and play call the backend's PrepareAsync,
 * cache the result and pass it to PublishPreparation, which picks exactly one phase or throws.
 * Repair and play check the current phase and the cached preparation, so a check has to succeed
 * before either can run. Every state change goes through Publish, which replaces the snapshot and
 * then raises SnapshotChanged.
 */
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

public sealed class LauncherCoordinator : ILauncherController, IDisposable
{
    private readonly LauncherSettingsStore _settings;
    private readonly ILauncherBackend _backend;
    /// <summary>
    /// Count of one. RunExclusiveAsync waits with a zero timeout, so a second operation fails at
    /// once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Non-null only while an operation is inside RunExclusiveAsync, and Cancel acts through it.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    /// <summary>
    /// Holds the result of the latest PrepareAsync. Repair executes this plan and play requires it,
    /// so it is cleared whenever the client folder changes.
    /// </summary>
    private AuthorityPreparationResult? _preparation;
    /// <summary>
    /// Starts with no client root, so RequireClientRoot throws until InitializeAsync or
    /// SelectClientAsync publishes a snapshot that carries one.
    /// </summary>
    private LauncherSnapshot _snapshot = new(LauncherPhase.Starting, "AWAKENING THE REALM");

    public LauncherCoordinator(LauncherSettingsStore settings, ILauncherBackend backend)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
    }

    public LauncherSnapshot Snapshot => _snapshot;
    public bool ReducedMotion { get; private set; }

    public event EventHandler<LauncherSnapshot>? SnapshotChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A settings object that is missing or has a null root leaves the launcher waiting for a
        // folder and skips the check.
        var settings = _settings.Load();
        ReducedMotion = settings?.ReducedMotion ?? false;
        if (settings?.ClientRoot is null)
        {
            Publish(new LauncherSnapshot(LauncherPhase.ClientRequired, "CHOOSE YOUR LINEAGE II CLIENT"));
            return;
        }

        // The root has to be published before the check, because CheckAsync reads it from the
        // current snapshot and not from settings.
        Publish(new LauncherSnapshot(LauncherPhase.ClientRequired, "CLIENT PATH RESTORED", settings.ClientRoot));
        await CheckAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs through the same gate as check, repair and play, so a running operation never acts on
    /// a folder other than the one the settings hold.
    /// </summary>
    public Task SelectClientAsync(string clientRoot, CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(token =>
        {
            // Validation runs inside the gate, so an invalid path throws before anything is saved.
            var root = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
            _settings.Save(new LauncherSettings(root, ReducedMotion));
            // Discards the scan of the previous folder, so repair and play stay blocked until a
            // new check runs.
            _preparation = null;
            Publish(new LauncherSnapshot(LauncherPhase.ClientRequired, "CLIENT SELECTED — READY TO VERIFY", root));
            return Task.CompletedTask;
        }, cancellationToken);
    }

    public Task CheckAsync(CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var clientRoot = RequireClientRoot();
            Publish(new LauncherSnapshot(LauncherPhase.CheckingAuthority, "VERIFYING SIGNED AUTHORITY", clientRoot));
            try
            {
                Publish(new LauncherSnapshot(LauncherPhase.Scanning, "READING THE CLIENT'S CURRENT STATE", clientRoot));
                // Any PatchManifestException, including the one PublishPreparation throws when no
                // phase fits, ends up as TrustFailure below.
                var preparation = await _backend.PrepareAsync(clientRoot, token).ConfigureAwait(false);
                _preparation = preparation;
                PublishPreparation(clientRoot, preparation);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The filter only catches cancellation of this operation's linked token. Any other
                // cancellation or unlisted exception propagates and leaves the Scanning snapshot
                // in place.
                Publish(new LauncherSnapshot(LauncherPhase.ClientRequired, "CHECK CANCELLED", clientRoot));
            }
            catch (HttpRequestException exception)
            {
                Publish(new LauncherSnapshot(LauncherPhase.Offline, "THE REALM CANNOT BE REACHED", clientRoot, Detail: exception.Message));
            }
            catch (PatchManifestException exception)
            {
                Publish(new LauncherSnapshot(LauncherPhase.TrustFailure, "AUTHORITY VERIFICATION FAILED", clientRoot, Detail: exception.Message));
            }
        }, cancellationToken);
    }

    public Task RepairAsync(CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var clientRoot = RequireClientRoot();
            // Both guards sit before the try, so this exception goes to the caller and is not
            // reported as a snapshot.
            if (_snapshot.Phase != LauncherPhase.RepairAvailable || _preparation is null)
            {
                throw new InvalidOperationException("Repair is available only after a trusted scan produces an ILF repair plan.");
            }

            // The total counts plan actions plus deletions, and the third count repeats the
            // deletions. For example, 3 actions and 2 deletions give a total of 5 with 2
            // deletions.
            Publish(new LauncherSnapshot(
                LauncherPhase.Repairing,
                "RESTORING THE PELDAREX RELEASE",
                clientRoot,
                null,
                _preparation.RepairPackage.RepairPlan.Actions.Count + _preparation.RepairPackage.DeletionActions.Count,
                0,
                _preparation.RepairPackage.DeletionActions.Count));
            // Reports run synchronously on whatever thread the backend reports from. Unlike
            // Progress<T>, nothing is posted to a synchronization context, so subscribers receive
            // snapshots on that thread.
            var progress = new InlineProgress<PatchDownloadProgress>(value =>
                Publish(new LauncherSnapshot(
                    LauncherPhase.Repairing,
                    "RESTORING THE PELDAREX RELEASE",
                    clientRoot,
                    new LauncherProgress(
                        value.CompletedFiles,
                        value.TotalFiles,
                        value.CompletedBytes,
                        value.TotalBytes,
                        value.Path,
                        value.Stage),
                    _preparation.RepairPackage.RepairPlan.Actions.Count + _preparation.RepairPackage.DeletionActions.Count,
                    0,
                    _preparation.RepairPackage.DeletionActions.Count)));
            try
            {
                await _backend.ExecuteRepairAsync(clientRoot, _preparation, progress, token).ConfigureAwait(false);
                // Success is not assumed. The client is rescanned, and the phase shown comes from
                // the fresh scan.
                Publish(new LauncherSnapshot(LauncherPhase.VerifyingRepair, "VERIFYING THE RESTORED CLIENT", clientRoot));
                var verified = await _backend.PrepareAsync(clientRoot, token).ConfigureAwait(false);
                _preparation = verified;
                PublishPreparation(clientRoot, verified);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // A cancelled repair may be partly applied, so it reports a failure and never
                // Ready.
                Publish(new LauncherSnapshot(
                    LauncherPhase.RepairFailure,
                    "REPAIR CANCELLED — CLIENT NOT DECLARED READY",
                    clientRoot));
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or HttpRequestException
                or PatchManifestException
                or AggregateException)
            {
                // The same filtered types, AggregateException included, become a failure snapshot.
                // Other exceptions propagate to the caller.
                Publish(new LauncherSnapshot(
                    LauncherPhase.RepairFailure,
                    "REPAIR COULD NOT BE COMPLETED",
                    clientRoot,
                    Detail: exception.Message));
            }
        }, cancellationToken);
    }

    public Task PlayAsync(CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var clientRoot = RequireClientRoot();
            // The guard throws outside the try, so it reaches the caller and does not become a
            // RepairFailure snapshot.
            if (_snapshot.Phase != LauncherPhase.Ready || _preparation is null || !_preparation.ClientScan.IsCurrent)
            {
                throw new InvalidOperationException("Play is available only after a trusted current scan.");
            }

            try
            {
                Publish(new LauncherSnapshot(
                    LauncherPhase.FinalVerification,
                    "PERFORMING FINAL AUTHORITY AND CLIENT VERIFICATION",
                    clientRoot));
                // The client is prepared again just before launch so that changes made since the
                // last check are caught. If anything is not clean, the resulting phase is
                // published and the game is not started.
                var finalPreparation = await _backend.PrepareAsync(clientRoot, token).ConfigureAwait(false);
                _preparation = finalPreparation;
                if (!finalPreparation.ClientScan.IsCurrent
                    || !finalPreparation.RepairPackage.RepairPlan.IsEmpty
                    || finalPreparation.RepairPackage.StockRecoveryFiles.Count > 0)
                {
                    PublishPreparation(clientRoot, finalPreparation);
                    return;
                }

                Publish(new LauncherSnapshot(LauncherPhase.Launching, "OPENING THE PORTAL", clientRoot));
                // The callback receives the game's process id and announces GameRunning. Once
                // LaunchAsync completes, the client is scanned again.
                await _backend.LaunchAsync(
                    clientRoot,
                    processId => Publish(new LauncherSnapshot(
                        LauncherPhase.GameRunning,
                        "THE GAME IS RUNNING",
                        clientRoot,
                        Detail: $"PELDAREX is monitoring game process {processId}.")),
                    token).ConfigureAwait(false);
                Publish(new LauncherSnapshot(LauncherPhase.Scanning, "THE PORTAL HAS CLOSED — VERIFYING THE CLIENT", clientRoot));
                var postPlay = await _backend.PrepareAsync(clientRoot, token).ConfigureAwait(false);
                _preparation = postPlay;
                PublishPreparation(clientRoot, postPlay);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation goes back to Ready, even if the cached preparation has already been
                // replaced by a newer scan.
                Publish(new LauncherSnapshot(
                    LauncherPhase.Ready,
                    "FINAL VERIFICATION CANCELLED",
                    clientRoot));
            }
            catch (HttpRequestException exception)
            {
                Publish(new LauncherSnapshot(
                    LauncherPhase.Offline,
                    "THE REALM CANNOT BE REACHED",
                    clientRoot,
                    Detail: exception.Message));
            }
            catch (PatchManifestException exception)
            {
                Publish(new LauncherSnapshot(
                    LauncherPhase.TrustFailure,
                    "FINAL AUTHORITY VERIFICATION FAILED",
                    clientRoot,
                    Detail: exception.Message));
            }
            catch (Exception exception) when (
                exception is IOException
                or InvalidOperationException
                or UnauthorizedAccessException)
            {
                // This also catches InvalidOperationException thrown by the backend during launch
                // or scanning.
                Publish(new LauncherSnapshot(
                    LauncherPhase.RepairFailure,
                    "THE CLIENT COULD NOT BE LAUNCHED",
                    clientRoot,
                    Detail: exception.Message));
            }
        }, cancellationToken);
    }

    public void Cancel()
    {
        // Does nothing when no operation is active.
        _activeCancellation?.Cancel();
    }

    public void SetReducedMotion(bool reducedMotion)
    {
        // This bypasses the gate. It saves right away, using the root from the snapshot or,
        // failing that, the stored one.
        ReducedMotion = reducedMotion;
        var root = _snapshot.ClientRoot ?? _settings.Load()?.ClientRoot;
        _settings.Save(new LauncherSettings(root!, reducedMotion));
    }

    private async Task RunExclusiveAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        // With a timeout of zero, WaitAsync returns false at once when another operation holds the
        // gate.
        if (!await _operation.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Another launcher operation is already active.");
        }

        // Linking the sources lets either the caller's token or Cancel stop the operation.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The assignment sits inside the try, so the finally always clears the source and
            // releases the gate.
            _activeCancellation = linked;
            await operation(linked.Token).ConfigureAwait(false);
        }
        finally
        {
            // The source is cleared before the gate is released, so this line can never wipe out
            // the source of the next operation.
            _activeCancellation = null;
            _operation.Release();
        }
    }

    private string RequireClientRoot()
    {
        return _snapshot.ClientRoot ?? throw new InvalidOperationException("A client root has not been selected.");
    }

    private void PublishPreparation(string clientRoot, AuthorityPreparationResult preparation)
    {
        // The release id is parsed on every call, even when the timestamp goes unused, so a
        // malformed id throws whichever branch applies.
        var release = IlfReleaseName.Parse(preparation.Release.ReleaseId);
        var preservedAt = new DateTimeOffset(release.UtcDate, release.UtcTime, TimeSpan.Zero);
        // The checks run in priority order: stock recovery, deletion conflicts, unknown files,
        // pending repair, then ready. Only the first match is published.
        if (preparation.RepairPackage.StockRecoveryFiles.Count > 0)
        {
            // Sorting by ordinal keeps the issue list in a stable order from one scan to the next.
            var recovery = preparation.RepairPackage.StockRecoveryFiles
                .Select(file => new StockRecoveryIssue(file.File.Path, file.State))
                .OrderBy(issue => issue.Path, StringComparer.Ordinal)
                .ToArray();
            Publish(new LauncherSnapshot(
                LauncherPhase.StockRecoveryRequired,
                "ORIGINAL CLIENT FILES REQUIRE RECOVERY",
                clientRoot,
                null,
                0,
                preparation.RepairPackage.StockRecoveryFiles.Count,
                StockRecoveryIssues: recovery));
            return;
        }

        if (preparation.RepairPackage.DeletionConflicts.Count > 0)
        {
            var paths = string.Join(
                ", ",
                preparation.RepairPackage.DeletionConflicts
                    .Select(deletion => deletion.Tombstone.Path)
                    .OrderBy(path => path, StringComparer.Ordinal));
            Publish(new LauncherSnapshot(
                LauncherPhase.ManagedFileConflict,
                "A MANAGED FILE WAS CHANGED LOCALLY AND WILL NOT BE DELETED",
                clientRoot,
                null,
                0,
                0,
                preparation.RepairPackage.DeletionConflicts.Count,
                Detail: paths));
            return;
        }

        if (preparation.RepairPackage.UnknownConflicts.Count > 0)
        {
            // Only the first five sorted paths are listed. With 8 unknown files, the detail shows
            // 5 names followed by " (+3 more)".
            var examples = preparation.RepairPackage.UnknownConflicts
                .Select(file => file.Path)
                .OrderBy(path => path, StringComparer.Ordinal)
                .Take(5)
                .ToArray();
            var remaining = preparation.RepairPackage.UnknownConflicts.Count - examples.Length;
            Publish(new LauncherSnapshot(
                LauncherPhase.UnknownFileConflict,
                "UNKNOWN FILES REQUIRE REVIEW",
                clientRoot,
                null,
                0,
                0,
                0,
                preparation.RepairPackage.UnknownConflicts.Count,
                Detail: string.Join(", ", examples) + (remaining > 0 ? $" (+{remaining} more)" : string.Empty)));
            return;
        }

        // Deletions alone are enough to offer a repair, even when the plan itself is empty.
        if (!preparation.RepairPackage.RepairPlan.IsEmpty || preparation.RepairPackage.DeletionActions.Count > 0)
        {
            Publish(new LauncherSnapshot(
                LauncherPhase.RepairAvailable,
                "AN PELDAREX RESTORATION IS READY",
                clientRoot,
                null,
                preparation.RepairPackage.RepairPlan.Actions.Count + preparation.RepairPackage.DeletionActions.Count,
                0,
                preparation.RepairPackage.DeletionActions.Count,
                0,
                preparation.Release.ReleaseId,
                preservedAt));
            return;
        }

        // Ready is reached only when no earlier branch matched and the scan reports the client as
        // current.
        if (preparation.ClientScan.IsCurrent)
        {
            Publish(new LauncherSnapshot(LauncherPhase.Ready, "THE REALM AWAITS", clientRoot));
            return;
        }

        // A scan that fits no phase is treated as a trust failure and is never treated as Ready.
        throw new PatchManifestException("The trusted scan did not resolve to a safe launcher state.");
    }

    private void Publish(LauncherSnapshot snapshot)
    {
        // The field is set before handlers run, so handlers that read Snapshot see the new state.
        // A handler that throws aborts the calling operation.
        _snapshot = snapshot;
        SnapshotChanged?.Invoke(this, snapshot);
    }

    public void Dispose()
    {
        // Cancels any active operation, then disposes the backend if it is disposable, and finally
        // disposes the gate.
        Cancel();
        _activeCancellation?.Dispose();
        (_backend as IDisposable)?.Dispose();
        _operation.Dispose();
    }

    /// <summary>
    /// Forwards each report straight to the delegate on the caller's thread.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
