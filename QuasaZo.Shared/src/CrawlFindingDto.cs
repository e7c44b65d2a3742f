namespace QuasaZo.Shared;

/// <summary>
/// Ordered most severe first, so <c>OrderBy(f => f.Severity)</c> lists errors before warnings.
/// </summary>
public enum FindingSeverity
{
    Error,
    Warning,
    Info
}

/// <summary>One check finding on a stored page; the API shape of the core's Finding.</summary>
public sealed class CrawlFindingDto
{
    public FindingSeverity Severity { get; set; }

    public string CheckName { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? Detail { get; set; }
}

/// <summary>One finding of a run, flattened with its page URL for paged finding lists.</summary>
public sealed class AgentFindingItemDto
{
    public string Url { get; set; } = string.Empty;

    public FindingSeverity Severity { get; set; }

    public string CheckName { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? Detail { get; set; }
}
