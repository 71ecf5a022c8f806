/*
 * Immutable records for a manifest and each file's path, size, SHA-256 and URL.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record PatchManifest(int SchemaVersion, string Release, IReadOnlyList<PatchFileEntry> Files);

public sealed record PatchFileEntry(string Path, long Size, string Sha256, Uri Url);
