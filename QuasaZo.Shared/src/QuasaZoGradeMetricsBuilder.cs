/*
 * Turns crawl job totals, page results and run diffs into the counts that the grade rules consume.
 * Site metrics come from per-page findings when pages are supplied, or from an estimate based on
 * summary totals when they are not; a failed job short-circuits to a failure flag. Deploy metrics
 * come from comparing current and baseline finding fingerprints when both page lists are
 * non-empty, otherwise from the finding lists stored on the diff. Ignore rules are applied to
 * findings on every path that reads individual findings. ResolveTotalPages and
 * ResolveComparedPathCount choose the denominators.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaZo.Shared;

/// <summary>
/// Converts crawl DTOs into <see cref="SiteGradeMetrics"/> and <see cref="DeployGradeMetrics"/>.
/// <para>
/// When page results are supplied the counts come from per-page findings; otherwise they are
/// estimated from summary totals.
/// </para>
/// </summary>
public static class QuasaZoGradeMetricsBuilder
{
    /// <summary>
    /// Builds site metrics from crawl summary + optional detailed page results.
    /// Failed jobs set <see cref="SiteGradeMetrics.CrawlFailed"/>; otherwise uses per-page counts when available.
    /// </summary>
    public static SiteGradeMetrics BuildSiteMetrics(
        CrawlJobStatus status,
        int totalPages,
        int pagesProcessed,
        int errorCount,
        int warningCount,
        IReadOnlyList<CrawlPageResultDto>? pages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null)
    {
        // The total is resolved before the failure check so that a failed job still reports a page
        // count.
        var failed = status == CrawlJobStatus.Failed;
        var resolvedPages = ResolveTotalPages(status, totalPages, pagesProcessed, pages);

        if (failed)
            return new SiteGradeMetrics(TotalPages: resolvedPages, PagesWithErrors: 0, PagesWithWarnings: 0, CrawlFailed: true);

        // An empty list is treated the same as a null one and falls through to the estimate.
        if (pages is { Count: > 0 })
        {
            var (failingPages, warningPages) = CountPagesBySeverity(pages, ignoreRules);
            return new SiteGradeMetrics(resolvedPages, failingPages, warningPages, CrawlFailed: false);
        }

        var (estimatedFailing, estimatedWarning) = EstimatePageCountsFromSummary(resolvedPages, errorCount, warningCount);
        return new SiteGradeMetrics(resolvedPages, estimatedFailing, estimatedWarning, CrawlFailed: false);
    }

    /// <summary>
    /// Builds deploy metrics from a persisted <see cref="CrawlRunDiffDto"/>.
    /// </summary>
    public static DeployGradeMetrics BuildDeployMetrics(
        CrawlRunDiffDto? diff,
        int comparedPathCount,
        IReadOnlyList<CrawlPageResultDto>? currentPages = null,
        IReadOnlyList<CrawlPageResultDto>? baselinePages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null)
    {
        // Without a baseline job there is nothing to compare against, so every count including
        // compared paths is zero and HasBaseline is false.
        if (diff is null || string.IsNullOrWhiteSpace(diff.BaselineJobId))
            return new DeployGradeMetrics(
                HasBaseline: false,
                NewFindingCount: 0,
                ResolvedFindingCount: 0,
                NewErrorCount: 0,
                NewWarningCount: 0,
                NewErrorUrlCount: 0,
                ComparedPathCount: 0);

        var ignores = ignoreRules ?? Array.Empty<IgnoreRule>();
        // The compared-path count is resolved once and shared by both the page-level and the
        // fallback branches.
        var comparedPaths = ResolveComparedPathCount(diff, comparedPathCount);

        // ── Page-level comparison ─────────────────────────────────────────────
        // Compare current vs baseline finding fingerprints directly.
        if (currentPages is { Count: > 0 } && baselinePages is { Count: > 0 })
        {
            var (visibleNew, visibleResolved, visibleNewErrors,
                visibleNewWarnings, visibleNewPagesWithErrors) =
                CountVisibleDiffFromPages(currentPages, baselinePages, ignores);

            return new DeployGradeMetrics(
                HasBaseline: true,
                NewFindingCount: visibleNew,
                ResolvedFindingCount: visibleResolved,
                NewErrorCount: visibleNewErrors,
                NewWarningCount: visibleNewWarnings,
                NewErrorUrlCount: visibleNewPagesWithErrors,
                ComparedPathCount: comparedPaths);
        }

        // ── Path-level findings summary fallback ─────────────────────────────
        // Used when page lists aren't available.
        var visibleNewFindings = FilterDiffFindings(diff.NewFindings, ignores);
        var visibleResolvedFindings = FilterDiffFindings(diff.ResolvedFindings, ignores);

        // With no ignore rules, the diff's stored totals are used as they are. With rules, the
        // totals come from the filtered lists, so a finding missing from those lists is not
        // counted. The severity and URL counts below always come from the lists.
        var noVisibilityFilter = ignores.Count == 0;
        var visibleNewCount = noVisibilityFilter ? diff.NewFindingCount : visibleNewFindings.Count;
        var visibleResolvedCount = noVisibilityFilter ? diff.ResolvedFindingCount : visibleResolvedFindings.Count;

        return new DeployGradeMetrics(
            HasBaseline: true,
            NewFindingCount: visibleNewCount,
            ResolvedFindingCount: visibleResolvedCount,
            NewErrorCount: CountBySeverity(visibleNewFindings, FindingSeverity.Error),
            NewWarningCount: CountBySeverity(visibleNewFindings, FindingSeverity.Warning),
            NewErrorUrlCount: CountDistinctErrorUrls(visibleNewFindings),
            ComparedPathCount: comparedPaths);
    }

    /// <summary>
    /// Resolves the total page denominator — prefers explicit <paramref name="totalPages"/> for complete jobs,
    /// then page count, then <paramref name="pagesProcessed"/>.
    /// </summary>
    internal static int ResolveTotalPages(
        CrawlJobStatus status,
        int totalPages,
        int pagesProcessed,
        IReadOnlyList<CrawlPageResultDto>? pages)
    {
        // Example: a Complete job with totalPages 50 gives 50; a running job with totalPages 50
        // and 20 pages gives 20; with no pages and pagesProcessed 12 it gives 12; otherwise
        // totalPages is returned as is, even when it is 0.
        if (status == CrawlJobStatus.Complete && totalPages > 0)
            return totalPages;

        if (pages is { Count: > 0 })
            return pages.Count;

        if (pagesProcessed > 0)
            return pagesProcessed;

        return totalPages;
    }

    /// <summary>
    /// Counts pages bucketed by their most severe visible finding.
    /// A page with both errors and warnings counts as failing only.
    /// </summary>
    internal static (int failingPages, int warningPages) CountPagesBySeverity(
        IReadOnlyList<CrawlPageResultDto> pages,
        IReadOnlyList<IgnoreRule>? ignoreRules)
    {
        var ignores = ignoreRules ?? Array.Empty<IgnoreRule>();
        var failingPages = 0;
        var warningPages = 0;

        foreach (var page in pages)
        {
            var hasError = false;
            var hasWarning = false;

            // Only findings that survive the ignore rules count, and severities other than Error
            // and Warning are skipped, so a page with no visible findings lands in neither bucket.
            foreach (var finding in page.Findings)
            {
                if (IgnoreRulesFilter.IsIgnored(finding.CheckName, page.Url, ignores))
                    continue;

                switch (finding.Severity)
                {
                    case FindingSeverity.Error:
                        hasError = true;
                        break;
                    case FindingSeverity.Warning:
                        hasWarning = true;
                        break;
                }
            }

            if (hasError)
                failingPages++;
            else if (hasWarning)
                warningPages++;
        }

        return (failingPages, warningPages);
    }

    /// <summary>
    /// Rough estimate when detailed page results aren't available.
    /// </summary>
    internal static (int failingPages, int warningPages) EstimatePageCountsFromSummary(
        int totalPages,
        int errorCount,
        int warningCount)
    {
        // Treats each error and warning as if it sat on its own page, with errors filling pages
        // first. Example: 10 pages, 4 errors and 20 warnings gives 4 failing and min(6, 20) = 6
        // warning; 15 errors gives 10 failing and 0 warning.
        if (totalPages <= 0)
            return (0, 0);

        var estimatedFailing = errorCount > 0 ? Math.Min(totalPages, errorCount) : 0;
        var estimatedWarning = warningCount > 0
            ? Math.Min(totalPages - estimatedFailing, warningCount)
            : 0;

        return (estimatedFailing, estimatedWarning);
    }

    internal static int ResolveComparedPathCount(CrawlRunDiffDto diff, int fallbackPathCount)
    {
        // Example: 0 matched, 3 only in the baseline and 2 only in the current run gives 5. The
        // result is always at least 1, which keeps it usable as a denominator.
        if (diff.PathsMatched > 0)
            return diff.PathsMatched;

        var totalPaths = diff.PathsMatched + diff.PathsOnlyInBaseline + diff.PathsOnlyInCurrent;
        if (totalPaths > 0)
            return totalPaths;

        if (fallbackPathCount > 0)
            return fallbackPathCount;

        return Math.Max(1, diff.ChangedPageCount);
    }

    /// <summary>
    /// Compares visible findings between two page lists using finding fingerprints.
    /// New = in current but not in baseline. Resolved = in baseline but not in current.
    /// </summary>
    internal static (int visibleNew, int visibleResolved, int newErrors,
                     int newWarnings, int newPagesWithErrors)
        CountVisibleDiffFromPages(
            IReadOnlyList<CrawlPageResultDto> currentPages,
            IReadOnlyList<CrawlPageResultDto> baselinePages,
            IReadOnlyList<IgnoreRule>? ignoreRules)
    {
        var baselineKeys = CollectVisibleFindingFingerprints(baselinePages, ignoreRules);
        var currentKeys = CollectVisibleFindingFingerprints(currentPages, ignoreRules);

        // Resolved findings are counted once per distinct baseline fingerprint, while new findings
        // below are counted once per occurrence, so two current findings sharing a fingerprint
        // count twice.
        var visibleResolved = baselineKeys.Count(key => !currentKeys.Contains(key));

        var newFindings = EnumerateVisibleFindings(currentPages, ignoreRules)
            .Where(x => !baselineKeys.Contains(x.Key))
            .ToList();

        // Error pages are counted by distinct URL, ignoring case, so 3 new errors on one page
        // count as 1.
        return (
            newFindings.Count,
            visibleResolved,
            newFindings.Count(x => x.Severity == FindingSeverity.Error),
            newFindings.Count(x => x.Severity == FindingSeverity.Warning),
            newFindings
                .Where(x => x.Severity == FindingSeverity.Error)
                .Select(x => x.PageUrl)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count());
    }

    private static HashSet<string> CollectVisibleFindingFingerprints(
        IReadOnlyList<CrawlPageResultDto> pages,
        IReadOnlyList<IgnoreRule>? ignoreRules)
    {
        // Fingerprints must match exactly, unlike the case-insensitive URL comparison used for
        // error pages.
        var keys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (key, _, _) in EnumerateVisibleFindings(pages, ignoreRules))
            keys.Add(key);

        return keys;
    }

    private static IEnumerable<(string Key, string PageUrl, FindingSeverity Severity)>
        EnumerateVisibleFindings(
            IReadOnlyList<CrawlPageResultDto> pages,
            IReadOnlyList<IgnoreRule>? ignoreRules)
    {
        // The sequence is lazy and re-runs the ignore checks on each enumeration; current pages
        // are walked twice, once for their keys and once for the new findings.
        foreach (var page in pages)
        {
            foreach (var finding in page.Findings)
            {
                if (IgnoreRulesFilter.IsIgnored(finding.CheckName, page.Url, ignoreRules))
                    continue;

                // The fingerprint is built in SameSite mode, so current and baseline findings are
                // matched by the page URL together with the finding itself.
                yield return (
                    CrawlPageResultDiffMetrics.FindingFingerprint(page.Url, finding, CrawlCompareMode.SameSite),
                    page.Url,
                    finding.Severity);
            }
        }
    }

    /// <summary>
    /// Filters each finding by its own URL, because diff findings carry their URL directly rather
    /// than through a page.
    /// </summary>
    private static List<CrawlDiffFindingDto> FilterDiffFindings(
        IReadOnlyList<CrawlDiffFindingDto> findings,
        IReadOnlyList<IgnoreRule>? ignoreRules)
        => findings
            .Where(f => !IgnoreRulesFilter.IsIgnored(f.CheckName, f.Url, ignoreRules))
            .ToList();

    private static int CountBySeverity(IReadOnlyList<CrawlDiffFindingDto> findings, FindingSeverity severity)
        => findings.Count(f => f.Severity == severity);

    /// <summary>
    /// Mirrors the distinct error-URL count of the page-level comparison, so both branches count
    /// error pages the same way.
    /// </summary>
    private static int CountDistinctErrorUrls(IReadOnlyList<CrawlDiffFindingDto> findings)
        => findings
            .Where(f => f.Severity == FindingSeverity.Error)
            .Select(f => f.Url)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
}
