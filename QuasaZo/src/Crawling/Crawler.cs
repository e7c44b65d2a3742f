/*
 * Crawls a site from the URLs in its sitemap, breadth-first, in waves of at most the configured
 * concurrency, and follows only links on the same site as a sitemap seed. CrawlAsync owns the
 * queue, the visited set and the result list. ProcessPageAsync runs concurrently for each URL in a
 * wave and shares only two concurrent dictionaries: final URLs already audited and incoming-link
 * statistics. Each page returns a result and its internal links, and each result drives logging,
 * progress reports and provisional result batches as it arrives. Once the queue drains, results
 * are post-processed with the link statistics, sent again as final batches and summarised.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using QuasaZo.Checking;
using QuasaZo.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace QuasaZo.Crawling;

public sealed class Crawler
{
    /// <summary>
    /// Page results emitted per provisional batch.
    /// </summary>
    public const int ResultBatchSize = 500;

    private readonly SitemapParser _sitemapParser;
    private readonly PageFetcher _pageFetcher;
    private readonly HtmlParser _htmlParser = new();
    /// <summary>
    /// Run in list order against every fully audited page, and their findings are appended in that
    /// order.
    /// </summary>
    private readonly IReadOnlyList<ICheck> _checks;
    private readonly ILogger<Crawler> _logger;
    /// <summary>
    /// Upper bound on URLs fetched together in one wave; each wave takes up to this many URLs from
    /// the front of the queue.
    /// </summary>
    private readonly int _maxConcurrency;
    /// <summary>
    /// Zero or less means no cap. The cap is compared with the visited set, which also holds the
    /// sitemap seeds and URLs queued but not yet fetched, so it limits URLs discovered; sitemap
    /// URLs alone can exceed it and are not trimmed.
    /// </summary>
    private readonly int _maxPages;

    public Crawler(SitemapParser sitemapParser, PageFetcher pageFetcher, IReadOnlyList<ICheck> checks, ILogger<Crawler> logger, int maxConcurrency, int maxPages = 0)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _sitemapParser = sitemapParser;
        _pageFetcher = pageFetcher;
        _checks = checks;
        _logger = logger;
        _maxConcurrency = maxConcurrency;
        _maxPages = maxPages;
    }

    public async Task<(IReadOnlyList<PageResult> Results, CrawlSummary Summary)> CrawlAsync(
        Uri sitemapUri,
        IProgress<CrawlProgressUpdate>? progress = null,
        CancellationToken ct = default,
        IProgress<CrawlResultBatch>? resultBatches = null)
    {
        var sitemapUrls = await _sitemapParser.ParseAsync(sitemapUri, ct);

        // fromSitemap feeds the sitemap flag and the same-site test, visited holds every URL ever
        // queued so none is fetched twice, and queue gives breadth-first order.
        var fromSitemap = new HashSet<Uri>();
        var visited = new HashSet<Uri>();
        var queue = new Queue<Uri>();

        foreach (var sm in sitemapUrls)
        {
            // Seeds are normalized the same way as discovered links so variants of one URL meet in
            // visited, and URLs that fail to normalize are dropped.
            var norm = UrlNormalizer.Normalize(sm);
            if (norm is null)
                continue;
            fromSitemap.Add(norm);
            if (visited.Add(norm))
                queue.Enqueue(norm);
        }

        var results = new List<PageResult>();
        // Both are written by concurrent page tasks; auditedFinalUrls is used as a set keyed by
        // final URL.
        var auditedFinalUrls = new ConcurrentDictionary<Uri, byte>();
        var incomingLinkStats = new ConcurrentDictionary<Uri, IncomingLinkStats>();
        int errorCount = 0, warningCount = 0, infoCount = 0;

        // Allocated only when a batch listener is given, so a non-null buffer means resultBatches
        // is non-null, which the null-forgiving uses below rely on.
        var provisionalBatchBuffer = resultBatches is null ? null : new List<PageResult>(ResultBatchSize);
        var nextProvisionalBatchIndex = 0;

        while (queue.Count > 0)
        {
            var batch = new List<Uri>();
            while (queue.Count > 0 && batch.Count < _maxConcurrency)
                batch.Add(queue.Dequeue());

            var tasks = batch.Select(url => ProcessPageAsync(url, fromSitemap, auditedFinalUrls, incomingLinkStats, ct));
            // Task.WhenAll returns results in batch order, so results, logging and link discovery
            // follow queue order even though fetches finish in any order.
            var processed = await Task.WhenAll(tasks);

            foreach (var (result, discoveredLinks) in processed)
            {
                // A null result means the page was skipped (non-HTML, or an error on a filtered
                // path); it is not counted or reported, and its link list is empty.
                if (result is not null)
                {
                    results.Add(result);
                    provisionalBatchBuffer?.Add(result);
                    errorCount += result.Findings.Count(f => f.Severity == Severity.Error);
                    warningCount += result.Findings.Count(f => f.Severity == Severity.Warning);
                    infoCount += result.Findings.Count(f => f.Severity == Severity.Info);

                    _logger.LogInformation("[{PageIndex,4}] {StatusCode} {Url}",
                        results.Count,
                        result.StatusCode,
                        result.Url);

                    progress?.Report(new CrawlProgressUpdate(results.Count, errorCount, warningCount, infoCount, result.Url));

                    // Example: the 500th result fills the buffer, a copy goes out as batch 0 and
                    // the buffer is cleared, so results 501 to 1000 form batch 1.
                    if (provisionalBatchBuffer is not null && provisionalBatchBuffer.Count >= ResultBatchSize)
                    {
                        // ToList copies the buffer because the buffer is cleared and reused right
                        // after this call.
                        resultBatches!.Report(new CrawlResultBatch(
                            provisionalBatchBuffer.ToList(),
                            nextProvisionalBatchIndex++,
                            IsFinal: false));
                        provisionalBatchBuffer.Clear();
                    }
                }

                foreach (var link in discoveredLinks)
                {
                    // Once visited reaches the cap, break ends this page's links, and every later
                    // page hits the same check at once, so nothing new is queued while URLs
                    // already queued are still fetched.
                    if (_maxPages > 0 && visited.Count >= _maxPages) break;

                    var linkNorm = UrlNormalizer.Normalize(link.Url);
                    if (linkNorm is null)
                        continue;
                    // Only links on the same site as one of the sitemap seeds are queued.
                    if (!InternalLinkDiscovery.SameSiteAsAnySeed(linkNorm, fromSitemap))
                        continue;
                    if (visited.Add(linkNorm))
                        queue.Enqueue(linkNorm);
                }
            }
        }

        // Flushes the partial last provisional batch under the next unused index; with 1,234
        // results, batches 0 and 1 went out in the loop and this is batch 2 with 234 results.
        if (provisionalBatchBuffer is { Count: > 0 })
        {
            resultBatches!.Report(new CrawlResultBatch(
                provisionalBatchBuffer.ToList(),
                nextProvisionalBatchIndex,
                IsFinal: false));
            provisionalBatchBuffer.Clear();
        }

        // Runs only after every page is in, since the incoming-link statistics are complete only
        // then.
        CrawlResultPostProcessor.Apply(results, incomingLinkStats);

        // Final batches cover the same results as the provisional ones but after post-processing,
        // numbered again from 0 and flagged IsFinal.
        if (resultBatches is not null && results.Count > 0)
            ReportFinalResultBatches(results, resultBatches);

        // Counts are recomputed from the post-processed findings, not taken from the running
        // counters.
        var summary = new CrawlSummary(
            results.Count,
            results.SelectMany(r => r.Findings).Count(f => f.Severity == Severity.Error),
            results.SelectMany(r => r.Findings).Count(f => f.Severity == Severity.Warning),
            results.SelectMany(r => r.Findings).Count(f => f.Severity == Severity.Info),
            SitemapUrl: sitemapUri.AbsoluteUri,
            CrawledAt: DateTimeOffset.UtcNow);

        return (results, summary);
    }

    private static void ReportFinalResultBatches(
        List<PageResult> results,
        IProgress<CrawlResultBatch> resultBatches)
    {
        // Example: 1,234 results give ranges 0–499, 500–999 and 1000–1233 with indices 0, 1 and 2;
        // Math.Min trims the last range to 234 items.
        for (var start = 0; start < results.Count; start += ResultBatchSize)
        {
            var length = Math.Min(ResultBatchSize, results.Count - start);
            var batch = results.GetRange(start, length);
            resultBatches.Report(new CrawlResultBatch(
                batch,
                start / ResultBatchSize,
                IsFinal: true));
        }
    }

    /// <summary>
    /// Processes a single URL: fetch, parse, check. Returns null result for non-HTML responses.
    /// </summary>
    private async Task<(PageResult? Result, IReadOnlyList<DiscoveredInternalLink> Links)> ProcessPageAsync(
        Uri requestedUrl,
        HashSet<Uri> fromSitemap,
        ConcurrentDictionary<Uri, byte> auditedFinalUrls,
        ConcurrentDictionary<Uri, IncomingLinkStats> incomingLinkStats,
        CancellationToken ct)
    {
        var fetch = await _pageFetcher.FetchAsync(requestedUrl, ct);
        // A status of 0 is treated as a failed fetch: one Error finding with the fetcher's message
        // or a default text, and no links.
        if (fetch.StatusCode == 0)
        {
            var fetchResult = new PageResult
            {
                Url = requestedUrl,
                StatusCode = 0
            };
            fetchResult.Findings.Add(new Finding(
                Severity.Error,
                "Fetch",
                fetch.ErrorMessage ?? "Failed to fetch page (network error, DNS failure, or timeout)"));
            return (fetchResult, []);
        }

        // Falls back to the raw final URL when normalization returns null.
        var finalUrl = UrlNormalizer.Normalize(fetch.FinalUrl) ?? fetch.FinalUrl;

        // Tested before any status check, so a response whose final URL is off-site gets only this
        // Info finding whatever its status, and its links are not followed.
        if (!RedirectFindings.IsOnSiteRedirect(requestedUrl, finalUrl))
        {
            var offDomainResult = new PageResult
            {
                Url = requestedUrl,
                StatusCode = fetch.StatusCode
            };
            offDomainResult.Findings.Add(new Finding(
                Severity.Info,
                "Off-Domain Redirect",
                $"Page redirects to a different domain: {finalUrl}"));
            return (offDomainResult, []);
        }

        // A 3xx response that stays on-site gets redirect findings only, with no parsing or
        // checks.
        if (fetch.StatusCode is >= 300 and < 400)
        {
            var redirectResult = new PageResult
            {
                Url = requestedUrl,
                StatusCode = fetch.StatusCode
            };
            RedirectFindings.Apply(redirectResult, requestedUrl, fetch);
            return (redirectResult, []);
        }

        if (fetch.StatusCode is < 200 or >= 300)
        {
            // Errors on a URL matching IsCloudflareEdgePath, by requested or final URL, produce no
            // result at all.
            if (CrawlUrlFilters.IsCloudflareEdgePath(requestedUrl) || CrawlUrlFilters.IsCloudflareEdgePath(finalUrl))
                return (null, []);

            var errResult = new PageResult
            {
                Url = requestedUrl,
                StatusCode = fetch.StatusCode
            };
            errResult.Findings.Add(new Finding(
                Severity.Error,
                "HTTP Status",
                $"Page returned HTTP {fetch.StatusCode}"));
            return (errResult, []);
        }

        // A successful response that is not HTML produces no result and no links.
        if (!fetch.IsHtml)
            return (null, []);

        // A page counts as listed if either the requested or the final URL was in the sitemap.
        var listedInSitemap = fromSitemap.Contains(requestedUrl) || fromSitemap.Contains(finalUrl);

        // TryAdd is atomic, so of the concurrent tasks reaching one final URL exactly one wins the
        // full audit, and which one depends on timing. The rest get only title, description and a
        // Duplicate Path finding, run no checks and return no links.
        if (!auditedFinalUrls.TryAdd(finalUrl, 0))
        {
            // Same document already audited via another URL (redirect, slash variant, etc.)
            var document = await _htmlParser.ParseDocumentAsync(fetch.HtmlContent, ct);
            var duplicateTitle = document.QuerySelector("title")?.TextContent.Trim();
            var duplicateDescription = document.QuerySelector("meta[name='description']")
                ?.GetAttribute("content")?.Trim();

            var duplicateResult = new PageResult
            {
                Url = requestedUrl,
                StatusCode = fetch.StatusCode,
                Title = duplicateTitle,
                Description = duplicateDescription,
                ListedInSitemap = listedInSitemap
            };
            duplicateResult.Findings.Add(new Finding(
                Severity.Info,
                "Duplicate Path",
                "This URL resolves to the same page content as another URL already audited",
                detail: finalUrl.AbsoluteUri));
            RedirectFindings.Apply(duplicateResult, requestedUrl, fetch);
            return (duplicateResult, []);
        }

        var fullDocument = await _htmlParser.ParseDocumentAsync(fetch.HtmlContent, ct);

        var cleanTitle = fullDocument.QuerySelector("title")?.TextContent.Trim();
        var cleanDescription = fullDocument.QuerySelector("meta[name='description']")
            ?.GetAttribute("content")?.Trim();

        // Checks see the final URL the content came from, while the result keeps the requested
        // URL.
        var context = new PageContext(finalUrl, fetch.ResponseHeaders, fullDocument, listedInSitemap, fetch.ElapsedMilliseconds);
        var result = new PageResult
        {
            Url = requestedUrl,
            StatusCode = fetch.StatusCode,
            Title = cleanTitle,
            Description = cleanDescription,
            VisibleWordCount = VisibleContentMetrics.CountVisibleWords(fullDocument),
            ListedInSitemap = listedInSitemap
        };

        RedirectFindings.Apply(result, requestedUrl, fetch);

        // Checks are awaited one after another, not in parallel.
        foreach (var check in _checks)
        {
            var findings = await check.CheckAsync(context, ct);
            result.Findings.AddRange(findings);
        }

        // Links are resolved against finalUrl and recorded only for fully audited pages, so
        // duplicates add no incoming links.
        var links = InternalLinkDiscovery.ExtractInternalLinks(fullDocument, finalUrl, fromSitemap);
        InternalLinkDiscovery.RecordIncomingLinks(finalUrl, links, incomingLinkStats);

        var nofollowCount = links.Count(l => l.Nofollow);
        if (nofollowCount > 0)
        {
            result.Findings.Add(new Finding(
                Severity.Info,
                "Outgoing Internal Links",
                "Page has nofollow outgoing internal links",
                detail: $"{nofollowCount} nofollow"));
        }

        // The links go back to CrawlAsync, which filters and queues them.
        return (result, links);
    }
}
