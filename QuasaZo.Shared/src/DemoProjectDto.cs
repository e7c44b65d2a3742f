/*
 * Data shapes for a demo project listing and for one entry in a project's job history.
 */
namespace QuasaZo.Shared;

public sealed class DemoProjectListItemDto
{
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TargetSiteUrl { get; set; } = string.Empty;
    public DateTimeOffset? LastCheckedAt { get; set; }
    public int RecentFindingCount { get; set; }
    public string? LatestJobId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;
    /// <summary>
    /// Availability is free text that starts as "unknown", and the other list-item strings start
    /// empty. LastCheckedAt, LatestJobId and UnavailableReason may be null.
    /// </summary>
    public string Availability { get; set; } = "unknown";
    public string? UnavailableReason { get; set; }
}

public sealed class DemoHistoryItemDto
{
    public string JobId { get; set; } = string.Empty;
    public DateTimeOffset CompletedAt { get; set; }
    public CrawlJobStatus Status { get; set; }
    public int FindingCount { get; set; }
}
