/*
 * Turns an inventory TSV into a validated baseline manifest. The raw file bytes are hashed and
 * must match the approved SHA-256 before any parsing, then decoded as strict UTF-8. Each row is
 * path, size and SHA-256 separated by tabs; paths must already be in normalized form and unique
 * ignoring case. Entries are classified, sorted ordinally and the finished manifest is validated
 * before it is returned.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>Deterministically converts the exact H5 inventory TSV into baseline authority JSON.</summary>
public sealed class BaselineInventoryConverter
{
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public async Task<ClientBaselineManifest> ConvertAsync(
        string inventoryPath, string baselineId,
        long archiveSize, string archiveSha256, string expectedInventorySha256,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inventoryPath);
        var bytes = await File.ReadAllBytesAsync(Path.GetFullPath(inventoryPath), cancellationToken)
            .ConfigureAwait(false);
        // The hash is lowercase hex and compared ordinally, so an uppercase expected hash never
        // matches.
        var inventoryHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!ManifestValuePolicy.IsSha256(expectedInventorySha256) ||
            !string.Equals(inventoryHash, expectedInventorySha256, StringComparison.Ordinal))
            throw new PatchManifestException("Baseline TSV SHA-256 does not match the approved inventory hash.");

        string text;
        try { text = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException exception)
        { throw new PatchManifestException("Baseline TSV is not strict UTF-8.", exception); }

        var files = new List<BaselineFileEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = text.Split('\n');
        for (var index = 0; index < rows.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = rows[index];
            if (row.EndsWith('\r')) row = row[..^1];
            // Only a trailing empty element is skipped; "a\t1\th\n" splits into the row and a
            // final "", while an empty row in the middle has one column and is reported as
            // malformed.
            if (row.Length == 0 && index == rows.Length - 1) continue;
            var columns = row.Split('\t');
            // NumberStyles.None rejects signs, whitespace and separators, so "+5", " 5" and
            // "1,000" fail, and a size of zero is rejected as well.
            if (columns.Length != 3 ||
                !long.TryParse(columns[1], NumberStyles.None, CultureInfo.InvariantCulture, out var rowSize) ||
                rowSize <= 0 || !ManifestValuePolicy.IsSha256(columns[2]))
                throw new PatchManifestException($"Baseline TSV line {index + 1} is malformed.");
            var path = PatchPathPolicy.NormalizeManifestPath(columns[0]);
            // Normalizing must not change the path, and the case-insensitive set makes "A.dat" and
            // "a.dat" count as duplicates.
            if (!string.Equals(path, columns[0], StringComparison.Ordinal) || !seen.Add(path))
                throw new PatchManifestException($"Baseline TSV line {index + 1} contains a duplicate or non-canonical path.");
            files.Add(new BaselineFileEntry(path, rowSize, columns[2], H5ClientRuntimePolicy.Classify(path)));
        }
        if (files.Count == 0) throw new PatchManifestException("Baseline TSV contains no files.");
        // Ordinal sorting makes output independent of row order in the TSV.
        var result = new ClientBaselineManifest(
            ClientBaselineManifestJson.SupportedSchemaVersion, baselineId, archiveSize, archiveSha256, inventoryHash,
            files.OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray());
        ClientBaselineManifestValidator.Validate(result);
        return result;
    }
}
