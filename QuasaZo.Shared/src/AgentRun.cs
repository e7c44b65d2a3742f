namespace QuasaZo.Shared;

/// <summary>Bounded run payload for the desktop agent (backlog + top findings, not full page graphs).</summary>
public sealed class AgentRunSummaryDto
{
    public string JobId { get; set; } = string.Empty;

    public string? SiteKey { get; set; }

    public CrawlJobStatus Status { get; set; }

    public CrawlTriggerKind TriggerKind { get; set; }

    public string? SitemapUrl { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public int ErrorCount { get; set; }

    public int WarningCount { get; set; }

    public int InfoCount { get; set; }

    public int TotalPages { get; set; }

    public QuasaZoGrade? SiteGrade { get; set; }

    /// <summary>
    /// Null when the source run has no diff; set only from CrawlJobSummaryDto.RunDiff.
    /// </summary>
    public AgentRunDiffSummaryDto? Diff { get; set; }
}

/// <summary>Highlights for status icons, toasts, and run detail — Deploy Grade lives in <see cref="DeployGrade"/>.</summary>
public sealed class AgentRunDiffSummaryDto
{
    public string Headline { get; set; } = string.Empty;

    public string? ImpactSummary { get; set; }

    public int NewFindingCount { get; set; }

    public int ResolvedFindingCount { get; set; }

    /// <summary>
    /// Signed deltas against the baseline run; positive means more findings of that severity than
    /// the baseline.
    /// </summary>
    public int DeltaErrors { get; set; }

    public int DeltaWarnings { get; set; }

    public int DeltaInfo { get; set; }

    public string? BaselineJobId { get; set; }

    public DateTimeOffset? BaselineStartedAt { get; set; }

    /// <summary>
    /// Null together with the other baseline fields when there is no baseline to compare against.
    /// </summary>
    public int? BaselineErrorCount { get; set; }

    public int? BaselineWarningCount { get; set; }

    /// <summary>Deploy Grade (GPA + letter) comparing this run to the chosen baseline.</summary>
    public QuasaZoGrade? DeployGrade { get; set; }

    /// <summary>
    /// Capped by AgentRunSummaryBuilder at its per-side limit, so these are not full finding lists.
    /// </summary>
    public List<AgentRunSummaryFindingDto> TopRegressions { get; set; } = new();

    public List<AgentRunSummaryFindingDto> TopImprovements { get; set; } = new();
}

public sealed class AgentRunSummaryFindingDto
{
    public string Url { get; set; } = string.Empty;

    public string Severity { get; set; } = string.Empty;

    public string CheckName { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? FixHint { get; set; }

    /// <summary>Marketing-site docs fragment including leading slash (e.g. /docs/checks#jsonldcount).</summary>
    public string? DocsCheckPath { get; set; }
}
