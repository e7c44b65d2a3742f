/*
 * Merges crawl results whose URLs match once trailing slashes are trimmed from the path. Each
 * group keeps one representative row and pools every finding from the group into it.
 */
using QuasaZo.Models;

namespace QuasaZo.Reporting;

/// <summary>Normalizes URLs and drops duplicate crawl rows when several URLs differ only by a trailing slash.</summary>
internal static class HtmlReportCanonicalizer
{
    internal static IReadOnlyList<PageResult> CollapseByCanonicalUrl(IReadOnlyList<PageResult> results)
    {
        return results
            .GroupBy(r => NormalizeForGrouping(r.Url), StringComparer.Ordinal)
            .Select(group =>
            {
                var winner = group
                    .OrderByDescending(r => r.Findings.Count)
                    .ThenBy(r => r.Url.AbsoluteUri.Length)
                    .ThenBy(r => r.Url.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
                    .First();

                // Distinct uses Finding's own equality to drop repeated findings.
                var merged = group.SelectMany(r => r.Findings).Distinct().ToList();
                var mergedResult = new PageResult
                {
                    Url = winner.Url,
                    StatusCode = winner.StatusCode,
                    Title = winner.Title,
                    Description = winner.Description,
                };
                mergedResult.Findings.AddRange(merged);
                return mergedResult;
            })
            .ToList();
    }

    private static string NormalizeForGrouping(Uri url)
    {
        var path = url.AbsolutePath;
        // The root "/" is kept as is, and "/a//" becomes "/a". The fragment is left out of the
        // key, but the query stays.
        if (path.Length > 1 && path.EndsWith('/'))
            path = path.TrimEnd('/');
        return $"{url.Scheme}://{url.Authority}{path}{url.Query}";
    }
}
