namespace QuasaZo.Crawling;

/// <summary>
/// A batch of page results emitted by the crawler for streaming delivery.
/// </summary>
public sealed record CrawlResultBatch(
    IReadOnlyList<QuasaZo.Models.PageResult> Pages,
    int BatchIndex,
    bool IsFinal);
