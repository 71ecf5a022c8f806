using System.Diagnostics;
using PELDAREX.Launcher.Core.Launcher;
using PELDAREX.Launcher.Core.Patching;
using PELDAREX.Stubs;

namespace PELDAREX.Launcher.Tests;

/// <summary>The signed check → repair → play flow against publications made by the stub publisher.</summary>
public sealed class AuthorityFlowTests : IDisposable
{
    private const string Authority = "https://patch.example/authority/";
    private readonly TempFolder _temp = new();
    private readonly List<LauncherSnapshot> _snapshots = [];
    private string _served = "";
    private Func<string, byte[], byte[]>? _alter;
    private bool _offline;
    private TaskCompletionSource? _blockCurrent;

    public AuthorityFlowTests()
    {
        _temp.Write("stock/system/l2.exe", "#!/bin/sh\nsleep 1\n");
        _temp.Write("stock/system/L2.ini", "[Stock]");
        _temp.Write("stock/system/Option.ini", "option=1");
        _temp.Write("stock/maps/17_25.unr", "stock map");
        _temp.Write("overlay/system/L2.ini", "[PELDAREX]");
        _temp.Write("overlay/system/peldarex.dat", "peldarex patch data");
    }

    public void Dispose() => _temp.Dispose();

    private async Task<SealedReleaseProfile> PublishAsync(long sequence)
    {
        var publication = await StubPublisher.PublishAsync(new StubPublishRequest(
            _temp.Path("stock"), _temp.Path("overlay"), [new IlfTombstoneEntry("system/old-patch.dat", TempFolder.Sha256("old patch"))],
            _temp.Path("out" + sequence), Authority, sequence, _temp.Path("keys")));
        _served = publication.PublicationRoot;
        return publication.Profile;
    }

    /// <summary>Joins the core's classes as SealedLauncherRuntimeFactory.Create does, over an in-memory server.</summary>
    private LauncherCoordinator Coordinator(SealedReleaseProfile profile, IProcessStarter? starter = null)
    {
        var served = StubHandler.ServeFolder(Authority, () => _served, (path, bytes) => _alter?.Invoke(path, bytes) ?? bytes);
        var handler = new StubHandler(async (request, token) =>
        {
            if (_offline) throw new HttpRequestException("No route to the realm.");
            if (_blockCurrent is not null && request.RequestUri!.AbsolutePath.EndsWith("current/current.json"))
            {
                _blockCurrent.TrySetResult();
                await Task.Delay(Timeout.Infinite, token);
            }
            return await new HttpMessageInvoker(served).SendAsync(request, token);
        });
        var appData = _temp.Path("appdata");
        var trustStore = new TrustStateStore(appData);
        var preparation = new AuthorityPreparationService(
            new AuthorityMetadataClient(new Uri(profile.AuthorityRoot), handler),
            new PinnedRootKeyRegistry([Base64Url.DecodeCanonical(profile.RootPublicKeySpki, "Root")]), trustStore,
            new EmbeddedTrustFloors(profile.MinimumKeySetSequence, profile.MinimumPublicationSequence));
        var backend = new AuthorityLauncherBackend(preparation, trustStore, new PatchExecutor(handler),
            new GameProcessLauncher(new GameLaunchOptions(profile.GameExecutable, profile.GameArguments), starter),
            Path.Combine(appData, "PELDAREX", "Launcher", "Staging"));
        var coordinator = new LauncherCoordinator(new LauncherSettingsStore(appData), backend);
        coordinator.SnapshotChanged += (_, snapshot) => { lock (_snapshots) _snapshots.Add(snapshot); };
        return coordinator;
    }

    private string Client(bool withOverlay, bool withOldPatch)
    {
        foreach (var file in Directory.EnumerateFiles(_temp.Path("stock"), "*", SearchOption.AllDirectories))
            _temp.Write("client/" + Path.GetRelativePath(_temp.Path("stock"), file), File.ReadAllText(file));
        if (withOverlay)
        {
            _temp.Write("client/system/L2.ini", "[PELDAREX]");
            _temp.Write("client/system/peldarex.dat", "peldarex patch data");
        }
        if (withOldPatch) _temp.Write("client/system/old-patch.dat", "old patch");
        return _temp.Path("client");
    }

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

        Assert.Equal(LauncherPhase.Ready, (await CheckAsync(coordinator)).Phase);
        Assert.True(File.Exists(_temp.Path("appdata", "PELDAREX", "Launcher", "trust-state-v1.json")));
        File.Delete(_temp.Path("client", "system", "peldarex.dat"));
        Assert.Equal((LauncherPhase.RepairAvailable, 1), ((await CheckAsync(coordinator)).Phase, coordinator.Snapshot.IlfRepairCount));
        _temp.Write("client/system/L2.ini", "[Edited]");
        Assert.Equal((LauncherPhase.RepairAvailable, 2), ((await CheckAsync(coordinator)).Phase, coordinator.Snapshot.IlfRepairCount));
    }

    [Fact]
    public async Task RepairDownloadsTheIlfFilesDeletesATombstonedFileAndReverifies()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: false, withOldPatch: true));
        var offer = await CheckAsync(coordinator);
        Assert.Equal((LauncherPhase.RepairAvailable, 3, 1), (offer.Phase, offer.IlfRepairCount, offer.ManagedDeletionCount));

        await coordinator.RepairAsync();

        Assert.Equal(LauncherPhase.Ready, coordinator.Snapshot.Phase);
        Assert.Equal("peldarex patch data", File.ReadAllText(_temp.Path("client", "system", "peldarex.dat")));
        Assert.Equal("[PELDAREX]", File.ReadAllText(_temp.Path("client", "system", "L2.ini")));
        Assert.False(File.Exists(_temp.Path("client", "system", "old-patch.dat")));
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
        _alter = (path, bytes) => path.EndsWith("files/system/peldarex.dat") ? [.. bytes.Reverse()] : bytes;

        await coordinator.RepairAsync();

        Assert.Equal(LauncherPhase.RepairFailure, coordinator.Snapshot.Phase);
        Assert.Contains("SHA-256", coordinator.Snapshot.Detail);
        Assert.Equal("[Stock]", File.ReadAllText(_temp.Path("client", "system", "L2.ini")));
        Assert.True(File.Exists(_temp.Path("client", "system", "old-patch.dat")));
        Assert.False(File.Exists(_temp.Path("client", "system", "peldarex.dat")));
    }

    [Fact]
    public async Task AForwardUpgradeIsAcceptedWhileARollbackOrAChangedSignatureIsATrustFailure()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));
        await CheckAsync(coordinator);
        var first = _served;
        await PublishAsync(2);

        Assert.Equal(LauncherPhase.Ready, (await CheckAsync(coordinator)).Phase);
        Assert.Equal(2, TrustStateJson.Parse(File.ReadAllText(_temp.Path("appdata", "PELDAREX", "Launcher", "trust-state-v1.json"))).PublicationSequence);
        var second = _served;
        _served = first;
        Assert.Equal(LauncherPhase.TrustFailure, (await CheckAsync(coordinator)).Phase);
        Assert.Contains("rollback", coordinator.Snapshot.Detail);
        _served = second;
        _alter = (path, bytes) => path == "current/current.sig.json"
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

        _temp.Write("client/maps/17_25.unr", "damaged!!");
        var stock = await CheckAsync(coordinator);
        Assert.Equal(LauncherPhase.StockRecoveryRequired, stock.Phase);
        Assert.Equal(new StockRecoveryIssue("maps/17_25.unr", ClientFileState.HashMismatch), Assert.Single(stock.StockRecoveryIssues!));
        _temp.Write("client/maps/17_25.unr", "stock map");
        _temp.Write("client/system/old-patch.dat", "edited old patch");
        Assert.Equal(LauncherPhase.ManagedFileConflict, (await CheckAsync(coordinator)).Phase);
        File.Delete(_temp.Path("client", "system", "old-patch.dat"));
        _temp.Write("client/system/cheat.dll", "extra");
        _temp.Write("client/system/l2.log", "allowed runtime log");
        var unknown = await CheckAsync(coordinator);
        Assert.Equal((LauncherPhase.UnknownFileConflict, "system/cheat.dll"), (unknown.Phase, unknown.Detail));
        File.Delete(_temp.Path("client", "system", "cheat.dll"));
        Assert.Equal(LauncherPhase.Ready, (await CheckAsync(coordinator)).Phase);
        _offline = true;
        Assert.Equal(LauncherPhase.Offline, (await CheckAsync(coordinator)).Phase);
    }

    [Fact]
    public async Task PlayVerifiesStartsTheGameShowsItRunningAndVerifiesAfterItExits()
    {
        var starter = new RecordingStarter();
        using var coordinator = Coordinator(await PublishAsync(1), starter);
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));
        await CheckAsync(coordinator);
        _snapshots.Clear();

        await coordinator.PlayAsync();

        Assert.Equal(_temp.Path("client", "system", "l2.exe"), starter.Started!.FileName);
        Assert.Equal(_temp.Path("client", "system"), starter.Started.WorkingDirectory);
        Assert.Equal(
            [LauncherPhase.FinalVerification, LauncherPhase.Launching, LauncherPhase.GameRunning, LauncherPhase.Scanning, LauncherPhase.Ready],
            _snapshots.Select(snapshot => snapshot.Phase));
        Directory.Delete(_temp.Path("client", "system"), recursive: true);
        await coordinator.CheckAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.PlayAsync());
    }

    [Fact]
    public async Task ACheckCanBeCancelledWhileItWaitsForTheAuthority()
    {
        using var coordinator = Coordinator(await PublishAsync(1));
        await coordinator.SelectClientAsync(Client(withOverlay: true, withOldPatch: false));
        _blockCurrent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var check = coordinator.CheckAsync();
        await _blockCurrent.Task;
        Assert.True(coordinator.Snapshot.CanCancel);
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RepairAsync());
        coordinator.Cancel();
        await check;

        Assert.Equal((LauncherPhase.ClientRequired, "CHECK CANCELLED"), (coordinator.Snapshot.Phase, coordinator.Snapshot.Status));
    }

    /// <summary>Starts a harmless short process in place of the game and records what it was asked to start.</summary>
    private sealed class RecordingStarter : IProcessStarter
    {
        public ProcessStartInfo? Started { get; private set; }

        public Process? Start(ProcessStartInfo startInfo)
        {
            Started = startInfo;
            return Process.Start(new ProcessStartInfo("sleep", "0.2"));
        }
    }
}
