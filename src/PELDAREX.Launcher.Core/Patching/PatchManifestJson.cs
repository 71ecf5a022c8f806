/*
 * Converts manifests to and from JSON with camelCase names and case-insensitive reading, and
 * rejects unknown properties, comments and trailing commas. Both directions run the validator, so
 * only valid manifests are returned or written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELDAREX.Launcher.Core.Patching;

public static class PatchManifestJson
{
	public const int SupportedSchemaVersion = 1;

	private const int MaximumJsonCharacters = 64 * 1024 * 1024;
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Disallow,
		AllowTrailingCommas = false,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never
	};

	public static PatchManifest Parse(string json)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(json);
		// The limit counts UTF-16 characters of the string, not encoded bytes.
		if (json.Length > MaximumJsonCharacters)
		{
			throw new PatchManifestException("Manifest JSON exceeds the 64 MiB character limit.");
		}

		PatchManifest? manifest;
		try
		{
			manifest = JsonSerializer.Deserialize<PatchManifest>(json, Options);
		}
		catch (JsonException exception)
		{
			throw new PatchManifestException("Manifest JSON is malformed.", exception);
		}

		// A document that is just the JSON literal null deserializes to null rather than throwing.
		if (manifest is null)
		{
			throw new PatchManifestException("Manifest JSON produced no document.");
		}

		PatchManifestValidator.Validate(manifest);
		return manifest;
	}

	public static string Serialize(PatchManifest manifest)
	{
		PatchManifestValidator.Validate(manifest);
		return JsonSerializer.Serialize(manifest, Options) + Environment.NewLine;
	}
}
