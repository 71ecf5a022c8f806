// Stand-in for the publisher's signing pipeline (key custody, signing and publication), which is
// outside the launcher. It keeps its P-256 keys in a local folder and builds every document with
// the core library's own composers, converter and assembler.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PELDAREX.Launcher.Core.Launcher;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Stubs;

public sealed record StubPublishRequest(
    string StockRoot,
    string OverlayRoot,
    IReadOnlyList<IlfTombstoneEntry> Tombstones,
    string OutputRoot,
    string AuthorityRoot,
    long Sequence,
    string KeysRoot);

/// <summary>Where a publish put its results.</summary>
public sealed record StubPublication(string PublicationRoot, string ProfilePath, SealedReleaseProfile Profile, string ReleaseId);

public static class StubPublisher
{
    private static readonly string[] KeyNames = ["root", "baseline", "release", "current"];

    public static async Task<StubPublication> PublishAsync(StubPublishRequest request, CancellationToken cancellationToken = default)
    {
        var keys = LoadOrCreateKeys(request.KeysRoot);
        try
        {
            var output = Path.GetFullPath(request.OutputRoot);
            var work = Path.Combine(output, "work");
            Directory.CreateDirectory(Path.Combine(work, "baseline"));
            Directory.CreateDirectory(Path.Combine(work, "release"));

            // The stock inventory TSV and a real archive of the stock folder feed the converter.
            var stockFiles = ListFiles(request.StockRoot);
            var tsv = string.Concat(stockFiles.Select(file => $"{file.Path}\t{file.Size}\t{file.Sha256}\n"));
            var tsvPath = Path.Combine(work, "stock-inventory.tsv");
            await File.WriteAllBytesAsync(tsvPath, Encoding.UTF8.GetBytes(tsv), cancellationToken);
            var inventorySha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(tsv)));
            var archivePath = Path.Combine(work, "stock.zip");
            ZipFile.CreateFromDirectory(request.StockRoot, archivePath);
            var archiveBytes = await File.ReadAllBytesAsync(archivePath, cancellationToken);
            var baseline = await new BaselineInventoryConverter().ConvertAsync(
                tsvPath, "h5-" + inventorySha256[..16], archiveBytes.Length,
                Convert.ToHexStringLower(SHA256.HashData(archiveBytes)), inventorySha256, cancellationToken);
            var baselineBytes = Encoding.UTF8.GetBytes(ClientBaselineManifestJson.Serialize(baseline));

            var now = DateTime.UtcNow;
            var releaseId = $"b-{now:yyyyMMdd}-{now:HHmm}z-o{request.Sequence}";
            var release = new IlfReleaseManifest(
                IlfReleaseManifestJson.SupportedSchemaVersion, baseline.BaselineId, baseline.InventorySha256,
                releaseId, request.Sequence, request.Sequence,
                ListFiles(request.OverlayRoot).Select(file => new IlfFileEntry(
                    file.Path, file.Size, file.Sha256, "sha256:" + file.Sha256, "files/" + file.Path)).ToArray(),
                request.Tombstones.OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray());
            var releaseBytes = Encoding.UTF8.GetBytes(IlfReleaseManifestJson.Serialize(release));

            var keySet = AuthorityPayloadComposer.ComposeTrustedKeySet(
                request.Sequence, 1, long.MaxValue, Spki(keys["baseline"]), Spki(keys["release"]), Spki(keys["current"]));
            var keySetBytes = Encoding.UTF8.GetBytes(TrustedKeySetJson.Serialize(keySet));
            var current = AuthorityPayloadComposer.ComposeCurrentPublication(request.Sequence, request.Sequence, baselineBytes, releaseBytes);
            var currentBytes = Encoding.UTF8.GetBytes(CurrentPublicationJson.Serialize(current));

            var rootKeyPath = Path.Combine(work, "root.spki");
            await File.WriteAllBytesAsync(rootKeyPath, Spki(keys["root"]), cancellationToken);
            var inputs = new (string Path, byte[] Payload, ECDsa Key, string Domain)[]
            {
                (Path.Combine(work, "trusted-key-set.json"), keySetBytes, keys["root"], SignedPayloadDomains.TrustedKeySet),
                (Path.Combine(work, "current.json"), currentBytes, keys["current"], SignedPayloadDomains.CurrentPublication),
                (Path.Combine(work, "baseline", "manifest.json"), baselineBytes, keys["baseline"], SignedPayloadDomains.ClientBaseline),
                (Path.Combine(work, "release", "manifest.json"), releaseBytes, keys["release"], SignedPayloadDomains.IlfRelease),
            };
            foreach (var input in inputs)
            {
                await File.WriteAllBytesAsync(input.Path, input.Payload, cancellationToken);
                await File.WriteAllTextAsync(SignaturePath(input.Path),
                    SignedPayloadEnvelopeJson.Serialize(Sign(input.Payload, input.Key, input.Domain)), cancellationToken);
            }

            var publicationRoot = Path.Combine(output, "publication");
            await PublicationCandidateAssembler.AssembleAsync(new PublicationAssemblyRequest(
                publicationRoot, rootKeyPath,
                inputs[0].Path, SignaturePath(inputs[0].Path), inputs[1].Path, SignaturePath(inputs[1].Path),
                inputs[2].Path, SignaturePath(inputs[2].Path), inputs[3].Path, SignaturePath(inputs[3].Path),
                request.OverlayRoot), cancellationToken);

            var profile = SealedReleaseProfileComposer.Compose(
                "1.0.0", request.AuthorityRoot, Spki(keys["root"]), 1, 1, request.AuthorityRoot + "stock-recovery/");
            var profilePath = Path.Combine(output, "release-profile.json");
            await File.WriteAllTextAsync(profilePath, SealedReleaseProfileJson.Serialize(profile), cancellationToken);
            return new StubPublication(publicationRoot, profilePath, profile, releaseId);
        }
        finally
        {
            foreach (var key in keys.Values) key.Dispose();
        }
    }

    /// <summary>Signs the framed payload with ECDSA P-256/SHA-256 in IEEE P1363 form.</summary>
    public static SignedPayloadEnvelope Sign(byte[] payload, ECDsa key, string domain)
    {
        var keyId = P256KeyIdentity.FromSubjectPublicKeyInfo(Spki(key));
        var frame = SignedPayloadFraming.Create(domain, SignedPayloadEnvelopeValidator.Algorithm, keyId, payload);
        var signature = key.SignData(frame, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SignedPayloadEnvelope(
            SignedPayloadEnvelopeJson.SupportedSchemaVersion, domain, SignedPayloadEnvelopeValidator.Algorithm, keyId,
            payload.Length, Convert.ToHexStringLower(SHA256.HashData(payload)),
            Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
    }

    /// <summary>Makes the root and the three delegated keys on first use, then reuses them.</summary>
    private static Dictionary<string, ECDsa> LoadOrCreateKeys(string keysRoot)
    {
        Directory.CreateDirectory(keysRoot);
        var keys = new Dictionary<string, ECDsa>();
        foreach (var name in KeyNames)
        {
            var path = Path.Combine(keysRoot, name + ".pem");
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
            else File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
            keys[name] = key;
        }
        return keys;
    }

    private static byte[] Spki(ECDsa key) => key.ExportSubjectPublicKeyInfo();

    private static string SignaturePath(string payloadPath) => payloadPath[..^5] + ".sig.json";

    private static IReadOnlyList<PublicationInventoryEntry> ListFiles(string root)
    {
        var full = Path.GetFullPath(root);
        return Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories)
            .Select(file => new PublicationInventoryEntry(
                Path.GetRelativePath(full, file).Replace(Path.DirectorySeparatorChar, '/'),
                new FileInfo(file).Length,
                Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))))
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToArray();
    }
}
