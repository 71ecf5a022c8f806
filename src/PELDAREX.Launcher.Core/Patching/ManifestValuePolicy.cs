/*
 * Holds the value rules shared by both manifest validators: the entry cap, the hash format, the
 * identifier format and strict path ordering.
 */
using System.Text.RegularExpressions;

namespace PELDAREX.Launcher.Core.Patching;

internal static partial class ManifestValuePolicy
{
    public const int MaximumFileEntries = 250_000;

    /// <summary>
    /// Null gives false because the null-conditional length comparison fails. Uppercase hex digits
    /// also fail.
    /// </summary>
    public static bool IsSha256(string value) =>
        value?.Length == 64 && value.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    public static void ValidateIdentifier(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || !IdentifierRegex().IsMatch(value))
        {
            throw new PatchManifestException(name + " must be 1-128 lowercase ASCII letters, digits, dots or hyphens.");
        }
    }

    public static void RequireOrdinalPathOrder<T>(
        IReadOnlyList<T> entries,
        Func<T, string> path,
        string name)
    {
        // Comparing each neighbour with >= 0 rejects both descending pairs and equal pairs.
        // Ordinal order puts "Z" before "a". Lists of zero or one entry pass.
        for (var index = 1; index < entries.Count; index++)
        {
            if (string.CompareOrdinal(path(entries[index - 1]), path(entries[index])) >= 0)
            {
                throw new PatchManifestException(name + " must be strictly ordered by ordinal path.");
            }
        }
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9.-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRegex();
}
