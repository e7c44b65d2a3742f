/*
 * Carries a crawl's outcome: a summary and page results when it succeeds, or only an error message
 * when it fails.
 */
using QuasaZo.Models;

namespace QuasaZo.Agent;

public sealed record CrawlExecutionResult(
    CrawlSummary? Summary,
    IReadOnlyList<PageResult>? Results,
    string? ErrorMessage)
{
    /// <summary>
    /// A whitespace-only error message still counts as success if a summary exists.
    /// </summary>
    public bool IsSuccess => Summary is not null && string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Leaves the summary null, so IsSuccess is false even for a blank message.
    /// </summary>
    public static CrawlExecutionResult Failed(string message)
        => new(null, null, message);
}
