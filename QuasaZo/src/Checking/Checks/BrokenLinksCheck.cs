/*
 * Finds same-domain links on a page whose status probe returns an out-of-range HTTP code, and
 * reports each one as an error. CheckAsync extracts anchor targets, then resolves, filters,
 * normalizes and de-duplicates them. It then probes them in parallel under a semaphore created for
 * that call. Probes go through GetOrProbeStatusCodeAsync, which keeps one shared task per absolute
 * URI for the lifetime of the instance, so a URL linked from many pages is fetched once.
 */
using System.Collections.Concurrent;
using QuasaZo.Crawling;
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class BrokenLinksCheck : ICheck
{
    private readonly PageFetcher _fetcher;
    private readonly int _maxParallelLinkChecks;
    private readonly ConcurrentDictionary<string, Lazy<Task<int>>> _statusByNormalizedUrl = new(StringComparer.Ordinal);

    public BrokenLinksCheck(PageFetcher fetcher, int maxParallelLinkChecks = 8)
    {
        _fetcher = fetcher;
        _maxParallelLinkChecks = Math.Max(1, maxParallelLinkChecks);
    }

    public async Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        // Several kinds of href drop out before probing: fragment-only, scheme-skipped or
        // unresolvable hrefs, links to other domains, and excluded paths. De-duplication runs
        // after normalization, so hrefs that normalize to the same URI are probed once.
        var links = context.Document.QuerySelectorAll("a[href]")
            .Select(a => a.GetAttribute("href"))
            .Where(href => !string.IsNullOrWhiteSpace(href) && !href.StartsWith('#'))
            .Select(href => TryResolve(context.Url, href!))
            .Where(uri => uri is not null && IsSameDomain(uri, context.Url))
            .Select(uri => UrlNormalizer.Normalize(uri)!)
            .Where(uri => uri is not null && !IsExcludedFromLinkCheck(uri))
            .DistinctBy(u => u.AbsoluteUri)
            .ToList();

        if (links.Count == 0)
        {
            return Array.Empty<Finding>();
        }

        // A new semaphore is made for each call, so the limit caps the probes for this page only,
        // not probes across pages checked at the same time.
        using var gate = new SemaphoreSlim(_maxParallelLinkChecks, _maxParallelLinkChecks);

        var tasks = links.Select(async link =>
        {
            // The wait sits outside the try, so a cancelled wait does not release a slot it never
            // took.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var status = await GetOrProbeStatusCodeAsync(link, ct).ConfigureAwait(false);
                return (Url: link, Status: status);
            }
            finally
            {
                gate.Release();
            }
        });

        // If any probe throws, WhenAll rethrows and the page gets no findings from this check.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        return results
            .Where(x => x.Status is (> 0 and < 200) or >= 400)
            .Select(x => new Finding(
                Severity.Error,
                "Broken Internal Link",
                $"Internal link returned HTTP {x.Status}",
                x.Url.AbsoluteUri))
            .ToList();
    }

    private Task<int> GetOrProbeStatusCodeAsync(Uri link, CancellationToken ct)
    {
        var key = link.AbsoluteUri;
        // If two callers race, GetOrAdd may build a spare Lazy, but only the stored one's Value is
        // read, so HeadAsync starts once per URI. The fetch uses the first caller's token, and
        // later calls reuse whatever that task ends with.
        var lazyTask = _statusByNormalizedUrl.GetOrAdd(
            key,
            _ => new Lazy<Task<int>>(
                () => _fetcher.HeadAsync(link, ct),
                LazyThreadSafetyMode.ExecutionAndPublication));
        return lazyTask.Value;
    }

    private static Uri? TryResolve(Uri baseUri, string href)
    {
        if (href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
            href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            return new Uri(baseUri, href);
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    private static bool IsSameDomain(Uri uri, Uri baseUri) =>
        UrlNormalizer.IsSameDomain(uri, baseUri);

    private static bool IsExcludedFromLinkCheck(Uri uri) =>
        uri.AbsolutePath.StartsWith("/.auth/", StringComparison.OrdinalIgnoreCase) ||
        CrawlUrlFilters.IsCloudflareEdgePath(uri);
}
