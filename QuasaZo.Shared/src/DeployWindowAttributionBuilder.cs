/*
 * Measures how Search Console clicks, impressions, CTR and position changed around a deploy by
 * comparing a window of days before it with a window of equal length after it. ResolveDeployWindow
 * fixes the dates first, and the returned DeployWindow is then passed to BuildQueryHighlights and
 * DetectPathTransfers. Each of those builds separate pre and post aggregates keyed
 * case-insensitively and diffs them. The old-to-new path pairs used by DetectPathTransfers can
 * come from ExtractCanonicalPathPairs, which reads canonical changes found by a crawl.
 */
namespace QuasaZo.Shared;

/// <summary>
/// Builds a share-ready deploy window attribution panel by joining a deploy timestamp
/// against GSC query and page performance in symmetric pre/post windows.
/// </summary>
public static class DeployWindowAttributionBuilder
{
    public const int DefaultWindowDays = 7;
    public const int DefaultGscLagDays = 3;
    public const int MinQueryImpressions = 10;
    public const int MaxQueryHighlights = 8;
    public const int MaxTrafficTransfers = 5;

    /// <summary>
    /// Example with the defaults: for deploy day D, the pre window is D-7 to D-1 and the post
    /// window is D+3 to D+9. The deploy day itself and the lag days are left out of both windows.
    /// </summary>
    public static DeployWindow ResolveDeployWindow(
        DateTimeOffset deployAtUtc,
        int windowDays = DefaultWindowDays,
        int gscLagDays = DefaultGscLagDays)
    {
        // Out-of-range inputs are clamped rather than rejected, so windowDays is kept within 3 to
        // 28 and gscLagDays within 1 to 5.
        windowDays = Math.Clamp(windowDays, 3, 28);
        gscLagDays = Math.Clamp(gscLagDays, 1, 5);

        // The date is taken from the UTC instant, so a deploy late in the evening in a local time
        // zone can fall on the next calendar day.
        var deployDate = DateOnly.FromDateTime(deployAtUtc.UtcDateTime);
        var preEnd = deployDate.AddDays(-1);
        var preStart = preEnd.AddDays(-(windowDays - 1));
        var postStart = deployDate.AddDays(gscLagDays);
        var postEnd = postStart.AddDays(windowDays - 1);

        return new DeployWindow(deployAtUtc, preStart, preEnd, postStart, postEnd, gscLagDays);
    }

    public static GscDeployWindowDto ToDto(DeployWindow window) => new()
    {
        DeployAtUtc = window.DeployAtUtc,
        PreStart = window.PreStart,
        PreEnd = window.PreEnd,
        PostStart = window.PostStart,
        PostEnd = window.PostEnd,
        GscLagDays = window.GscLagDays,
    };

    public static List<GscQueryHighlightDto> BuildQueryHighlights(
        IReadOnlyList<QueryMetricRow> queryMetrics,
        DeployWindow window,
        string? siteBrandHint = null)
    {
        var preByQuery = AggregateQueries(queryMetrics, window.PreStart, window.PreEnd);
        var postByQuery = AggregateQueries(queryMetrics, window.PostStart, window.PostEnd);

        // The union of query keys uses the same case-insensitive comparer as the aggregates, so a
        // query found only before or only after the deploy is still included, with zeros on its
        // missing side.
        var queries = preByQuery.Keys
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var q in postByQuery.Keys)
        {
            queries.Add(q);
        }

        var highlights = new List<GscQueryHighlightDto>();
        foreach (var query in queries)
        {
            preByQuery.TryGetValue(query, out var preAgg);
            postByQuery.TryGetValue(query, out var postAgg);
            preAgg ??= QueryAggregate.Empty;
            postAgg ??= QueryAggregate.Empty;

            // A query is kept if either window reaches 10 impressions. For example, 8 impressions
            // before and 12 after passes, while 9 and 9 is dropped.
            var maxImpressions = Math.Max(preAgg.Impressions, postAgg.Impressions);
            if (maxImpressions < MinQueryImpressions)
            {
                continue;
            }

            highlights.Add(new GscQueryHighlightDto
            {
                Query = query,
                Cluster = GscQueryClusterHelper.Classify(query, siteBrandHint),
                PreClicks = preAgg.Clicks,
                PostClicks = postAgg.Clicks,
                DeltaClicks = postAgg.Clicks - preAgg.Clicks,
                DeltaImpressions = postAgg.Impressions - preAgg.Impressions,
                DeltaCtr = postAgg.Ctr - preAgg.Ctr,
                DeltaPosition = postAgg.Position - preAgg.Position,
            });
        }

        // Results are ranked by the size of the click change, whether up or down, with ties broken
        // by the size of the impression change, and only the top 8 are kept.
        return highlights
            .OrderByDescending(h => Math.Abs(h.DeltaClicks))
            .ThenByDescending(h => Math.Abs(h.DeltaImpressions))
            .Take(MaxQueryHighlights)
            .ToList();
    }

    public static List<GscTrafficTransferDto> DetectPathTransfers(
        IReadOnlyList<GscTrafficMoverBuilder.PageMetricRow> pageMetrics,
        IReadOnlyList<(string OldPath, string NewPath)> pathPairs,
        DeployWindow window)
    {
        var preByPath = AggregatePages(pageMetrics, window.PreStart, window.PreEnd);
        var postByPath = AggregatePages(pageMetrics, window.PostStart, window.PostEnd);

        var transfers = new List<GscTrafficTransferDto>();
        foreach (var (oldPath, newPath) in pathPairs)
        {
            // A pair whose two paths normalize to the same key is skipped, because it would
            // compare a page against itself.
            var oldKey = UrlCompareKey.NormalizePath(oldPath);
            var newKey = UrlCompareKey.NormalizePath(newPath);
            if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            preByPath.TryGetValue(oldKey, out var oldPre);
            postByPath.TryGetValue(oldKey, out var oldPost);
            preByPath.TryGetValue(newKey, out var newPre);
            postByPath.TryGetValue(newKey, out var newPost);

            oldPre ??= PageAggregate.Empty;
            oldPost ??= PageAggregate.Empty;
            newPre ??= PageAggregate.Empty;
            newPost ??= PageAggregate.Empty;

            // A pair is reported only when the old path lost more than 5 clicks and the new path
            // gained more than 5. For example, old 40 to 30 (-10) and new 2 to 12 (+10) qualifies,
            // but a loss of exactly 5 does not.
            var fromDelta = oldPost.Clicks - oldPre.Clicks;
            var toDelta = newPost.Clicks - newPre.Clicks;
            if (fromDelta >= -5 || toDelta <= 5)
            {
                continue;
            }

            // The chosen URL prefers the post-window URL, then the pre-window URL, then the raw
            // path from the pair. The shared Empty aggregates have blank URLs, so paths with no
            // data fall through to the raw path.
            var fromPageUrl = ChoosePageUrl(oldPre, oldPost, oldPath);
            var toPageUrl = ChoosePageUrl(newPre, newPost, newPath);

            transfers.Add(new GscTrafficTransferDto
            {
                FromPageUrl = fromPageUrl,
                ToPageUrl = toPageUrl,
                FromDeltaClicks = fromDelta,
                ToDeltaClicks = toDelta,
                Narrative =
                    $"Clicks moved from {DisplayPath(fromPageUrl)} ({fromDelta:N0}) toward {DisplayPath(toPageUrl)} ({toDelta:+0;-0}) around the deploy window — possible redirect or canonical consolidation.",
            });
        }

        // Transfers are ranked by the combined size of the loss and the gain, and at most 5 are
        // kept.
        return transfers
            .OrderByDescending(t => Math.Abs(t.FromDeltaClicks) + Math.Abs(t.ToDeltaClicks))
            .Take(MaxTrafficTransfers)
            .ToList();
    }

    public static IReadOnlyList<(string OldPath, string NewPath)> ExtractCanonicalPathPairs(
        IReadOnlyList<MatchedCrawlChangeDto> changes)
    {
        var pairs = new List<(string OldPath, string NewPath)>();
        foreach (var change in changes)
        {
            // Only changes whose check is named Canonical (ignoring case) and that have both
            // before and after text are considered. A pair is added only when both snippets yield
            // a path.
            if (!change.CheckName.Equals("Canonical", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(change.BeforeSnippet)
                || string.IsNullOrWhiteSpace(change.AfterSnippet))
            {
                continue;
            }

            if (TryExtractPath(change.BeforeSnippet, out var oldPath)
                && TryExtractPath(change.AfterSnippet, out var newPath))
            {
                pairs.Add((oldPath, newPath));
            }
        }

        return pairs;
    }

    /// <summary>
    /// The result is keyed by query, ignoring case. Rows outside the inclusive start-end range are
    /// skipped.
    /// </summary>
    private static Dictionary<string, QueryAggregate> AggregateQueries(
        IReadOnlyList<QueryMetricRow> rows,
        DateOnly start,
        DateOnly end)
    {
        var map = new Dictionary<string, QueryAggregate>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (row.Date < start || row.Date > end)
            {
                continue;
            }

            if (!map.TryGetValue(row.Query, out var agg))
            {
                agg = new QueryAggregate();
                map[row.Query] = agg;
            }

            agg.Clicks += row.Clicks;
            agg.Impressions += row.Impressions;
            // Position is averaged with impressions as weights. For example, position 2 with 100
            // impressions and position 6 with 300 impressions gives (200 + 1800) / 400 = 5.
            agg.WeightedPosition += row.Position * row.Impressions;
            agg.PositionWeight += row.Impressions;
        }

        foreach (var agg in map.Values)
        {
            // CTR is recomputed from summed clicks over summed impressions, and the row's own Ctr
            // value is not read. Zero impressions yield 0 instead of a division result.
            agg.Ctr = agg.Impressions > 0 ? agg.Clicks / agg.Impressions : 0;
            agg.Position = agg.PositionWeight > 0
                ? agg.WeightedPosition / agg.PositionWeight
                : 0;
        }

        return map;
    }

    /// <summary>
    /// Rows are grouped by their NormalizedPath, and the PageUrl kept for each group is the one
    /// from the first row seen in range.
    /// </summary>
    private static Dictionary<string, PageAggregate> AggregatePages(
        IReadOnlyList<GscTrafficMoverBuilder.PageMetricRow> rows,
        DateOnly start,
        DateOnly end)
    {
        var map = new Dictionary<string, PageAggregate>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (row.Date < start || row.Date > end)
            {
                continue;
            }

            if (!map.TryGetValue(row.NormalizedPath, out var agg))
            {
                agg = new PageAggregate(row.PageUrl, row.NormalizedPath);
                map[row.NormalizedPath] = agg;
            }

            agg.Clicks += row.Clicks;
            agg.Impressions += row.Impressions;
        }

        return map;
    }

    private static string ChoosePageUrl(PageAggregate pre, PageAggregate post, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(post.PageUrl))
        {
            return post.PageUrl;
        }

        return string.IsNullOrWhiteSpace(pre.PageUrl) ? fallback : pre.PageUrl;
    }

    /// <summary>
    /// An absolute URI gives only its AbsolutePath, so the host and query are dropped. A trimmed
    /// root-relative value is kept as-is. Any other text fails and leaves path empty.
    /// </summary>
    private static bool TryExtractPath(string snippet, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(snippet))
        {
            return false;
        }

        var trimmed = snippet.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var abs))
        {
            path = abs.AbsolutePath;
            return true;
        }

        if (trimmed.StartsWith('/'))
        {
            path = trimmed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Absolute URLs are shown as path plus query. Anything that does not parse is shown unchanged.
    /// </summary>
    private static string DisplayPath(string pageUrl)
    {
        if (Uri.TryCreate(pageUrl, UriKind.Absolute, out var abs))
        {
            return abs.PathAndQuery;
        }

        return pageUrl;
    }

    public sealed record DeployWindow(
        DateTimeOffset DeployAtUtc,
        DateOnly PreStart,
        DateOnly PreEnd,
        DateOnly PostStart,
        DateOnly PostEnd,
        int GscLagDays);

    public sealed record QueryMetricRow(
        string Query,
        DateOnly Date,
        double Clicks,
        double Impressions,
        double Ctr,
        double Position);

    /// <summary>
    /// Clicks and impressions are doubles so that values from the rows can be summed without
    /// conversion.
    /// </summary>
    private sealed class QueryAggregate
    {
        public double Clicks { get; set; }
        public double Impressions { get; set; }
        public double Ctr { get; set; }
        public double Position { get; set; }
        public double WeightedPosition { get; set; }
        public double PositionWeight { get; set; }

        /// <summary>
        /// Empty stands in for a query missing from one window, so every delta treats that side as
        /// zero.
        /// </summary>
        public static readonly QueryAggregate Empty = new();
    }

    private sealed class PageAggregate(string pageUrl, string normalizedPath)
    {
        public string PageUrl { get; } = pageUrl;
        public string NormalizedPath { get; } = normalizedPath;
        public double Clicks { get; set; }
        public double Impressions { get; set; }

        public static readonly PageAggregate Empty = new(string.Empty, string.Empty);
    }
}
