/*
 * Optional CI context for a finished crawl; every field is nullable.
 */
namespace QuasaZo.Shared;

public sealed record CrawlCompletedCiPayload(
    string? Repository,
    string? RefName,
    string? CommitSha,
    string? WorkflowRunUrl,
    int? PullRequestNumber,
    string? FailMode);
