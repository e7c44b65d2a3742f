/*
 * Holds a crawl's per-severity totals together with its findings in flat form.
 */
namespace QuasaZo.Reporting;

public sealed record SeoReportSnapshot(
    int FormatVersion,
    DateTimeOffset CrawledAt,
    string? SitemapUrl,
    int TotalPages,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    int CleanCount,
    IReadOnlyList<SerializedFinding> Findings);
