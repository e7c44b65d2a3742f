using System.Collections.Concurrent;
using QuasaZo.Checking;
using QuasaZo.Models;

namespace QuasaZo.Crawling;

/// <summary>
/// Applies the cross-result checks that require seeing the entire crawl output
/// at once (duplicate title/description) or the link graph (orphan, incoming
/// links, indexable-not-in-sitemap).
///
/// These mutate the per-page findings in-place after all workers are done. They
/// don't belong to any single page's check chain because their input is the
/// crawl as a whole; the caller is the only one that has both the full list of
/// page results and the shared incoming-link map.
/// </summary>
internal static class CrawlResultPostProcessor
{
    /// <summary>
    /// Call this once, after every worker has finished. Findings are only ever appended, so a
    /// second call on the same results would duplicate every finding added here.
    /// </summary>
    public static void Apply(
        List<PageResult> results,
        ConcurrentDictionary<Uri, IncomingLinkStats> incomingLinkStats)
    {
        ApplyDuplicateTitleFindings(results);
        ApplyDuplicateDescriptionFindings(results);
        ApplyOrphanAndIncomingLinkFindings(results, incomingLinkStats);
        ApplyIndexableNotInSitemapFindings(results);
    }

    private static void ApplyDuplicateTitleFindings(List<PageResult> results)
    {
        // Blank or missing titles never form a group. Grouping ignores case, so "Home" and "HOME"
        // count as two pages sharing a title. The Key shown in the message is the first title in
        // the group.
        var titleGroups = results
            .Where(r => !string.IsNullOrWhiteSpace(r.Title))
            .GroupBy(r => r.Title!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (var group in titleGroups)
        {
            // Every page in a group gets the same list, which includes its own URL.
            var urlList = string.Join(", ", group.Select(r => r.Url.AbsoluteUri));
            foreach (var page in group)
            {
                page.Findings.Add(new Finding(
                    Severity.Warning,
                    "Duplicate Title",
                    $"Title \"{group.Key}\" is shared by {group.Count()} pages",
                    urlList));
            }
        }
    }

    private static void ApplyDuplicateDescriptionFindings(List<PageResult> results)
    {
        // Grouped the same way as titles, but the message leaves out the text itself.
        var descriptionGroups = results
            .Where(r => !string.IsNullOrWhiteSpace(r.Description))
            .GroupBy(r => r.Description!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (var group in descriptionGroups)
        {
            var urlList = string.Join(", ", group.Select(r => r.Url.AbsoluteUri));
            foreach (var page in group)
            {
                page.Findings.Add(new Finding(
                    Severity.Warning,
                    "Duplicate Description",
                    $"Description is shared by {group.Count()} pages",
                    urlList));
            }
        }
    }

    private static void ApplyOrphanAndIncomingLinkFindings(
        List<PageResult> results,
        ConcurrentDictionary<Uri, IncomingLinkStats> incomingLinkStats)
    {
        foreach (var page in results)
        {
            if (!ShouldEvaluateLinkGraph(page))
                continue;

            // The lookup key must be normalized exactly as in RecordIncomingLinks, or every page
            // would look orphaned. A page whose URL doesn't normalize gets no link finding at all.
            var normalized = UrlNormalizer.Normalize(page.Url);
            if (normalized is null)
                continue;

            // A URL with no entry in the map counts as zero links of both kinds.
            incomingLinkStats.TryGetValue(normalized, out var stats);
            var dofollow = stats?.Dofollow ?? 0;
            var nofollow = stats?.Nofollow ?? 0;

            if (dofollow == 0 && nofollow == 0)
            {
                // A home page (empty or "/" path) is never reported as an orphan.
                if (IsHomePage(normalized))
                    continue;

                // noindex already produces a Warning. Orphan + noindex compounds
                // but doesn't contradict; the page is invisible to both crawlers
                // and internal linkers, which is intentional for utility/error pages.
                var noindex = RobotsDirectives.HasNoIndexFinding(page);
                page.Findings.Add(new Finding(
                    noindex ? Severity.Info : Severity.Warning,
                    "Orphan Page",
                    "Page has no incoming internal links from other pages on this site"));
                continue;
            }

            // From here on, nofollow is greater than zero.
            if (dofollow == 0)
            {
                page.Findings.Add(new Finding(
                    Severity.Warning,
                    "Incoming Internal Links",
                    "Page has nofollow incoming internal links only",
                    $"{nofollow} nofollow"));
                continue;
            }

            // This check and the next are independent. For example, 1 dofollow and 2 nofollow
            // links produce both Info findings.
            if (nofollow > 0)
            {
                page.Findings.Add(new Finding(
                    Severity.Info,
                    "Incoming Internal Links",
                    "Page has nofollow and dofollow incoming internal links",
                    $"{dofollow} dofollow, {nofollow} nofollow"));
            }

            if (dofollow == 1)
            {
                page.Findings.Add(new Finding(
                    Severity.Info,
                    "Incoming Internal Links",
                    "Page has only one dofollow incoming internal link"));
            }
        }
    }

    private static void ApplyIndexableNotInSitemapFindings(List<PageResult> results)
    {
        foreach (var page in results)
        {
            if (page.ListedInSitemap)
                continue;
            // Error pages, redirects and aliases are left out here as well, so they are never
            // reported as missing from the sitemap.
            if (!ShouldEvaluateLinkGraph(page))
                continue;
            if (RobotsDirectives.HasNoIndexFinding(page))
                continue;

            page.Findings.Add(new Finding(
                Severity.Info,
                "Sitemap",
                "Indexable page is not listed in the sitemap"));
        }
    }

    /// <summary>
    /// Pages that don't reflect the site's actual outbound link graph: errors,
    /// off-domain redirects, and same-URL aliases (e.g. /company/ vs /company).
    /// </summary>
    private static bool ShouldEvaluateLinkGraph(PageResult page)
    {
        // Any non-2xx status is skipped, for example a 301 or a 404.
        if (page.StatusCode is < 200 or > 299)
            return false;

        return !page.Findings.Exists(f =>
            f.CheckName is "Off-Domain Redirect" or "Duplicate Path");
    }

    private static bool IsHomePage(Uri url)
    {
        var path = url.AbsolutePath;
        return path.Length == 0 || path == "/";
    }
}
