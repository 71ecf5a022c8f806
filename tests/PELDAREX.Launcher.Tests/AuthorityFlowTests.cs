/*
 * Drives a LauncherCoordinator end to end against publications made by StubPublisher and served
 * from memory by StubRealm, asserting the phase each step lands in. Each test publishes a
 * sequence, builds a coordinator, and selects a client folder copied from the stub's stock files,
 * optionally with the overlay or the old patch file added. It then runs check, repair or play and
 * inspects Snapshot and the files on disk. Snapshots raised by coordinators built here are
 * appended to a shared list, so tests can assert on intermediate phases and progress after a call
 * returns. The realm's Served, Alter, Offline and BlockCurrent switches are changed between calls
 * to simulate rollbacks, tampered bytes, an unreachable authority and a stalled request.
 */
using System.Diagnostics;
using PELDAREX.Launcher.Core.Launcher;
using PELDAREX.Launcher.Core.Patching;
using PELDAREX.Stubs;

namespace PELDAREX.Launcher.Tests;

/// <summary>The signed check → repair → play flow against publications made by the stub publisher.</summary>
public sealed class AuthorityFlowTests : IDisposable
{
    /// <summary>
    /// Owns the temporary folder, the publications and the in-memory authority; Dispose removes
    /// them all.
    /// </summary>
    private readonly StubRealm _realm = new();
    /// <summary>
    /// Collects every snapshot raised by coordinators made through Coordinator, in order; a test
    /// clears it when it wants only the snapshots of a later call.
    /// </summary>
    private readonly List<LauncherSnapshot> _snapshots = [];

    public void Dispose() => _realm.Dispose();

    private Task<SealedReleaseProfile> PublishAsync(long sequence) => _realm.PublishAsync(sequence);

    private LauncherCoordinator Coordinator(SealedReleaseProfile profile, IProcessStarter? starter = null)
    {
        var coordinator = _realm.Coordinator(profile, starter);
        // Additions take the list's lock so snapshots raised from more than one thread do not race
        // on the list.
        coordinator.SnapshotChanged += (_, snapshot) => { lock (_snapshots) _snapshots.Add(snapshot); };
        return coordinator;
    }

    private string Client(bool withOverlay, bool withOldPatch) => _realm.Client(withOverlay, withOldPatch);

    /// <summary>
    /// Awaiting the check before reading Snapshot means assertions see the phase the check ended
    /// in, not an intermediate one.
    /// </summary>
    private async Task<LauncherSnapshot> CheckAsync(LauncherCoordinator coordinator)
    {
        await coordinator.CheckAsync();
        return coordinator.Snapshot;
    }

    [Fact]
    public async Task AFreshInstallIsReadyAndAMissingOrChangedIlfFileOffersRepair()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));

        // A client that already carries the overlay is expected to be Ready, and the first check
        // is expected to write the trust state file under appdata.
        Assert.Equal(LauncherPhase.Ready, (await CheckAsync(coordinator)).Phase);
        Assert.True(File.Exists(_realm.Temp.Path("appdata", "PELDAREX", "Launcher", "trust-state-v1.json")));
        File.Delete(_realm.Temp.Path("client", "system", "peldarex.dat"));
        // With peldarex.dat gone, one ILF file needs repair; editing L2.ini next makes two,
        // because the deleted file is still missing.
        Assert.Equal((LauncherPhase.RepairAvailable, 1), ((await CheckAsync(coordinator)).Phase, coordinator.Snapshot.IlfRepairCount));
        _realm.Temp.Write("client/system/L2.ini", "[Edited]");
        Assert.Equal((LauncherPhase.RepairAvailable, 2), ((await CheckAsync(coordinator)).Phase, coordinator.Snapshot.IlfRepairCount));
    }

    [Fact]
    public async Task RepairDownloadsTheIlfFilesDeletesATombstonedFileAndReverifies()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: false, withOldPatch: true));
        var offer = await CheckAsync(coordinator);
        // Without the overlay, three ILF repairs are expected, plus one managed deletion for
        // old-patch.dat, whose "old patch" content matches the tombstone hash given in
        // PublishAsync.
        Assert.Equal((LauncherPhase.RepairAvailable, 3, 1), (offer.Phase, offer.IlfRepairCount, offer.ManagedDeletionCount));

        await coordinator.RepairAsync();

        Assert.Equal(LauncherPhase.Ready, coordinator.Snapshot.Phase);
        Assert.Equal("peldarex patch data", File.ReadAllText(_realm.Temp.Path("client", "system", "peldarex.dat")));
        Assert.Equal("[PELDAREX]", File.ReadAllText(_realm.Temp.Path("client", "system", "L2.ini")));
        Assert.False(File.Exists(_realm.Temp.Path("client", "system", "old-patch.dat")));
        // These three assertions rely on _snapshots having recorded progress during the repair: a
        // download that had moved some bytes, an install stage, and the re-verification phase.
        Assert.Contains(_snapshots, snapshot => snapshot.Progress is { Stage: PatchProgressStage.Downloading, CompletedBytes: > 0 });
        Assert.Contains(_snapshots, snapshot => snapshot.Progress is { Stage: PatchProgressStage.Installing });
        Assert.Contains(_snapshots, snapshot => snapshot.Phase == LauncherPhase.VerifyingRepair);
    }

    [Fact]
    public async Task AWrongDownloadRollsBackAndEndsInRepairFailure()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: false, withOldPatch: true));
        await CheckAsync(coordinator);
        // Reversing the served bytes of peldarex.dat makes its SHA-256 check fail during the
        // repair.
        _realm.Alter = (path, bytes) => path.EndsWith("files/system/peldarex.dat") ? [.. bytes.Reverse()] : bytes;

        await coordinator.RepairAsync();

        Assert.Equal(LauncherPhase.RepairFailure, coordinator.Snapshot.Phase);
        Assert.Contains("SHA-256", coordinator.Snapshot.Detail);
        // The expected rollback puts L2.ini back to stock and restores old-patch.dat, and the
        // failed download leaves no peldarex.dat behind.
        Assert.Equal("[Stock]", File.ReadAllText(_realm.Temp.Path("client", "system", "L2.ini")));
        Assert.True(File.Exists(_realm.Temp.Path("client", "system", "old-patch.dat")));
        Assert.False(File.Exists(_realm.Temp.Path("client", "system", "peldarex.dat")));

        _realm.Alter = null;
        await CheckAsync(coordinator);
        // Replacing old-patch.dat with a directory of the same name means the managed deletion no
        // longer finds the file its tombstone describes, so the repair must still fail.
        File.Delete(_realm.Temp.Path("client", "system", "old-patch.dat"));
        Directory.CreateDirectory(_realm.Temp.Path("client", "system", "old-patch.dat"));
        await coordinator.RepairAsync();
        Assert.Equal(LauncherPhase.RepairFailure, coordinator.Snapshot.Phase);
    }

    [Fact]
    public async Task AForwardUpgradeIsAcceptedWhileARollbackOrAChangedSignatureIsATrustFailure()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));
        await CheckAsync(coordinator);
        // Keeps the root of publication 1 so it can be served again after the client has moved to
        // publication 2.
        var first = _realm.Served;
        await PublishAsync(2);

        Assert.Equal(LauncherPhase.Ready, (await CheckAsync(coordinator)).Phase);
        // The accepted forward upgrade is expected to be persisted, so the stored publication
        // sequence is now 2.
        Assert.Equal(2, TrustStateJson.Parse(File.ReadAllText(_realm.Temp.Path("appdata", "PELDAREX", "Launcher", "trust-state-v1.json"))).PublicationSequence);
        var second = _realm.Served;
        _realm.Served = first;
        // Serving publication 1 after 2 was accepted must be refused as a rollback.
        Assert.Equal(LauncherPhase.TrustFailure, (await CheckAsync(coordinator)).Phase);
        Assert.Contains("rollback", coordinator.Snapshot.Detail);
        _realm.Served = second;
        // The rewrite swaps the first character of the signature value: an "A" becomes "B" and
        // anything else becomes "A", so the signature always differs from the signed one.
        _realm.Alter = (path, bytes) => path == "current/current.sig.json"
            ? System.Text.Encoding.UTF8.GetBytes(System.Text.RegularExpressions.Regex.Replace(
                System.Text.Encoding.UTF8.GetString(bytes), "(\"signature\": \")(.)", match => match.Groups[1].Value + (match.Groups[2].Value == "A" ? "B" : "A")))
            : bytes;
        Assert.Equal(LauncherPhase.TrustFailure, (await CheckAsync(coordinator)).Phase);
        Assert.Contains("signature", coordinator.Snapshot.Detail);
    }

    [Fact]
    public async Task DamagedStockChangedManagedAndUnknownFilesAndAnUnreachableRealmEachStopTheClient()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));

        // A stock file with different bytes is expected to be reported as the only stock recovery
        // issue, with a hash mismatch.
        _realm.Temp.Write("client/maps/17_25.unr", "damaged!!");
        var stock = await CheckAsync(coordinator);
        Assert.Equal(LauncherPhase.StockRecoveryRequired, stock.Phase);
        Assert.Equal(new StockRecoveryIssue("maps/17_25.unr", ClientFileState.HashMismatch), Assert.Single(stock.StockRecoveryIssues!));
        _realm.Temp.Write("client/maps/17_25.unr", "stock map");
        // A tombstoned file whose content no longer matches its tombstone hash is expected to stop
        // the client as a managed file conflict.
        _realm.Temp.Write("client/system/old-patch.dat", "edited old patch");
        Assert.Equal(LauncherPhase.ManagedFileConflict, (await CheckAsync(coordinator)).Phase);
        File.Delete(_realm.Temp.Path("client", "system", "old-patch.dat"));
        _realm.Temp.Write("client/system/cheat.dll", "extra");
        // Both files are extra, but Detail is expected to name only cheat.dll, so the l2.log
        // runtime log is tolerated.
        _realm.Temp.Write("client/system/l2.log", "allowed runtime log");
        var unknown = await CheckAsync(coordinator);
        Assert.Equal((LauncherPhase.UnknownFileConflict, "system/cheat.dll"), (unknown.Phase, unknown.Detail));
        File.Delete(_realm.Temp.Path("client", "system", "cheat.dll"));
        Assert.Equal(LauncherPhase.Ready, (await CheckAsync(coordinator)).Phase);
        // Offline makes the realm's handler throw HttpRequestException on every request, which the
        // check is expected to report as Offline.
        _realm.Offline = true;
        Assert.Equal(LauncherPhase.Offline, (await CheckAsync(coordinator)).Phase);
    }

    [Fact]
    public async Task PlayVerifiesStartsTheGameShowsItRunningAndVerifiesAfterItExits()
    {
        var starter = new RecordingStarter();
        using var coordinator = Coordinator(await PublishAsync(1), starter);
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));
        await CheckAsync(coordinator);
        // Clearing here leaves only the snapshots raised by PlayAsync, so the next assertion can
        // check their exact sequence.
        _snapshots.Clear();

        await coordinator.PlayAsync();

        // The starter records what it was asked to run: l2.exe under the client's system folder,
        // started in that folder.
        Assert.Equal(_realm.Temp.Path("client", "system", "l2.exe"), starter.Started!.FileName);
        Assert.Equal(_realm.Temp.Path("client", "system"), starter.Started.WorkingDirectory);
        Assert.Equal(
            [LauncherPhase.FinalVerification, LauncherPhase.Launching, LauncherPhase.GameRunning, LauncherPhase.Scanning, LauncherPhase.Ready],
            _snapshots.Select(snapshot => snapshot.Phase));
        // With the system folder gone, the check can no longer reach a playable state, and
        // PlayAsync is expected to throw rather than start anything.
        Directory.Delete(_realm.Temp.Path("client", "system"), recursive: true);
        await coordinator.CheckAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.PlayAsync());
    }

    [Fact]
    public async Task ACheckCanBeCancelledWhileItWaitsForTheAuthority()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));
        // RunContinuationsAsynchronously keeps TrySetResult in the handler from running the test's
        // continuation inline on the request's thread.
        _realm.BlockCurrent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The check is started without awaiting it, so the test can act while the request for
        // current.json is held open.
        var check = coordinator.CheckAsync();
        await _realm.BlockCurrent.Task;
        // While the check waits on the authority, cancelling is offered, and repairing or
        // selecting another client is expected to throw.
        Assert.True(coordinator.Snapshot.CanCancel);
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RepairAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.SelectClientAsync(_realm.Temp.Path("stock")));
        // Cancel is expected to end the held request through its token, leaving the coordinator
        // back at ClientRequired with the cancelled status.
        coordinator.Cancel();
        await check;

        Assert.Equal((LauncherPhase.ClientRequired, "CHECK CANCELLED"), (coordinator.Snapshot.Phase, coordinator.Snapshot.Status));
    }

    /// <summary>Starts a harmless short process in place of the game and records what it was asked to start.</summary>
    private sealed class RecordingStarter : IProcessStarter
    {
        /// <summary>
        /// The ProcessStartInfo from the last Start call, or null if Start has not been called.
        /// </summary>
        public ProcessStartInfo? Started { get; private set; }

        public Process? Start(ProcessStartInfo startInfo)
        {
            Started = startInfo;
            // Runs `sleep 0.2` instead of the requested game, so the coordinator has a real
            // process that exits shortly; this requires a sleep command on the PATH.
            return Process.Start(new ProcessStartInfo("sleep", "0.2"));
        }
    }
}
