/*
 * Checks the helpers that compare crawl runs and shape them for reports. These cover the agent run
 * summary with its capped findings, fix hints, docs anchors and deploy grade, page-by-page diffs
 * between a baseline and a current run, and path-aligned comparison across hosts. They also cover
 * URL path keys, report page and finding selection, site keys, and error trends across runs. Pages
 * are built with Page, and findings with helpers imported from GradeTests, so every asserted
 * number follows from these small inputs.
 */
using QuasaZo.Shared;
using QuasaZo.Utilities;
using static QuasaZo.Tests.Shared.GradeTests;

namespace QuasaZo.Tests.Shared;

public class RunDataTests
{
    /// <summary>
    /// Every test page returns status 200, and the params array becomes the page's findings list.
    /// </summary>
    private static CrawlPageResultDto Page(string url, string? title = null, params CrawlFindingDto[] findings) =>
        new() { Url = url, StatusCode = 200, Title = title, Findings = [.. findings] };

    [Fact]
    public void Run_summary_caps_findings_and_adds_fix_hints_docs_paths_and_the_deploy_grade()
    {
        var run = new CrawlJobSummaryDto
        {
            JobId = "j1",
            Status = CrawlJobStatus.Complete,
            Options = new CrawlOptions { SitemapUrl = "https://s.test/sitemap.xml" },
            RunDiff = new CrawlRunDiffDto
            {
                BaselineJobId = "j0",
                PathsMatched = 10,
                NewFindingCount = 3,
                NewFindings =
                [
                    DiffFinding("/a", FindingSeverity.Error, "Title"),
                    DiffFinding("/b", FindingSeverity.Warning, "JSON-LD Count"),
                    DiffFinding("/c", FindingSeverity.Info, "Canonical"),
                ],
                ResolvedFindings = [DiffFinding("/d", FindingSeverity.Warning, "Open Graph")],
            },
        };

        // There are three new findings and a cap of 2 per side, so the Info Canonical finding is
        // expected to drop, leaving the error ahead of the warning.
        var summary = AgentRunSummaryBuilder.Create(run, maxFindingsPerSide: 2);

        // The run lists no pages, so the page total is zero even though the diff matched 10 paths.
        Assert.Equal(0, summary.TotalPages);
        Assert.Equal("https://s.test/sitemap.xml", summary.SitemapUrl);
        var diff = summary.Diff!;
        // One new error on 1 of 10 paths plus one new warning: 100 - 10 - 10 - 2 = 78.
        Assert.Equal(QuasaZoGradeLetter.C, diff.DeployGrade!.Letter);
        Assert.Equal(2, diff.TopRegressions.Count);
        Assert.Equal("Error", diff.TopRegressions[0].Severity);
        Assert.Equal(CheckCatalog.TypicalFixFor("Title"), diff.TopRegressions[0].FixHint);
        Assert.NotNull(diff.TopRegressions[0].FixHint);
        // Docs anchors are the check name in lower case with spaces and hyphens removed, so
        // JSON-LD Count becomes jsonldcount and Open Graph becomes opengraph.
        Assert.Equal("/docs/checks#title", diff.TopRegressions[0].DocsCheckPath);
        // The JSON-LD Count regression is expected to carry no fix hint at all, unlike the Title
        // one.
        Assert.Null(diff.TopRegressions[1].FixHint);
        Assert.Equal("/docs/checks#jsonldcount", diff.TopRegressions[1].DocsCheckPath);
        Assert.Equal("/docs/checks#opengraph", Assert.Single(diff.TopImprovements).DocsCheckPath);
    }

    [Fact]
    public void Page_diff_ranks_new_errors_first_and_caps_the_list()
    {
        List<CrawlPageResultDto> baseline =
            [Page("https://s.test/a", "Old"), Page("https://s.test/b", "B", Finding(FindingSeverity.Warning, "Canonical"))];
        List<CrawlPageResultDto> current =
            [Page("https://s.test/c", "C"), Page("https://s.test/a/", "New", Finding(FindingSeverity.Error, "Title"))];

        // /a and /a/ are expected to pair as one changed page, while /b exists only on the
        // baseline and /c only on the current run, which gives three diffs.
        var result = CrawlPageResultDiffMetrics.BuildPageDiffs(baseline, current, maxPages: 2);

        Assert.Equal(3, result.TotalCount);
        // With maxPages 2, the changed page with a new error ranks first and the baseline-only
        // page second. The finding-free /c is cut, while TotalCount still reports all three.
        Assert.Equal(2, result.Pages.Count);
        var changed = result.Pages[0];
        Assert.Equal(CrawlRunPageDiffKind.Changed, changed.Kind);
        Assert.True(changed.TitleChanged);
        Assert.Equal("Title", Assert.Single(changed.NewFindings).CheckName);
        Assert.Equal(CrawlRunPageDiffKind.OnlyOnBaseline, result.Pages[1].Kind);
        // Each of the three URLs differs between the runs in some way, so the changed count is 3.
        Assert.Equal(3, CrawlPageResultDiffMetrics.CountUrlsChanged(baseline, current));
    }

    [Fact]
    public void Path_aligned_compare_matches_pages_across_hosts()
    {
        List<CrawlPageResultDto> staging = [Page("https://staging.s.test/a", "A"), Page("https://staging.s.test/old", "O")];
        List<CrawlPageResultDto> production = [Page("https://www.s.test/A/?utm=1", "A")];

        // Across hosts, staging /a and production /A/?utm=1 are expected to align as one path,
        // while staging /old has no counterpart.
        Assert.Equal(new PathAlignmentCoverage(1, 0, 1), CrawlPageResultDiffMetrics.ComputePathCoverage(staging, production));
        // Path-aligned mode counts only the unmatched /old. Same-site mode finds no pairs across
        // the two hosts, so it counts all 3 pages: 2 from staging plus 1 from production.
        Assert.Equal(1, CrawlPageResultDiffMetrics.CountUrlsChanged(staging, production, CrawlCompareMode.PathAligned));
        Assert.Equal(3, CrawlPageResultDiffMetrics.CountUrlsChanged(staging, production, CrawlCompareMode.SameSite));
    }

    [Theory]
    [InlineData("https://a.test/Blog/?p=1#top", "/Blog")]
    [InlineData("/Blog/", "/Blog")]
    [InlineData("Blog", "/Blog")]
    [InlineData("/a?next=/b/", "/a")]
    [InlineData("https://a.test", "/")]
    [InlineData("/", "/")]
    public void Url_compare_key_keeps_only_the_path_and_is_idempotent(string input, string expected)
    {
        // Scheme, host, query, fragment and trailing slash are dropped and a leading slash is
        // added, while letter case is kept; a bare host gives /. The query in /a?next=/b/ is cut
        // off first, so the result is /a.
        var key = UrlCompareKey.NormalizePath(input);

        Assert.Equal(expected, key);
        // Feeding a key back in must return it unchanged, so an already-normalized key can be
        // normalized again without drift.
        Assert.Equal(key, UrlCompareKey.NormalizePath(key));
        // Absolute inputs also go through the Uri overload, which must agree with the string
        // overload.
        if (input.StartsWith("https"))
            Assert.Equal(expected, UrlCompareKey.NormalizePath(new Uri(input)));
    }

    [Fact]
    public void Report_page_selection_keeps_the_most_severe_pages_and_findings()
    {
        var clean = Page("https://s.test/1");
        var warning = Page("https://s.test/2", null, Finding(FindingSeverity.Warning, "Canonical"));
        var error = Page("https://s.test/3", null, Finding(FindingSeverity.Info, "Sitemap"), Finding(FindingSeverity.Error, "Title"));

        // Pages rank by their worst finding, so the error page comes first and then the warning
        // page. The clean page is cut, and truncated reports that a page was dropped.
        var kept = CrawlReportPageSelection.SelectPages([clean, warning, error], 2, out var truncated);

        Assert.True(truncated);
        Assert.Equal(new[] { error, warning }, kept);
        // The input order is Info, Error, Warning. Ranking by severity keeps Title and then
        // Canonical, and drops the Info Sitemap finding.
        var findings = CrawlReportPageSelection.LimitFindings([.. error.Findings, .. warning.Findings], 2);
        Assert.Equal(new[] { "Title", "Canonical" }, findings.Select(f => f.CheckName));
    }

    [Fact]
    public void Site_keys_are_lower_cased_hosts_and_fall_back_to_the_sitemap()
    {
        // A whitespace-only SiteKey counts as missing, so the key comes from the sitemap host,
        // lower-cased with www kept.
        var job = new CrawlJobSummaryDto { SiteKey = " ", Options = new CrawlOptions { SitemapUrl = "https://WWW.S.test/sitemap.xml" } };

        Assert.Equal("www.s.test", CrawlSiteKeys.FromJob(job));
        // A bare host followed by a path is accepted and reduced to its lower-cased host.
        Assert.Equal("s.test", CrawlSiteKeys.Normalize("S.test/blog"));
    }

    [Fact]
    public void Trend_compares_completed_runs_of_the_same_sitemap()
    {
        static CrawlJobSummaryDto Run(CrawlJobStatus status, string sitemap, int errors, int day) => new()
        {
            Status = status,
            Options = new CrawlOptions { SitemapUrl = sitemap },
            ErrorCount = errors,
            WarningCount = 2,
            StartedAt = new DateTimeOffset(2024, 5, day, 0, 0, 0, TimeSpan.Zero),
        };

        // Only complete runs of the same sitemap count, so the failed day-3 run and the other.test
        // run drop out. The padded, upper-cased sitemap URL is expected to match after trimming
        // and case folding. History runs oldest first, day 2 with 5 errors then day 4 with 3, so
        // the delta is 3 - 5 = -2, which reads as better.
        var trend = CrawlTrendHistoryBuilder.BuildTrend(
        [
            Run(CrawlJobStatus.Complete, "https://s.test/sitemap.xml", 3, 4),
            Run(CrawlJobStatus.Failed, "https://s.test/sitemap.xml", 0, 3),
            Run(CrawlJobStatus.Complete, " HTTPS://s.test/Sitemap.xml", 5, 2),
            Run(CrawlJobStatus.Complete, "https://other.test/sitemap.xml", 0, 1),
        ]);

        Assert.True(trend.HasComparison);
        Assert.Equal(-2, trend.ErrorDelta);
        Assert.Equal("better", trend.Direction);
        Assert.Equal(new[] { 5, 3 }, trend.History.Select(p => p.Errors));
        Assert.Equal(-2, trend.History[1].ErrorDelta);
    }
}
