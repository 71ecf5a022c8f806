/*
 * Builds and validates the two authority payloads: a trusted key set made from three P-256 public
 * keys, and a current-publication record that points at exact baseline and release manifest bytes.
 * Each key is copied, checked, given an id, stored as unpadded base64url and sorted by id. The
 * publication path first parses both manifests from strict UTF-8 and cross-checks them. It then
 * references each manifest by path, byte length and SHA-256. Both results pass their validator
 * before being returned, so a validation failure throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

public static class AuthorityPayloadComposer
{
    public static TrustedKeySet ComposeTrustedKeySet(
        long keySetSequence,
        long minimumPublicationSequence,
        long maximumPublicationSequence,
        ReadOnlySpan<byte> baselineSpki,
        ReadOnlySpan<byte> releaseSpki,
        ReadOnlySpan<byte> currentSpki)
    {
        // All three keys share one publication-sequence window, and the ordinal sort by key id
        // keeps the output order the same whatever the argument order.
        var keys = new[]
        {
            Delegated(baselineSpki, AuthorityKeyRole.Baseline, minimumPublicationSequence, maximumPublicationSequence),
            Delegated(releaseSpki, AuthorityKeyRole.Release, minimumPublicationSequence, maximumPublicationSequence),
            Delegated(currentSpki, AuthorityKeyRole.Current, minimumPublicationSequence, maximumPublicationSequence)
        }.OrderBy(key => key.KeyId, StringComparer.Ordinal).ToArray();
        var result = new TrustedKeySet(TrustedKeySetJson.SupportedSchemaVersion, keySetSequence, keys, []);
        TrustedKeySetValidator.Validate(result); return result;
    }

    public static CurrentPublication ComposeCurrentPublication(
        long keySetSequence,
        long publicationSequence,
        ReadOnlySpan<byte> exactBaselinePayload,
        ReadOnlySpan<byte> exactReleasePayload)
    {
        var baseline = ClientBaselineManifestJson.Parse(Decode(exactBaselinePayload));
        var release = IlfReleaseManifestJson.Parse(Decode(exactReleasePayload));
        // The release must name the same baseline id and inventory hash as the baseline, and carry
        // the requested publication sequence, or composition stops.
        if (!string.Equals(release.BaselineId, baseline.BaselineId, StringComparison.Ordinal)
            || !string.Equals(release.BaselineInventorySha256, baseline.InventorySha256, StringComparison.Ordinal)
            || release.PublicationSequence != publicationSequence)
        {
            throw new PatchManifestException("Current-publication inputs do not identify the same baseline and publication.");
        }

        // Paths come from manifest ids, so baseline id "b1" gives "baselines/b1/manifest.json".
        var baselinePath = "baselines/" + baseline.BaselineId + "/manifest.json";
        var releasePath = "releases/" + release.ReleaseId + "/manifest.json";
        var result = new CurrentPublication(CurrentPublicationJson.SupportedSchemaVersion, keySetSequence, publicationSequence,
            release.ReleaseId, release.ReleaseSequence,
            Reference(baselinePath, exactBaselinePayload), Reference(releasePath, exactReleasePayload));
        CurrentPublicationValidator.Validate(result); return result;
    }

    private static TrustedDelegatedKey Delegated(
        ReadOnlySpan<byte> spki,
        AuthorityKeyRole role,
        long minimumPublicationSequence,
        long maximumPublicationSequence)
    {
        // One array copy feeds the validation, the key-id derivation and the encoding.
        var owned = spki.ToArray();
        P256KeyIdentity.ValidateSubjectPublicKeyInfo(owned);
        // The base64 text is made unpadded base64url by trimming '=' and mapping '+' to '-' and
        // '/' to '_'.
        return new TrustedDelegatedKey(
            P256KeyIdentity.FromSubjectPublicKeyInfo(owned),
            SignedPayloadEnvelopeValidator.Algorithm,
            Convert.ToBase64String(owned).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            [role],
            minimumPublicationSequence,
            maximumPublicationSequence);
    }

    /// <summary>
    /// Dropping the five-character ".json" gives the signature path, so "releases/r7/manifest.json"
    /// pairs with "releases/r7/manifest.sig.json"; the hash is lowercase hex.
    /// </summary>
    private static SignedArtifactReference Reference(string payloadPath, ReadOnlySpan<byte> payload)
        => new(
            payloadPath,
            payloadPath[..^5] + ".sig.json",
            payload.Length,
            Convert.ToHexStringLower(SHA256.HashData(payload)));

    /// <summary>
    /// Emits no BOM and throws on invalid UTF-8 bytes instead of substituting characters.
    /// </summary>
    private static string Decode(ReadOnlySpan<byte> payload)
        => new UTF8Encoding(false, true).GetString(payload);
}
