/*
 * One crawled URL's outcome, keyed by the requested URL; findings are appended after construction
 * through the get-only list.
 */
namespace QuasaZo.Models;

public sealed class PageResult
{
    public required Uri Url { get; init; }
    public required int StatusCode { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
    public Severity? HighestFindingSeverity { get; init; }
    public int? VisibleWordCount { get; init; }
    public bool ListedInSitemap { get; init; }
    public List<Finding> Findings { get; } = new();
}
