/*
 * Reads an optional release profile from an assembly's manifest resources and passes its text to
 * the strict profile parser. It returns null when no resource has that exact name.
 */
using System.Reflection;
using System.Text;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Loads an immutable profile compiled into the binary, if one exists.</summary>
public static class EmbeddedReleaseProfile
{
    public static SealedReleaseProfile? LoadOptional(Assembly assembly, string resourceName)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceName);
        // The match is ordinal and exact, so a name that differs only in letter case is not found.
        var matches = assembly.GetManifestResourceNames().Where(name => string.Equals(name, resourceName, StringComparison.Ordinal)).ToArray();
        if (matches.Length == 0) return null;
        if (matches.Length != 1) throw new PatchManifestException("Embedded release profile is ambiguous.");
        using var stream = assembly.GetManifestResourceStream(matches[0]) ?? throw new PatchManifestException("Embedded release profile cannot be opened.");
        // The stream length is checked before reading, so an oversized resource is rejected
        // without loading its text.
        if (stream.Length > SealedReleaseProfileJson.MaximumBytes) throw new PatchManifestException("Embedded release profile exceeds its byte limit.");
        // Strict UTF-8 with no BOM detection: invalid byte sequences throw instead of being
        // replaced.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: false);
        return SealedReleaseProfileJson.Parse(reader.ReadToEnd());
    }
}
