/*
 * Defines the detached signature envelope that travels with a signed payload, the rules for
 * validating it, and the byte frame that gets signed. Parse and Serialize both run
 * SignedPayloadEnvelopeValidator, so an envelope crosses the JSON boundary in either direction
 * only after its schema version, domain, algorithm, key ID, payload metadata and signature length
 * pass. SignedPayloadFraming lays out a magic, three length-prefixed text fields, a 64-bit payload
 * length and the payload itself in one array. P256KeyIdentity derives key IDs by hashing
 * SubjectPublicKeyInfo bytes and checks that such bytes hold exactly one P-256 public key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

public sealed record SignedPayloadEnvelope(
    int SchemaVersion,
    string Domain,
    string Algorithm,
    string KeyId,
    long PayloadSize,
    string PayloadSha256,
    string Signature);

public static class SignedPayloadDomains
{
    public const string TrustedKeySet = "peldarex.trusted-key-set.v1";
    public const string CurrentPublication = "peldarex.current-publication.v1";
    public const string ClientBaseline = "peldarex.client-baseline.v1";
    public const string IlfRelease = "peldarex.ilf-release.v2";

    /// <summary>
    /// The validator searches this list with ordinal comparison, so a domain that differs from a
    /// constant only in letter case is rejected.
    /// </summary>
    internal static readonly string[] All = new[]
    {
        TrustedKeySet,
        CurrentPublication,
        ClientBaseline,
        IlfRelease
    };
}

public static class SignedPayloadEnvelopeJson
{
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Validation runs after the strict parse, so an envelope that is well-formed JSON but has, for
    /// example, SchemaVersion 2 still throws.
    /// </summary>
    public static SignedPayloadEnvelope Parse(string json)
    {
        var envelope = StrictManifestJson.Parse<SignedPayloadEnvelope>(json, "Signature envelope");
        SignedPayloadEnvelopeValidator.Validate(envelope);
        return envelope;
    }

    public static string Serialize(SignedPayloadEnvelope envelope)
    {
        // Validating before writing means an envelope that would fail Parse is never serialized.
        SignedPayloadEnvelopeValidator.Validate(envelope);
        return StrictManifestJson.Serialize(envelope);
    }
}

public static class SignedPayloadEnvelopeValidator
{
    public const string Algorithm = "ecdsa-p256-sha256-p1363";

    /// <summary>
    /// Each check shown throws PatchManifestException when it fails, so the first bad field stops
    /// validation and the later fields go unchecked.
    /// </summary>
    public static void Validate(SignedPayloadEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (envelope.SchemaVersion != SignedPayloadEnvelopeJson.SupportedSchemaVersion)
        {
            throw new PatchManifestException(
                $"Unsupported signature-envelope schema version {envelope.SchemaVersion}.");
        }

        if (!SignedPayloadDomains.All.Contains(
                envelope.Domain,
                StringComparer.Ordinal))
        {
            throw new PatchManifestException(
                $"Unknown signed-payload domain '{envelope.Domain}'.");
        }

        if (!string.Equals(envelope.Algorithm, Algorithm, StringComparison.Ordinal))
        {
            throw new PatchManifestException(
                $"Unknown signature algorithm '{envelope.Algorithm}'.");
        }

        P256KeyIdentity.ValidateKeyId(envelope.KeyId);
        // A PayloadSize of zero passes, and only negative sizes fail here.
        if (envelope.PayloadSize < 0L ||
            !ManifestValuePolicy.IsSha256(envelope.PayloadSha256))
        {
            throw new PatchManifestException(
                "Signature-envelope payload metadata is invalid.");
        }

        // The signature text is decoded only to measure its length. A decoded length other than
        // SignatureSize, such as 63 or 72 bytes, is rejected here, before the signature is ever
        // used.
        if (Base64Url.DecodeCanonical(
                envelope.Signature,
                "Signature").Length != P256SignatureVerifier.SignatureSize)
        {
            throw new PatchManifestException(
                "P-256 P1363 signatures must be exactly 64 bytes.");
        }
    }
}

/// <summary>
/// PELDAREX-SIGNED-PAYLOAD-V1 framing. The magic already contains its final
/// NUL and is followed by 16-bit big-endian length-prefixed UTF-8 domain,
/// ASCII algorithm and ASCII Key ID. The payload byte count is a fixed-width
/// big-endian unsigned 64-bit length, never a JSON field.
/// </summary>
public static class SignedPayloadFraming
{
    /// <summary>
    /// The limit applies to encoded bytes, not characters. A domain of 400 three-byte UTF-8
    /// characters encodes to 1200 bytes and is rejected.
    /// </summary>
    private const int MaximumTextBytes = 1024;

    private static readonly byte[] Magic =
        "PELDAREX-SIGNED-PAYLOAD-V1\0"u8.ToArray();

    public static byte[] Create(
        string domain,
        string algorithm,
        string keyId,
        ReadOnlySpan<byte> payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentException.ThrowIfNullOrWhiteSpace(algorithm);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        var domainBytes = Encoding.UTF8.GetBytes(domain);
        // Encoding.ASCII gives one byte per character and substitutes '?' for non-ASCII
        // characters, so the algorithm and key ID lengths equal their character counts.
        var algorithmBytes = Encoding.ASCII.GetBytes(algorithm);
        var keyIdBytes = Encoding.ASCII.GetBytes(keyId);
        // All three lengths are checked after encoding and before the frame is allocated. This
        // keeps each one well inside the 16-bit prefix that WriteField writes.
        ValidateTextLength(domainBytes, "Domain");
        ValidateTextLength(algorithmBytes, "Algorithm");
        ValidateTextLength(keyIdBytes, "Key ID");
        // Frame size for domain "peldarex.client-baseline.v1" (27 bytes), the 23-byte algorithm, a
        // 76-byte key ID and a 10-byte payload is 27 + 2+27 + 2+23 + 2+76 + 8 + 10 = 177 bytes.
        var frame = new byte[
            checked(
                Magic.Length +
                2 + domainBytes.Length +
                2 + algorithmBytes.Length +
                2 + keyIdBytes.Length +
                8 +
                payload.Length)];
        // offset moves through the sections in the same order as the sizes summed above. After the
        // 8-byte length it equals the frame length minus the payload length, so the payload fills
        // the rest of the array exactly.
        var offset = 0;
        Magic.CopyTo(frame, offset);
        offset += Magic.Length;
        offset = WriteField(frame, offset, domainBytes);
        offset = WriteField(frame, offset, algorithmBytes);
        offset = WriteField(frame, offset, keyIdBytes);
        BinaryPrimitives.WriteUInt64BigEndian(
            frame.AsSpan(offset, 8),
            checked((ulong)payload.Length));
        offset += 8;
        payload.CopyTo(frame.AsSpan(offset));
        return frame;
    }

    /// <summary>
    /// Writes a 2-byte big-endian length followed by the bytes and returns the offset just past
    /// them. A 27-byte domain written at offset 27 puts its prefix at 27-28 and its text at 29-55,
    /// and the method returns 56.
    /// </summary>
    private static int WriteField(byte[] destination, int offset, byte[] value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(
            destination.AsSpan(offset, 2),
            checked((ushort)value.Length));
        offset += 2;
        value.CopyTo(destination, offset);
        return offset + value.Length;
    }

    private static void ValidateTextLength(byte[] value, string name)
    {
        if (value.Length == 0 || value.Length > MaximumTextBytes)
        {
            throw new PatchManifestException(
                $"{name} must encode to 1-{MaximumTextBytes} bytes.");
        }
    }
}

public static class P256KeyIdentity
{
    public const string Prefix = "p256-sha256:";

    /// <summary>
    /// The ID is Prefix followed by the lowercase hex SHA-256 of the exact SPKI bytes, 12 + 64 = 76
    /// characters. The bytes are validated first, so only a P-256 key in its canonical encoding
    /// yields an ID.
    /// </summary>
    public static string FromSubjectPublicKeyInfo(
        ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        ValidateSubjectPublicKeyInfo(subjectPublicKeyInfo);
        return Prefix + Convert.ToHexStringLower(
            SHA256.HashData(subjectPublicKeyInfo));
    }

    public static void ValidateKeyId(string keyId)
    {
        // Rejects null, a missing or differently cased prefix, and any suffix that
        // ManifestValuePolicy.IsSha256 does not accept. It does not check that the ID belongs to
        // any known key.
        if (keyId is null ||
            !keyId.StartsWith(Prefix, StringComparison.Ordinal) ||
            !ManifestValuePolicy.IsSha256(keyId[Prefix.Length..]))
        {
            throw new PatchManifestException("P-256 key ID is not canonical.");
        }
    }

    public static void ValidateSubjectPublicKeyInfo(
        ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // read counts the bytes the import consumed. Comparing it with the input length below
            // rejects trailing data after the DER structure.
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var read);
            var parameters = ecdsa.ExportParameters(includePrivateParameters: false);
            // Re-exporting and comparing byte for byte accepts only the encoding the platform
            // itself produces. Two different byte strings therefore cannot stand for the same key
            // and hash to two different key IDs.
            if (read != subjectPublicKeyInfo.Length ||
                ecdsa.KeySize != 256 ||
                !string.Equals(
                    parameters.Curve.Oid.Value,
                    "1.2.840.10045.3.1.7",
                    StringComparison.Ordinal) ||
                !ecdsa.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(
                    subjectPublicKeyInfo))
            {
                throw new PatchManifestException(
                    "Public key must be one exact P-256 SubjectPublicKeyInfo value.");
            }
        }
        catch (CryptographicException exception)
        {
            // Import and export failures are rewrapped so callers see a PatchManifestException,
            // and the original exception is kept as the inner exception.
            throw new PatchManifestException(
                "Public key is not valid P-256 SubjectPublicKeyInfo DER.",
                exception);
        }
    }
}
