/*
 * Running page and finding totals reported after each page result.
 */
namespace QuasaZo.Crawling;

public sealed record CrawlProgressUpdate(
    int PagesProcessed,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    Uri LastUrl);
