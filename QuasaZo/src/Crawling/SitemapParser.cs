using System.Xml.Linq;

namespace QuasaZo.Crawling;

/// <summary>
/// Reads the page URLs of a sitemap: a urlset directly, a sitemap index by reading each sitemap
/// it lists. Fetches retry and time out like <see cref="PageFetcher"/>; a sitemap that can't be
/// fetched or isn't a sitemap throws, since a crawl without its seeds has nothing to do.
/// </summary>
public sealed class SitemapParser
{
    private readonly HttpClient _httpClient;
    private readonly int _maxRetries;
    private readonly int _timeoutSeconds;

    public SitemapParser(HttpClient httpClient, int maxRetries = 2, int timeoutSeconds = 15)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
        _maxRetries = Math.Clamp(maxRetries, 0, 10);
        _timeoutSeconds = Math.Max(1, timeoutSeconds);
    }

    /// <summary>
    /// URLs in document order, nested sitemaps in the order the index lists them; a sitemap the
    /// index lists twice (or that lists itself) is read once.
    /// </summary>
    public async Task<IReadOnlyList<Uri>> ParseAsync(Uri sitemapUri, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sitemapUri);
        var urls = new List<Uri>();
        await ReadAsync(sitemapUri, urls, new HashSet<Uri>(), ct).ConfigureAwait(false);
        return urls;
    }

    private async Task ReadAsync(Uri sitemapUri, List<Uri> urls, HashSet<Uri> seen, CancellationToken ct)
    {
        if (!seen.Add(sitemapUri))
            return;

        var root = (await FetchAsync(sitemapUri, ct).ConfigureAwait(false)).Root;
        // Matched by local name, so any sitemap namespace (or none) is accepted.
        var (entryName, isIndex) = root?.Name.LocalName switch
        {
            "urlset" => ("url", false),
            "sitemapindex" => ("sitemap", true),
            var other => throw new InvalidOperationException(
                $"'{sitemapUri}' is not a sitemap (root element <{other}>)")
        };

        foreach (var entry in root!.Elements().Where(e => e.Name.LocalName == entryName))
        {
            var loc = entry.Elements().FirstOrDefault(e => e.Name.LocalName == "loc")?.Value.Trim();
            if (!Uri.TryCreate(loc, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                continue;

            if (isIndex)
                await ReadAsync(uri, urls, seen, ct).ConfigureAwait(false);
            else
                urls.Add(uri);
        }
    }

    private async Task<XDocument> FetchAsync(Uri sitemapUri, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (attempt > 0)
                await TransientFetchRetry.DelayBeforeRetryAsync(attempt - 1, ct).ConfigureAwait(false);

            try
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(_timeoutSeconds));

                using var response = await _httpClient.GetAsync(sitemapUri, attemptCts.Token).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (attempt < _maxRetries && TransientFetchRetry.IsTransientStatusCode(status))
                    continue;
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Sitemap '{sitemapUri}' returned HTTP {status}");

                await using var stream = await response.Content.ReadAsStreamAsync(attemptCts.Token).ConfigureAwait(false);
                return await XDocument.LoadAsync(stream, LoadOptions.None, attemptCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < _maxRetries && TransientFetchRetry.IsTransientFailure(ex, ct))
            {
                // Retried after the delay at the top of the loop.
            }
        }
    }
}
