/*
 * Rejects a baseline manifest that breaks any structural rule by throwing PatchManifestException
 * at the first failure. Checks run in order: schema version, baseline ID, archive size and both
 * hashes, presence and size cap of the file list, each entry's path and metadata, and finally
 * overall path order.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class ClientBaselineManifestValidator
{
    public static void Validate(ClientBaselineManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion != ClientBaselineManifestJson.SupportedSchemaVersion)
        {
            throw new PatchManifestException(
                $"Unsupported baseline manifest schema version {manifest.SchemaVersion}.");
        }

        ManifestValuePolicy.ValidateIdentifier(manifest.BaselineId, "Baseline ID");
        if (manifest.ArchiveSize <= 0)
        {
            throw new PatchManifestException("Baseline archive size must be positive.");
        }

        if (!ManifestValuePolicy.IsSha256(manifest.ArchiveSha256) ||
            !ManifestValuePolicy.IsSha256(manifest.InventorySha256))
        {
            throw new PatchManifestException("Baseline archive and inventory SHA-256 values must be lowercase hexadecimal.");
        }

        // A null list and an empty list both fail here, because the property pattern needs a
        // non-null collection with at least one item.
        if (manifest.Files is not { Count: > 0 })
        {
            throw new PatchManifestException("Baseline files are required.");
        }

        if (manifest.Files.Count > ManifestValuePolicy.MaximumFileEntries)
        {
            throw new PatchManifestException(
                $"Baseline exceeds the {ManifestValuePolicy.MaximumFileEntries:N0} file-entry limit.");
        }

        // Duplicates are found case-insensitively, so "System/a.ini" and "system/a.ini" collide
        // even though they differ ordinally.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null)
            {
                throw new PatchManifestException("Baseline file entries cannot be null.");
            }

            var normalized = PatchPathPolicy.NormalizeManifestPath(file.Path);
            // A path is canonical only when normalizing it leaves it unchanged, so the manifest
            // must already store the normalized form.
            if (!string.Equals(normalized, file.Path, StringComparison.Ordinal) || !paths.Add(normalized))
            {
                throw new PatchManifestException("Baseline contains a non-canonical or duplicate path '" + file.Path + "'.");
            }

            if (file.Size <= 0 || !ManifestValuePolicy.IsSha256(file.Sha256) ||
                !Enum.IsDefined(file.Policy))
            {
                throw new PatchManifestException("Baseline metadata for '" + normalized + "' is invalid.");
            }
        }

        ManifestValuePolicy.RequireOrdinalPathOrder(manifest.Files, static file => file.Path, "Baseline files");
    }
}
