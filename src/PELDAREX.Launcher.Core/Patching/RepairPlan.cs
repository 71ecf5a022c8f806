namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Immutable ordered collection of repair actions.
/// </summary>
public sealed record RepairPlan(IReadOnlyList<RepairAction> Actions)
{
    /// <summary>
    /// Gets the total number of artifact bytes that must be downloaded.
    /// </summary>
    public long TotalDownloadSize => Actions.Sum(action => action.DownloadSize);

    /// <summary>
    /// Gets a value indicating whether the plan contains any actions.
    /// </summary>
    public bool IsEmpty => Actions.Count == 0;
}

/// <summary>
/// Provides repair planning behavior.
/// </summary>
public static class RepairPlanner
{
    /// <summary>
    /// Creates a repair plan from a client scan.
    /// </summary>
    public static RepairPlan Create(ClientScanResult scanResult)
    {
        ArgumentNullException.ThrowIfNull(scanResult);

        // Every non-Present state becomes an action, and actions keep the scan's file order, so an
        // all-present scan gives an empty plan.
        RepairAction[] actions = [.. scanResult.Files
            .Where(file => file.State is not ClientFileState.Valid)
            .Select(file => new RepairAction(
                file.File.Path,
                file.File.Size,
                file.File.Sha256,
                file.File.Url,
                file.State))];

        return new RepairPlan(actions);
    }
}

/// <summary>
/// Validates that a planner output exactly matches its manifest snapshot before an applier receives it.
/// </summary>
public static class RepairPlanValidator
{
    /// <summary>
    /// Validates ordered repair actions against a manifest and returns their total artifact size.
    /// </summary>
    public static long Validate(PatchManifest manifest, RepairPlan plan)
    {
        // The manifest is validated first so the lookup below can rely on its paths; unshown
        // validation decides what a failing manifest throws.
        PatchManifestValidator.Validate(manifest);
        ArgumentNullException.ThrowIfNull(plan);

        if (plan.Actions is null)
        {
            throw new PatchManifestException("Repair plan actions are required.");
        }

        // Paths are keyed case-insensitively, so two destinations differing only in case count as
        // the same file.
        Dictionary<string, PatchFileEntry> manifestFiles = manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        HashSet<string> plannedPaths = new(StringComparer.OrdinalIgnoreCase);
        long totalDownloadSize = 0;

        foreach (RepairAction action in plan.Actions)
        {
            if (action is null)
            {
                throw new PatchManifestException("Repair plan actions cannot be null.");
            }

            string normalizedPath = PatchPathPolicy.NormalizeManifestPath(action.Path);
            // A duplicate is detected after normalization, so "A/b" and "a/B" collide even though
            // the raw strings differ.
            if (!plannedPaths.Add(normalizedPath))
            {
                throw new PatchManifestException($"Repair plan contains duplicate destination '{normalizedPath}'.");
            }

            // The lookup is case-insensitive but the path itself must still match the manifest
            // ordinally, so a differently cased path is rejected. Size, hash and URL must match
            // exactly too, and a Present or undefined reason is refused.
            if (!manifestFiles.TryGetValue(normalizedPath, out PatchFileEntry? expected) ||
                !string.Equals(action.Path, expected.Path, StringComparison.Ordinal) ||
                action.DownloadSize != expected.Size ||
                !string.Equals(action.ExpectedSha256, expected.Sha256, StringComparison.Ordinal) ||
                action.SourceUrl != expected.Url ||
                action.Reason == ClientFileState.Valid ||
                !Enum.IsDefined(action.Reason))
            {
                throw new PatchManifestException($"Repair action for '{normalizedPath}' does not exactly match the validated manifest.");
            }

            try
            {
                // Checked arithmetic turns a wrap past long.MaxValue into an error rather than a
                // negative total; for example, two actions of long.MaxValue / 2 + 1 bytes
                // overflow.
                totalDownloadSize = checked(totalDownloadSize + action.DownloadSize);
            }
            catch (OverflowException exception)
            {
                throw new PatchManifestException("Repair plan total download size exceeds the supported range.", exception);
            }
        }

        // An empty plan passes and returns zero.
        return totalDownloadSize;
    }
}
