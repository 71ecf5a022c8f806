/*
 * Parses an ILF release ID of the form family-yyyyMMdd-HHmmz-change followed by a sequence. For
 * example, "v-", eight date digits, "-", four time digits, then "z-f12" gives family 'v', change
 * 'f' and sequence 12. The regex fixes the shape. Date and time parsing then reject digits that
 * are not a real day or clock time, and a sequence too large for long also fails.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PELDAREX.Launcher.Core.Patching;

public sealed partial record IlfReleaseName(
    char Family,
    DateOnly UtcDate,
    TimeOnly UtcTime,
    char Change,
    long CandidateSequence)
{
    private static readonly HashSet<char> Families = ['b', 'v', 'm'];
    private static readonly HashSet<char> Changes = ['o', 'i', 'f', 'c', 'u', 's', 'm'];

    public static IlfReleaseName Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new PatchManifestException("ILF release ID is required.");
        }

        var match = ReleaseRegex().Match(value);
        // A month of 13 or a time of 2460 passes the regex but fails TryParseExact here.
        if (!match.Success ||
            !DateOnly.TryParseExact(match.Groups["date"].Value, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ||
            !TimeOnly.TryParseExact(match.Groups["time"].Value, "HHmm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var time) ||
            !long.TryParse(match.Groups["sequence"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) ||
            sequence <= 0)
        {
            throw new PatchManifestException($"ILF release ID '{value}' does not match the approved grammar.");
        }

        var family = match.Groups["family"].Value[0];
        var change = match.Groups["change"].Value[0];
        // The regex character classes already limit these letters, so these sets and the pattern
        // must list the same codes.
        if (!Families.Contains(family) || !Changes.Contains(change))
        {
            throw new PatchManifestException($"ILF release ID '{value}' contains an unknown family or change code.");
        }

        return new IlfReleaseName(family, date, time, change, sequence);
    }

    [GeneratedRegex(
        "^(?<family>[bvm])-(?<date>[0-9]{8})-(?<time>[0-9]{4})z-(?<change>[oifcusm])(?<sequence>[1-9][0-9]*)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseRegex();
}
