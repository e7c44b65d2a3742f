namespace QuasaZo.Shared;

public enum CrawlJobStatus
{
    Queued,
    Running,
    Complete,
    Failed,
    Cancelled
}

public enum CrawlTriggerKind
{
    Manual,
    Scheduled,
    Ci,
    Api
}

/// <summary>What to crawl; stored on a job and handed to the agent that claims it.</summary>
public sealed class CrawlOptions
{
    public string? SitemapUrl { get; set; }

    /// <summary>Null or 0 crawls every page of the sitemap.</summary>
    public int? MaxPages { get; set; }

    public CrawlExecutionMode ExecutionMode { get; set; }

    public string? AgentPoolId { get; set; }
}

/// <summary>A crawl job without its pages, as list and status GETs return it.</summary>
public class CrawlJobSummaryDto
{
    public string JobId { get; set; } = string.Empty;

    public string? SiteKey { get; set; }

    public CrawlJobStatus Status { get; set; }

    public CrawlTriggerKind TriggerKind { get; set; }

    public CrawlOptions Options { get; set; } = new();

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public int ErrorCount { get; set; }

    public int WarningCount { get; set; }

    public int InfoCount { get; set; }

    /// <summary>Null until the sitemap has been read.</summary>
    public int? TotalPages { get; set; }

    public int PagesProcessed { get; set; }

    public string? ErrorMessage { get; set; }

    public QuasaZoGrade? SiteGrade { get; set; }

    public CrawlRunDiffDto? RunDiff { get; set; }
}

/// <summary>The full job: the summary plus its stored pages when they were asked for.</summary>
public sealed class CrawlJobDto : CrawlJobSummaryDto
{
    public List<CrawlPageResultDto>? Pages { get; set; }
}

public sealed class JobSiteDirectoryItemDto
{
    public string SiteKey { get; set; } = string.Empty;

    public int JobCount { get; set; }
}

/// <summary>Body of <c>POST ci/v1/scans</c>.</summary>
public sealed class AgentScanStartRequestDto
{
    public string SitemapUrl { get; set; } = string.Empty;

    public int? MaxPages { get; set; }

    public CrawlExecutionMode ExecutionMode { get; set; }

    /// <summary>Required in Agent mode: only agents of this pool claim the scan.</summary>
    public string? AgentPoolId { get; set; }
}

/// <summary>One page of <c>GET ci/v1/runs</c>; a null cursor means the last page.</summary>
public sealed class AgentRunsPageDto
{
    public string? NextCursor { get; set; }

    public List<AgentRunSummaryDto> Items { get; set; } = new();
}

/// <summary>Hides a check's findings from grades, on every URL or below a URL prefix.</summary>
public sealed class IgnoreRule
{
    public string Id { get; set; } = string.Empty;

    public string CheckName { get; set; } = string.Empty;

    public string? UrlPrefix { get; set; }

    public string? SiteKey { get; set; }
}

public sealed class CrawlDashboardTrendDto
{
    public bool HasComparison { get; set; }

    public int ErrorDelta { get; set; }

    public int WarningDelta { get; set; }

    public int InfoDelta { get; set; }

    /// <summary>"better", "worse" or "unchanged".</summary>
    public string Direction { get; set; } = "unchanged";

    public List<CrawlTrendPointDto> History { get; set; } = new();
}

public sealed class CrawlTrendPointDto
{
    public DateTimeOffset? RunAt { get; set; }

    public int Errors { get; set; }

    public int Warnings { get; set; }

    public int Info { get; set; }

    public int ErrorDelta { get; set; }

    public int WarningDelta { get; set; }

    public int InfoDelta { get; set; }
}
