/*
 * Immutable record for an ILF release: its baseline link, sequence numbers, file entries and
 * tombstones.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record IlfReleaseManifest(
    int SchemaVersion,
    string BaselineId,
    string BaselineInventorySha256,
    string ReleaseId,
    long ReleaseSequence,
    long PublicationSequence,
    IReadOnlyList<IlfFileEntry> Files,
    IReadOnlyList<IlfTombstoneEntry> Tombstones);
