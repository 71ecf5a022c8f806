namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Converts ILF release manifests between JSON and objects, validating with
/// IlfReleaseManifestValidator after parsing and before serializing, so invalid manifests are
/// neither returned nor emitted.
/// </summary>
public static class IlfReleaseManifestJson
{
    public const int SupportedSchemaVersion = 2;

    public static IlfReleaseManifest Parse(string json)
    {
        var manifest = StrictManifestJson.Parse<IlfReleaseManifest>(json, "ILF release manifest");
        IlfReleaseManifestValidator.Validate(manifest);
        return manifest;
    }

    public static string Serialize(IlfReleaseManifest manifest)
    {
        IlfReleaseManifestValidator.Validate(manifest);
        return StrictManifestJson.Serialize(manifest);
    }
}
