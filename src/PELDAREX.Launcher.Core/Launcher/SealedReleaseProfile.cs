/*
 * Parses, validates and serializes the sealed release profile, and builds one from release
 * constants. Parse, Serialize and Compose each run Validate, so every profile they return or write
 * has passed it. Validate fixes the schema, package id and executable path, and checks the version
 * format and trust floors. It also requires canonical HTTPS URIs and ties the root key id to its
 * public key bytes.
 */
using System.Text;
using System.Text.RegularExpressions;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

public static partial class SealedReleaseProfileJson
{
    public const int SupportedSchemaVersion = 1;
    public const int MaximumBytes = 65536;
    public const string PackageId = "PELDAREX.Launcher";
    public const string GameExecutable = "system/l2.exe";
    /// <summary>
    /// Accepts versions such as 1.2.3, 1.2.3-pilot.1 or 1.2.3-rc.12. A suffix number cannot start
    /// with zero, so 1.2.3-rc.0 fails.
    /// </summary>
    [GeneratedRegex("^[0-9]+\\.[0-9]+\\.[0-9]+(?:-(?:pilot|rc)\\.[1-9][0-9]*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageVersionPattern();

    public static SealedReleaseProfile Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Counts encoded UTF-8 bytes rather than characters, so this cap agrees with the embedded
        // loader's stream-length check.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new PatchManifestException("Sealed release profile exceeds its byte limit.");
        var profile = StrictManifestJson.Parse<SealedReleaseProfile>(json, "Sealed release profile");
        Validate(profile);
        return profile;
    }

    public static string Serialize(SealedReleaseProfile profile)
    {
        Validate(profile);
        return StrictManifestJson.Serialize(profile);
    }

    public static void Validate(SealedReleaseProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A null PackageVersion becomes an empty string, which the pattern never matches, so null
        // fails. Both sequence floors must be at least 1.
        if (profile.SchemaVersion != SupportedSchemaVersion || !string.Equals(profile.PackageId, PackageId, StringComparison.Ordinal) ||
            !PackageVersionPattern().IsMatch(profile.PackageVersion ?? string.Empty) ||
            profile.MinimumKeySetSequence <= 0 || profile.MinimumPublicationSequence <= 0)
            throw new PatchManifestException("Sealed release profile identity or trust floors are invalid.");
        var root = RequireCanonicalHttpsRoot(profile.AuthorityRoot, "Authority root");
        var recovery = RequireCanonicalHttpsUri(profile.StockRecoveryUri, "Stock recovery URI");
        // Only exact equality is rejected; a recovery URI below the root path still passes.
        if (string.Equals(root.AbsoluteUri, recovery.AbsoluteUri, StringComparison.Ordinal)) throw new PatchManifestException("Stock recovery URI must not be the authority repository root.");
        P256KeyIdentity.ValidateKeyId(profile.RootKeyId);
        // Recomputes the key id from the decoded SPKI bytes, so a pinned id cannot name a
        // different key.
        var spki = Base64Url.DecodeCanonical(profile.RootPublicKeySpki, "Root public key");
        if (!string.Equals(P256KeyIdentity.FromSubjectPublicKeyInfo(spki), profile.RootKeyId, StringComparison.Ordinal))
            throw new PatchManifestException("Pinned root key ID does not match its SPKI bytes.");
        // Only the normalized form is compared, so equivalent spellings pass; the stored value is
        // not rewritten.
        if (!string.Equals(PatchPathPolicy.NormalizeManifestPath(profile.GameExecutable), GameExecutable, StringComparison.Ordinal))
            throw new PatchManifestException("Game executable must be 'system/l2.exe'.");
        // Allows at most 16 arguments, each non-null, at most 1024 characters long and free of
        // NUL. An empty list passes, but a null list does not.
        if (profile.GameArguments is null || profile.GameArguments.Count > 16 || profile.GameArguments.Any(value => value is null || value.Length > 1024 || value.Contains('\0')))
            throw new PatchManifestException("Game arguments are invalid.");
    }

    private static Uri RequireCanonicalHttpsRoot(string? value, string name)
    {
        var uri = RequireCanonicalHttpsUri(value, name);
        // Adds the trailing-slash rule to the canonical check. A host-only value without a slash
        // already fails there, because its AbsoluteUri gains a slash.
        if (!uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal) || !string.Equals(uri.AbsoluteUri, value, StringComparison.Ordinal))
            throw new PatchManifestException(name + " must be canonical and end with '/'.");
        return uri;
    }

    private static Uri RequireCanonicalHttpsUri(string? value, string name)
    {
        // Requiring AbsoluteUri to equal the input rejects any value the parser would rewrite,
        // such as an uppercase host, a default port or dot segments.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            !string.Equals(uri.AbsoluteUri, value, StringComparison.Ordinal))
            throw new PatchManifestException(name + " must be a canonical absolute HTTPS URI without credentials, query or fragment.");
        return uri;
    }

}

/// <summary>
/// The only compile time composition point for private release constants. It validates the complete
/// document before returning its immutable object, so downstream code cannot observe an unbound pin.
/// </summary>
public static class SealedReleaseProfileComposer
{
    /// <summary>
    /// Copies the span and validates the key bytes first, then derives the key id and encoded key
    /// from them. It fixes the executable and empty arguments, and full validation makes a bad
    /// version, root, floor or recovery URI throw.
    /// </summary>
    public static SealedReleaseProfile Compose(
        string packageVersion,
        string authorityRoot,
        ReadOnlySpan<byte> rootPublicKeySpki,
        long minimumKeySetSequence,
        long minimumPublicationSequence,
        string stockRecoveryUri)
    {
        var spki = rootPublicKeySpki.ToArray();
        P256KeyIdentity.ValidateSubjectPublicKeyInfo(spki);
        var profile = new SealedReleaseProfile(
            SealedReleaseProfileJson.SupportedSchemaVersion,
            SealedReleaseProfileJson.PackageId,
            packageVersion,
            authorityRoot,
            P256KeyIdentity.FromSubjectPublicKeyInfo(spki),
            Base64Url(spki),
            minimumKeySetSequence,
            minimumPublicationSequence,
            SealedReleaseProfileJson.GameExecutable,
            Array.Empty<string>(),
            stockRecoveryUri);
        SealedReleaseProfileJson.Validate(profile);
        return profile;
    }

    private static string Base64Url(byte[] data)
    {
        // Produces unpadded base64url: trailing '=' is removed, '+' becomes '-' and '/' becomes
        // '_'.
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
