/*
 * Decides when a crawl is large enough for chunked upload, then shrinks page rows and batches them
 * for separate posts. CompactPages, and ForChunkUpload through it, keep each page but cut titles,
 * descriptions and finding text to fixed lengths and cap the findings per page.
 * ForChunkUploadMetadataOnly instead drops every finding and keeps only the page's worst severity.
 * SplitIntoChunks then cuts either list into batches of a fixed size.
 */
using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Compact page payloads for chunked report upload when the full crawl exceeds the finalize body limit.
/// </summary>
internal static class AgentChunkedReport
{
    public const int DefaultPagesPerChunk = 5;
    /// <summary>
    /// Compared with a strict greater-than and floored at 1, so with the default 21 pages switch to
    /// chunked upload and 20 do not, and a zero or negative threshold acts as 1.
    /// </summary>
    public const int DefaultChunkedReportAbovePageCount = 20;

    /// <summary>
    /// True when the full report envelope may exceed the finalize request body limit and should use chunked upload.
    /// </summary>
    public static bool ShouldUseChunkedUpload(int pageCount, int chunkedAbove)
        => pageCount > Math.Max(1, chunkedAbove);

    /// <summary>
    /// A null list gives an empty list, not null. Each page is rebuilt with the title cut to 200
    /// characters and the description to 300. Its findings are limited by LimitFindings before each
    /// one is compacted.
    /// </summary>
    public static List<CrawlPageResultDto> CompactPages(
        List<CrawlPageResultDto>? pages,
        int maxFindingsPerPage)
    {
        if (pages is null)
            return [];

        return pages.Select(p =>
        {
            var findings = CrawlReportPageSelection.LimitFindings(p.Findings, maxFindingsPerPage);
            return new CrawlPageResultDto
            {
                Url = p.Url,
                StatusCode = p.StatusCode,
                Title = Truncate(p.Title, 200),
                Description = Truncate(p.Description, 300),
                Findings = findings.Select(CompactFinding).ToList(),
            };
        }).ToList();
    }

    /// <summary>Compact pages suitable for a JSON chunk POST.</summary>
    public static List<CrawlPageResultDto> ForChunkUpload(
        IEnumerable<CrawlPageResultDto> pages,
        int maxFindingsPerPage)
        => CompactPages(pages.ToList(), maxFindingsPerPage);

    /// <summary>Metadata-only pages for persist-first stub reports (findings stored in chunk sidecars).</summary>
    public static List<CrawlPageResultDto> ForChunkUploadMetadataOnly(IEnumerable<CrawlPageResultDto> pages)
        => pages
            .Select(p => new CrawlPageResultDto
            {
                Url = p.Url,
                StatusCode = p.StatusCode,
                Title = Truncate(p.Title, 200),
                HighestFindingSeverity = HighestFindingSeverity(p),
                Findings = [],
            })
            .ToList();

    public static IEnumerable<List<CrawlPageResultDto>> SplitIntoChunks(
        IReadOnlyList<CrawlPageResultDto> pages,
        int pagesPerChunk)
    {
        // Flooring the size at 1 keeps a zero or negative argument from looping forever. For
        // example, 12 pages at 5 per chunk yield batches of 5, 5 and 2.
        var size = Math.Max(1, pagesPerChunk);
        for (var i = 0; i < pages.Count; i += size)
            yield return pages.Skip(i).Take(size).ToList();
    }

    /// <summary>
    /// Truncate returns null for a null message, so the coalesce turns that into an empty string,
    /// while Detail may stay null.
    /// </summary>
    private static CrawlFindingDto CompactFinding(CrawlFindingDto finding)
        => new()
        {
            Severity = finding.Severity,
            CheckName = finding.CheckName,
            Message = Truncate(finding.Message, 240) ?? string.Empty,
            Detail = Truncate(finding.Detail, 400),
        };

    private static string? Truncate(string? value, int maxChars)
    {
        // Null, empty or short enough values come back unchanged. Longer ones keep only their
        // first maxChars characters, so a 250-character message becomes 240.
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
            return value;

        return value[..maxChars];
    }

    private static FindingSeverity? HighestFindingSeverity(CrawlPageResultDto page)
    {
        // Starts from any severity the page already carries, so a value set earlier survives even
        // when the findings list is empty.
        var highest = page.HighestFindingSeverity;
        foreach (var finding in page.Findings)
        {
            if (highest is null || SeverityRank(finding.Severity) < SeverityRank(highest.Value))
                highest = finding.Severity;
        }

        return highest;
    }

    /// <summary>
    /// A lower rank means more severe: Error beats Warning, and every other value ties at the
    /// lowest rank.
    /// </summary>
    private static int SeverityRank(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Error => 0,
        FindingSeverity.Warning => 1,
        _ => 2,
    };
}
