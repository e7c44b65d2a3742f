/*
 * Validates and orders agent version strings made of dot-separated numbers with an optional suffix
 * after the first dash. Normalize trims and validates a version. Compare requires two valid
 * versions, compares the numeric parts first and looks at the suffixes only on a tie.
 * ResolveUpdateStatus maps a reported and a latest version to one of the three status constants,
 * using unknown whenever either one is unusable.
 */
using System.Globalization;
using System.Numerics;

namespace QuasaZo.Shared;

/// <summary>
/// Semantic version comparison for agent update checks (major.minor.patch, optional -prerelease).
/// </summary>
public static class AgentSemver
{
    public const string UpdateStatusCurrent = "current";

    public const string UpdateStatusUpdateAvailable = "updateAvailable";

    public const string UpdateStatusUnknown = "unknown";

    public static string? Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var trimmed = version.Trim();
        // Only the numeric part before the first dash is checked; any suffix text is accepted as
        // it is.
        return IsValid(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// Throws ArgumentException when either side is null, blank or invalid. Callers should rely
    /// only on the sign of the result, since the ordinal suffix comparison can return values other
    /// than -1 and 1.
    /// </summary>
    public static int Compare(string left, string right)
    {
        var normalizedLeft = Normalize(left)
            ?? throw new ArgumentException("Invalid left version.", nameof(left));
        var normalizedRight = Normalize(right)
            ?? throw new ArgumentException("Invalid right version.", nameof(right));

        SplitVersion(normalizedLeft, out var leftCore, out var leftPre);
        SplitVersion(normalizedRight, out var rightCore, out var rightPre);

        var core = CompareNumericSegments(leftCore, rightCore);
        if (core != 0)
        {
            return core;
        }

        // When the numbers are equal, a version without a suffix ranks above one with a suffix, so
        // "1.2.0" is greater than "1.2.0-beta".
        if (leftPre is null && rightPre is null)
        {
            return 0;
        }

        if (leftPre is null)
        {
            return 1;
        }

        if (rightPre is null)
        {
            return -1;
        }

        return ComparePreRelease(leftPre, rightPre);
    }

    public static string ResolveUpdateStatus(string? reportedVersion, string? latestVersion)
    {
        if (Normalize(reportedVersion) is null || Normalize(latestVersion) is null)
        {
            return UpdateStatusUnknown;
        }

        // A reported version at or above the latest counts as current, including one newer than
        // the latest. The Normalize checks above back the null-forgiving operators.
        return Compare(reportedVersion!, latestVersion!) >= 0
            ? UpdateStatusCurrent
            : UpdateStatusUpdateAvailable;
    }

    private static bool IsValid(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        SplitVersion(version, out var core, out _);
        if (core.Length == 0)
        {
            return false;
        }

        foreach (var segment in core)
        {
            // Capping each number at 9 digits keeps it at most 999,999,999, below int.MaxValue, so
            // the int.Parse calls in CompareNumericSegments cannot overflow.
            if (segment.Length == 0 || segment.Length > 9)
            {
                return false;
            }

            // Only ASCII digits count, since int.Parse with invariant culture rejects other
            // Unicode digits.
            if (!segment.All(char.IsAsciiDigit))
            {
                return false;
            }
        }

        return true;
    }

    private static void SplitVersion(string version, out string[] core, out string? preRelease)
    {
        // Empty entries are dropped, so "1..2" splits like "1.2". A leading dash leaves no numeric
        // parts, which IsValid rejects, and a trailing dash gives a null suffix, so "1.2-" is
        // treated like "1.2".
        var dash = version.IndexOf('-', StringComparison.Ordinal);
        if (dash < 0)
        {
            core = version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            preRelease = null;
            return;
        }

        core = version[..dash].Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        preRelease = version[(dash + 1)..];
        if (string.IsNullOrWhiteSpace(preRelease))
        {
            preRelease = null;
        }
    }

    private static int CompareNumericSegments(string[] left, string[] right)
    {
        var max = Math.Max(left.Length, right.Length);
        for (var i = 0; i < max; i++)
        {
            // Missing trailing parts count as 0, so "1.2" equals "1.2.0". Parts compare as
            // numbers, so "1.10" is greater than "1.9".
            var l = i < left.Length ? int.Parse(left[i], CultureInfo.InvariantCulture) : 0;
            var r = i < right.Length ? int.Parse(right[i], CultureInfo.InvariantCulture) : 0;
            var cmp = l.CompareTo(r);
            if (cmp != 0)
            {
                return cmp;
            }
        }

        return 0;
    }

    private static int ComparePreRelease(string left, string right)
    {
        var leftParts = left.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightParts = right.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var max = Math.Max(leftParts.Length, rightParts.Length);

        for (var i = 0; i < max; i++)
        {
            // When every shared part is equal, the shorter suffix ranks lower: "alpha" is less
            // than "alpha.1".
            if (i >= leftParts.Length)
            {
                return -1;
            }

            if (i >= rightParts.Length)
            {
                return 1;
            }

            var l = leftParts[i];
            var r = rightParts[i];
            var lNumeric = l.All(char.IsAsciiDigit);
            var rNumeric = r.All(char.IsAsciiDigit);

            if (lNumeric && rNumeric)
            {
                // Numeric prerelease parts are not length-capped, so they are parsed as BigInteger,
                // which no length overflows.
                var cmp = BigInteger.Parse(l, CultureInfo.InvariantCulture).CompareTo(BigInteger.Parse(r, CultureInfo.InvariantCulture));
                if (cmp != 0)
                {
                    return cmp;
                }

                continue;
            }

            // A purely numeric part ranks below an alphanumeric one, e.g. "beta.2" is less than
            // "beta.rc". Two alphanumeric parts compare by ordinal character codes, so "RC" is
            // less than "rc".
            if (lNumeric != rNumeric)
            {
                return lNumeric ? -1 : 1;
            }

            var stringCmp = string.Compare(l, r, StringComparison.Ordinal);
            if (stringCmp != 0)
            {
                return stringCmp;
            }
        }

        return 0;
    }
}
