/*
 * Decides whether two URL strings taken from a page point to the same place. It first resolves
 * both against the page URL and compares their normalized forms, then falls back to a looser text
 * match.
 */
using QuasaZo.Crawling;

namespace QuasaZo.Checking;

internal static class PageUrlComparer
{
    public static bool EqualsNormalized(Uri pageUrl, string left, string right)
    {
        if (TryResolve(pageUrl, left, out var resolvedLeft)
            && TryResolve(pageUrl, right, out var resolvedRight))
        {
            var normalizedLeft = UrlNormalizer.Normalize(resolvedLeft);
            var normalizedRight = UrlNormalizer.Normalize(resolvedRight);

            if (normalizedLeft is not null && normalizedRight is not null)
            {
                return normalizedLeft == normalizedRight;
            }
        }

        // Used when either value fails to resolve or normalize: ignores surrounding whitespace,
        // trailing slashes and case, so "/About/ " equals "/about".
        return string.Equals(
            left.Trim().TrimEnd('/'),
            right.Trim().TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryResolve(Uri pageUrl, string value, out Uri resolved)
    {
        try
        {
            resolved = new Uri(pageUrl, value.Trim());
            return resolved.IsAbsoluteUri;
        }
        catch (UriFormatException)
        {
            resolved = pageUrl;

            return false;
        }
    }
}
