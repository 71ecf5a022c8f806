/*
 * Checks patch roots and manifest-relative paths before any client file is touched. A root must be
 * an absolute, existing directory, and no existing component from the filesystem root down to it
 * may be a reparse point. A manifest path must be a relative forward-slash path whose segments
 * avoid dot segments, reserved characters, trailing dots or spaces and device names.
 * ResolveUnderRoot runs both checks and then confirms that the combined full path lies beneath the
 * root. EnsureNoReparsePoints also walks each existing segment under the root, and path
 * comparisons ignore case only on Windows.
 */
namespace PELDAREX.Launcher.Core.Patching;

using System.Linq;

public static class PatchPathPolicy
{
    /// <summary>
    /// Returns the expanded root with no trailing separator, so "C:\Game\" comes back as "C:\Game";
    /// rootName only labels the error messages.
    /// </summary>
    public static string RequireSafeRoot(string rootPath, string rootName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // A relative root is rejected here, before GetFullPath could resolve it against the
        // process's current directory.
        if (!Path.IsPathFullyQualified(rootPath))
        {
            throw new PatchManifestException(rootName + " must be an absolute path.");
        }

        // Trimming the separator lets callers append exactly one separator for their prefix tests.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException(rootName + " does not exist: '" + fullPath + "'.");
        }

        // This runs after the existence check, so every component of the root exists and the walk
        // reaches the root itself.
        EnsureExistingPathComponentsAreNotReparsePoints(fullPath);
        return fullPath;
    }

    /// <summary>
    /// A separator is appended before each StartsWith test, so a sibling such as "C:\Game2" does
    /// not count as inside "C:\Game".
    /// </summary>
    public static void EnsureDistinctNonOverlappingRoots(string firstRoot, string secondRoot)
    {
        var first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(firstRoot));
        var second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(secondRoot));
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var firstContainsSecond = second.StartsWith(first + Path.DirectorySeparatorChar, comparison);
        var secondContainsFirst = first.StartsWith(second + Path.DirectorySeparatorChar, comparison);
        if (string.Equals(first, second, comparison) || firstContainsSecond || secondContainsFirst)
        {
            throw new PatchManifestException(
                "Client and staging roots must be distinct and non-overlapping.");
        }
    }

    public static string NormalizeManifestPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new PatchManifestException("Patch paths cannot be empty.");
        }

        if (relativePath.IndexOf('\0') >= 0)
        {
            throw new PatchManifestException("Patch path '" + relativePath + "' is not a canonical forward-slash path.");
        }

        if (relativePath.Contains('\\'))
        {
            throw new PatchManifestException(
                "Patch path '" + relativePath + "' is not a canonical forward-slash path.");
        }

        // A leading slash and a drive prefix are both rejected; "C:x" is refused even though it
        // has no separator after the colon.
        if (relativePath.StartsWith('/') ||
            relativePath.StartsWith("//", StringComparison.Ordinal) ||
            (relativePath.Length >= 2 && char.IsAsciiLetter(relativePath[0]) && relativePath[1] == ':'))
        {
            throw new PatchManifestException("Patch path '" + relativePath + "' must be relative.");
        }

        // Split keeps empty entries, so "a//b" or a trailing "/" produces an empty segment that
        // IsUnsafeSegment rejects.
        var segments = relativePath.Split('/');
        if (relativePath.Length > 1024 ||
            segments.Any(IsUnsafeSegment))
        {
            throw new PatchManifestException("Patch path '" + relativePath + "' contains an unsafe segment.");
        }

        // An accepted path is joined back from the same segments and so equals the input; the
        // journal's validation relies on this when it compares the result ordinally.
        return string.Join('/', segments);
    }

    private static bool IsUnsafeSegment(string segment)
    {
        if (segment.Length == 0 || segment.Length > 255 || segment == "." || segment == "..")
        {
            return true;
        }

        // Rejects a trailing dot or space, control characters below the space character and any of
        // the listed reserved characters.
        if (segment.EndsWith('.') ||
            segment.EndsWith(' ') ||
            segment.Any(character => character < ' ' || "<>:\"|?*".Contains(character)))
        {
            return true;
        }

        // Only the text before the first dot is compared, so "nul.txt" and "Con" are unsafe while
        // "console" passes.
        var deviceName = segment.Split('.', 2)[0];
        if (deviceName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            deviceName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            deviceName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            deviceName.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only "COM1" to "COM9" and "LPT1" to "LPT9" match here; "COM0" and "LPTX" pass.
        if (deviceName.Length == 4 &&
            (deviceName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
             deviceName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
        {
            var number = deviceName[3];
            return number is >= '1' and <= '9';
        }

        return false;
    }

    /// <summary>
    /// For example, root "/game" with "data/a.pak" resolves to "/game/data/a.pak"; a manifest path
    /// that resolves to the root itself fails because the candidate must start with the root plus a
    /// separator.
    /// </summary>
    public static string ResolveUnderRoot(string rootPath, string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        var normalized = NormalizeManifestPath(manifestPath);
        var root = RequireSafeRoot(rootPath, "Patch root");
        var candidate = Path.GetFullPath(Path.Combine(
            root,
            normalized.Replace('/', Path.DirectorySeparatorChar)));
        var comparison = PathComparison;
        var rootWithSeparator = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootWithSeparator, comparison))
        {
            throw new PatchManifestException("Patch path '" + manifestPath + "' escapes the client root.");
        }

        return candidate;
    }

    public static void EnsureNoReparsePoints(string rootPath, string manifestPath)
    {
        var root = RequireSafeRoot(rootPath, "Patch root");
        // The call is made only for its exceptions, and its result is discarded.
        ResolveUnderRoot(root, manifestPath);

        var current = root;
        foreach (var segment in NormalizeManifestPath(manifestPath).Split('/'))
        {
            current = Path.Combine(current, segment);
            // A missing component ends the walk, because nothing below it exists yet; this lets
            // the paths of files about to be created pass.
            if (!TryGetAttributes(current, out var attributes))
            {
                break;
            }

            ThrowIfReparsePoint(current, attributes);
        }
    }

    private static void EnsureExistingPathComponentsAreNotReparsePoints(string fullPath)
    {
        // The walk starts at the filesystem root, such as "C:\" or "/", and moves down one segment
        // at a time.
        var filesystemRoot = Path.GetPathRoot(fullPath);
        if (string.IsNullOrWhiteSpace(filesystemRoot))
        {
            throw new PatchManifestException("Patch root has no filesystem root: '" + fullPath + "'.");
        }

        var current = filesystemRoot;
        if (TryGetAttributes(current, out var rootAttributes))
        {
            ThrowIfReparsePoint(current, rootAttributes);
        }

        var relative = Path.GetRelativePath(filesystemRoot, fullPath);
        // The relative path is "." only when the root being checked is the filesystem root itself.
        if (relative == ".")
        {
            return;
        }

        foreach (var segment in relative.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (!TryGetAttributes(current, out var attributes))
            {
                break;
            }

            ThrowIfReparsePoint(current, attributes);
        }
    }

    /// <summary>
    /// Only the two not-found exceptions become false; other failures, such as access denied,
    /// propagate to the caller.
    /// </summary>
    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            attributes = default;
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            attributes = default;
            return false;
        }
    }

    private static void ThrowIfReparsePoint(string path, FileAttributes attributes)
    {
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new PatchManifestException("Patch path crosses a symbolic link or reparse point: '" + path + "'.");
        }
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
