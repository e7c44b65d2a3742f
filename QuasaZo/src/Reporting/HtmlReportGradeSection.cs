/*
 * Builds the HTML row that holds two grades: a site grade computed from the crawl summary and page
 * results, and a deploy grade computed from the diff against an earlier snapshot. Append computes
 * both grades first. It then writes a list container with the site grade item. After that it
 * writes a placeholder when there is no diff, a deploy grade item when the rules return a grade,
 * or nothing for the deploy slot otherwise. Page results are mapped into DTOs for the shared
 * metrics builder, and the new findings in the diff are tallied into deploy metrics.
 */
using QuasaZo.Models;
using QuasaZo.Shared;

namespace QuasaZo.Reporting;

/// <summary>HTML grade row for the site and deploy grades.</summary>
internal static class HtmlReportGradeSection
{
    public static void Append(
        System.Text.StringBuilder sb,
        CrawlSummary summary,
        IReadOnlyList<PageResult> results,
        SnapshotDiff? snapshotDiff)
    {
        var siteGrade   = ComputeSiteGrade(summary, results);
        var deployGrade = ComputeDeployGrade(snapshotDiff, summary.TotalPages);

        sb.Append("<div class=\"grades\" role=\"list\" aria-label=\"Site and deploy grades\">");
        AppendGrade(sb, QuasaZoGradePresentation.SiteCaption, siteGrade);

        // With no diff, a placeholder item replaces a letter grade. If the result is not a first
        // baseline and carries no grade, the deploy slot is left out entirely.
        if (deployGrade.IsFirstBaseline)
        {
            AppendFirstBaseline(sb);
        }
        else if (deployGrade.Grade is { } g)
        {
            AppendGrade(sb, QuasaZoGradePresentation.DeployCaption, g);
        }

        sb.Append("</div>");
    }

    /// <summary>
    /// The crawl is reported as complete with every page processed, so pagesProcessed and
    /// totalPages both come from summary.TotalPages, and no ignore rules are applied.
    /// </summary>
    internal static QuasaZoGrade ComputeSiteGrade(CrawlSummary summary, IReadOnlyList<PageResult> results)
    {
        var dto = MapPages(results);
        var metrics = QuasaZoGradeMetricsBuilder.BuildSiteMetrics(
            status:        CrawlJobStatus.Complete,
            pagesProcessed: summary.TotalPages,
            totalPages:    summary.TotalPages,
            errorCount:    summary.ErrorCount,
            warningCount:  summary.WarningCount,
            pages:         dto,
            ignoreRules:   null);
        return QuasaZoGradeRules.ComputeSiteGrade(metrics).Grade;
    }

    internal static DeployGradeResult ComputeDeployGrade(SnapshotDiff? snapshotDiff, int totalPages)
    {
        // A null diff means there is no earlier snapshot to compare against, so the first-baseline
        // result is returned in place of a computed grade.
        if (snapshotDiff is null)
            return DeployGradeResult.FirstBaseline();

        return QuasaZoGradeRules.ComputeDeployGrade(BuildDeployMetrics(snapshotDiff, totalPages));
    }

    /// <summary>
    /// Only Error and Warning severities are tallied, matched without regard to case. Any other
    /// severity counts only toward diff.NewFindings.Count.
    /// </summary>
    private static DeployGradeMetrics BuildDeployMetrics(SnapshotDiff diff, int totalPages)
    {
        var newErrorCount   = 0;
        var newWarningCount = 0;
        var newErrorUrls    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in diff.NewFindings)
        {
            if (IsSeverity(f.Severity, "Error"))
            {
                newErrorCount++;
                newErrorUrls.Add(f.Url.TrimEnd('/'));
            }
            else if (IsSeverity(f.Severity, "Warning"))
            {
                newWarningCount++;
            }
        }

        // The page count is floored at 1, so a crawl with 0 pages passes 1 to the grade rules.
        return new DeployGradeMetrics(
            true,
            diff.NewFindings.Count,
            diff.ResolvedFindings.Count,
            newErrorCount,
            newWarningCount,
            newErrorUrls.Count,
            Math.Max(1, totalPages));
    }

    /// <summary>
    /// Each page result is copied into the DTO shape the metrics builder takes. The URL becomes its
    /// absolute string, and findings are copied field by field. The list is presized to
    /// results.Count.
    /// </summary>
    private static List<CrawlPageResultDto> MapPages(IReadOnlyList<PageResult> results)
    {
        var list = new List<CrawlPageResultDto>(results.Count);
        foreach (var r in results)
        {
            list.Add(new CrawlPageResultDto
            {
                Url     = r.Url.AbsoluteUri,
                StatusCode = r.StatusCode,
                Title   = r.Title,
                Description = r.Description,
                HighestFindingSeverity = r.HighestFindingSeverity,
                Findings = r.Findings.Select(f => new CrawlFindingDto
                {
                    Severity  = f.Severity,
                    CheckName = f.CheckName,
                    Message   = f.Message,
                    Detail    = f.Detail
                }).ToList()
            });
        }
        return list;
    }

    private static void AppendGrade(System.Text.StringBuilder sb, string caption, QuasaZoGrade grade)
    {
        var toneClass = ToneClass(grade.Tone);
        // Caption and display text are joined and encoded as one string because the label sits
        // inside a double-quoted attribute. The letter span is hidden from screen readers since
        // this label already carries the grade.
        var aria      = System.Net.WebUtility.HtmlEncode($"{caption}: {grade.DisplayText}");
        sb.Append($"<div class=\"grade {toneClass}\" role=\"listitem\" aria-label=\"{aria}\">");
        sb.Append($"<span class=\"grade-letter\" aria-hidden=\"true\">{grade.Letter}</span>");
        sb.Append("<span class=\"grade-meta\">");
        sb.Append($"<span class=\"grade-caption\">{System.Net.WebUtility.HtmlEncode(caption)}</span>");
        sb.Append($"<span class=\"grade-label\">{System.Net.WebUtility.HtmlEncode(grade.Label)}</span>");
        sb.Append("</span></div>");
    }

    /// <summary>
    /// Uses the same markup as AppendGrade, but with the placeholder class and the presentation
    /// constants for letter and label, because there is no computed grade to draw from.
    /// </summary>
    private static void AppendFirstBaseline(System.Text.StringBuilder sb)
    {
        var caption = QuasaZoGradePresentation.DeployCaption;
        var label   = QuasaZoGradePresentation.FirstBaselineDeployLabel;
        var aria    = System.Net.WebUtility.HtmlEncode($"{caption}: {label}");
        sb.Append($"<div class=\"grade grade--placeholder\" role=\"listitem\" aria-label=\"{aria}\">");
        sb.Append($"<span class=\"grade-letter\" aria-hidden=\"true\">{QuasaZoGradePresentation.FirstBaselineLetter}</span>");
        sb.Append("<span class=\"grade-meta\">");
        sb.Append($"<span class=\"grade-caption\">{System.Net.WebUtility.HtmlEncode(caption)}</span>");
        sb.Append($"<span class=\"grade-label\">{System.Net.WebUtility.HtmlEncode(label)}</span>");
        sb.Append("</span></div>");
    }

    /// <summary>
    /// Any tone value not listed here falls back to the danger class.
    /// </summary>
    private static string ToneClass(QuasaZoGradeTone tone) => tone switch
    {
        QuasaZoGradeTone.Success => "grade--success",
        QuasaZoGradeTone.Good    => "grade--good",
        QuasaZoGradeTone.Caution => "grade--caution",
        QuasaZoGradeTone.Warning => "grade--warning",
        _                            => "grade--danger",
    };

    /// <summary>
    /// A null severity never matches, since string.Equals returns false when only one operand is
    /// null.
    /// </summary>
    private static bool IsSeverity(string? severity, string expected)
        => string.Equals(severity, expected, StringComparison.OrdinalIgnoreCase);
}
