using System.Collections.Generic;

namespace QuasaZo.Shared;

/// <summary>
/// Computes QuasaZo quality grades for a whole site run and for deploy diffs.
/// Metrics are built by <see cref="QuasaZoGradeMetricsBuilder"/> and graded by <c>QuasaZoGradeRules</c>.
///
/// Related helpers:
/// <list type="bullet">
///   <item><description><see cref="QuasaZoGradeEnricher"/> — optional DTO write-back</description></item>
/// </list>
///
/// Site grade uses crawl discovery totals and page findings (after ignore rules).
/// Deploy grade uses run diff counts or compares current and baseline page findings.
/// </summary>
public static class QuasaZoGradeCalculator
{
    /// <summary>Plain inputs for site + deploy grading.</summary>
    /// <param name="Pages">
    /// Current crawl pages.
    /// </param>
    /// <param name="BaselinePages">
    /// Prior baseline pages. When supplied with <paramref name="Pages"/>, the deploy grader compares
    /// current and baseline findings directly. If null or empty, the grader falls back to the
    /// finding lists and counts stored on the run diff.
    /// </param>
    public sealed record Input(
        CrawlJobStatus Status,
        int TotalPages,
        int PagesProcessed,
        int ErrorCount,
        int WarningCount,
        IReadOnlyList<CrawlPageResultDto>? Pages = null,
        IReadOnlyList<IgnoreRule>? IgnoreRules = null,
        CrawlRunDiffDto? RunDiff = null,
        IReadOnlyList<CrawlPageResultDto>? BaselinePages = null);

    /// <summary>Site + deploy grades from one calculation.</summary>
    public sealed record Result(SiteGradeResult Site, DeployGradeResult Deploy);

    /// <summary>Computes both grades from normalized metrics.</summary>
    public static Result ComputeGrades(Input input) =>
        new(ComputeSiteGrade(input), ComputeDeployGrade(input));

    /// <summary>
    /// Computes the site-level grade.
    /// </summary>
    public static SiteGradeResult ComputeSiteGrade(Input input) =>
        QuasaZoGradeRules.ComputeSiteGrade(BuildSiteMetrics(input));

    /// <summary>
    /// Computes the deploy-level grade.
    /// </summary>
    public static DeployGradeResult ComputeDeployGrade(Input input) =>
        QuasaZoGradeRules.ComputeDeployGrade(BuildDeployMetrics(input));

    /// <summary>Wrapper — delegates to <see cref="QuasaZoGradeMetricsBuilder.BuildSiteMetrics"/>.</summary>
    public static SiteGradeResult ComputeSiteGrade(
        CrawlJobSummaryDto job,
        IReadOnlyList<CrawlPageResultDto>? pages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        ComputeSiteGrade(new Input(
            job.Status,
            job.TotalPages ?? 0,
            job.PagesProcessed,
            job.ErrorCount,
            job.WarningCount,
            pages,
            ignoreRules));

    /// <summary>Wrapper — delegates to <see cref="QuasaZoGradeMetricsBuilder.BuildDeployMetrics"/>.</summary>
    public static DeployGradeResult ComputeDeployGrade(
        CrawlRunDiffDto? diff,
        int comparedPathCount,
        IReadOnlyList<CrawlPageResultDto>? currentPages = null,
        IReadOnlyList<CrawlPageResultDto>? baselinePages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        QuasaZoGradeRules.ComputeDeployGrade(
            QuasaZoGradeMetricsBuilder.BuildDeployMetrics(
                diff,
                comparedPathCount,
                currentPages,
                baselinePages,
                ignoreRules));

    /// <summary>
    /// Builds both grades from a full job DTO, taking the current pages and run diff from the job
    /// itself; only the baseline pages and ignore rules come from the caller.
    /// </summary>
    public static Result ComputeGrades(
        CrawlJobDto job,
        IReadOnlyList<CrawlPageResultDto>? baselinePages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        ComputeGrades(new Input(
            job.Status,
            job.TotalPages ?? 0,
            job.PagesProcessed,
            job.ErrorCount,
            job.WarningCount,
            job.Pages,
            ignoreRules,
            job.RunDiff,
            baselinePages));

    /// <summary>
    /// Passes the raw totals through unchanged; the builder resolves the page denominator itself,
    /// so it is not pre-resolved here.
    /// </summary>
    private static SiteGradeMetrics BuildSiteMetrics(Input input) =>
        QuasaZoGradeMetricsBuilder.BuildSiteMetrics(
            input.Status,
            input.TotalPages,
            input.PagesProcessed,
            input.ErrorCount,
            input.WarningCount,
            input.Pages,
            input.IgnoreRules);

    /// <summary>
    /// Unlike the public diff-based overload, the compared-path fallback here is the resolved site
    /// page total, not a caller-supplied path count.
    /// </summary>
    private static DeployGradeMetrics BuildDeployMetrics(Input input)
    {
        // Resolved with the same rules as the site grade so both grades share one denominator when
        // the run diff has no path counts.
        var totalPages = QuasaZoGradeMetricsBuilder.ResolveTotalPages(
            input.Status, input.TotalPages, input.PagesProcessed, input.Pages);

        return QuasaZoGradeMetricsBuilder.BuildDeployMetrics(
            input.RunDiff,
            totalPages,
            input.Pages,
            input.BaselinePages,
            input.IgnoreRules);
    }
}
