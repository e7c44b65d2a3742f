/*
 * Flags stylesheets linked from a page whose measured size reaches MaxBytes. CheckAsync collects
 * the hrefs of link elements whose rel holds the stylesheet token, resolves them against the page
 * URL, de-duplicates them, and measures each one under a semaphore created for that call. Sizes
 * are cached per absolute URI in _sizeByUrl for the lifetime of the instance, so a stylesheet
 * shared by many pages is measured once. Unlike link probing, stylesheets on other domains are
 * measured too.
 */
using System.Collections.Concurrent;
using QuasaZo.Crawling;
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class CssFileSizeCheck : ICheck
{
    /// <summary>
    /// 102,400 bytes is exactly 100 KB; this value is both the reporting threshold and the limit
    /// passed to the measurement.
    /// </summary>
    public const int MaxBytes = 102_400;
    public const string CheckName = "CSS File Size";

    private readonly PageFetcher _fetcher;
    private readonly int _maxParallelChecks;
    private readonly ConcurrentDictionary<string, Lazy<Task<long?>>> _sizeByUrl = new(StringComparer.Ordinal);

    public CssFileSizeCheck(PageFetcher fetcher, int maxParallelChecks = 8)
    {
        _fetcher = fetcher;
        _maxParallelChecks = Math.Max(1, maxParallelChecks);
    }

    public async Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        var stylesheets = context.Document.QuerySelectorAll("link[href]")
            .Where(IsStylesheetLink)
            .Select(link => link.GetAttribute("href"))
            .Where(href => !string.IsNullOrWhiteSpace(href))
            .Select(href => TryResolve(context.Url, href!))
            .Where(uri => uri is not null)
            .DistinctBy(u => u!.AbsoluteUri)
            .Cast<Uri>()
            .ToList();

        if (stylesheets.Count == 0)
        {
            return Array.Empty<Finding>();
        }

        using var gate = new SemaphoreSlim(_maxParallelChecks, _maxParallelChecks);

        var tasks = stylesheets.Select(async stylesheet =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var bytes = await GetOrMeasureBytesAsync(stylesheet, ct).ConfigureAwait(false);
                return (Url: stylesheet, Bytes: bytes);
            }
            finally
            {
                gate.Release();
            }
        });

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        var maxKb = MaxBytes / 1024;

        return results
            .Where(x => x.Bytes is not null && x.Bytes.Value >= MaxBytes)
            .Select(x =>
            {
                // The size is given in whole kilobytes, rounded down with a floor of 1; for
                // example, 150,000 bytes gives 146 KB.
                var sizeKb = Math.Max(1, x.Bytes!.Value / 1024);
                return new Finding(
                    Severity.Warning,
                    CheckName,
                    $"Stylesheet is too large ({sizeKb} KB; maximum {maxKb} KB)",
                    x.Url.AbsoluteUri);
            })
            .ToList();
    }

    private Task<long?> GetOrMeasureBytesAsync(Uri stylesheet, CancellationToken ct)
    {
        var key = stylesheet.AbsoluteUri;
        // This uses the same Lazy pattern as the link cache: only the stored Lazy's Value runs, so
        // each URI is measured once, using the first caller's token.
        var lazyTask = _sizeByUrl.GetOrAdd(
            key,
            _ => new Lazy<Task<long?>>(
                () => _fetcher.MeasureContentBytesAsync(stylesheet, MaxBytes, ct),
                LazyThreadSafetyMode.ExecutionAndPublication));
        return lazyTask.Value;
    }

    private static bool IsStylesheetLink(AngleSharp.Dom.IElement link)
    {
        var rel = link.GetAttribute("rel");
        if (string.IsNullOrWhiteSpace(rel))
        {
            return false;
        }

        // rel is a space-separated list of tokens, so rel="alternate stylesheet" counts as a
        // stylesheet.
        foreach (var token in rel.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Equals("stylesheet", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static Uri? TryResolve(Uri baseUri, string href)
    {
        // data: and javascript: hrefs are skipped; other hrefs resolve relative to the page, and
        // malformed ones yield null.
        if (href.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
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
}
