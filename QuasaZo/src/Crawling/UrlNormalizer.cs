namespace QuasaZo.Crawling;

/// <summary>
/// One form per address, so URLs found in the sitemap, in links and after redirects meet in the
/// crawler's sets. The trailing slash is kept: /a and /a/ stay apart and the crawler reports the
/// second as a Duplicate Path.
/// </summary>
internal static class UrlNormalizer
{
    /// <summary>
    /// Absolute http(s) URL without its fragment (Uri already lowercases scheme and host and drops
    /// a default port); null for anything else.
    /// </summary>
    public static Uri? Normalize(Uri? url)
    {
        if (url is null || !url.IsAbsoluteUri
            || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            return null;

        return url.Fragment.Length == 0 ? url : new UriBuilder(url) { Fragment = string.Empty }.Uri;
    }

    /// <summary>Same host, ignoring case; scheme and port may differ.</summary>
    public static bool IsSameDomain(Uri a, Uri b) =>
        string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
}
