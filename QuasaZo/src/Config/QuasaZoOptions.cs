/*
 * Mutable run settings with defaults: sitemap source, report path, page cap, separate concurrency
 * limits for crawling and link checks, timeout, retry count and execution mode.
 */
namespace QuasaZo.Config;

public sealed class QuasaZoOptions
{
    public string SitemapUrl { get; set; } = string.Empty;

    public string OutputPath { get; set; } = "seo-report.html";

    public int MaxPages { get; set; } = 0;

    public int MaxConcurrency { get; set; } = 4;

    public int LinkCheckMaxConcurrency { get; set; } = 8;

    public int TimeoutSeconds { get; set; } = 15;

    public int MaxFetchRetries { get; set; } = 2;

    public CrawlExecutionMode ExecutionMode { get; set; }

    public string? AgentPoolId { get; set; }
}
