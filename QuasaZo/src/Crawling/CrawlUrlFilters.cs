namespace QuasaZo.Crawling;

/// <summary>
/// URL shapes the crawler should not fetch or index (e.g. Cloudflare edge paths).
/// </summary>
public static class CrawlUrlFilters
{
    /// <summary>
    /// Cloudflare injects <c>/cdn-cgi/*</c> URLs (email obfuscation, bot challenges) that are not real site pages.
    /// </summary>
    public static bool IsCloudflareEdgePath(Uri uri) =>
        uri.AbsolutePath.Contains("/cdn-cgi/", StringComparison.OrdinalIgnoreCase);
}
