/*
 * Immutable records describing a client baseline: its archive's size and hashes, and the size,
 * SHA-256 and path policy of each file.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record ClientBaselineManifest(
    int SchemaVersion,
    string BaselineId,
    long ArchiveSize,
    string ArchiveSha256,
    string InventorySha256,
    IReadOnlyList<BaselineFileEntry> Files);

public sealed record BaselineFileEntry(
    string Path,
    long Size,
    string Sha256,
    ClientPathPolicy Policy);
