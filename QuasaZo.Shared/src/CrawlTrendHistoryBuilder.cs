/*
 * Builds a dashboard trend from crawl runs given newest first. Only completed runs count, and only
 * those that share the newest completed run's sitemap URL. Up to ten of them form an oldest-first
 * history whose points get run-over-run deltas. The newest two decide the overall direction.
 */
using System.Linq;

namespace QuasaZo.Shared;

public static class CrawlTrendHistoryBuilder
{
    public static CrawlDashboardTrendDto BuildTrend(IReadOnlyList<CrawlJobSummaryDto> mergedRunsNewestFirst)
    {
        var completed = mergedRunsNewestFirst
            .Where(j => j.Status == CrawlJobStatus.Complete)
            .ToList();

        // No completed runs gives a default trend with no comparison.
        if (completed.Count == 0)
        {
            return new CrawlDashboardTrendDto();
        }

        var latest = completed[0];
        var urlKey = NormalizeSitemapUrl(latest.Options.SitemapUrl);
        // Matching uses NormalizeSitemapUrl, which compares the whole trimmed, lowercased URL
        // rather than the host key from CrawlSiteKeys.
        var sameUrl = completed.Where(j => NormalizeSitemapUrl(j.Options.SitemapUrl) == urlKey).ToList();
        // Takes the ten newest matching runs and reverses them, so the list is oldest first, which
        // is what ApplyRunOverRunDeltas needs.
        var historyOldestFirst = sameUrl.Take(10).Reverse().Select(j => new CrawlTrendPointDto
        {
            RunAt = j.StartedAt,
            Errors = j.ErrorCount,
            Warnings = j.WarningCount,
            Info = j.InfoCount
        }).ToList();
        ApplyRunOverRunDeltas(historyOldestFirst);
        // With only one matching run the history is still returned, but HasComparison stays at its
        // default.
        var previous = sameUrl.Skip(1).FirstOrDefault();
        if (previous is null)
        {
            return new CrawlDashboardTrendDto
            {
                History = historyOldestFirst
            };
        }

        var errorDelta = latest.ErrorCount - previous.ErrorCount;
        var warningDelta = latest.WarningCount - previous.WarningCount;
        var infoDelta = latest.InfoCount - previous.InfoCount;

        var direction = "unchanged";
        // Any increase marks the run worse even if other counts fell: errors -1 with warnings +2
        // gives "worse".
        if (errorDelta > 0 || warningDelta > 0 || infoDelta > 0)
        {
            direction = "worse";
        }
        else if (errorDelta < 0 || warningDelta < 0 || infoDelta < 0)
        {
            direction = "better";
        }

        return new CrawlDashboardTrendDto
        {
            HasComparison = true,
            ErrorDelta = errorDelta,
            WarningDelta = warningDelta,
            InfoDelta = infoDelta,
            Direction = direction,
            History = historyOldestFirst
        };
    }

    public static void ApplyRunOverRunDeltas(IList<CrawlTrendPointDto> historyChronological)
    {
        // The loop starts at index 1, so the first point's deltas are left as they were. Errors of
        // 5 then 3 give the second point an ErrorDelta of -2.
        for (var i = 1; i < historyChronological.Count; i++)
        {
            var previous = historyChronological[i - 1];
            var current = historyChronological[i];
            current.ErrorDelta = current.Errors - previous.Errors;
            current.WarningDelta = current.Warnings - previous.Warnings;
            current.InfoDelta = current.Info - previous.Info;
        }
    }

    private static string NormalizeSitemapUrl(string? sitemapUrl)
    {
        if (string.IsNullOrWhiteSpace(sitemapUrl))
        {
            return string.Empty;
        }

        return sitemapUrl.Trim().ToLowerInvariant();
    }
}
