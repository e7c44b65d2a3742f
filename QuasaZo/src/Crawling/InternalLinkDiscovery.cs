/*
 * Finds same-site anchor links in a parsed HTML page and tallies them per normalized target in the
 * shared incoming-link map. ExtractInternalLinks filters and tags the links, then
 * RecordIncomingLinks counts them.
 */
using AngleSharp.Dom;

namespace QuasaZo.Crawling;

internal static class InternalLinkDiscovery
{
    /// <summary>
    /// A candidate is in scope if it shares a domain with any seed, or if
    /// RedirectFindings.IsHttpToHttps holds for some seed; an empty seed set admits nothing.
    /// </summary>
    public static bool SameSiteAsAnySeed(Uri candidate, HashSet<Uri> seeds)
    {
        foreach (var seed in seeds)
        {
            if (UrlNormalizer.IsSameDomain(candidate, seed))
                return true;

            if (RedirectFindings.IsHttpToHttps(seed, candidate))
                return true;
        }

        return false;
    }

    public static List<DiscoveredInternalLink> ExtractInternalLinks(
        IDocument document,
        Uri pageUrl,
        HashSet<Uri> crawlScopeSeeds)
    {
        var discovered = new List<DiscoveredInternalLink>();
        var anchors = document.QuerySelectorAll("a[href]");

        foreach (var anchor in anchors)
        {
            var href = anchor.GetAttribute("href");
            // Empty hrefs and fragment-only links such as #top stay on the same page, so they are
            // skipped.
            if (string.IsNullOrWhiteSpace(href) || href.StartsWith('#'))
                continue;

            Uri resolved;
            try
            {
                // Relative hrefs resolve against the page URL, so ../about on /blog/post becomes
                // /about; malformed hrefs throw and are dropped.
                resolved = new Uri(pageUrl, href);
            }
            catch (UriFormatException)
            {
                continue;
            }

            if (resolved.Scheme != Uri.UriSchemeHttp && resolved.Scheme != Uri.UriSchemeHttps)
                continue;

            if (!SameSiteAsAnySeed(resolved, crawlScopeSeeds))
                continue;

            discovered.Add(new DiscoveredInternalLink(resolved, IsNofollow(anchor)));
        }

        return discovered;
    }

    public static void RecordIncomingLinks(
        Uri sourceUrl,
        IReadOnlyList<DiscoveredInternalLink> discoveredUrls,
        System.Collections.Concurrent.ConcurrentDictionary<Uri, IncomingLinkStats> incomingLinkStats)
    {
        foreach (var link in discoveredUrls)
        {
            var normalizedTarget = UrlNormalizer.Normalize(link.Url);
            // The target is normalized but sourceUrl is compared as passed, so self-links are
            // skipped only when the caller supplies a normalized source.
            if (normalizedTarget is null || normalizedTarget == sourceUrl)
                continue;

            incomingLinkStats
                .GetOrAdd(normalizedTarget, _ => new IncomingLinkStats())
                .Add(link.Nofollow);
        }
    }

    public static bool IsNofollow(IElement anchor)
    {
        var rel = anchor.GetAttribute("rel");
        if (string.IsNullOrWhiteSpace(rel))
            return false;

        // rel holds space-separated tokens, so rel="noopener nofollow" counts as nofollow, matched
        // case-insensitively.
        foreach (var token in rel.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Equals("nofollow", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
