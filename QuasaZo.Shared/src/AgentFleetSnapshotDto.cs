/*
 * Plain data types for a fleet status snapshot. A snapshot holds its settings, an aggregate
 * summary, one list item per agent (with an optional current job) and pending-job counts per pool.
 * None of these types has logic. The reference-typed collections and the summary start non-null,
 * so a freshly created snapshot serializes as empty lists and zero counts rather than nulls.
 */
namespace QuasaZo.Shared;

public sealed class AgentFleetSnapshotDto
{
    public DateTimeOffset GeneratedAtUtc { get; set; }

    public int OnlineThresholdMinutes { get; set; }

    public int CredentialTtlHours { get; set; }

    public string? LatestAgentVersion { get; set; }

    public AgentFleetSummaryDto Summary { get; set; } = new();

    /// <summary>
    /// Starts as an empty array, so callers can enumerate it without a null check even when no
    /// agents were assigned.
    /// </summary>
    public IReadOnlyList<AgentListItemDto> Agents { get; set; } = Array.Empty<AgentListItemDto>();

    public IReadOnlyList<AgentPoolBacklogDto> BacklogByPool { get; set; } = Array.Empty<AgentPoolBacklogDto>();
}

public sealed class AgentFleetSummaryDto
{
    public int Registered { get; set; }

    public int Online { get; set; }

    public int Working { get; set; }

    public int Idle { get; set; }

    public int Offline { get; set; }

    public int PendingAgentJobs { get; set; }

    public int AgentsNeedingUpdate { get; set; }
}

public sealed class AgentListItemDto
{
    public string AgentId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string? AgentName { get; set; }

    public string? AgentPoolId { get; set; }

    public DateTimeOffset? LastHeartbeatAtUtc { get; set; }

    public string? LastHeartbeatStatus { get; set; }

    public DateTimeOffset EnrolledAtUtc { get; set; }

    public DateTimeOffset CredentialIssuedAtUtc { get; set; }

    public DateTimeOffset CredentialExpiresAtUtc { get; set; }

    public AgentCurrentJobDto? CurrentJob { get; set; }

    public string? ReportedVersion { get; set; }

    public DateTimeOffset? ReportedVersionAtUtc { get; set; }

    /// <summary>
    /// Starts as AgentSemver.UpdateStatusUnknown ("unknown"), the value ResolveUpdateStatus returns
    /// when either version is missing or invalid. Its other results are "current" and
    /// "updateAvailable".
    /// </summary>
    public string UpdateStatus { get; set; } = AgentSemver.UpdateStatusUnknown;
}

public sealed class AgentCurrentJobDto
{
    public string JobId { get; set; } = string.Empty;

    public string? SiteKey { get; set; }

    public string? SitemapUrl { get; set; }

    public CrawlJobStatus Status { get; set; }

    public int PagesProcessed { get; set; }

    public int? TotalPages { get; set; }

    public DateTimeOffset? LastAgentReportAtUtc { get; set; }
}

public sealed class AgentPoolBacklogDto
{
    public string AgentPoolId { get; set; } = string.Empty;

    public int PendingJobs { get; set; }
}
