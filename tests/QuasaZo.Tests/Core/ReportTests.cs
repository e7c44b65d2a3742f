using QuasaZo.Models;
using QuasaZo.Reporting;
using QuasaZo.Shared;
using QuasaZo.Utilities;

namespace QuasaZo.Tests.Core;

public sealed class ReportTests
{
    private static readonly Finding MissingTitle = new(FindingSeverity.Error, "Title", "Missing <title> tag");
    private static readonly Finding ThinPage = new(FindingSeverity.Warning, "Low Word Count", "Page has 3 words of visible content (minimum 50)");

    /// <summary>Two runs as the local crawl makes them: report and snapshot, then report against the snapshot.</summary>
    [Fact]
    public async Task Second_run_compares_with_the_snapshot_and_grades_the_deploy()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var snapshotPath = SeoReportSnapshotBuilder.GetSnapshotPath(Path.Combine(folder.FullName, "seo-report.html"));
            Assert.Equal(Path.Combine(folder.FullName, "seo-report.snapshot.json"), snapshotPath);

            // /b and /b/ are both without findings, yet the report counts one clean page.
            var first = await RunAsync(snapshotPath, Page("/a", MissingTitle), Page("/b"), Page("/b/"), Page("/c", ThinPage));
            Assert.Null(first.Diff);
            // Site: of the 4 pages in the summary, 1 with an error and 1 with a warning: 100 - 25 - 6.25, a D.
            Assert.Contains("aria-label=\"Site grade: D — Poor\"", first.Html);
            Assert.Contains("aria-label=\"Deploy grade: First baseline\"", first.Html);
            Assert.Contains("No previous snapshot found (<code>seo-report.snapshot.json</code>", first.Html);
            Assert.Contains("Clean pages (1)", first.Html);
            Assert.Contains("<div id=\"view-by-finding\" class=\"view-panel hidden\"", first.Html);
            // Two checks have findings: Title and Low Word Count.
            Assert.Contains("Findings by check (2)", first.Html);

            var second = await RunAsync(snapshotPath, Page("/a"), Page("/b"), Page("/b/"), Page("/c", ThinPage), Page("/d", MissingTitle));
            var diff = Assert.IsType<SnapshotDiff>(second.Diff);
            // The error moved from /a to /d, so the error and warning counts stay, while pages and
            // clean pages each rise by one.
            Assert.Equal((1, 0, 0, 0, 1), (diff.DeltaTotalPages, diff.DeltaErrors, diff.DeltaWarnings, diff.DeltaInfo, diff.DeltaClean));
            // Findings are compared by URL, so the moved error shows once as new and once as
            // resolved.
            Assert.Equal("http://198.51.100.7/d Error Title", Describe(Assert.Single(diff.NewFindings)));
            Assert.Equal("http://198.51.100.7/a Error Title", Describe(Assert.Single(diff.ResolvedFindings)));
            Assert.Contains("<h2>vs previous crawl</h2>", second.Html);
            // Deploy: 1 new error on 1 of 5 pages: 100 - 20 - 10 = 70, a C.
            Assert.Contains("aria-label=\"Deploy grade: C — Fair\"", second.Html);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task Unreadable_snapshot_starts_a_new_baseline()
    {
        // GetTempFileName creates the file; the test overwrites it with broken JSON.
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, "{ not json");
            Assert.Null(await SeoReportSnapshotBuilder.TryLoadAsync(path));
            // A missing file also yields null rather than throwing.
            Assert.Null(await SeoReportSnapshotBuilder.TryLoadAsync(path + ".missing"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Page_diff_metrics_line_up_two_crawls_by_url_or_by_path()
    {
        IReadOnlyList<PageResult> staging = [Page("http://staging.test/a"), Page("http://staging.test/b", ThinPage), Page("http://staging.test/old")];
        IReadOnlyList<PageResult> production = [Page("http://prod.test/a"), Page("http://prod.test/b/"), Page("http://prod.test/new")];

        // The hosts differ, so no URL matches by URL: 3 + 3 = 6 changed.
        Assert.Equal(6, CrawlRunPageDiffMetrics.CountUrlsChanged(staging, production));
        Assert.Equal(3, CrawlRunPageDiffMetrics.CountUrlsChanged(staging, production, CrawlCompareMode.PathAligned));
        Assert.Equal(new QuasaZo.Reporting.PathAlignmentCoverage(1, 1, 2), CrawlRunPageDiffMetrics.ComputePathCoverage(staging, production));
    }

    private static async Task<(string Html, SnapshotDiff? Diff)> RunAsync(string snapshotPath, params PageResult[] results)
    {
        var findings = results.SelectMany(r => r.Findings).ToList();
        var summary = new CrawlSummary(results.Length,
            findings.Count(f => f.Severity == FindingSeverity.Error),
            findings.Count(f => f.Severity == FindingSeverity.Warning),
            findings.Count(f => f.Severity == FindingSeverity.Info),
            "http://198.51.100.7/sitemap.xml", DateTimeOffset.UtcNow);
        // Load the previous snapshot before saving the current one, or the run would compare with
        // itself.
        var previous = await SeoReportSnapshotBuilder.TryLoadAsync(snapshotPath);
        var current = SeoReportSnapshotBuilder.FromCrawl(summary, results);
        var diff = SeoReportSnapshotBuilder.Compare(previous, current);
        // previous is null on a first run, which the report shows as a first baseline.
        var html = new HtmlReporter().Generate(summary, results, diff, previous?.CrawledAt, Path.GetFileName(snapshotPath));
        await SeoReportSnapshotBuilder.SaveAsync(snapshotPath, current);
        return (html, diff);
    }

    private static PageResult Page(string url, params Finding[] findings)
    {
        // Relative paths resolve against the stub host; absolute URLs such as staging.test are
        // kept as given.
        var uri = new Uri(new Uri("http://198.51.100.7"), url);
        // The trailing slash is trimmed, so /b and /b/ get the same title.
        var page = new PageResult { Url = uri, StatusCode = 200, Title = "Page " + uri.AbsolutePath.TrimEnd('/') };
        page.Findings.AddRange(findings);
        return page;
    }

    private static string Describe(SerializedFinding f) => $"{f.Url} {f.Severity} {f.CheckName}";
}
