/*
 * Builds the file list a client install is checked against by layering an ILF release over a
 * client baseline. Compose validates the baseline, the release and any previous release, then puts
 * enforceable static baseline files into a case-insensitive map. Release files overwrite or add
 * entries in that map, and the results come back as ordinal-sorted arrays. Other baseline entries
 * are kept apart, and the release tombstones pass through unchanged.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record EffectiveClientFile(
    string Path,
    long Size,
    string Sha256,
    EffectiveClientFileAuthority Authority,
    string? ContentId,
    string? ObjectPath);

public sealed record EffectiveClientManifest(
    string BaselineId,
    string ReleaseId,
    long ReleaseSequence,
    long PublicationSequence,
    IReadOnlyList<EffectiveClientFile> Files,
    IReadOnlyList<BaselineFileEntry> NonEnforcedBaselineFiles,
    IReadOnlyList<IlfTombstoneEntry> Tombstones);

/// <summary>Composes only without silent ambiguity; overlapping ILF files replace baseline entries.</summary>
public static class CompositeManifestComposer
{
    /// <summary>Resolves baseline, enforced ILF and managed-tombstone identities without mutating the manifests.</summary>
    public static EffectiveClientManifest Compose(
        ClientBaselineManifest baseline, IlfReleaseManifest release, IlfReleaseManifest? previousRelease = null)
    {
        ClientBaselineManifestValidator.Validate(baseline); IlfReleaseManifestValidator.Validate(release);
        // The release must name the same baseline id and inventory hash, compared ordinally, so a
        // release built for another baseline inventory is rejected before any merging.
        if (!string.Equals(release.BaselineId, baseline.BaselineId, StringComparison.Ordinal) || !string.Equals(release.BaselineInventorySha256, baseline.InventorySha256, StringComparison.Ordinal))
            throw new PatchManifestException("ILF release does not target the approved baseline identity and inventory.");
        if (previousRelease is not null)
        {
            IlfReleaseManifestValidator.Validate(previousRelease);
            // Both sequences must strictly increase, so a previous release with an equal or higher
            // ReleaseSequence or PublicationSequence is refused, as is one that targets another
            // baseline.
            if (!string.Equals(previousRelease.BaselineId, baseline.BaselineId, StringComparison.Ordinal)
                || !string.Equals(previousRelease.BaselineInventorySha256, baseline.InventorySha256, StringComparison.Ordinal)
                || previousRelease.ReleaseSequence >= release.ReleaseSequence || previousRelease.PublicationSequence >= release.PublicationSequence)
                throw new PatchManifestException("Previous ILF release is incompatible with the new release ordering or baseline.");
        }
        // Keys ignore case, so lookups here treat "Data/A.pak" and "data/a.pak" as the same path.
        var baselinePaths = baseline.Files.ToDictionary(static f => f.Path, StringComparer.OrdinalIgnoreCase);
        var previousFiles = previousRelease?.Files.ToDictionary(static f => f.Path, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, IlfFileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var tombstone in release.Tombstones)
        {
            if (baselinePaths.ContainsKey(tombstone.Path)) throw new PatchManifestException($"ILF tombstone cannot delete baseline path '{tombstone.Path}'.");
            // With a previous release, a tombstone must match one of its files by exact-case path
            // and by the recorded SHA-256; without one, tombstones are only checked against
            // baseline paths.
            if (previousRelease is not null && (!previousFiles.TryGetValue(tombstone.Path, out var old) || !string.Equals(old.Path, tombstone.Path, StringComparison.Ordinal) || !string.Equals(old.Sha256, tombstone.PreviousSha256, StringComparison.Ordinal)))
                throw new PatchManifestException($"ILF tombstone for '{tombstone.Path}' is not proven by the previous managed release.");
        }
        var effective = new Dictionary<string, EffectiveClientFile>(StringComparer.OrdinalIgnoreCase); var nonEnforcedBaseline = new List<BaselineFileEntry>();
        foreach (var file in baseline.Files)
        {
            // Only compatibility files are ordinary enforced inventory. All other baseline entries have a separate explicit identity.
            if (file.Policy == ClientPathPolicy.Static && H5ClientRuntimePolicy.Classify(file.Path) == ClientPathPolicy.Static) effective.Add(file.Path, new(file.Path, file.Size, file.Sha256, EffectiveClientFileAuthority.Baseline, null, null));
            else nonEnforcedBaseline.Add(file);
        }
        foreach (var file in release.Files)
        {
            // A release path that equals a baseline path only when case is ignored, such as
            // "data/a.pak" against "Data/a.pak", is rejected; an exact match falls through and
            // replaces the baseline entry.
            if (baselinePaths.TryGetValue(file.Path, out var baselineFile) && !string.Equals(baselineFile.Path, file.Path, StringComparison.Ordinal)) throw new PatchManifestException($"ILF path '{file.Path}' differs only by case from baseline path '{baselineFile.Path}'.");
            // The indexer overwrites any baseline entry with the same path, and the removal drops
            // that path from the non-enforced baseline entries.
            effective[file.Path] = new(file.Path, file.Size, file.Sha256, EffectiveClientFileAuthority.Ilf, file.ContentId, file.ObjectPath); nonEnforcedBaseline.RemoveAll(entry => string.Equals(entry.Path, file.Path, StringComparison.OrdinalIgnoreCase));
        }
        // Ordinal sorting gives an order that does not depend on dictionary iteration.
        return new(baseline.BaselineId, release.ReleaseId, release.ReleaseSequence, release.PublicationSequence, effective.Values.OrderBy(static file => file.Path, StringComparer.Ordinal).ToArray(), nonEnforcedBaseline.OrderBy(static file => file.Path, StringComparer.Ordinal).ToArray(), release.Tombstones);
    }
}

/// <summary>
/// ActualSha256 defaults to null, so it is left unset unless a caller passes one.
/// </summary>
public sealed record CompositeClientFileScan(EffectiveClientFile File, ClientFileState State, string? ActualSha256 = null);
public sealed record CompositeManagedDeletionScan(IlfTombstoneEntry Tombstone, ManagedDeletionState State, string? ActualSha256 = null);
