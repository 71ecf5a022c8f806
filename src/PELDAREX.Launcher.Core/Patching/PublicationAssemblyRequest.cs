/*
 * Records that name the input and output locations for assembling a publication, and describe each
 * file in the resulting inventory.
 */
namespace PELDAREX.Launcher.Core.Patching;

public sealed record PublicationAssemblyRequest(
    string OutputRoot,
    string RootPublicKeyPath,
    string TrustedKeySetPayloadPath,
    string TrustedKeySetSignaturePath,
    string CurrentPayloadPath,
    string CurrentSignaturePath,
    string BaselinePayloadPath,
    string BaselineSignaturePath,
    string ReleasePayloadPath,
    string ReleaseSignaturePath,
    string OverlayRoot);

/// <summary>
/// Pairs a path with its size and SHA-256 string.
/// </summary>
public sealed record PublicationInventoryEntry(string Path, long Size, string Sha256);
