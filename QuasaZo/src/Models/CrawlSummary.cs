namespace QuasaZo.Models;

/// <summary>
/// Totals of a finished crawl, counted after post-processing; the report header and the snapshot
/// read them.
/// </summary>
public sealed record CrawlSummary(
    int TotalPages,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    string SitemapUrl,
    DateTimeOffset CrawledAt);
