using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Selects and compacts page rows for consumer finalize envelopes so large crawls stay within API limits.
/// </summary>
internal static class AgentReportPages
{
    public const int DefaultMaxReportPages = 25;
    public const int DefaultMaxFindingsPerPage = 8;
    /// <summary>
    /// Omit the full page list only when the crawl is very large; otherwise up to
    /// <see cref="DefaultMaxReportPages"/> selected pages are kept.
    /// </summary>
    public const int SummaryOnlyWhenPagesProcessedAbove = 50;

    /// <summary>
    /// With more than 50 pages processed, no page list is sent and summaryOnly is set. truncated is
    /// true only when SelectPages dropped pages. Returns null for null or empty input.
    /// </summary>
    public static List<CrawlPageResultDto>? BuildForReport(
        List<CrawlPageResultDto>? pages,
        int pagesProcessed,
        int maxPages,
        int maxFindingsPerPage,
        out bool truncated,
        out bool summaryOnly)
    {
        truncated = false;
        // This uses the crawl's processed count, not pages.Count, so a short list from a large
        // crawl is still omitted.
        summaryOnly = pagesProcessed > SummaryOnlyWhenPagesProcessedAbove;
        if (summaryOnly || pages is null || pages.Count == 0)
            return null;

        var selected = CrawlReportPageSelection.SelectPages(pages, maxPages, out truncated);
        return selected.Select(p => new CrawlPageResultDto
        {
            Url = p.Url,
            StatusCode = p.StatusCode,
            Title = TruncateField(p.Title, 200),
            Description = TruncateField(p.Description, 300),
            Findings = CrawlReportPageSelection.LimitFindings(p.Findings, maxFindingsPerPage),
        }).ToList();
    }

    /// <summary>
    /// Same rule as the chunked report: values are cut by UTF-16 code units, and null or empty
    /// values are kept.
    /// </summary>
    private static string? TruncateField(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
            return value;

        return value[..maxChars];
    }
}
