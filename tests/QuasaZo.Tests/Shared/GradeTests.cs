using QuasaZo.Shared;

namespace QuasaZo.Tests.Shared;

public class GradeTests
{
    private static CrawlPageResultDto Page(string path, params CrawlFindingDto[] findings) =>
        new() { Url = "https://s.test" + path, StatusCode = 200, Findings = [.. findings] };

    internal static CrawlFindingDto Finding(FindingSeverity severity, string check) =>
        new() { Severity = severity, CheckName = check, Message = check + " problem" };

    internal static CrawlDiffFindingDto DiffFinding(string path, FindingSeverity severity, string check) =>
        new() { Url = "https://s.test" + path, Severity = severity, CheckName = check };

    [Fact]
    public void Calculator_grades_site_and_deploy_from_the_job_and_honours_ignore_rules()
    {
        var job = new CrawlJobDto
        {
            Status = CrawlJobStatus.Complete,
            TotalPages = 4,
            PagesProcessed = 4,
            ErrorCount = 1,
            WarningCount = 1,
            Pages =
            [
                Page("/a", Finding(FindingSeverity.Error, "Title")),
                Page("/b", Finding(FindingSeverity.Warning, "Canonical")),
                Page("/c"),
                Page("/d"),
            ],
            RunDiff = new CrawlRunDiffDto { BaselineJobId = "j0", PathsMatched = 4 },
        };
        List<CrawlPageResultDto> baseline =
            [Page("/a"), Page("/b", Finding(FindingSeverity.Warning, "Canonical")), Page("/c"), Page("/d")];

        // 1 error page and 1 warning page of 4: 100 - 25 - 6.25; one new error on 1 of 4 paths: 100 - 25 - 10.
        var graded = QuasaZoGradeCalculator.ComputeGrades(job, baseline);
        Assert.Equal(QuasaZoGradeLetter.D, graded.Site.Grade.Letter);
        Assert.Equal(QuasaZoGradeLetter.D, graded.Deploy.Grade!.Letter);

        // A path-prefix rule for the title check hides the only error on both sides.
        var rules = new List<IgnoreRule> { new() { CheckName = "title", UrlPrefix = "/a" } };
        var ignored = QuasaZoGradeCalculator.ComputeGrades(job, baseline, rules);
        Assert.Equal(QuasaZoGradeLetter.A, ignored.Site.Grade.Letter);
        Assert.Equal(QuasaZoGradeLetter.A, ignored.Deploy.Grade!.Letter);
    }

    [Fact]
    public void Enricher_writes_the_estimated_site_grade_and_keeps_a_stored_deploy_grade()
    {
        // No pages: 4 errors and 9 warnings over 10 pages are estimated as 4 failing and 6 warning pages.
        var summary = new CrawlJobSummaryDto
        {
            Status = CrawlJobStatus.Complete, TotalPages = 10, PagesProcessed = 10, ErrorCount = 4, WarningCount = 9,
        };
        QuasaZoGradeEnricher.ApplySiteGrade(summary);
        Assert.Equal(QuasaZoGradeLetter.F, summary.SiteGrade!.Letter);
        Assert.Equal("F — Failing", summary.SiteGrade.DisplayText);

        var diff = new CrawlRunDiffDto
        {
            BaselineJobId = "j0",
            PathsMatched = 10,
            NewFindingCount = 2,
            NewFindings = [DiffFinding("/a", FindingSeverity.Error, "Title"), DiffFinding("/b", FindingSeverity.Error, "Title")],
        };
        QuasaZoGradeEnricher.EnsureDeployGrade(diff, CrawlJobStatus.Complete, 10, 10);
        Assert.Equal(QuasaZoGradeLetter.D, diff.DeployGrade!.Letter);

        var stored = diff.DeployGrade;
        diff.NewFindings.Clear();
        QuasaZoGradeEnricher.EnsureDeployGrade(diff, CrawlJobStatus.Complete, 10, 10);
        Assert.Same(stored, diff.DeployGrade);
    }

    [Theory]
    [InlineData(100, 10, 0, false, QuasaZoGradeLetter.A)]
    [InlineData(100, 11, 0, false, QuasaZoGradeLetter.B)]
    [InlineData(100, 30, 0, false, QuasaZoGradeLetter.C)]
    [InlineData(100, 0, 100, false, QuasaZoGradeLetter.C)]
    [InlineData(100, 40, 0, false, QuasaZoGradeLetter.D)]
    [InlineData(100, 41, 0, false, QuasaZoGradeLetter.F)]
    [InlineData(100, 0, 0, true, QuasaZoGradeLetter.F)]
    public void Site_grade_reads_percentage_bands(int total, int errorPages, int warningPages, bool failed, QuasaZoGradeLetter expected)
    {
        var grade = QuasaZoGradeRules.ComputeSiteGrade(new SiteGradeMetrics(total, errorPages, warningPages, failed)).Grade;

        Assert.Equal(expected, grade.Letter);
        if (failed)
            Assert.Equal("Crawl failed", grade.Label);
    }

    [Theory]
    [InlineData(0, 5, 0, QuasaZoGradeLetter.A)]
    [InlineData(0, 6, 0, QuasaZoGradeLetter.B)]
    [InlineData(1, 0, 1, QuasaZoGradeLetter.B)]
    [InlineData(4, 0, 4, QuasaZoGradeLetter.F)]
    public void Deploy_grade_charges_new_errors_and_warnings(int newErrors, int newWarnings, int errorUrls, QuasaZoGradeLetter expected)
    {
        var metrics = new DeployGradeMetrics(true, newErrors + newWarnings, 7, newErrors, newWarnings, errorUrls, 100);

        Assert.Equal(expected, QuasaZoGradeRules.ComputeDeployGrade(metrics).Grade!.Letter);
    }

    [Fact]
    public void Deploy_grade_without_a_baseline_is_the_first_baseline()
    {
        var result = QuasaZoGradeRules.ComputeDeployGrade(new DeployGradeMetrics(false, 5, 0, 5, 0, 5, 10));

        Assert.True(result.IsFirstBaseline);
    }
}
