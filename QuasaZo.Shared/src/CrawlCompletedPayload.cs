/*
 * Describes a completed crawl: status, counts, completion time, report link, plus optional extras.
 */
namespace QuasaZo.Shared;

/// <summary>
/// Trailing parameters default to null and may be omitted; ErrorMessage still must be passed.
/// </summary>
public sealed record CrawlCompletedPayload(
    string JobId,
    string SitemapUrl,
    string Status,
    int TotalPages,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    DateTimeOffset CompletedAt,
    string ReportUrl,
    string ErrorMessage,
    string? ScanUrl = null,
    string? TriggerKind = null,
    CrawlCompletedCiPayload? Ci = null,
    CrawlCompletedRunDiffPayload? RunDiff = null,
    CrawlCompletedCodeChangePayload? CodeChangeSummary = null,
    QuasaZoGrade? SiteGrade = null);
