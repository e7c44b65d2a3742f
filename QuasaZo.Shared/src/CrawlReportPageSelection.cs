/*
 * Caps how many crawl pages and findings a stored report keeps. Under the cap, the input comes
 * back as a new list in its original order. Over the cap, items are sorted worst severity first,
 * ties keep their input position, and the first maxPages or maxFindings are taken. Pages and
 * findings share one severity ranking.
 */
using System.Linq;

namespace QuasaZo.Shared;

public static class CrawlReportPageSelection
{
    /// <summary>When over the cap, keep the highest-priority pages for storage.</summary>
    public static System.Collections.Generic.List<CrawlPageResultDto> SelectPages(System.Collections.Generic.IReadOnlyList<CrawlPageResultDto> pages, int maxPages, out bool truncated)
    {
        // A non-positive cap or an empty input gives an empty list with truncated false, even when
        // pages exist.
        if (maxPages <= 0 || pages.Count == 0)
        {
            truncated = false;
            return new System.Collections.Generic.List<CrawlPageResultDto>();
        }

        truncated = pages.Count > maxPages;
        if (!truncated)
        {
            return pages.ToList();
        }

        // Pages are ordered by rank and then by input index, so among equally ranked pages the
        // earliest ones survive the cut.
        return OrderPagesForStorage(pages).Take(maxPages).ToList();
    }

    public static System.Collections.Generic.List<CrawlPageResultDto> OrderPagesForStorage(System.Collections.Generic.IReadOnlyList<CrawlPageResultDto> pages) =>
        pages
            .Select((page, index) => (page, index))
            .OrderBy(x => PagePriorityRank(x.page))
            .ThenBy(x => x.index)
            .Select(x => x.page)
            .ToList();

    public static System.Collections.Generic.List<CrawlFindingDto> LimitFindings(System.Collections.Generic.IReadOnlyList<CrawlFindingDto> findings, int maxFindings)
    {
        if (maxFindings <= 0 || findings.Count == 0)
        {
            return new System.Collections.Generic.List<CrawlFindingDto>();
        }

        if (findings.Count <= maxFindings)
        {
            return findings.ToList();
        }

        return findings
            .Select((finding, index) => (finding, index))
            .OrderBy(x => SeverityRank(x.finding.Severity))
            .ThenBy(x => x.index)
            .Take(maxFindings)
            .Select(x => x.finding)
            .ToList();
    }

    private static int PagePriorityRank(CrawlPageResultDto page)
    {
        // Rank 3 means no severity at all and sorts after info-level pages. A page with no
        // HighestFindingSeverity but one Warning finding gets min(3, 1) = 1.
        var rank = page.HighestFindingSeverity is { } highest ? SeverityRank(highest) : 3;
        foreach (var finding in page.Findings)
        {
            rank = System.Math.Min(rank, SeverityRank(finding.Severity));
        }

        return rank;
    }

    /// <summary>
    /// Any severity other than Error or Warning ranks 2.
    /// </summary>
    private static int SeverityRank(FindingSeverity severity) =>
        severity switch
        {
            FindingSeverity.Error => 0,
            FindingSeverity.Warning => 1,
            _ => 2
        };
}
