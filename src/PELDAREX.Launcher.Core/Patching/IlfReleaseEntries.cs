namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Immutable records for release file entries and for tombstones that carry a path's previous hash.
/// </summary>
public sealed record IlfFileEntry(
    string Path,
    long Size,
    string Sha256,
    string ContentId,
    string ObjectPath);

public sealed record IlfTombstoneEntry(
    string Path,
    string PreviousSha256);
