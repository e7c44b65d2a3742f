/*
 * Data shapes for comparing a baseline crawl run with a current one: a run-level summary, a
 * per-path page difference, and a single finding shape used at both levels. The summary holds path
 * counts, deltas, one example page, and new or resolved findings.
 */
namespace QuasaZo.Shared;

/// <summary>
/// Every list starts as an empty list, and Headline and ImpactSummary start as empty strings, so
/// none of them is null on a new instance. The nullable Baseline* counts and Example* values can be
/// absent, which is distinct from zero.
/// </summary>
public sealed class CrawlRunDiffDto
{
    public CrawlCompareMode Mode { get; set; }
    public string? BaselineSiteKey { get; set; }
    public string? CurrentSiteKey { get; set; }
    public int PathsOnlyInBaseline { get; set; }
    public int PathsOnlyInCurrent { get; set; }
    public int PathsMatched { get; set; }
    public string Headline { get; set; } = string.Empty;
    public string ImpactSummary { get; set; } = string.Empty;
    public string? BaselineJobId { get; set; }
    public DateTimeOffset? BaselineStartedAt { get; set; }
    public int? BaselineErrorCount { get; set; }
    public int? BaselineWarningCount { get; set; }
    public int? BaselineInfoCount { get; set; }
    public int? BaselineFindingCount { get; set; }
    public int DeltaTotalPages { get; set; }
    public int DeltaErrors { get; set; }
    public int DeltaWarnings { get; set; }
    public int DeltaInfo { get; set; }
    public int DeltaClean { get; set; }
    public int NewFindingCount { get; set; }
    public int ResolvedFindingCount { get; set; }
    public int DeltaUrlsChanged { get; set; }
    public QuasaZoGrade? DeployGrade { get; set; }
    public int ChangedPageCount { get; set; }
    public string? ExampleUrl { get; set; }
    /// <summary>
    /// ExampleKind is a non-nullable enum, so it holds the enum's zero value when never assigned.
    /// </summary>
    public CrawlRunDiffExampleKind ExampleKind { get; set; }
    public string? ExampleBeforeTitle { get; set; }
    public string? ExampleAfterTitle { get; set; }
    public string? ExampleBeforeDescription { get; set; }
    public string? ExampleAfterDescription { get; set; }
    public int? ExampleBeforeStatus { get; set; }
    public int? ExampleAfterStatus { get; set; }
    public int? ExampleBeforeVisibleWordCount { get; set; }
    public int? ExampleAfterVisibleWordCount { get; set; }
    public List<CrawlDiffFindingDto> NewFindings { get; set; } = new();
    public List<CrawlDiffFindingDto> ResolvedFindings { get; set; } = new();
    public List<CrawlRunPageDiffDto> ChangedPages { get; set; } = new();
}

public sealed class CrawlRunPageDiffDto
{
    public string Path { get; set; } = string.Empty;
    public CrawlRunPageDiffKind Kind { get; set; }
    public string? BaselineUrl { get; set; }
    public string? CurrentUrl { get; set; }
    public int? BaselineStatusCode { get; set; }
    public int? CurrentStatusCode { get; set; }
    public string? BaselineTitle { get; set; }
    public string? CurrentTitle { get; set; }
    public string? BaselineDescription { get; set; }
    public string? CurrentDescription { get; set; }
    /// <summary>
    /// These flags are set independently of the baseline and current values above. Nothing in this
    /// class derives or checks them, so code that fills the object must keep them in step.
    /// </summary>
    public bool StatusChanged { get; set; }
    public bool TitleChanged { get; set; }
    public bool DescriptionChanged { get; set; }
    public List<CrawlDiffFindingDto> NewFindings { get; set; } = new();
    public List<CrawlDiffFindingDto> ResolvedFindings { get; set; } = new();
}

public sealed class CrawlDiffFindingDto
{
    /// <summary>
    /// Only Detail may be null; the other strings default to empty.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string CheckName { get; set; } = string.Empty;
    public FindingSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Detail { get; set; }
}
