/*
 * Cross-checks a composite client scan against the effective manifest and turns it into a repair
 * package. Damaged files split two ways: baseline-authority files are returned as scans for stock
 * recovery, and ILF files become download entries with HTTPS object URIs. Tombstone scans become
 * deletion actions or conflicts, and discovered unknown files are rechecked, with only conflicts
 * kept. Each scan list must cover its manifest list exactly once, or a PatchManifestException is
 * thrown. All outputs are sorted ordinally, and the patch manifest and repair plan go through
 * RepairPlanValidator before the package is built.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class CompositeRepairPlanner
{
    public static CompositeRepairPackage Create(
        EffectiveClientManifest effectiveManifest,
        CompositeClientScanResult scanResult,
        Uri httpsReleaseBaseUri)
    {
        ArgumentNullException.ThrowIfNull(effectiveManifest);
        ArgumentNullException.ThrowIfNull(scanResult);
        // The base URI is checked first, so a bad URI fails even when every file is valid and
        // nothing would be downloaded.
        ValidateBaseUri(httpsReleaseBaseUri);
        // ToDictionary throws if two manifest paths differ only in case, because the comparer
        // treats them as one key.
        var effective = effectiveManifest.Files
            .ToDictionary(static file => file.Path, StringComparer.OrdinalIgnoreCase);
        var patchFiles = new List<PatchFileEntry>();
        var repairActions = new List<RepairAction>();
        var stockRecoveryFiles = new List<CompositeClientFileScan>();
        // Holds normalized paths case-insensitively, so "system/a" and "System/a" count as the
        // same file.
        var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var scan in scanResult.Files)
        {
            // Canonicalize before the lookup so that a non-canonical path
            // from the scan still matches its effective manifest entry.
            var path = PatchPathPolicy.NormalizeManifestPath(scan.File.Path);
            // HashSet.Add comes first in the chain, so a path scanned twice is rejected before the
            // lookup. The scan's file must also compare equal to the manifest entry, which stops a
            // scan from carrying its own size, hash or object path.
            if (!scannedPaths.Add(path)
                || !effective.TryGetValue(path, out var canonicalFile)
                || canonicalFile != scan.File
                || !Enum.IsDefined(scan.State))
                throw new PatchManifestException($"Composite scan result for '{path}' does not match the effective manifest.");
            // Valid files produce no download, recovery or action entry.
            if (scan.State == ClientFileState.Valid)
                continue;
            // Baseline (stock) files are handed back as scans for recovery and never become download
            // entries, so they need no object path.
            if (canonicalFile.Authority == EffectiveClientFileAuthority.Baseline)
            {
                stockRecoveryFiles.Add(scan);
                continue;
            }
            // Only ILF-authority files reach this point, and each one needs an object path to
            // build its download URI.
            if (string.IsNullOrWhiteSpace(canonicalFile.ObjectPath))
                throw new PatchManifestException($"ILF object path is unavailable for '{path}'.");
            var uri = BuildObjectUri(httpsReleaseBaseUri, canonicalFile.ObjectPath);
            var patchEntry = new PatchFileEntry(path, canonicalFile.Size, canonicalFile.Sha256, uri);
            patchFiles.Add(patchEntry);
            repairActions.Add(new RepairAction(path, canonicalFile.Size, canonicalFile.Sha256, uri, scan.State));
        }

        // Each accepted scan added one distinct manifest path, so equal counts mean every manifest
        // file was scanned. For example, a manifest with 3 files and 2 scans throws here.
        if (scannedPaths.Count != effectiveManifest.Files.Count)
            throw new PatchManifestException("Composite scan result is incomplete.");

        // As with files, tombstone paths that differ only in case make ToDictionary throw.
        var effectiveTombstones = effectiveManifest.Tombstones
            .ToDictionary(static tombstone => tombstone.Path, StringComparer.OrdinalIgnoreCase);
        var managedDeletionActions = new List<ManagedDeletionAction>();
        var managedDeletionConflicts = new List<CompositeManagedDeletionScan>();
        var scannedDeletionPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var scan in scanResult.ManagedDeletions)
        {
            var path = PatchPathPolicy.NormalizeManifestPath(scan.Tombstone.Path);
            if (!scannedDeletionPaths.Add(path)
                || !effectiveTombstones.TryGetValue(path, out var canonicalTombstone)
                || canonicalTombstone != scan.Tombstone
                || !Enum.IsDefined(scan.State))
                throw new PatchManifestException($"Managed deletion scan for '{path}' does not match the effective manifest.");
            // Any other defined deletion state adds nothing.
            if (scan.State == ManagedDeletionState.Required)
                managedDeletionActions.Add(new ManagedDeletionAction(path, canonicalTombstone.PreviousSha256));
            else if (scan.State == ManagedDeletionState.Conflict)
                managedDeletionConflicts.Add(scan);
        }

        // This is the same coverage check as for files: each tombstone must have been scanned
        // exactly once.
        if (scannedDeletionPaths.Count != effectiveManifest.Tombstones.Count)
            throw new PatchManifestException("Managed deletion scan result is incomplete.");

        // Every observed unknown file must lie inside system/ and must not
        // be a path known to the effective manifest. Allowed H5 runtime
        // artefacts are not conflicts; every other extra file is reported
        // as a conflict.
        var effectivePathsForUnknown = effectiveManifest.Files
            .Select(static file => file.Path)
            .Concat(effectiveManifest.NonEnforcedBaselineFiles.Select(static file => file.Path))
            .Concat(effectiveManifest.Tombstones.Select(static file => file.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknownPathSpellings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unknown in scanResult.DiscoveredUnknownFiles)
        {
            var path = PatchPathPolicy.NormalizeManifestPath(unknown.Path);
            // The expected disposition is recomputed from the path alone: allowed runtime paths
            // ending in .log are runtime logs, other allowed paths are generated runtime files, and
            // everything else is a conflict. A scan claiming anything different is rejected.
            var expectedDisposition = H5ClientRuntimePolicy.IsAllowedGeneratedRuntimePath(path)
                ? Path.GetExtension(path).Equals(".log", StringComparison.OrdinalIgnoreCase)
                    ? UnknownClientFileDisposition.AllowedRuntimeLog
                    : UnknownClientFileDisposition.AllowedGeneratedRuntimeFile
                : UnknownClientFileDisposition.Conflict;
            // Reject an entry whose path is not already canonical, lies
            // outside system/, repeats, names an effective path or carries
            // a disposition other than the expected one.
            if (!string.Equals(path, unknown.Path, StringComparison.Ordinal)
                || !path.StartsWith("system/", StringComparison.OrdinalIgnoreCase)
                || unknown.Size < 0
                || !Enum.IsDefined(unknown.Disposition)
                || !unknownPathSpellings.Add(path)
                || effectivePathsForUnknown.Contains(path)
                || unknown.Disposition != expectedDisposition)
                throw new PatchManifestException($"Unknown client-file scan entry '{unknown.Path}' is invalid or forged.");
        }

        // Allowed runtime logs and generated files are dropped here. Only conflicts reach the
        // package.
        var unknownConflicts = scanResult.DiscoveredUnknownFiles
            .Where(static file => file.Disposition == UnknownClientFileDisposition.Conflict)
            .OrderBy(static file => file.Path, StringComparer.Ordinal)
            .ToArray();
        // Ordinal sorting makes the output order independent of the scan order. The patch manifest
        // is stamped with the supported schema version and the effective release id.
        var patchManifest = new PatchManifest(PatchManifestJson.SupportedSchemaVersion, effectiveManifest.ReleaseId, [.. patchFiles.OrderBy(static file => file.Path, StringComparer.Ordinal)]);
        var repairPlan = new RepairPlan([.. repairActions.OrderBy(static action => action.Path, StringComparer.Ordinal)]);
        // This runs before the package is built, so the patch manifest and repair plan are checked
        // against each other first.
        RepairPlanValidator.Validate(patchManifest, repairPlan);
        return new CompositeRepairPackage(
            patchManifest,
            repairPlan,
            [.. stockRecoveryFiles.OrderBy(static file => file.File.Path, StringComparer.Ordinal)],
            [.. managedDeletionActions.OrderBy(static deletion => deletion.Path, StringComparer.Ordinal)],
            [.. managedDeletionConflicts.OrderBy(static deletion => deletion.Tombstone.Path, StringComparer.Ordinal)],
            unknownConflicts);
    }

    private static void ValidateBaseUri(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !string.IsNullOrEmpty(uri.Query))
            throw new PatchManifestException("ILF release base URL must be absolute HTTPS without credentials, query or fragment.");
    }

    private static Uri BuildObjectUri(Uri baseUri, string objectPath)
    {
        // Each segment is escaped on its own, so '/' stays a separator while characters such as
        // spaces are encoded. For example, "a b/c.bin" becomes "a%20b/c.bin".
        var encodedSegments = objectPath
            .Split('/')
            .Select(Uri.EscapeDataString);
        var encodedPath = string.Join('/', encodedSegments);
        var baseText = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? baseUri.AbsoluteUri
            : baseUri.AbsoluteUri + '/';
        return new Uri(baseText + encodedPath, UriKind.Absolute);
    }
}
