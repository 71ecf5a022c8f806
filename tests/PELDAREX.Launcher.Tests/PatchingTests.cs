/*
 * Exercises the patch pipeline from a server folder to a client folder. The manifest generator is
 * checked through a JSON round trip, then the client scanner, repair planner and PatchExecutor are
 * run against it, with downloads served from the server folder by StubHandler.ServeFolder. The
 * tests cover success, rollback after a bad download, a plan that has gone stale, recovery of an
 * interrupted managed deletion from its journal, and deletion guarded by a tombstone hash. The
 * last test covers conversion of a baseline inventory file, which must match an approved hash.
 */
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Tests;

public sealed class PatchingTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Builds a four-file server folder and a client that differs from it in two ways: L2.ini has
    /// other content and peldarex.dat is missing. The map file and the zero-length empty.ini match.
    /// The manifest is serialized and parsed again, so the tests use what a client would parse.
    /// </summary>
    private async Task<(PatchManifest Manifest, string Client, string Staging)> PrepareAsync()
    {
        _temp.Write("server/system/L2.ini", "[PELDAREX]");
        _temp.Write("server/system/peldarex.dat", "new patch data");
        _temp.Write("server/maps/a b.unr", "map bytes");
        _temp.Write("server/system/empty.ini", "");
        var generated = await new PatchManifestGenerator().GenerateAsync(_temp.Path("server"), new Uri("https://patch.example/files"), "release-1");
        var manifest = PatchManifestJson.Parse(PatchManifestJson.Serialize(generated));
        _temp.Write("client/system/L2.ini", "[STOCK!!!]");
        _temp.Write("client/maps/a b.unr", "map bytes");
        _temp.Write("client/system/empty.ini", "");
        Directory.CreateDirectory(_temp.Path("staging"));
        return (manifest, _temp.Path("client"), _temp.Path("staging"));
    }

    [Fact]
    public async Task GeneratedManifestScansPlansAndExecutesIntoACurrentClient()
    {
        var (manifest, client, staging) = await PrepareAsync();
        // The first manifest entry is the map file, ahead of the system files, and the space in
        // its name is escaped as %20 in the URL.
        Assert.Equal(new Uri("https://patch.example/files/maps/a%20b.unr"), manifest.Files[0].Url);

        var plan = RepairPlanner.Create(await new ClientScanner().ScanAsync(client, manifest));
        // Only the two differing files get actions: L2.ini because its hash differs, and
        // peldarex.dat because it is missing.
        Assert.Equal(
            [("system/L2.ini", ClientFileState.HashMismatch), ("system/peldarex.dat", ClientFileState.Missing)],
            plan.Actions.Select(action => (action.Path, action.Reason)));
        var progress = new List<PatchDownloadProgress>();
        using var executor = new PatchExecutor(StubHandler.ServeFolder("https://patch.example/files/", () => _temp.Path("server")));
        // SynchronousProgress records each report inside Report itself, so every report is in the
        // list when ExecuteAsync returns.
        var result = await executor.ExecuteAsync(client, staging, manifest, plan, new SynchronousProgress(progress));

        // After execution, a rescan is expected to find the client current. Two files are expected
        // to be applied, the last progress report to be Finalizing, every report to carry a path,
        // and the staging folder to be empty.
        Assert.True((await new ClientScanner().ScanAsync(client, manifest)).IsCurrent);
        Assert.Equal(2, result.Files.Count);
        Assert.Equal(PatchProgressStage.Finalizing, progress[^1].Stage);
        Assert.All(progress, value => Assert.NotNull(value.Path));
        Assert.Empty(Directory.EnumerateFileSystemEntries(staging));
    }

    [Fact]
    public async Task ABadDownloadRollsBackEveryChange()
    {
        var (manifest, client, staging) = await PrepareAsync();
        var plan = RepairPlanner.Create(await new ClientScanner().ScanAsync(client, manifest));
        using var executor = new PatchExecutor(StubHandler.ServeFolder(
            "https://patch.example/files/", () => _temp.Path("server"),
            (path, bytes) => path.EndsWith("peldarex.dat") ? [.. bytes.Reverse()] : bytes));

        await Assert.ThrowsAsync<PatchManifestException>(() => executor.ExecuteAsync(client, staging, manifest, plan));

        // Rollback is expected to return L2.ini to its stock text, leave no peldarex.dat, and
        // empty the staging folder.
        Assert.Equal("[STOCK!!!]", File.ReadAllText(_temp.Path("client", "system", "L2.ini")));
        Assert.False(File.Exists(_temp.Path("client", "system", "peldarex.dat")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(staging));
    }

    [Fact]
    public async Task ARepairReasonThatNoLongerHoldsIsRefused()
    {
        var (manifest, client, staging) = await PrepareAsync();
        var plan = RepairPlanner.Create(await new ClientScanner().ScanAsync(client, manifest));
        // The plan says peldarex.dat is missing, but a file now exists there. The executor must
        // refuse the plan and leave the user's file untouched.
        _temp.Write("client/system/peldarex.dat", "made by the user meanwhile");
        using var executor = new PatchExecutor(StubHandler.ServeFolder("https://patch.example/files/", () => _temp.Path("server")));

        await Assert.ThrowsAsync<PatchManifestException>(() => executor.ExecuteAsync(client, staging, manifest, plan));
        Assert.Equal("made by the user meanwhile", File.ReadAllText(_temp.Path("client", "system", "peldarex.dat")));
    }

    [Fact]
    public async Task AnInterruptedTransactionWithAManagedDeletionIsRecoveredBeforeTheNextOne()
    {
        var (manifest, client, staging) = await PrepareAsync();
        _temp.Write("client/system/old.dat", "old managed file");
        var deletion = new ManagedDeletionAction("system/old.dat", TempFolder.Sha256("old managed file"));
        var transactionId = Guid.NewGuid().ToString("N");
        // The transaction folder under staging is named with the same id as the journal and the
        // deletion, which is how the next run can find and undo the deletion.
        var transactionRoot = Directory.CreateDirectory(Path.Combine(staging, ".peldarex-patch-" + transactionId)).FullName;
        // The journal is written before the deletion, so a stop after the deletion leaves a record
        // the next execution can recover from.
        PatchRecoveryJournal.Write(transactionRoot, transactionId, [], [deletion]);
        ManagedFileDeletion.Delete(client, deletion, transactionId);
        Assert.False(File.Exists(_temp.Path("client", "system", "old.dat")));

        using var executor = new PatchExecutor(StubHandler.ServeFolder("https://patch.example/files/", () => _temp.Path("server")));
        // Even an empty plan is expected to first recover the journalled transaction: old.dat is
        // restored and the staging folder is emptied.
        await executor.ExecuteAsync(client, staging, manifest, new RepairPlan([]));

        Assert.Equal("old managed file", File.ReadAllText(_temp.Path("client", "system", "old.dat")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(staging));
    }

    [Fact]
    public async Task AManagedDeletionIsAppliedOnlyWhileTheFileMatchesItsTombstone()
    {
        var (manifest, client, staging) = await PrepareAsync();
        _temp.Write("client/system/old.dat", "old managed file");
        _temp.Write("client/system/edited.dat", "edited by the user");
        using var executor = new PatchExecutor(StubHandler.ServeFolder("https://patch.example/files/", () => _temp.Path("server")));

        var result = await executor.ExecuteAsync(client, staging, manifest, new RepairPlan([]),
            [new ManagedDeletionAction("system/old.dat", TempFolder.Sha256("old managed file"))]);
        // The deletion is applied because old.dat's content matches the tombstone hash, and the
        // result lists it.
        Assert.Equal("system/old.dat", Assert.Single(result.DeletedFiles!).Path);
        Assert.False(File.Exists(_temp.Path("client", "system", "old.dat")));

        // edited.dat does not match the tombstone hash, so the deletion must be refused.
        // Afterwards only one name ending in edited.dat may remain in the folder.
        await Assert.ThrowsAsync<PatchManifestException>(() => executor.ExecuteAsync(client, staging, manifest, new RepairPlan([]),
            [new ManagedDeletionAction("system/edited.dat", TempFolder.Sha256("as released"))]));
        Assert.True(File.Exists(_temp.Path("client", "system", "edited.dat")));
        Assert.Single(Directory.EnumerateFiles(_temp.Path("client", "system")), path => path.EndsWith("edited.dat"));
    }

    [Fact]
    public async Task ABaselineInventoryConvertsOnlyWhenItsHashIsTheApprovedOne()
    {
        // Each inventory line is a path, a size and a SHA-256 hash separated by tabs; the approved
        // hash passed to ConvertAsync is the hash of this exact text.
        var tsv = $"system/Option.ini\t3\t{TempFolder.Sha256("a=1")}\nsystem/L2.ini\t4\t{TempFolder.Sha256("[L2]")}\n";
        var path = _temp.Write("inventory.tsv", tsv);
        var converter = new BaselineInventoryConverter();

        var baseline = await converter.ConvertAsync(path, "h5-stock", 100, new string('a', 64), TempFolder.Sha256(tsv));
        var parsed = ClientBaselineManifestJson.Parse(ClientBaselineManifestJson.Serialize(baseline));
        // After a round trip, files are expected in path order, with L2.ini static and Option.ini
        // mutable.
        Assert.Equal([("system/L2.ini", ClientPathPolicy.Static), ("system/Option.ini", ClientPathPolicy.Mutable)],
            parsed.Files.Select(file => (file.Path, file.Policy)));

        // An approved hash that does not match the file's text, here that of the text plus one
        // newline, must be refused.
        await Assert.ThrowsAsync<PatchManifestException>(() =>
            converter.ConvertAsync(path, "h5-stock", 100, new string('a', 64), TempFolder.Sha256(tsv + "\n")));
        var bad = _temp.Write("bad.tsv", "system/L2.ini\t0\tnot-a-hash\n");
        // A line with a malformed hash must be refused even when the approved hash matches the
        // file.
        await Assert.ThrowsAsync<PatchManifestException>(() =>
            converter.ConvertAsync(bad, "h5-stock", 100, new string('a', 64), TempFolder.Sha256("system/L2.ini\t0\tnot-a-hash\n")));
    }

    /// <summary>
    /// The lock serialises additions if Report is called from more than one thread.
    /// </summary>
    private sealed class SynchronousProgress(List<PatchDownloadProgress> values) : IProgress<PatchDownloadProgress>
    {
        public void Report(PatchDownloadProgress value)
        {
            lock (values) values.Add(value);
        }
    }
}
