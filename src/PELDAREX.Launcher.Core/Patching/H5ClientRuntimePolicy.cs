/*
 * Sorts canonical client paths into runtime policy classes. A fixed set of settings files is
 * Mutable, anything under the Screenshot or Replay folders is Generated, and everything else is
 * Static. A separate whitelist answers whether a path may appear as a runtime-generated file. Both
 * methods reject input that normalization would change instead of normalizing it for the caller.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class H5ClientRuntimePolicy
{
    private static readonly HashSet<string> MutablePaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "system/Option.ini",
        "system/WindowsInfo.ini",
        "system/User.ini",
        "system/chatfilter.ini",
        "system/s_info.ini",
        "SysTextures/Crest.utx"
    };

    /// <summary>
    /// Only IsAllowedGeneratedRuntimePath reads this set, and Classify does not. system/s_info.ini
    /// is in both this set and MutablePaths, and Classify reports it as Mutable.
    /// </summary>
    private static readonly HashSet<string> AllowedGeneratedRuntimePaths =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "system/L2CompiledShader.bin",
            "system/s_info.ini",
            "system/Running.ini",
            "system/CheckGrp.log",
            "system/l2.log",
            "system/l2Second.log"
        };

    public static bool IsAllowedGeneratedRuntimePath(string canonicalPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        var normalized = PatchPathPolicy.NormalizeManifestPath(canonicalPath);
        if (!string.Equals(normalized, canonicalPath, StringComparison.Ordinal))
        {
            throw new PatchManifestException("H5 runtime-policy path is not canonical: '" + canonicalPath + "'.");
        }

        return AllowedGeneratedRuntimePaths.Contains(normalized);
    }

    public static ClientPathPolicy Classify(string canonicalPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        var normalized = PatchPathPolicy.NormalizeManifestPath(canonicalPath);
        if (!string.Equals(normalized, canonicalPath, StringComparison.Ordinal))
        {
            throw new PatchManifestException("H5 runtime-policy path is not canonical: '" + canonicalPath + "'.");
        }

        if (MutablePaths.Contains(normalized))
        {
            return ClientPathPolicy.Mutable;
        }

        // Prefix matching ignores case, so "screenshot/x.bmp" is also Generated. A bare
        // "Screenshot" with no trailing slash falls through to Static.
        return normalized.StartsWith("Screenshot/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("Replay/", StringComparison.OrdinalIgnoreCase)
            ? ClientPathPolicy.Generated
            : ClientPathPolicy.Static;
    }
}
