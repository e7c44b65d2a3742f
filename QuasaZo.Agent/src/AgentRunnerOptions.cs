using System.ComponentModel.DataAnnotations;

namespace QuasaZo.Agent;

/// <summary>Options for the outbound QuasaZo runner.</summary>
public sealed class AgentRunnerOptions
{
    /// <summary>
    /// Configuration key these options bind from; renaming it orphans existing settings.
    /// </summary>
    public const string SectionName = "QuasaZoAgent";

    /// <summary>One-time enrollment token from the hosted dashboard. Leave empty when CredentialToken is set.</summary>
    public string? EnrollmentToken { get; set; }

    /// <summary>Pre-issued credential JWT (dashboard-provisioned installers). When set, enrollment is skipped and refresh uses RefreshSecret.</summary>
    public string? CredentialToken { get; set; }

    /// <summary>Secret returned with provisioned credentials; required to refresh CredentialToken.</summary>
    public string? RefreshSecret { get; set; }

    /// <summary>Optional path for pre-provisioned credentials JSON.</summary>
    public string? CredentialTokenFile { get; set; }

    /// <summary>
    /// Only presence is enforced; the value is not checked as an absolute URI here, so a malformed
    /// address fails at the first request.
    /// </summary>
    [Required]
    public string ApiBaseUrl { get; set; } = "https://quasazo.dev";

    /// <summary>
    /// Seconds between job polls; not range-checked.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 10;

    public int HeartbeatIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Nothing here rejects zero or negative values; callers must clamp these before use.
    /// </summary>
    public int MaxConcurrency { get; set; } = 1;

    public int EnrollmentRetryBaseDelaySeconds { get; set; } = 2;

    public int MaxHttpRetries { get; set; } = 3;

    /// <summary>
    /// Default 20 falls below MaxReportPages of 25, so crawls of 20 to 25 pages still go out in
    /// chunks of 5.
    /// </summary>
    public int MaxReportPages { get; set; } = AgentReportPages.DefaultMaxReportPages;

    /// <summary>
    /// With the default 25 pages this caps one report at 25 × 8 = 200 findings.
    /// </summary>
    public int MaxFindingsPerReportPage { get; set; } = AgentReportPages.DefaultMaxFindingsPerPage;

    /// <summary>Maximum audited pages included in one findings-only progress chunk before sending the chunk report.</summary>
    public int PagesPerReportChunk { get; set; } = AgentChunkedReport.DefaultPagesPerChunk;

    /// <summary>Crawl size at or above which reports are sent as findings-only progress chunks instead of one final report.</summary>
    public int ChunkedReportAbovePageCount { get; set; } = AgentChunkedReport.DefaultChunkedReportAbovePageCount;

    /// <summary>Soft cadence for progress reports during long-running jobs.</summary>
    public int ProgressReportIntervalSeconds { get; set; } = 5;

    /// <summary>Minimum delay before another credential recovery attempt after a failed recovery cycle.</summary>
    public int CredentialRecoveryBackoffSeconds { get; set; } = 900;

    /// <summary>Optional stable agent identifier.</summary>
    public string? AgentId { get; set; }

    /// <summary>Optional display name/version label.</summary>
    public string? AgentName { get; set; }

    /// <summary>Optional runner pool identifier.</summary>
    public string? AgentPoolId { get; set; }
}
