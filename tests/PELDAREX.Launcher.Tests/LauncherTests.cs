/*
 * Tests launcher parts on their own, outside the full coordinator flow. They cover the fallback
 * controller for a build with no embedded profile, composing and parsing release profiles, the
 * trust state and settings stores with their backups, and the realm status client. Each test works
 * under its own TempFolder root, which Dispose deletes.
 */
using System.Net;
using System.Security.Cryptography;
using PELDAREX.Launcher.Core.Launcher;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Tests;

public sealed class LauncherTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ABuildWithoutAnEmbeddedProfileStartsUnconfiguredAndRefusesEveryAction()
    {
        // The test assembly is passed as the one to search, and the test expects it to hold no
        // embedded profile.
        var controller = SealedLauncherRuntimeFactory.CreateOptional(typeof(LauncherTests).Assembly, _temp.Root);

        var unconfigured = Assert.IsType<ConfigurationRequiredLauncherController>(controller);
        LauncherSnapshot? raised = null;
        unconfigured.SnapshotChanged += (_, snapshot) => raised = snapshot;
        await unconfigured.InitializeAsync();
        // The fallback controller is expected to raise a snapshot in InitializeAsync whose every
        // Can flag is false, and to throw from every action.
        Assert.Equal(LauncherPhase.ConfigurationRequired, raised!.Phase);
        Assert.Equal("PUBLICATION AUTHORITY AWAITS CONFIGURATION", raised.Status);
        Assert.False(raised.CanSelectClient || raised.CanCheck || raised.CanRepair || raised.CanPlay || raised.CanCancel);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unconfigured.SelectClientAsync(_temp.Root));
        await Assert.ThrowsAsync<InvalidOperationException>(() => unconfigured.PlayAsync());
    }

    [Fact]
    public void AComposedProfileRoundTripsAndBuildsTheRealCoordinator()
    {
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var profile = SealedReleaseProfileComposer.Compose(
            "1.2.3-rc.1", "https://patch.example/authority/", root.ExportSubjectPublicKeyInfo(), 2, 3,
            "https://patch.example/stock/");

        var parsed = SealedReleaseProfileJson.Parse(SealedReleaseProfileJson.Serialize(profile));
        // The parsed GameArguments are swapped into the original, so the comparison covers the
        // other members; a collection-typed member would otherwise be compared by reference.
        Assert.Equal(profile with { GameArguments = parsed.GameArguments }, parsed);
        Assert.Equal("system/l2.exe", parsed.GameExecutable);
        using var coordinator = SealedLauncherRuntimeFactory.Create(parsed, _temp.Root);
        Assert.Equal(LauncherPhase.Starting, coordinator.Snapshot.Phase);

        // Altering the last eight characters of RootKeyId in the serialized profile must make
        // parsing fail.
        Assert.Throws<PatchManifestException>(() => SealedReleaseProfileJson.Parse(
            SealedReleaseProfileJson.Serialize(profile).Replace(profile.RootKeyId[^8..], "00000000")));
        // A version with only two parts must be refused, as must a stock root that equals the
        // authority root.
        Assert.Throws<PatchManifestException>(() => SealedReleaseProfileComposer.Compose(
            "1.2", "https://patch.example/authority/", root.ExportSubjectPublicKeyInfo(), 1, 1, "https://patch.example/stock/"));
        Assert.Throws<PatchManifestException>(() => SealedReleaseProfileComposer.Compose(
            "1.2.3", "https://patch.example/authority/", root.ExportSubjectPublicKeyInfo(), 1, 1, "https://patch.example/authority/"));
    }

    /// <summary>
    /// Builds a trust state for one installation and sequence, using the sequence for every counter
    /// and a 64-character string of one repeated character in each hash field, so states differ
    /// only by sequence, hash character or installation.
    /// </summary>
    private static TrustState State(string installation, long sequence, char hash) =>
        new(1, installation, sequence, new string(hash, 64), sequence, new string(hash, 64), $"b-20261201-1200z-o{sequence}", sequence);

    [Fact]
    public void TrustStateIsCreatedOnceThenOnlyMovesForwardAndRecoversFromItsBackup()
    {
        var store = new TrustStateStore(_temp.Root);
        var floors = new EmbeddedTrustFloors(1, 1);
        var installation = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(Path.GetDirectoryName(store.StatePath)!);
        // The leftover ".new" file stands for an interrupted earlier write; CreateFirstRun must
        // still succeed over it.
        File.WriteAllText(store.StatePath + ".new", "{ interrupted first run");
        store.CreateFirstRun(State(installation, 1, 'a'), floors);
        // A first run can be created only once, even with identical state.
        Assert.Throws<PatchManifestException>(() => store.CreateFirstRun(State(installation, 1, 'a'), floors));

        store.AcceptForwardUpgradeBeforeRepair(State(installation, 2, 'b'), floors);
        Assert.Equal(2, store.LoadExistingForForwardUpgrade().State.PublicationSequence);
        // An upgrade must raise the sequence and keep the installation: an older sequence, the
        // same sequence with different hashes, or a different installation are each refused.
        Assert.Throws<PatchManifestException>(() => store.AcceptForwardUpgradeBeforeRepair(State(installation, 1, 'a'), floors));
        Assert.Throws<PatchManifestException>(() => store.AcceptForwardUpgradeBeforeRepair(State(installation, 2, 'c'), floors));
        Assert.Throws<PatchManifestException>(() => store.AcceptForwardUpgradeBeforeRepair(State(Guid.NewGuid().ToString("D"), 3, 'c'), floors));

        File.WriteAllText(store.StatePath, "{ corrupt");
        // With the primary file corrupt, loading is expected to fall back to the backup, report
        // the recovery, and write sequence 2 back to the primary file.
        var recovered = store.LoadExisting(floors);
        Assert.True(recovered.RecoveredFromBackup);
        Assert.Equal(2, recovered.State.PublicationSequence);
        Assert.Equal(2, TrustStateJson.Parse(File.ReadAllText(store.StatePath)).PublicationSequence);
        // The second floor, the minimum publication sequence, is 5 here, above the stored 2, so
        // the stored state must be refused.
        Assert.Throws<PatchManifestException>(() => store.LoadExisting(new EmbeddedTrustFloors(1, 5)));
    }

    [Fact]
    public void SettingsAreSavedWithABackupThatRestoresACorruptPrimary()
    {
        var store = new LauncherSettingsStore(_temp.Root);
        Assert.Null(store.Load());
        Directory.CreateDirectory(_temp.Path("client"));

        // The trailing separator is expected to be dropped, so the saved root equals the plain
        // folder path.
        store.Save(new LauncherSettings(_temp.Path("client") + "/", true));
        Assert.Equal(new LauncherSettings(_temp.Path("client"), true), store.Load());
        // A primary file with a null client root and an unknown field is expected to be rejected,
        // so Load returns the backup's settings instead.
        File.WriteAllText(store.SettingsPath, """{"schemaVersion":1,"clientRoot":null,"reducedMotion":true,"extra":1}""");
        Assert.Equal(new LauncherSettings(_temp.Path("client"), true), store.Load());
        // A new store instance reads the same settings, so the result comes from the files rather
        // than from state held by the first store.
        Assert.Equal(new LauncherSettings(_temp.Path("client"), true), new LauncherSettingsStore(_temp.Root).Load());

        Assert.Throws<PatchManifestException>(() => store.Save(new LauncherSettings("relative/client", false)));
        File.WriteAllText(store.SettingsPath, "[]");
        File.WriteAllText(store.SettingsPath + ".bak", "[]");
        // When both the primary file and its backup are invalid, Load has nothing to fall back to
        // and throws.
        Assert.Throws<PatchManifestException>(() => store.Load());
    }

    [Fact]
    public async Task RealmStatusReadsBothServicesFlagsAStaleReportAndRefusesAnythingElse()
    {
        var body = """{"timestamp": 1000, "login": "ONLINE", "game": "OFFLINE"}""";
        // The handler reads body each time it is called, so assigning body changes what later
        // requests receive.
        using var http = new HttpClient(new StubHandler((_, _) => Task.FromResult(
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) })));
        var clock = new FixedClock(DateTimeOffset.FromUnixTimeSeconds(1000 + 60));
        using var client = new RealmStatusClient(new Uri("https://patch.example/status/server-status.json"), http, null, clock);

        Assert.Equal(new RealmStatusSnapshot(RealmServiceState.Online, RealmServiceState.Offline, DateTimeOffset.FromUnixTimeSeconds(1000), false),
            await client.GetAsync(CancellationToken.None));
        // At 60 seconds past the report's timestamp it is fresh; at 181 seconds it is expected to
        // be flagged stale.
        clock.Now = DateTimeOffset.FromUnixTimeSeconds(1000 + 181);
        Assert.True((await client.GetAsync(CancellationToken.None)).IsStale);
        // Rejected bodies: a lowercase service state, a missing timestamp, text that is not JSON,
        // and a valid report padded with 20000 spaces.
        foreach (var invalid in new[] { """{"timestamp": 1000, "login": "online", "game": "OFFLINE"}""", """{"login": "ONLINE", "game": "ONLINE"}""",
            "not json", $$"""{"timestamp": 1000, "login": "ONLINE", "game": "ONLINE", "pad": "{{new string(' ', 20000)}}"}""" })
        {
            body = invalid;
            await Assert.ThrowsAsync<PatchManifestException>(() => client.GetAsync(CancellationToken.None));
        }
        // A plain http status address must be refused when the client is constructed.
        Assert.Throws<ArgumentException>(() => new RealmStatusClient(new Uri("http://patch.example/status/server-status.json")));
    }

    /// <summary>
    /// A TimeProvider whose current time is set by the test, so staleness can be checked without
    /// waiting.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
