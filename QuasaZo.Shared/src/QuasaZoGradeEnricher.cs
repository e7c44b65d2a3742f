/*
 * Computes a site or deploy grade through QuasaZoGradeCalculator and either returns it or writes
 * it onto a DTO. Nullable total pages become 0 before they reach the calculator's Input. The
 * deploy path passes 0 for the error and warning counts because the calculator's deploy metrics
 * never read them. The Apply methods always overwrite the target property, while EnsureDeployGrade
 * computes only when the diff has no grade yet.
 */
using System.Collections.Generic;

namespace QuasaZo.Shared;

/// <summary>
/// Optional DTO write-back for <see cref="QuasaZoGradeCalculator"/>.
/// Computes grades and fills them onto DTOs.
/// </summary>
public static class QuasaZoGradeEnricher
{
    /// <summary>Computes and returns the site grade without mutating a DTO.</summary>
    public static QuasaZoGrade ComputeSiteGrade(
        CrawlJobStatus status,
        int? totalPages,
        int pagesProcessed,
        int errorCount,
        int warningCount,
        IReadOnlyList<CrawlPageResultDto>? pages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        QuasaZoGradeCalculator.ComputeSiteGrade(new QuasaZoGradeCalculator.Input(
            status,
            totalPages ?? 0,
            pagesProcessed,
            errorCount,
            warningCount,
            pages,
            ignoreRules)).Grade;

    /// <summary>Computes and returns the deploy grade without mutating a DTO.</summary>
    public static QuasaZoGrade? ComputeDeployGrade(
        CrawlRunDiffDto? diff,
        CrawlJobStatus status,
        int? totalPages,
        int pagesProcessed,
        IReadOnlyList<CrawlPageResultDto>? currentPages = null,
        IReadOnlyList<CrawlPageResultDto>? baselinePages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        QuasaZoGradeCalculator.ComputeDeployGrade(new QuasaZoGradeCalculator.Input(
            status,
            totalPages ?? 0,
            pagesProcessed,
            0,
            0,
            currentPages,
            ignoreRules,
            diff,
            baselinePages)).Grade;

    /// <summary>
    /// The page list comes from the caller here; when it is null or empty, the site metrics are
    /// estimated from the DTO's summary error and warning counts instead.
    /// </summary>
    public static void ApplySiteGrade(
        CrawlJobSummaryDto dto,
        IReadOnlyList<CrawlPageResultDto>? pages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        dto.SiteGrade = ComputeSiteGrade(
            dto.Status, dto.TotalPages, dto.PagesProcessed, dto.ErrorCount, dto.WarningCount,
            pages, ignoreRules);

    /// <summary>
    /// Grades from the DTO's own Pages list, so the result reflects per-page findings whenever that
    /// list is non-empty.
    /// </summary>
    public static void ApplySiteGrade(
        CrawlJobDto dto,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        dto.SiteGrade = ComputeSiteGrade(
            dto.Status, dto.TotalPages, dto.PagesProcessed, dto.ErrorCount, dto.WarningCount,
            dto.Pages, ignoreRules);

    /// <summary>
    /// Replaces any DeployGrade already on the diff, including with null when the calculator
    /// returns no grade.
    /// </summary>
    public static void ApplyDeployGrade(
        CrawlRunDiffDto diff,
        CrawlJobStatus status,
        int? totalPages,
        int pagesProcessed,
        IReadOnlyList<CrawlPageResultDto>? currentPages = null,
        IReadOnlyList<CrawlPageResultDto>? baselinePages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null) =>
        diff.DeployGrade = ComputeDeployGrade(diff, status, totalPages, pagesProcessed, currentPages, baselinePages, ignoreRules);

    public static void EnsureDeployGrade(
        CrawlRunDiffDto diff,
        CrawlJobStatus status,
        int? totalPages,
        int pagesProcessed,
        IReadOnlyList<CrawlPageResultDto>? currentPages = null,
        IReadOnlyList<CrawlPageResultDto>? baselinePages = null,
        IReadOnlyList<IgnoreRule>? ignoreRules = null)
    {
        // An existing grade is kept as is, even if the inputs have changed since it was set; a
        // diff whose computed grade was null is recomputed on every call.
        if (diff.DeployGrade is not null)
            return;

        ApplyDeployGrade(diff, status, totalPages, pagesProcessed, currentPages, baselinePages, ignoreRules);
    }
}
