/*
 * Compares Search Console per-page metrics across two adjacent, equal-length date windows and
 * attaches crawl-run page diffs whose paths match each page that moved. Build works out the
 * windows, AggregatePeriod totals rows per normalized path for each window, and BuildMovers pairs
 * the two totals and drops low-traffic paths. ToInsight then scans every crawl diff for the path,
 * scores confidence and writes a narrative. Insights are ranked by absolute click change, then
 * absolute impression change, and capped at MaxInsights. Nothing is kept between calls; each run
 * uses only its arguments.
 */
namespace QuasaZo.Shared;

/// <summary>
/// Cross-references GSC per-page metrics with completed crawl-run page diffs.
/// </summary>
public static class GscTrafficMoverBuilder
{
    public const int DefaultPeriodDays = 28;
    /// <summary>
    /// A path is kept only when its larger window total reaches this many impressions;
    /// ScoreConfidence also uses it as the size of a meaningful impression drop.
    /// </summary>
    public const int MinImpressionsThreshold = 50;
    public const int MaxInsights = 20;

    /// <summary>
    /// One daily row per page; NormalizedPath is the grouping key, and the row's own Ctr is never
    /// read because CTR is recomputed from summed totals.
    /// </summary>
    public sealed record PageMetricRow(
        string PageUrl,
        string NormalizedPath,
        DateOnly Date,
        double Clicks,
        double Impressions,
        double Ctr,
        double Position);

    /// <summary>
    /// One comparison between two crawl jobs; its job ids are copied onto an insight only when it
    /// supplies that insight's first matching page.
    /// </summary>
    public sealed record CrawlDiffEvidence(
        string BaselineJobId,
        string CurrentJobId,
        DateTimeOffset? CurrentJobStartedAtUtc,
        IReadOnlyList<CrawlRunPageDiffDto> ChangedPages);

    public static GscTrafficMoversResponseDto Build(
        IReadOnlyList<PageMetricRow> pageMetrics,
        IReadOnlyList<CrawlDiffEvidence> crawlEvidence,
        int periodDays = DefaultPeriodDays,
        DateOnly? referenceEndDate = null)
    {
        // Out-of-range lengths are pulled to the nearest bound, so 3 becomes 7 and 120 becomes 90.
        periodDays = Math.Clamp(periodDays, 7, 90);
        // The default end is yesterday in UTC, and both windows include their end day.
        var currentEnd = referenceEndDate ?? DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1));
        // Both windows are inclusive and touch without overlap: with 28 days and end day D,
        // current is D-27..D and prior is D-55..D-28.
        var currentStart = currentEnd.AddDays(-(periodDays - 1));
        var priorEnd = currentStart.AddDays(-1);
        var priorStart = priorEnd.AddDays(-(periodDays - 1));

        var current = AggregatePeriod(pageMetrics, currentStart, currentEnd);
        var prior = AggregatePeriod(pageMetrics, priorStart, priorEnd);
        var candidates = BuildMovers(current, prior);

        // ToInsight runs for every candidate before ranking and Take, so crawl matching is done
        // for all candidates, not just the ones returned.
        var insights = candidates
            .Select(mover => ToInsight(mover, crawlEvidence))
            .OrderByDescending(i => Math.Abs(i.DeltaClicks))
            .ThenByDescending(i => Math.Abs(i.DeltaImpressions))
            .Take(MaxInsights)
            .ToList();

        return new GscTrafficMoversResponseDto
        {
            GeneratedAt = DateTimeOffset.UtcNow,
            PeriodDays = periodDays,
            CurrentPeriodStart = currentStart,
            CurrentPeriodEnd = currentEnd,
            PriorPeriodStart = priorStart,
            PriorPeriodEnd = priorEnd,
            Insights = insights
        };
    }

    private static Dictionary<string, PeriodAggregate> AggregatePeriod(
        IReadOnlyList<PageMetricRow> rows,
        DateOnly start,
        DateOnly end)
    {
        // Keys compare case-insensitively, so "/Blog" and "/blog" merge, and the group keeps the
        // PageUrl of its first row.
        var byPath = new Dictionary<string, PeriodAggregate>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (row.Date < start || row.Date > end)
                continue;

            if (!byPath.TryGetValue(row.NormalizedPath, out var agg))
            {
                agg = new PeriodAggregate(row.PageUrl, row.NormalizedPath);
                byPath[row.NormalizedPath] = agg;
            }

            agg.Clicks += row.Clicks;
            agg.Impressions += row.Impressions;
            // Position is weighted by impressions: rows at position 3 with 100 impressions and
            // position 10 with 300 give (300 + 3000) / 400 = 8.25.
            agg.WeightedPosition += row.Position * row.Impressions;
            agg.PositionWeight += row.Impressions;
        }

        foreach (var agg in byPath.Values)
        {
            // Zero impressions give CTR 0 and position 0 rather than dividing by zero.
            agg.Ctr = agg.Impressions > 0 ? agg.Clicks / agg.Impressions : 0;
            agg.Position = agg.PositionWeight > 0 ? agg.WeightedPosition / agg.PositionWeight : 0;
        }

        return byPath;
    }

    /// <summary>
    /// Mutable accumulator; Ctr and Position hold real values only after AggregatePeriod's second
    /// loop, and a fresh instance is all zeros.
    /// </summary>
    internal sealed class PeriodAggregate
    {
        public PeriodAggregate(string pageUrl, string normalizedPath)
        {
            PageUrl = pageUrl;
            NormalizedPath = normalizedPath;
        }

        public string PageUrl { get; }
        public string NormalizedPath { get; }
        public double Clicks { get; set; }
        public double Impressions { get; set; }
        public double Ctr { get; set; }
        public double Position { get; set; }
        public double WeightedPosition { get; set; }
        public double PositionWeight { get; set; }
    }

    /// <summary>
    /// Every delta is current minus prior, so a positive DeltaPosition means the average position
    /// number went up.
    /// </summary>
    internal sealed record MoverCandidate(
        string PageUrl,
        string NormalizedPath,
        PeriodAggregate Current,
        PeriodAggregate Prior,
        double DeltaClicks,
        double DeltaImpressions,
        double DeltaCtr,
        double DeltaPosition);

    private static List<MoverCandidate> BuildMovers(
        Dictionary<string, PeriodAggregate> currentByPath,
        Dictionary<string, PeriodAggregate> priorByPath)
    {
        // The union of both windows' paths lets a page present in only one window still show up as
        // a mover.
        var paths = new HashSet<string>(currentByPath.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var path in priorByPath.Keys)
            paths.Add(path);

        var movers = new List<MoverCandidate>();
        foreach (var path in paths)
        {
            currentByPath.TryGetValue(path, out var current);
            priorByPath.TryGetValue(path, out var prior);
            // The missing side becomes a zero aggregate whose PageUrl equals the path, which is
            // why ChoosePageUrl skips a PageUrl equal to its NormalizedPath.
            current ??= new PeriodAggregate(path, path);
            prior ??= new PeriodAggregate(path, path);

            // Example: 30 current and 45 prior impressions is skipped, while 10 current and 60
            // prior is kept as a drop.
            if (Math.Max(current.Impressions, prior.Impressions) < MinImpressionsThreshold)
                continue;

            var pageUrl = ChoosePageUrl(current, prior);
            movers.Add(new MoverCandidate(
                pageUrl,
                path,
                current,
                prior,
                current.Clicks - prior.Clicks,
                current.Impressions - prior.Impressions,
                current.Ctr - prior.Ctr,
                current.Position - prior.Position));
        }

        return movers;
    }

    /// <summary>
    /// Confidence and narrative are computed from the raw matched list, which can hold repeats from
    /// several evidence entries; only the returned list is deduplicated.
    /// </summary>
    private static TrafficMoverInsightDto ToInsight(MoverCandidate mover, IReadOnlyList<CrawlDiffEvidence> crawlEvidence)
    {
        var matched = new List<MatchedCrawlChangeDto>();
        string? baselineJobId = null;
        string? currentJobId = null;

        foreach (var evidence in crawlEvidence)
        {
            foreach (var page in evidence.ChangedPages)
            {
                if (!PathMatches(page.Path, mover.NormalizedPath))
                    continue;

                // The ??= keeps the job ids from the first evidence entry that matched, even when
                // later entries also match.
                baselineJobId ??= evidence.BaselineJobId;
                currentJobId ??= evidence.CurrentJobId;
                matched.AddRange(ExtractMatchedChanges(page));
            }
        }

        var confidence = ScoreConfidence(mover, matched);
        var narrative = BuildNarrative(mover, matched, confidence);

        return new TrafficMoverInsightDto
        {
            PageUrl = mover.PageUrl,
            DeltaClicks = mover.DeltaClicks,
            DeltaImpressions = mover.DeltaImpressions,
            DeltaCtr = mover.DeltaCtr,
            DeltaPosition = mover.DeltaPosition,
            MatchedCrawlChanges = DeduplicateChanges(matched),
            BaselineJobId = baselineJobId,
            CurrentJobId = currentJobId,
            Confidence = confidence,
            Narrative = narrative
        };
    }

    /// <summary>
    /// Rules are checked in order and the first one that fits decides; "Status", "NoIndex",
    /// "Canonical" and "Structured Data" compare ignoring case, while the title, description and
    /// run-presence labels must match exactly.
    /// </summary>
    internal static GscInsightConfidence ScoreConfidence(
        MoverCandidate mover,
        IReadOnlyList<MatchedCrawlChangeDto> changes)
    {
        if (changes.Count == 0)
            return GscInsightConfidence.Low;

        var hasStatus = changes.Any(c => c.CheckName.Equals("Status", StringComparison.OrdinalIgnoreCase));
        if (hasStatus && mover.DeltaImpressions <= -MinImpressionsThreshold)
            return GscInsightConfidence.High;

        var hasNoIndex = changes.Any(c => c.CheckName.Equals("NoIndex", StringComparison.OrdinalIgnoreCase));
        if (hasNoIndex && mover.DeltaImpressions < 0)
            return GscInsightConfidence.High;

        var hasTitleOrMeta = changes.Any(c =>
            c.CheckName is "Title" or "Meta description");
        // Title or description changes count as strong only when impressions stayed fairly flat:
        // with 1000 prior impressions, a change of 100 passes (under 150) but 200 does not, and
        // zero prior impressions never passes.
        if (hasTitleOrMeta && mover.DeltaCtr != 0 && Math.Abs(mover.DeltaImpressions) < mover.Prior.Impressions * 0.15)
            return GscInsightConfidence.High;

        var hasCanonical = changes.Any(c => c.CheckName.Equals("Canonical", StringComparison.OrdinalIgnoreCase));
        if (hasCanonical && mover.DeltaImpressions < 0)
            return GscInsightConfidence.Medium;

        var hasSchema = changes.Any(c => c.CheckName.Equals("Structured Data", StringComparison.OrdinalIgnoreCase));
        // The CTR move must exceed 0.002, that is 0.2 percentage points.
        if (hasSchema && Math.Abs(mover.DeltaCtr) > 0.002)
            return GscInsightConfidence.Medium;

        var pageAppearedOrDisappeared = changes.Any(c =>
            c.CheckName is "Only on current run" or "Only on baseline run");
        if (pageAppearedOrDisappeared && Math.Abs(mover.DeltaImpressions) >= MinImpressionsThreshold)
            return GscInsightConfidence.Medium;

        // With no specific rule met, two or more matched changes give Medium and a single one
        // gives Low.
        return changes.Count >= 2 ? GscInsightConfidence.Medium : GscInsightConfidence.Low;
    }

    internal static string BuildNarrative(
        MoverCandidate mover,
        IReadOnlyList<MatchedCrawlChangeDto> changes,
        GscInsightConfidence confidence)
    {
        // Clicks decide the wording; impressions are consulted only when the click delta is
        // exactly zero.
        var direction = mover.DeltaClicks switch
        {
            > 0 => "gained clicks",
            < 0 => "lost clicks",
            _ => mover.DeltaImpressions > 0 ? "gained impressions" : mover.DeltaImpressions < 0 ? "lost impressions" : "showed little movement"
        };

        if (changes.Count == 0)
        {
            return $"This page {direction} in Search Console but no matching on-page crawl changes were found in recent runs.";
        }

        // Up to three distinct check names are listed, in the order they were matched.
        var changeLabels = string.Join(", ", changes.Select(c => c.CheckName).Distinct(StringComparer.OrdinalIgnoreCase).Take(3));
        var tone = confidence switch
        {
            GscInsightConfidence.High => "Strong overlap",
            GscInsightConfidence.Medium => "Possible overlap",
            _ => "Weak overlap"
        };

        return $"{tone}: {changeLabels} changed while the page {direction} — correlation only, not proven causation.";
    }

    /// <summary>
    /// Maps crawl-run diff classifications into auditable movement explanations.
    /// </summary>
    public static IReadOnlyList<MatchedCrawlChangeDto> ExtractMatchedChangesForPage(CrawlRunPageDiffDto page) =>
        ExtractMatchedChanges(page).ToList();

    /// <summary>
    /// A page seen in only one run yields a single presence entry and stops, so its field flags and
    /// findings are ignored. Other pages can yield several entries in order: status, title,
    /// description, then one per new finding with the message as the after snippet and one per
    /// resolved finding with the message as the before snippet.
    /// </summary>
    private static IEnumerable<MatchedCrawlChangeDto> ExtractMatchedChanges(CrawlRunPageDiffDto page)
    {
        if (page.Kind == CrawlRunPageDiffKind.OnlyOnCurrent)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = "Only on current run",
                Path = page.Path,
                AfterSnippet = page.CurrentUrl
            };
            yield break;
        }

        if (page.Kind == CrawlRunPageDiffKind.OnlyOnBaseline)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = "Only on baseline run",
                Path = page.Path,
                BeforeSnippet = page.BaselineUrl
            };
            yield break;
        }

        if (page.StatusChanged)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = "Status",
                Path = page.Path,
                BeforeSnippet = page.BaselineStatusCode?.ToString(),
                AfterSnippet = page.CurrentStatusCode?.ToString()
            };
        }

        if (page.TitleChanged)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = "Title",
                Path = page.Path,
                BeforeSnippet = Truncate(page.BaselineTitle),
                AfterSnippet = Truncate(page.CurrentTitle)
            };
        }

        if (page.DescriptionChanged)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = "Meta description",
                Path = page.Path,
                BeforeSnippet = Truncate(page.BaselineDescription),
                AfterSnippet = Truncate(page.CurrentDescription)
            };
        }

        foreach (var finding in page.NewFindings)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = finding.CheckName,
                Path = page.Path,
                AfterSnippet = finding.Message
            };
        }

        foreach (var finding in page.ResolvedFindings)
        {
            yield return new MatchedCrawlChangeDto
            {
                CheckName = finding.CheckName,
                Path = page.Path,
                BeforeSnippet = finding.Message
            };
        }
    }

    /// <summary>
    /// Keeps the first of any changes that agree on check name, path and both snippets, ignoring
    /// case.
    /// </summary>
    private static List<MatchedCrawlChangeDto> DeduplicateChanges(IReadOnlyList<MatchedCrawlChangeDto> changes)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<MatchedCrawlChangeDto>();
        foreach (var change in changes)
        {
            // Fields are joined with the ASCII unit separator so different field splits cannot
            // produce the same key.
            var key = $"{change.CheckName}\u001F{change.Path}\u001F{change.BeforeSnippet}\u001F{change.AfterSnippet}";
            if (seen.Add(key))
                list.Add(change);
        }

        return list;
    }

    /// <summary>
    /// Both paths pass through the same normalizer before a case-insensitive comparison, so either
    /// side's formatting is treated alike.
    /// </summary>
    private static bool PathMatches(string crawlPath, string normalizedPath) =>
        string.Equals(UrlCompareKey.NormalizePath(crawlPath), UrlCompareKey.NormalizePath(normalizedPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers a real URL from the current window, then from the prior one, and falls back to the
    /// current PageUrl, which may be just the path.
    /// </summary>
    private static string ChoosePageUrl(PeriodAggregate current, PeriodAggregate prior)
    {
        if (!string.IsNullOrWhiteSpace(current.PageUrl) && current.PageUrl != current.NormalizedPath)
            return current.PageUrl;
        if (!string.IsNullOrWhiteSpace(prior.PageUrl) && prior.PageUrl != prior.NormalizedPath)
            return prior.PageUrl;

        return current.PageUrl;
    }

    private static string? Truncate(string? value)
    {
        if (value is null)
            return null;
        // Longer values keep their first 117 characters plus an ellipsis, so a 200-character title
        // becomes 118 characters.
        return value.Length <= 120 ? value : value[..117] + "…";
    }
}
