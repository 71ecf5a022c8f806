/*
 * Checks an ILF release manifest and throws PatchManifestException at the first rule it breaks.
 * Header fields come first: schema version, baseline ID, baseline inventory hash, release ID
 * grammar and positive sequences. File entries and tombstones then share one case-insensitive path
 * set, so no path can appear as both a file and a tombstone. Each list must finally be in strict
 * ordinal order on its own.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class IlfReleaseManifestValidator
{
    public static void Validate(IlfReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion != IlfReleaseManifestJson.SupportedSchemaVersion)
        {
            throw new PatchManifestException(
                $"Unsupported ILF release manifest schema version {manifest.SchemaVersion}.");
        }

        ManifestValuePolicy.ValidateIdentifier(manifest.BaselineId, "Baseline ID");
        if (!ManifestValuePolicy.IsSha256(manifest.BaselineInventorySha256))
        {
            throw new PatchManifestException("ILF baseline inventory SHA-256 is invalid.");
        }

        // The release ID is parsed only for its grammar check. The parsed name is discarded, and
        // any PatchManifestException it throws propagates.
        _ = IlfReleaseName.Parse(manifest.ReleaseId);
        if (manifest.ReleaseSequence <= 0 || manifest.PublicationSequence <= 0)
        {
            throw new PatchManifestException("Release and publication sequences must be positive.");
        }

        // Unlike the baseline, empty collections are accepted here; only null ones are rejected.
        if (manifest.Files is null || manifest.Tombstones is null)
        {
            throw new PatchManifestException("ILF files and tombstones collections are required.");
        }

        // The counts are capped separately and as a sum. For example, 200,000 files plus 60,000
        // tombstones fail even though each list is under 250,000.
        var entryCount = manifest.Files.Count + manifest.Tombstones.Count;
        if (manifest.Files.Count > ManifestValuePolicy.MaximumFileEntries ||
            manifest.Tombstones.Count > ManifestValuePolicy.MaximumFileEntries ||
            entryCount > ManifestValuePolicy.MaximumFileEntries)
        {
            throw new PatchManifestException(
                $"ILF release exceeds the {ManifestValuePolicy.MaximumFileEntries:N0} managed-entry limit.");
        }

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null)
            {
                throw new PatchManifestException("ILF file entries cannot be null.");
            }

            var normalized = PatchPathPolicy.NormalizeManifestPath(file.Path);
            if (!string.Equals(normalized, file.Path, StringComparison.Ordinal) || !paths.Add(normalized))
            {
                throw new PatchManifestException(
                    "ILF release contains a non-canonical or duplicate path '" + file.Path + "'.");
            }

            if (file.Size <= 0 || !ManifestValuePolicy.IsSha256(file.Sha256))
            {
                throw new PatchManifestException("ILF metadata for '" + normalized + "' is invalid.");
            }

            // Each entry's identity is fully derived from its other fields. For Path
            // "system/a.dat", ContentId must be "sha256:" followed by the same 64-character hash,
            // and ObjectPath must be "files/system/a.dat", compared ordinally. ObjectPath must
            // also survive normalization unchanged as a path in its own right.
            var expectedContentId = "sha256:" + file.Sha256;
            var expectedObjectPath = "files/" + file.Path;
            if (!string.Equals(file.ContentId, expectedContentId, StringComparison.Ordinal) ||
                !string.Equals(file.ObjectPath, expectedObjectPath, StringComparison.Ordinal) ||
                !string.Equals(
                    PatchPathPolicy.NormalizeManifestPath(file.ObjectPath),
                    file.ObjectPath,
                    StringComparison.Ordinal))
            {
                throw new PatchManifestException("ILF content identity or object path for '" + normalized + "' is invalid.");
            }
        }

        foreach (var tombstone in manifest.Tombstones)
        {
            if (tombstone is null)
            {
                throw new PatchManifestException("ILF tombstone entries cannot be null.");
            }

            var normalized = PatchPathPolicy.NormalizeManifestPath(tombstone.Path);
            // This reuses the set filled by the file loop, so a tombstone fails here if its path
            // is already listed as a file. Two tombstones for the same path also fail.
            if (!string.Equals(normalized, tombstone.Path, StringComparison.Ordinal) ||
                !paths.Add(normalized) || !ManifestValuePolicy.IsSha256(tombstone.PreviousSha256))
            {
                throw new PatchManifestException(
                    "ILF tombstone for '" + tombstone.Path + "' is invalid or collides with another entry.");
            }
        }

        // Ordering is checked per list, so files and tombstones are each sorted independently
        // rather than merged into one sequence.
        ManifestValuePolicy.RequireOrdinalPathOrder(manifest.Files, static file => file.Path, "ILF files");
        ManifestValuePolicy.RequireOrdinalPathOrder(
            manifest.Tombstones,
            static tombstone => tombstone.Path,
            "ILF tombstones");
    }
}
