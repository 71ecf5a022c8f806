/*
 * Describes one file to download, its expected hash and reason.
 */
namespace PELDAREX.Launcher.Core.Patching;


public sealed record RepairAction(
    string Path,
    long DownloadSize,
    string ExpectedSha256,
    Uri SourceUrl,
    ClientFileState Reason);
