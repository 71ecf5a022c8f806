/*
 * Checks a detached signature over an exact payload against one pinned P-256 public key and a
 * required domain, throwing PatchManifestException on the first mismatch. Verify compares the
 * cheap envelope fields first: the domain, the key ID derived from the key bytes, the payload
 * length and the SHA-256 hex. Only then does it frame the payload with the envelope's domain,
 * algorithm and key ID and check the ECDSA signature over that framed message. Base64Url decodes
 * the signature and accepts only the one unpadded spelling that re-encodes to the same text.
 */
using System.Security.Cryptography;
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

public static class P256SignatureVerifier
{
    /// <summary>
    /// Raw IEEE P1363 form of a P-256 signature: r and s as 32 bytes each.
    /// </summary>
    public const int SignatureSize = 64;

    public static void Verify(
        ReadOnlySpan<byte> exactPayload,
        SignedPayloadEnvelope envelope,
        ReadOnlySpan<byte> trustedSubjectPublicKeyInfo,
        string requiredDomain)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        SignedPayloadEnvelopeValidator.Validate(envelope);
        if (!string.Equals(envelope.Domain, requiredDomain, StringComparison.Ordinal)) {
            throw new PatchManifestException("Signed payload has the wrong authority domain.");
        }
        string trustedKeyId = P256KeyIdentity.FromSubjectPublicKeyInfo(trustedSubjectPublicKeyInfo);
        if (!string.Equals(envelope.KeyId, trustedKeyId, StringComparison.Ordinal)) {
            throw new PatchManifestException("Signature key ID does not identify the trusted public key.");
        }
        if (envelope.PayloadSize != exactPayload.Length) {
            throw new PatchManifestException("Signed payload size does not match the signature envelope.");
        }
        // The hash is compared as lowercase hex ASCII in constant time. FixedTimeEquals returns
        // false when the lengths differ, and a supplied hash written in uppercase counts as a
        // mismatch.
        string actualHash = Convert.ToHexStringLower(SHA256.HashData(exactPayload));
        byte[] actualHashAscii = Encoding.ASCII.GetBytes(actualHash);
        byte[] suppliedHashAscii = Encoding.ASCII.GetBytes(envelope.PayloadSha256);
        if (!CryptographicOperations.FixedTimeEquals(actualHashAscii, suppliedHashAscii)) {
            throw new PatchManifestException("Signed payload SHA-256 does not match the signature envelope.");
        }
        byte[] signature = Base64Url.DecodeCanonical(envelope.Signature, "Signature");
        // The signature covers the framed message, not the bare payload, so the same payload
        // signed for another domain, algorithm or key ID does not verify here.
        byte[] signedMessage = SignedPayloadFraming.Create(envelope.Domain, envelope.Algorithm, envelope.KeyId, exactPayload);
        try {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(trustedSubjectPublicKeyInfo, out int bytesRead);
            // bytesRead must cover the whole key blob, so trailing bytes after the
            // SubjectPublicKeyInfo are rejected. Keys whose size is not 256 bits are rejected
            // before VerifyData runs.
            if (bytesRead != trustedSubjectPublicKeyInfo.Length || ecdsa.KeySize != 256 || !ecdsa.VerifyData(
                    signedMessage,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) {
                throw new PatchManifestException("Signed payload signature verification failed.");
            }
        } catch (CryptographicException ex) {
            // A malformed or non-EC key fails import with CryptographicException and is reported
            // as the same verification error.
            throw new PatchManifestException("Signed payload signature verification failed.", ex);
        } finally {
            // The framed copy of the payload is cleared whether verification succeeds, fails or
            // throws.
            CryptographicOperations.ZeroMemory(signedMessage);
        }
    }
}

internal static class Base64Url
{
    public static byte[] DecodeCanonical(string value, string name)
    {
        // Only A-Z, a-z, 0-9, '-' and '_' are allowed, so any '=' and any standard base64 '+' or
        // '/' fails here.
        if (string.IsNullOrEmpty(value) || value.Contains('=') || value.Any(
                static character => !char.IsAsciiLetterOrDigit(character) &&
                                    character is not '-' and not '_')) {
            throw new PatchManifestException(name + " is not canonical unpadded base64url.");
        }
        // Padding is restored from the length. A 64-byte signature encodes to 86 characters, 86 %
        // 4 = 2, so '==' is appended. A remainder of 1 can never come from whole bytes.
        string padding = (value.Length % 4) switch {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new PatchManifestException(name + " is not valid base64url."),
        };
        try {
            byte[] bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + padding);
            // Re-encoding rejects alternate spellings whose final character sets unused low bits,
            // which FromBase64String would otherwise decode to the same bytes.
            if (!string.Equals(Encode(bytes), value, StringComparison.Ordinal)) {
                throw new PatchManifestException(name + " is not canonical unpadded base64url.");
            }
            return bytes;
        } catch (FormatException ex) {
            throw new PatchManifestException(name + " is not valid base64url.", ex);
        }
    }

    public static string Encode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None).TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
