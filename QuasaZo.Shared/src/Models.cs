namespace QuasaZo.Shared;

/// <summary>
/// Result of backfilling missing crawl-run identities.
/// Reports how many rows were scanned, how many needed an UPDATE, and per-field fill counts.
/// </summary>
public sealed record CrawlRunBackfillResult(
    int Scanned,
    int Updated,
    int FilledSitemapUrl,
    int FilledSiteKey,
    int ReconstructedSitemapUrl,
    int Failed
);

/// <summary>
/// Aggregate counters used to grade a deploy.
/// </summary>
public readonly record struct DeployGradeMetrics(
    bool HasBaseline,
    int NewFindingCount,
    int ResolvedFindingCount,
    int NewErrorCount,
    int NewWarningCount,
    int NewErrorUrlCount,
    int ComparedPathCount
)
{
    /// <summary>
    /// Yields 0 when no paths were compared, avoiding division by zero; the double cast keeps the
    /// fraction, so 3 error URLs over 12 paths gives 0.25.
    /// </summary>
    public double NewErrorUrlRatio => ComparedPathCount <= 0 ? 0 : (double)NewErrorUrlCount / ComparedPathCount;
}
