/*
 * Holds one crawled page's URL, HTTP status, optional title and description, and findings, which
 * the diff metrics key and compare between runs.
 */
namespace QuasaZo.Shared;

public sealed class CrawlPageResultDto
{
    public string Url { get; set; } = string.Empty;

    public int StatusCode { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    public FindingSeverity? HighestFindingSeverity { get; set; }

    public List<CrawlFindingDto> Findings { get; set; } = new();
}
