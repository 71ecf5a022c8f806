/*
 * Rejects a manifest with the wrong schema version, a blank or overlong release, or a missing or
 * oversized file list. It also rejects any entry that is null, has a bad or duplicate path, a
 * negative size, a malformed hash, or a URL that is not plain absolute HTTPS. It throws
 * PatchManifestException at the first problem and simply returns when the manifest is valid.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class PatchManifestValidator
{
	private const int MaximumFileEntries = 250_000;

	public static void Validate(PatchManifest manifest)
	{
		ArgumentNullException.ThrowIfNull(manifest);
		if (manifest.SchemaVersion != PatchManifestJson.SupportedSchemaVersion)
		{
			throw new PatchManifestException($"Unsupported manifest schema version {manifest.SchemaVersion}.");
		}

		if (string.IsNullOrWhiteSpace(manifest.Release) || manifest.Release.Length > 128)
		{
			throw new PatchManifestException("Manifest release must contain 1-128 characters.");
		}
		if (manifest.Files is null)
		{
			throw new PatchManifestException("Manifest files collection is required.");
		}
		if (manifest.Files.Count > MaximumFileEntries)
		{
			throw new PatchManifestException($"Manifest exceeds the {MaximumFileEntries:N0} file-entry limit.");
		}

		// Duplicates are found after normalization and without regard to case on every platform,
		// so Data/A.pak and data/a.pak conflict even on case-sensitive file systems.
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in manifest.Files)
		{
			if (entry is null)
			{
				throw new PatchManifestException("Manifest file entries cannot be null.");
			}

			var normalizedPath = PatchPathPolicy.NormalizeManifestPath(entry.Path);
			if (!paths.Add(normalizedPath))
			{
				throw new PatchManifestException($"Manifest contains duplicate path '{normalizedPath}'.");
			}
			// An ordinary empty file is a valid entry; only a negative size is malformed.
			if (entry.Size < 0)
			{
				throw new PatchManifestException($"Manifest size for '{normalizedPath}' must not be negative.");
			}
			if (!IsSha256(entry.Sha256))
			{
				throw new PatchManifestException($"Manifest SHA-256 for '{normalizedPath}' is invalid.");
			}
			if (entry.Url is null || !entry.Url.IsAbsoluteUri || !string.Equals(entry.Url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(entry.Url.UserInfo) || !string.IsNullOrEmpty(entry.Url.Fragment))
			{
				throw new PatchManifestException($"Manifest URL for '{normalizedPath}' must be an absolute HTTPS URL without credentials or a fragment.");
			}
		}
	}

	private static bool IsSha256(string? value)
	{
		// The hash must be exactly 64 lowercase hex characters; uppercase digests fail, which is
		// why the hashing code in this namespace lowercases its hex.
		return value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
	}
}
