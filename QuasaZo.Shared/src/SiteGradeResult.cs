/*
 * Holds grade results for a site and a deploy, where a null deploy grade marks the first baseline,
 * plus page counts that yield error and warning ratios.
 */
namespace QuasaZo.Shared;

public sealed record SiteGradeResult(QuasaZoGrade Grade);

public sealed record DeployGradeResult(QuasaZoGrade? Grade)
{
    public static DeployGradeResult FirstBaseline() => new DeployGradeResult(Grade: null);
    public bool IsFirstBaseline => Grade is null;
}

public readonly record struct SiteGradeMetrics(
    int TotalPages,
    int PagesWithErrors,
    int PagesWithWarnings,
    bool CrawlFailed)
{
    /// <summary>
    /// Returns 0 when there are no pages rather than dividing by zero; for example, 3 error pages
    /// out of 12 gives 0.25.
    /// </summary>
    public double ErrorPageRatio => TotalPages > 0 ? (double)PagesWithErrors / TotalPages : 0;
    public double WarningPageRatio => TotalPages > 0 ? (double)PagesWithWarnings / TotalPages : 0;
}
