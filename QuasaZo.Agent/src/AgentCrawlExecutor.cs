using Microsoft.Extensions.Options;
using QuasaZo.Checking;
using QuasaZo.Config;
using QuasaZo.Crawling;
using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// Runs one claimed crawl built exactly as the CLI's local crawl builds it, so an agent run and a
/// local run of the same sitemap find the same things. Settings the claim does not carry keep the
/// <see cref="QuasaZoOptions"/> defaults.
/// </summary>
internal sealed class AgentCrawlExecutor
{
    private readonly AgentRunnerOptions _options;
    private readonly ILoggerFactory _loggerFactory;

    public AgentCrawlExecutor(IOptions<AgentRunnerOptions> options, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Value;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Any failure of the crawl becomes <see cref="CrawlExecutionResult.Failed"/> so the runner can
    /// report it; only cancellation of the host is thrown.
    /// </summary>
    public async Task<CrawlExecutionResult> ExecuteAsync(
        CrawlOptions? crawlOptions,
        IProgress<CrawlProgressUpdate>? progress,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(crawlOptions?.SitemapUrl, UriKind.Absolute, out var sitemapUri))
            return CrawlExecutionResult.Failed($"'{crawlOptions?.SitemapUrl}' is not a valid absolute URL.");

        var defaults = new QuasaZoOptions();
        try
        {
            // Redirects are turned off on the inner handler, so automatic redirects never skip the
            // SsrfBlockingHandler check on each target address.
            var handler = new SsrfBlockingHandler(UrlGuardMode.BlockPrivate)
            {
                InnerHandler = new HttpClientHandler { AllowAutoRedirect = false }
            };
            using var httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("QuasaZo/1.0");

            var pageFetcher = new PageFetcher(httpClient, defaults.MaxFetchRetries, defaults.TimeoutSeconds);
            var checks = CrawlCheckSet.CreateDefault(pageFetcher, defaults.LinkCheckMaxConcurrency);
            var crawler = new Crawler(
                new SitemapParser(httpClient, defaults.MaxFetchRetries, defaults.TimeoutSeconds),
                pageFetcher,
                checks,
                _loggerFactory.CreateLogger<Crawler>(),
                Math.Max(1, _options.MaxConcurrency),
                crawlOptions!.MaxPages ?? defaults.MaxPages);

            var (results, summary) = await crawler.CrawlAsync(sitemapUri, progress, cancellationToken).ConfigureAwait(false);
            return new CrawlExecutionResult(summary, results, null);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return CrawlExecutionResult.Failed(ex.Message);
        }
    }
}
