/*
 * Reduces a site key or URL to a lowercase host key. It takes a job's key from its SiteKey or,
 * when that is blank, from its sitemap URL.
 */
namespace QuasaZo.Shared;

public static class CrawlSiteKeys
{
    public static string Normalize(string? siteKeyOrUrl)
    {
        if (string.IsNullOrWhiteSpace(siteKeyOrUrl))
        {
            return string.Empty;
        }

        var value = siteKeyOrUrl.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return uri.Host.ToLowerInvariant();
        }

        // Non-absolute input keeps only the text before the first slash: "Example.com/blog" gives
        // "example.com".
        var slash = value.IndexOf('/');
        if (slash >= 0)
        {
            value = value[..slash];
        }

        return value.ToLowerInvariant();
    }

    public static string FromSitemapUrl(string? sitemapUrl) =>
        Normalize(sitemapUrl);

    public static string FromJob(CrawlJobSummaryDto job) =>
        string.IsNullOrWhiteSpace(job.SiteKey)
            ? FromSitemapUrl(job.Options.SitemapUrl)
            : Normalize(job.SiteKey);
}
