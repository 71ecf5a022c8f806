namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Execution limits for a patch plan. The default is four concurrent downloads.
/// </summary>
public sealed record PatchExecutorOptions(int MaximumConcurrentDownloads = 4)
{
    /// <summary>Validates externally supplied execution settings.</summary>
    public void Validate()
    {
        // Values outside 1 to 16 are rejected instead of clamped, so bad configuration fails
        // loudly.
        if (MaximumConcurrentDownloads is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(MaximumConcurrentDownloads),
                "Download concurrency must be between 1 and 16.");
    }
}
