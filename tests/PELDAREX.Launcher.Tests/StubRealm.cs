/*
 * Builds a demo stock client and an overlay in a temporary folder, and publishes them with
 * StubPublisher under increasing sequences. It also serves whichever publication root Served
 * names, through an in-memory HTTP handler. Coordinator wires the launcher's core classes over
 * that handler. Tests steer the handler with four switches: Alter rewrites response bytes by path,
 * Offline fails every request, and BlockCurrent holds the request for current.json until it is
 * cancelled.
 */
using PELDAREX.Launcher.Core.Launcher;
using PELDAREX.Launcher.Core.Patching;
using PELDAREX.Stubs;

namespace PELDAREX.Launcher.Tests;

/// <summary>A demo client, its publications by the stub publisher, and an in-memory authority serving them.</summary>
public sealed class StubRealm : IDisposable
{
    public const string Authority = "https://patch.example/authority/";
    public TempFolder Temp { get; } = new();
    /// <summary>
    /// The publication root currently served; each PublishAsync sets it to the newest root, and
    /// tests may point it back at an older one.
    /// </summary>
    public string Served { get; set; } = "";
    /// <summary>
    /// When set, receives each served path and its bytes and returns the bytes to send instead.
    /// </summary>
    public Func<string, byte[], byte[]>? Alter { get; set; }
    public bool Offline { get; set; }
    public TaskCompletionSource? BlockCurrent { get; set; }

    public StubRealm()
    {
        Temp.Write("stock/system/l2.exe", "#!/bin/sh\nsleep 1\n");
        Temp.Write("stock/system/L2.ini", "[Stock]");
        Temp.Write("stock/system/Option.ini", "option=1");
        Temp.Write("stock/maps/17_25.unr", "stock map");
        Temp.Write("overlay/system/L2.ini", "[PELDAREX]");
        Temp.Write("overlay/system/peldarex.dat", "peldarex patch data");
    }

    public void Dispose() => Temp.Dispose();

    public async Task<SealedReleaseProfile> PublishAsync(long sequence)
    {
        // Each sequence publishes into its own out folder, so older publications stay on disk to
        // be served again. The keys folder is shared across sequences. The tombstone's hash is
        // that of "old patch", the text Client writes into old-patch.dat.
        var publication = await StubPublisher.PublishAsync(new StubPublishRequest(
            Temp.Path("stock"), Temp.Path("overlay"), [new IlfTombstoneEntry("system/old-patch.dat", TempFolder.Sha256("old patch"))],
            Temp.Path("out" + sequence), Authority, sequence, Temp.Path("keys")));
        Served = publication.PublicationRoot;
        return publication.Profile;
    }

    /// <summary>Joins the core's classes as SealedLauncherRuntimeFactory.Create does, over an in-memory server.</summary>
    public LauncherCoordinator Coordinator(SealedReleaseProfile profile, IProcessStarter? starter = null)
    {
        // Served and Alter are read on every request, so changes made by a test take effect on the
        // next request without rebuilding the coordinator.
        var served = StubHandler.ServeFolder(Authority, () => Served, (path, bytes) => Alter?.Invoke(path, bytes) ?? bytes);
        var handler = new StubHandler(async (request, token) =>
        {
            if (Offline) throw new HttpRequestException("No route to the realm.");
            // The held request first signals BlockCurrent, then waits until its token is
            // cancelled, which ends the request with a cancellation instead of a response.
            if (BlockCurrent is not null && request.RequestUri!.AbsolutePath.EndsWith("current/current.json"))
            {
                BlockCurrent.TrySetResult();
                await Task.Delay(Timeout.Infinite, token);
            }
            // Requests that pass the switches are forwarded to the folder-serving handler.
            return await new HttpMessageInvoker(served).SendAsync(request, token);
        });
        var appData = Temp.Path("appdata");
        // One store instance is given to both the preparation service and the backend, so both
        // read and write the same trust state under appdata.
        var trustStore = new TrustStateStore(appData);
        var preparation = new AuthorityPreparationService(
            new AuthorityMetadataClient(new Uri(profile.AuthorityRoot), handler),
            new PinnedRootKeyRegistry([Base64Url.DecodeCanonical(profile.RootPublicKeySpki, "Root")]), trustStore,
            new EmbeddedTrustFloors(profile.MinimumKeySetSequence, profile.MinimumPublicationSequence));
        var backend = new AuthorityLauncherBackend(preparation, trustStore, new PatchExecutor(handler),
            new GameProcessLauncher(new GameLaunchOptions(profile.GameExecutable, profile.GameArguments), starter),
            Path.Combine(appData, "PELDAREX", "Launcher", "Staging"));
        return new LauncherCoordinator(new LauncherSettingsStore(appData), backend);
    }

    public string Client(bool withOverlay, bool withOldPatch)
    {
        // Copies every stock file into the client folder, overwriting earlier copies; files added
        // outside the stock set are not removed.
        foreach (var file in Directory.EnumerateFiles(Temp.Path("stock"), "*", SearchOption.AllDirectories))
            Temp.Write("client/" + Path.GetRelativePath(Temp.Path("stock"), file), File.ReadAllText(file));
        if (withOverlay)
        {
            Temp.Write("client/system/L2.ini", "[PELDAREX]");
            Temp.Write("client/system/peldarex.dat", "peldarex patch data");
        }
        if (withOldPatch) Temp.Write("client/system/old-patch.dat", "old patch");
        return Temp.Path("client");
    }
}
