namespace QuasaZo.Shared;

/// <summary>
/// Serialized under <c>crawlCompletedCodeChange</c> when <see cref="QuasaZo.Shared.Domain.Signaling.QuasaZoCodeChangeContext"/>
/// is configured (e.g. Azure DevOps iteration git commits from the QuasaZo streaming extension).
/// </summary>
public sealed record CrawlCompletedCodeChangePayload(
    string? CompareUrl,
    int? ChangedFileCount,
    string? BaselineCommitSha,
    string? HeadCommitSha);
