namespace QuasaZo.Shared;

/// <summary>
/// Low is the first member and so the value 0: an insight whose Confidence is never set reports
/// Low.
/// </summary>
public enum GscInsightConfidence
{
    Low,
    Medium,
    High
}

/// <summary>One day of sitewide Search Console totals.</summary>
public sealed class GscDailySiteMetricsDto
{
    public DateOnly Date { get; set; }

    public double Clicks { get; set; }

    public double Impressions { get; set; }
}

public sealed class GscTrafficMoversResponseDto
{
    public DateTimeOffset GeneratedAt { get; set; }

    public int PeriodDays { get; set; }

    public DateOnly CurrentPeriodStart { get; set; }

    public DateOnly CurrentPeriodEnd { get; set; }

    public DateOnly PriorPeriodStart { get; set; }

    public DateOnly PriorPeriodEnd { get; set; }

    /// <summary>
    /// Starts empty rather than null, so a response with no movers still carries a list.
    /// </summary>
    public List<TrafficMoverInsightDto> Insights { get; set; } = new();
}

/// <summary>A page whose search traffic moved between periods, with the crawl changes that may explain it.</summary>
public sealed class TrafficMoverInsightDto
{
    public string PageUrl { get; set; } = string.Empty;

    public double DeltaClicks { get; set; }

    public double DeltaImpressions { get; set; }

    public double DeltaCtr { get; set; }

    public double DeltaPosition { get; set; }

    public List<MatchedCrawlChangeDto> MatchedCrawlChanges { get; set; } = new();

    public string? BaselineJobId { get; set; }

    public string? CurrentJobId { get; set; }

    /// <summary>
    /// Defaults to Low, the enum's zero value, until something sets it.
    /// </summary>
    public GscInsightConfidence Confidence { get; set; }

    public string Narrative { get; set; } = string.Empty;
}

public sealed class MatchedCrawlChangeDto
{
    public string CheckName { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public string? BeforeSnippet { get; set; }

    public string? AfterSnippet { get; set; }
}

public sealed class GscTrafficInsightQuestionDto
{
    public string Id { get; set; } = string.Empty;

    public string Prompt { get; set; } = string.Empty;
}

public sealed class GscTrafficInsightsSummaryResponseDto
{
    public DateTimeOffset GeneratedAt { get; set; }

    public int PeriodDays { get; set; }

    public DateOnly CurrentPeriodStart { get; set; }

    public DateOnly CurrentPeriodEnd { get; set; }

    public DateOnly PriorPeriodStart { get; set; }

    public DateOnly PriorPeriodEnd { get; set; }

    public double SiteDeltaClicks { get; set; }

    public double SiteDeltaImpressions { get; set; }

    /// <summary>
    /// Starts empty, so an answer-less summary still lists its questions as an empty list at worst.
    /// </summary>
    public List<GscTrafficInsightQuestionDto> SuggestedQuestions { get; set; } = new();

    /// <summary>Null when no question was asked.</summary>
    public GscTrafficInsightAnswerDto? Answer { get; set; }
}

public sealed class GscTrafficInsightAnswerDto
{
    public string QuestionId { get; set; } = string.Empty;

    public string Question { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Each claim names evidence by key, so those keys are meant to be found among this answer's
    /// Evidence.
    /// </summary>
    public List<GscTrafficInsightClaimDto> Claims { get; set; } = new();

    public List<GscTrafficInsightEvidenceDto> Evidence { get; set; } = new();
}

/// <summary>One sentence of an answer and the keys of the evidence that backs it.</summary>
public sealed class GscTrafficInsightClaimDto
{
    public string Text { get; set; } = string.Empty;

    public List<string> EvidenceKeys { get; set; } = new();
}

public sealed class GscTrafficInsightEvidenceDto
{
    /// <summary>
    /// The value that GscTrafficInsightClaimDto.EvidenceKeys refers to.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    /// <summary>"metrics-period", "traffic-mover" or "crawl-diff".</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so evidence with no period leaves both ends null.
    /// </summary>
    public DateOnly? PeriodStart { get; set; }

    public DateOnly? PeriodEnd { get; set; }

    /// <summary>
    /// Nullable, so evidence that is not about one page or one run leaves these null.
    /// </summary>
    public string? PageUrl { get; set; }

    public string? JobId { get; set; }
}

/// <summary>The pre- and post-deploy comparison windows, shifted by the Search Console data lag.</summary>
public sealed class GscDeployWindowDto
{
    public DateTimeOffset DeployAtUtc { get; set; }

    public DateOnly PreStart { get; set; }

    public DateOnly PreEnd { get; set; }

    public DateOnly PostStart { get; set; }

    public DateOnly PostEnd { get; set; }

    public int GscLagDays { get; set; }
}

public sealed class GscQueryHighlightDto
{
    public string Query { get; set; } = string.Empty;

    /// <summary>Brand or non-brand, from GscQueryClusterHelper.</summary>
    public string Cluster { get; set; } = string.Empty;

    public double PreClicks { get; set; }

    public double PostClicks { get; set; }

    public double DeltaClicks { get; set; }

    public double DeltaImpressions { get; set; }

    public double DeltaCtr { get; set; }

    public double DeltaPosition { get; set; }
}

/// <summary>Clicks that moved from an old URL to its new canonical or redirect target.</summary>
public sealed class GscTrafficTransferDto
{
    public string FromPageUrl { get; set; } = string.Empty;

    public string ToPageUrl { get; set; } = string.Empty;

    public double FromDeltaClicks { get; set; }

    public double ToDeltaClicks { get; set; }

    public string Narrative { get; set; } = string.Empty;
}
