/*
 * Converts baseline manifests between JSON and objects, running ClientBaselineManifestValidator
 * after parsing and before serializing, so an invalid manifest is neither returned nor written
 * out.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class ClientBaselineManifestJson
{
    public const int SupportedSchemaVersion = 1;

    public static ClientBaselineManifest Parse(string json)
    {
        var manifest = StrictManifestJson.Parse<ClientBaselineManifest>(json, "Baseline manifest");
        ClientBaselineManifestValidator.Validate(manifest);
        return manifest;
    }

    public static string Serialize(ClientBaselineManifest manifest)
    {
        ClientBaselineManifestValidator.Validate(manifest);
        return StrictManifestJson.Serialize(manifest);
    }
}
