namespace PELDAREX.Launcher.Core.Patching;

/// <summary>Immutable patch-progress event observed by UI or automation code.</summary>
public sealed record PatchDownloadProgress(
    int CompletedFiles,
    int TotalFiles,
    long CompletedBytes,
    long TotalBytes,
    string Path,
    PatchProgressStage Stage = PatchProgressStage.Downloading);

/// <summary>Result entry for one file admitted during local installation.</summary>
public sealed record PatchInstalledFile(
    string Path,
    bool ReplacedExistingFile,
    string? RetainedBackupPath);

/// <summary>Result entry for one file removed by a patch.</summary>
public sealed record PatchDeletedFile(string Path);
