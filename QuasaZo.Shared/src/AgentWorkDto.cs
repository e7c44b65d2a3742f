/*
 * Wire shapes for the agent work cycle: claiming a job for a pool, then reporting on it through
 * progress updates, page chunks or a final report. Each report request carries a JobId and an
 * AssignmentToken, the two identifying fields the claim response returns. None of these types
 * checks its values.
 */
namespace QuasaZo.Shared;

public sealed class AgentClaimRequestDto
{
    public string? AgentPoolId { get; set; }
}

public sealed class AgentClaimResponseDto
{
    public bool Claimed { get; set; }

    public string? JobId { get; set; }

    public CrawlOptions? Options { get; set; }

    public string? AssignmentToken { get; set; }

    public DateTimeOffset? AssignmentExpiresAtUtc { get; set; }
}

public sealed class AgentReportRequestDto
{
    public string JobId { get; set; } = string.Empty;

    public string AssignmentToken { get; set; } = string.Empty;

    public int PagesProcessed { get; set; }

    public int ErrorCount { get; set; }

    public int WarningCount { get; set; }

    public int InfoCount { get; set; }

    public string? Status { get; set; }

    public string? ErrorMessage { get; set; }

    public List<CrawlPageResultDto>? Pages { get; set; }
}

public sealed class AgentReportPagesChunkRequestDto
{
    public string JobId { get; set; } = string.Empty;

    public string AssignmentToken { get; set; } = string.Empty;

    /// <summary>
    /// BatchIndex and TotalBatches place this chunk among the others. The response echoes the index
    /// and reports the total pages stored against a maximum.
    /// </summary>
    public int BatchIndex { get; set; }

    public int TotalBatches { get; set; }

    public List<CrawlPageResultDto> Pages { get; set; } = new();
}

public sealed class AgentReportPagesChunkResponseDto
{
    public int BatchIndex { get; set; }

    public int PagesStoredTotal { get; set; }

    public int PagesStoredMax { get; set; }
}

public sealed class AgentReportProgressRequestDto
{
    public string JobId { get; set; } = string.Empty;

    public string AssignmentToken { get; set; } = string.Empty;

    public int PagesProcessed { get; set; }

    public int ErrorCount { get; set; }

    public int WarningCount { get; set; }

    public int InfoCount { get; set; }
}
