/*
 * Verifies a chain of signed JSON documents and checks what they contain. A pinned root key signs
 * the trusted key set, and the delegated keys in that set sign the current publication and the
 * baseline and release artifacts it references, each under its own domain constant and role.
 * SignedAuthorityVerifier needs this order: VerifyTrustedKeySet produces the VerifiedTrustedKeySet
 * that every later call takes, and VerifyRelease also needs the VerifiedCurrentPublication. Each
 * step checks a signature over the exact payload bytes before decoding them as UTF-8 JSON. The two
 * validator classes enforce counts, ordering and canonical forms on the parsed documents.
 */
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

public static class TrustedKeySetValidator
{
    /// <summary>
    /// Caps both the delegated key list and the revoked ID list: 128 entries pass and 129 fail.
    /// </summary>
    public const int MaximumDelegatedKeys = 128;

    public static void Validate(TrustedKeySet document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A KeySetSequence of zero or less fails. A current publication must later carry this same
        // value.
        if (document.SchemaVersion != TrustedKeySetJson.SupportedSchemaVersion || document.KeySetSequence <= 0L)
        {
            throw new PatchManifestException(
                "Trusted key-set schema or sequence is invalid.");
        }

        // An empty revoked list is allowed, but at least one delegated key is required.
        if (document.Keys is null || document.Keys.Count == 0 ||
            document.Keys.Count > MaximumDelegatedKeys ||
            document.RevokedKeyIds is null ||
            document.RevokedKeyIds.Count > MaximumDelegatedKeys)
        {
            throw new PatchManifestException(
                "Trusted key-set collections are missing or exceed their limits.");
        }

        // Tracks the IDs seen so far, so a repeated key ID fails at its second occurrence.
        var delegatedKeyIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in document.Keys)
        {
            if (key is null)
            {
                throw new PatchManifestException(
                    "Delegated keys cannot contain null entries.");
            }

            P256KeyIdentity.ValidateKeyId(key.KeyId);
            // Each key needs the envelope algorithm, a positive minimum sequence, a range that is
            // not inverted, and one to three roles. Min 5 with max 5 allows exactly one
            // publication, while min 5 with max 4 fails.
            if (!delegatedKeyIds.Add(key.KeyId) ||
                !string.Equals(
                    key.Algorithm,
                    SignedPayloadEnvelopeValidator.Algorithm,
                    StringComparison.Ordinal) ||
                key.MinimumPublicationSequence <= 0L ||
                key.MaximumPublicationSequence <
                    key.MinimumPublicationSequence ||
                key.Roles is null || key.Roles.Count == 0 ||
                key.Roles.Count > 3)
            {
                throw new PatchManifestException(
                    $"Delegated key '{key.KeyId}' metadata is invalid.");
            }

            // A role list fails if it repeats a role or if an entry's enum value is not greater
            // than the previous entry's. This gives each key's roles a single canonical order.
            var roles = new HashSet<AuthorityKeyRole>();
            AuthorityKeyRole? previous = null;
            foreach (var role in key.Roles)
            {
                if (!Enum.IsDefined(role) || !roles.Add(role) ||
                    (previous is { } earlier && role <= earlier))
                {
                    throw new PatchManifestException(
                        $"Delegated key '{key.KeyId}' roles must be valid, unique and ordered.");
                }

                previous = role;
            }

            // The ID is recomputed from the key bytes, which also runs the strict P-256 SPKI
            // check. A key entry therefore cannot pair one key's ID with another key's bytes.
            var publicKey = Base64Url.DecodeCanonical(
                key.PublicKeySpki,
                "Delegated public key");
            if (!string.Equals(
                    P256KeyIdentity.FromSubjectPublicKeyInfo(publicKey),
                    key.KeyId,
                    StringComparison.Ordinal))
            {
                throw new PatchManifestException(
                    $"Delegated key '{key.KeyId}' does not match its SPKI bytes.");
            }
        }

        // Ordering is checked after the per-key loop, so by this point every key is non-null and
        // every key ID is in canonical form.
        RequireStrictOrdinalOrder(
            document.Keys.Select(static key => key.KeyId),
            "Delegated keys");
        RequireStrictOrdinalOrder(
            document.RevokedKeyIds,
            "Revoked key IDs");
        // Revoked IDs only need to be well formed. They do not have to appear among the delegated
        // keys.
        foreach (var revokedKeyId in document.RevokedKeyIds)
        {
            P256KeyIdentity.ValidateKeyId(revokedKeyId);
        }
    }

    /// <summary>
    /// Compares each value with the one before it using ordinal comparison. ["a", "b"] passes,
    /// while ["b", "a"] and ["a", "a"] fail because Compare returns zero or more. Empty and
    /// one-element sequences pass, and the values are enumerated once.
    /// </summary>
    internal static void RequireStrictOrdinalOrder(
        IEnumerable<string> values,
        string name)
    {
        string? previous = null;
        foreach (var value in values)
        {
            if (previous is not null &&
                StringComparer.Ordinal.Compare(previous, value) >= 0)
            {
                throw new PatchManifestException(
                    $"{name} must be strictly ordered.");
            }

            previous = value;
        }
    }
}

public static class CurrentPublicationValidator
{
    public static void Validate(CurrentPublication document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.SchemaVersion != CurrentPublicationJson.SupportedSchemaVersion || document.KeySetSequence <= 0L ||
            document.PublicationSequence <= 0L || document.ReleaseSequence <= 0L)
        {
            throw new PatchManifestException(
                "Current-publication schema and sequences must be positive.");
        }

        // Called only for its validation, and the parsed name is discarded.
        IlfReleaseName.Parse(document.ReleaseId);
        // Both references are validated before the distinctness check below reads their paths, so
        // a null reference is reported as an invalid reference.
        ValidateReference(document.Baseline, "Baseline");
        ValidateReference(document.Release, "Release");
        // The comparison ignores case, so "a/B.json" and "a/b.json" count as the same file here.
        if (string.Equals(
                document.Baseline.PayloadPath,
                document.Release.PayloadPath,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                document.Baseline.SignaturePath,
                document.Release.SignaturePath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchManifestException(
                "Current-publication baseline and release references must be distinct.");
        }
    }

    private static void ValidateReference(
        SignedArtifactReference reference,
        string name)
    {
        // A reference is accepted only when Size is at least 1, normalizing each path leaves it
        // unchanged, its payload and signature paths differ even ignoring case, and the signature
        // path ends in lowercase ".sig.json".
        if (reference is null || reference.Size <= 0L ||
            !ManifestValuePolicy.IsSha256(reference.Sha256))
        {
            throw new PatchManifestException(
                $"{name} signed-artifact reference is invalid.");
        }

        var payloadPath = PatchPathPolicy.NormalizeManifestPath(
            reference.PayloadPath);
        var signaturePath = PatchPathPolicy.NormalizeManifestPath(
            reference.SignaturePath);
        if (!string.Equals(payloadPath, reference.PayloadPath, StringComparison.Ordinal) ||
            !string.Equals(
                signaturePath,
                reference.SignaturePath,
                StringComparison.Ordinal) ||
            string.Equals(payloadPath, signaturePath, StringComparison.OrdinalIgnoreCase) ||
            !signaturePath.EndsWith(".sig.json", StringComparison.Ordinal))
        {
            throw new PatchManifestException(
                $"{name} payload/signature path pair is not canonical.");
        }
    }
}

public sealed class PinnedRootKeyRegistry : IPinnedRootKeyRegistry
{
    /// <summary>
    /// Maps each pinned root key's derived key ID to its SPKI bytes. The constructor builds the map
    /// and rejects a duplicate key or an empty set.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ReadOnlyMemory<byte>> _keys;

    public PinnedRootKeyRegistry(
        IEnumerable<ReadOnlyMemory<byte>> subjectPublicKeys)
    {
        ArgumentNullException.ThrowIfNull(subjectPublicKeys);
        var keys = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
        foreach (var publicKey in subjectPublicKeys)
        {
            // ToArray copies the bytes, so later writes to the caller's buffer do not alter the
            // stored key. Computing the ID also validates the key.
            var bytes = publicKey.ToArray();
            var keyId = P256KeyIdentity.FromSubjectPublicKeyInfo(bytes);
            // Byte-identical keys produce the same ID, so a key listed twice fails here.
            if (!keys.TryAdd(keyId, bytes))
            {
                throw new PatchManifestException(
                    $"Pinned root registry contains duplicate key '{keyId}'.");
            }
        }

        if (keys.Count == 0)
        {
            throw new PatchManifestException(
                "At least one pinned root public key is required.");
        }

        _keys = keys;
    }

    public bool TryGetSubjectPublicKeyInfo(
        string keyId,
        out ReadOnlyMemory<byte> subjectPublicKeyInfo) =>
        _keys.TryGetValue(keyId, out subjectPublicKeyInfo);
}

public sealed class SignedAuthorityVerifier
{
    private readonly IPinnedRootKeyRegistry _rootKeys;

    public SignedAuthorityVerifier(IPinnedRootKeyRegistry rootKeys)
    {
        _rootKeys = rootKeys ?? throw new ArgumentNullException(nameof(rootKeys));
    }

    public VerifiedTrustedKeySet VerifyTrustedKeySet(
        ReadOnlySpan<byte> exactPayload,
        SignedPayloadEnvelope envelope)
    {
        if (!_rootKeys.TryGetSubjectPublicKeyInfo(
                envelope.KeyId,
                out var rootKey))
        {
            throw new PatchManifestException(
                "Signature envelope does not identify a pinned root key.");
        }

        // The signature is checked against the exact bytes under the key-set domain. Decoding and
        // parsing happen only if this call returns.
        P256SignatureVerifier.Verify(
            exactPayload,
            envelope,
            rootKey.Span,
            SignedPayloadDomains.TrustedKeySet);
        // Freeze swaps in read-only copies of the parsed lists before the document is wrapped. The
        // recorded hash is taken over the same bytes that were verified.
        var document = Freeze(TrustedKeySetJson.Parse(
            DecodeExactJson(exactPayload, "Trusted key set")));
        return new VerifiedTrustedKeySet(
            document,
            Sha256(exactPayload),
            envelope.KeyId);
    }

    public VerifiedCurrentPublication VerifyCurrentPublication(
        ReadOnlySpan<byte> exactPayload,
        SignedPayloadEnvelope envelope,
        VerifiedTrustedKeySet trustedKeySet)
    {
        ArgumentNullException.ThrowIfNull(trustedKeySet);
        // Revocation and trust are checked before the signature. The role and sequence check waits
        // until after parsing, because the publication sequence comes from the signed payload
        // itself.
        var key = RequireTrustedKey(
            trustedKeySet.Document,
            envelope.KeyId);
        P256SignatureVerifier.Verify(
            exactPayload,
            envelope,
            Base64Url.DecodeCanonical(
                key.PublicKeySpki,
                "Delegated public key"),
            SignedPayloadDomains.CurrentPublication);
        var document = CurrentPublicationJson.Parse(
            DecodeExactJson(exactPayload, "Current publication"));
        // Ties the publication to the accepted key set: a publication carrying KeySetSequence 3 is
        // rejected when the key set has sequence 4.
        if (document.KeySetSequence != trustedKeySet.Document.KeySetSequence)
        {
            throw new PatchManifestException(
                "Current publication does not bind the accepted trusted key-set sequence.");
        }

        // The key must hold the Current role, and its window must contain the publication's own
        // sequence. For example, min 10 and max 20 accept 20 and reject 21.
        RequireRoleAndSequence(
            key,
            AuthorityKeyRole.Current,
            document.PublicationSequence);
        return new VerifiedCurrentPublication(
            document,
            Sha256(exactPayload),
            envelope.KeyId);
    }

    public void VerifyReferencedArtifact(
        SignedArtifactReference reference,
        string actualPayloadPath,
        string actualSignaturePath,
        ReadOnlySpan<byte> exactPayload,
        SignedPayloadEnvelope envelope,
        VerifiedTrustedKeySet trustedKeySet,
        long publicationSequence,
        AuthorityKeyRole requiredRole,
        string requiredDomain)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(trustedKeySet);
        // Paths are compared exactly, so the files read must be the very ones the publication
        // names.
        if (!string.Equals(reference.PayloadPath, actualPayloadPath, StringComparison.Ordinal) ||
            !string.Equals(
                reference.SignaturePath,
                actualSignaturePath,
                StringComparison.Ordinal))
        {
            throw new PatchManifestException(
                "Signed payload and detached envelope are not the exact referenced pair.");
        }

        // A size mismatch short-circuits before any hashing. The computed hash is lowercase hex
        // compared ordinally, so a reference that stores uppercase hex never matches.
        if (reference.Size != exactPayload.Length ||
            !string.Equals(
                reference.Sha256,
                Sha256(exactPayload),
                StringComparison.Ordinal))
        {
            throw new PatchManifestException(
                "Signed artifact bytes do not match the current-publication reference.");
        }

        // Here the publication sequence comes from the caller. The key must hold the required role
        // at that sequence before its signature is checked.
        var key = RequireDelegatedKey(
            trustedKeySet.Document,
            envelope.KeyId,
            requiredRole,
            publicationSequence);
        P256SignatureVerifier.Verify(
            exactPayload,
            envelope,
            Base64Url.DecodeCanonical(
                key.PublicKeySpki,
                "Delegated public key"),
            requiredDomain);
    }

    public ClientBaselineManifest VerifyBaseline(
        SignedArtifactReference reference,
        string actualPayloadPath,
        string actualSignaturePath,
        ReadOnlySpan<byte> exactPayload,
        SignedPayloadEnvelope envelope,
        VerifiedTrustedKeySet trustedKeySet,
        long publicationSequence)
    {
        // Requires the Baseline role and the client-baseline domain at the sequence the caller
        // supplies. The manifest is parsed only after this call returns.
        VerifyReferencedArtifact(
            reference,
            actualPayloadPath,
            actualSignaturePath,
            exactPayload,
            envelope,
            trustedKeySet,
            publicationSequence,
            AuthorityKeyRole.Baseline,
            SignedPayloadDomains.ClientBaseline);
        return ClientBaselineManifestJson.Parse(
            DecodeExactJson(exactPayload, "Baseline manifest"));
    }

    public IlfReleaseManifest VerifyRelease(
        SignedArtifactReference reference,
        string actualPayloadPath,
        string actualSignaturePath,
        ReadOnlySpan<byte> exactPayload,
        SignedPayloadEnvelope envelope,
        VerifiedTrustedKeySet trustedKeySet,
        VerifiedCurrentPublication currentPublication)
    {
        ArgumentNullException.ThrowIfNull(currentPublication);
        // The release key is checked against the verified publication's own sequence rather than a
        // value from the caller.
        VerifyReferencedArtifact(
            reference,
            actualPayloadPath,
            actualSignaturePath,
            exactPayload,
            envelope,
            trustedKeySet,
            currentPublication.Document.PublicationSequence,
            AuthorityKeyRole.Release,
            SignedPayloadDomains.IlfRelease);
        var document = IlfReleaseManifestJson.Parse(
            DecodeExactJson(exactPayload, "ILF release manifest"));
        // Runs after parsing, because the floor compares fields from both documents.
        ValidateReleaseCompatibilityFloor(currentPublication, document);
        return document;
    }

    /// <summary>
    /// Can also be called on its own. It revalidates the release manifest, then requires an equal
    /// ReleaseId and ReleaseSequence and a release PublicationSequence no higher than the current
    /// one. A current sequence of 12 accepts a release of 10 or 12 but not 13.
    /// </summary>
    public static void ValidateReleaseCompatibilityFloor(
        VerifiedCurrentPublication current,
        IlfReleaseManifest release)
    {
        ArgumentNullException.ThrowIfNull(current);
        IlfReleaseManifestValidator.Validate(release);
        if (!string.Equals(
                current.Document.ReleaseId,
                release.ReleaseId,
                StringComparison.Ordinal) ||
            current.Document.ReleaseSequence != release.ReleaseSequence ||
            current.Document.PublicationSequence < release.PublicationSequence)
        {
            throw new PatchManifestException(
                "Signed publication does not satisfy the ILF release identity and compatibility floor.");
        }
    }

    private static TrustedDelegatedKey RequireDelegatedKey(
        TrustedKeySet keySet,
        string keyId,
        AuthorityKeyRole requiredRole,
        long publicationSequence)
    {
        var key = RequireTrustedKey(keySet, keyId);
        RequireRoleAndSequence(key, requiredRole, publicationSequence);
        return key;
    }

    private static TrustedDelegatedKey RequireTrustedKey(
        TrustedKeySet keySet,
        string keyId)
    {
        // Revocation is checked first, so a key listed both as delegated and as revoked is
        // reported as revoked.
        if (keySet.RevokedKeyIds.Contains(keyId, StringComparer.Ordinal))
        {
            throw new PatchManifestException($"Delegated key '{keyId}' is revoked.");
        }

        // Key IDs in a validated set are unique, so at most one candidate matches, and no match
        // throws "not trusted".
        return keySet.Keys.SingleOrDefault(candidate =>
                   string.Equals(
                       candidate.KeyId,
                       keyId,
                       StringComparison.Ordinal))
               ?? throw new PatchManifestException(
                   $"Delegated key '{keyId}' is not trusted.");
    }

    private static void RequireRoleAndSequence(
        TrustedDelegatedKey key,
        AuthorityKeyRole requiredRole,
        long publicationSequence)
    {
        // Both sequence bounds are inclusive, and holding the wrong role fails the same way as
        // being outside the window.
        if (!key.Roles.Contains(requiredRole) ||
            publicationSequence < key.MinimumPublicationSequence ||
            publicationSequence > key.MaximumPublicationSequence)
        {
            throw new PatchManifestException(
                $"Delegated key '{key.KeyId}' is not authorized for this role and publication sequence.");
        }
    }

    private static string DecodeExactJson(
        ReadOnlySpan<byte> value,
        string name)
    {
        try
        {
            // Invalid byte sequences throw instead of becoming replacement characters. A leading
            // byte-order mark is not stripped by GetString and reaches the JSON parser as a
            // character.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(value);
        }
        catch (DecoderFallbackException exception)
        {
            throw new PatchManifestException(
                $"{name} payload is not valid UTF-8.",
                exception);
        }
    }

    /// <summary>
    /// Lowercase hex, the same form used in key IDs and compared ordinally against reference
    /// hashes.
    /// </summary>
    internal static string Sha256(ReadOnlySpan<byte> value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(value));

    /// <summary>
    /// The record with-expression copies the document and each key, replacing Keys, each key's
    /// Roles and RevokedKeyIds with read-only wrappers over new arrays. The verified document
    /// therefore shares none of these lists with the parsed one.
    /// </summary>
    private static TrustedKeySet Freeze(TrustedKeySet document) =>
        document with
        {
            Keys = Array.AsReadOnly(document.Keys.Select(key =>
                key with { Roles = Array.AsReadOnly(key.Roles.ToArray()) })
                .ToArray()),
            RevokedKeyIds = Array.AsReadOnly(
                document.RevokedKeyIds.ToArray())
        };
}
