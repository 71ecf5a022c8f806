namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Signed fabric-metadata2 trusted key set.
/// </summary>
public sealed record TrustedKeySet(
    int SchemaVersion,
    long KeySetSequence,
    IReadOnlyList<TrustedDelegatedKey> Keys,
    IReadOnlyList<string> RevokedKeyIds);

/// <summary>
/// Delegated key entry in the trusted key set.
/// </summary>
public sealed record TrustedDelegatedKey(
    string KeyId,
    string Algorithm,
    string PublicKeySpki,
    IReadOnlyList<AuthorityKeyRole> Roles,
    long MinimumPublicationSequence,
    long MaximumPublicationSequence);

/// <summary>
/// Exact signed artifact reference in a publication pointer.
/// </summary>
public sealed record SignedArtifactReference(
    string PayloadPath,
    string SignaturePath,
    long Size,
    string Sha256);

/// <summary>
/// Signed fabric-current-publication2 document.
/// </summary>
public sealed record CurrentPublication(
    int SchemaVersion,
    long KeySetSequence,
    long PublicationSequence,
    string ReleaseId,
    long ReleaseSequence,
    SignedArtifactReference Baseline,
    SignedArtifactReference Release);

/// <summary>
/// Verified trusted key-set handoff: exact payload hash and validated document.
/// </summary>
public sealed class VerifiedTrustedKeySet
{
    /// <summary>
    /// Only this assembly can construct the handoff, so outside code cannot wrap a document that
    /// was never verified.
    /// </summary>
    internal VerifiedTrustedKeySet(TrustedKeySet document, string exactPayloadSha256, string rootKeyId)
    {
        Document = document;
        // The hash is of the exact payload bytes that were signed, not of a re-serialized
        // document, so the next level checks the same bytes.
        ExactPayloadSha256 = exactPayloadSha256;
        RootKeyId = rootKeyId;
    }

    /// <summary>
    /// Gets the validated trusted key set.
    /// </summary>
    public TrustedKeySet Document { get; }

    /// <summary>
    /// Gets the exact payload SHA-256 for the next-level verification.
    /// </summary>
    public string ExactPayloadSha256 { get; }

    /// <summary>
    /// Gets the exact root key id that signed the payload.
    /// </summary>
    public string RootKeyId { get; }
}

/// <summary>
/// Verified current publication handoff: exact payload hash and validated document.
/// </summary>
public sealed class VerifiedCurrentPublication
{
    /// <summary>
    /// Only this assembly can construct the handoff, so outside code cannot present an unverified
    /// publication as verified.
    /// </summary>
    internal VerifiedCurrentPublication(CurrentPublication document, string exactPayloadSha256, string signingKeyId)
    {
        Document = document;
        // This hash of the exact signed payload anchors the content chain; re-serializing the
        // document could give different bytes.
        ExactPayloadSha256 = exactPayloadSha256;
        SigningKeyId = signingKeyId;
    }

    /// <summary>
    /// Gets the validated current publication.
    /// </summary>
    public CurrentPublication Document { get; }

    /// <summary>
    /// Gets the exact payload SHA-256 for the content-chain verification.
    /// </summary>
    public string ExactPayloadSha256 { get; }

    /// <summary>
    /// Gets the exact signing key id that produced the publication envelope.
    /// </summary>
    public string SigningKeyId { get; }
}

/// <summary>
/// Parses and serializes fabric-metadata2 TrustedKeySet documents.
/// </summary>
public static class TrustedKeySetJson
{
    /// <summary>
    /// Gets the only supported trusted key-set schema version.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Parses and validates trusted key set JSON.
    /// </summary>
    public static TrustedKeySet Parse(string json)
    {
        // Parsing is strict and is followed by validation, so a document that deserializes but
        // breaks the key-set rules never reaches the caller.
        TrustedKeySet document = StrictManifestJson.Parse<TrustedKeySet>(json, "Trusted key set");
        TrustedKeySetValidator.Validate(document);
        return document;
    }

    /// <summary>
    /// Validates and serializes a trusted key set to JSON.
    /// </summary>
    public static string Serialize(TrustedKeySet document)
    {
        // Validation runs before serialization, so invalid key sets are never written out.
        TrustedKeySetValidator.Validate(document);
        return StrictManifestJson.Serialize(document);
    }
}
/// <summary>
/// Parses and serializes fabric-current-publication2 documents.
/// </summary>
public static class CurrentPublicationJson
{
    /// <summary>
    /// Gets the only supported current publication schema version.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Parses and validates current publication JSON.
    /// </summary>
    public static CurrentPublication Parse(string json)
    {
        // Strict parsing is followed by publication validation, so a structurally valid but
        // rule-breaking document still throws.
        CurrentPublication document = StrictManifestJson.Parse<CurrentPublication>(json, "Current publication");
        CurrentPublicationValidator.Validate(document);
        return document;
    }

    /// <summary>
    /// Validates and serializes a current publication to JSON.
    /// </summary>
    public static string Serialize(CurrentPublication document)
    {
        // Validation runs before serialization, so an invalid publication cannot be emitted for
        // signing or storage.
        CurrentPublicationValidator.Validate(document);
        return StrictManifestJson.Serialize(document);
    }
}
