/*
 * Compares two crawl runs page by page after mapping each URL to a key: the full URL minus
 * trailing slashes, or a path-only key from UrlCompareKey. Each key resolves to one page per run.
 * A page counts as changed when it exists in only one run, or when its status, trimmed title,
 * trimmed description or multiset of findings differs. The same test drives both the changed-page
 * count and the choice of an example URL, while path coverage compares plain key sets.
 */
using QuasaZo.Models;
using QuasaZo.Utilities;

namespace QuasaZo.Reporting;

/// <summary>Summary metrics for comparing two crawl runs (path-aligned or same-site URLs).</summary>
public static class CrawlRunPageDiffMetrics
{
    /// <summary>
    /// Counts pages that appear in only one run, or exist in both runs but differ in status, title, descriptions, or finding set.
    /// </summary>
    public static int CountUrlsChanged(
        IReadOnlyList<PageResult>? previous,
        IReadOnlyList<PageResult> current,
        CrawlCompareMode mode = CrawlCompareMode.SameSite)
    {
        // With no baseline, nothing counts as changed, not even pages that are new in this run.
        if (previous is null || previous.Count == 0)
            return 0;

        var previousByKey = ToByPageKey(previous, mode);
        var currentByKey = ToByPageKey(current, mode);
        // Builds the union of both runs' keys, compared case-insensitively like the dictionaries.
        // Example: previous {/a, /b} and current {/b with a new title, /c} counts /a, /b and /c,
        // giving 3.
        var keys = previousByKey.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var k in currentByKey.Keys) keys.Add(k);

        var n = 0;
        foreach (var key in keys)
        {
            previousByKey.TryGetValue(key, out var a);
            currentByKey.TryGetValue(key, out var b);
            if (a is null || b is null) { n++; continue; }
            if (a.StatusCode != b.StatusCode || !StringEqualsNormalized(a.Title, b.Title)
                || !StringEqualsNormalized(a.Description, b.Description))
            {
                n++;
                continue;
            }

            if (!FindingSetEquals(a.Findings, b.Findings))
                n++;
        }
        return n;
    }

    /// <summary>
    /// Baseline vs current URL-set summary using normalized scheme + host + path (query/fragment ignored).
    /// </summary>
    public static PathAlignmentCoverage ComputePathCoverage(
        IReadOnlyList<PageResult>? baseline,
        IReadOnlyList<PageResult> current)
    {
        var a = CollectPathKeys(baseline);
        var b = CollectPathKeys(current);
        // Example: baseline {x, y, z} and current {y, z, w} give 1 only in baseline, 1 only in
        // current and 2 matched. A null baseline counts every current path as only in current.
        var matched = a.Intersect(b, StringComparer.OrdinalIgnoreCase).Count();
        return new PathAlignmentCoverage(
            PathsOnlyInBaseline: a.Count - matched,
            PathsOnlyInCurrent: b.Count - matched,
            PathsMatched: matched);
    }

    /// <summary>
    /// When a run adds findings or state changes versus the baseline, prefer an affected page; otherwise the first crawl result.
    /// </summary>
    public static bool TryPickExampleUrl(
        IReadOnlyList<PageResult>? previous,
        IReadOnlyList<PageResult> current,
        IReadOnlyList<SerializedFinding> newFindings,
        out Uri? exampleUri)
    {
        exampleUri = null;
        // Returns false only for an empty current run; otherwise some URL is always returned.
        if (current.Count == 0)
            return false;

        // The first new finding wins if its URL parses as absolute. If it doesn't parse, the page
        // comparison below runs instead.
        if (newFindings.Count > 0 && Uri.TryCreate(newFindings[0].Url, UriKind.Absolute, out var fromFinding))
        {
            exampleUri = fromFinding;
            return true;
        }

        var previousByKey = previous is null ? null : ToByPageKey(previous, CrawlCompareMode.SameSite);
        // Keys are visited in case-insensitive order so the pick is repeatable. With no previous
        // run, the first page in that order is chosen.
        foreach (var (key, cur) in ToByPageKey(current, CrawlCompareMode.SameSite)
                                         .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            PageResult? prev = null;
            previousByKey?.TryGetValue(key, out prev);
            if (prev is null
                || prev.StatusCode != cur.StatusCode
                || !StringEqualsNormalized(prev.Title, cur.Title)
                || !StringEqualsNormalized(prev.Description, cur.Description)
                || !FindingSetEquals(prev.Findings, cur.Findings))
            {
                exampleUri = cur.Url;
                return true;
            }
        }

        // When no page changed, falls back to the first result in crawl order.
        exampleUri = current[0].Url;
        return true;
    }

    private static HashSet<string> CollectPathKeys(IReadOnlyList<PageResult>? pages)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (pages is null)
            return set;
        foreach (var r in pages)
            set.Add(UrlCompareKey.NormalizePath(r.Url));
        return set;
    }

    private static Dictionary<string, PageResult> ToByPageKey(
        IReadOnlyList<PageResult> pages,
        CrawlCompareMode mode)
    {
        var d = new Dictionary<string, PageResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in pages)
        {
            var k = PageKey(r, mode);
            // A later page with the same key overwrites an earlier one, so the last one wins.
            d[k] = r;
        }
        return d;
    }

    private static string PageKey(PageResult page, CrawlCompareMode mode) =>
        mode == CrawlCompareMode.PathAligned
            ? UrlCompareKey.NormalizePath(page.Url)
            : NormalizeUrl(page.Url);

    private static string NormalizeUrl(Uri url) =>
        url.AbsoluteUri.TrimEnd('/');

    /// <summary>
    /// Null, empty and whitespace-only values count as equal; otherwise the comparison is
    /// case-sensitive after trimming.
    /// </summary>
    private static bool StringEqualsNormalized(string? a, string? b) =>
        string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.Ordinal);

    private static bool FindingSetEquals(IReadOnlyList<Finding> a, IReadOnlyList<Finding> b)
    {
        // Sorting the fingerprints makes order irrelevant while keeping duplicates, so two
        // identical findings don't match one.
        if (a.Count != b.Count)
            return false;
        var fa = a.Select(Fingerprint).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var fb = b.Select(Fingerprint).OrderBy(x => x, StringComparer.Ordinal).ToList();
        for (var i = 0; i < fa.Count; i++)
            if (!string.Equals(fa[i], fb[i], StringComparison.Ordinal))
                return false;
        return true;
    }

    private static string Fingerprint(Finding f)
    {
        var d = f.Detail ?? string.Empty;
        // Only severity, check name, message and detail count, joined with the \x1F control
        // character. A null detail equals an empty one.
        return $"{(int)f.Severity}\x1F{f.CheckName}\x1F{f.Message}\x1F{d}";
    }
}

/// <summary>Page counts per side after URL keying (see <see cref="CrawlCompareMode"/>).</summary>
public sealed record PathAlignmentCoverage(int PathsOnlyInBaseline, int PathsOnlyInCurrent, int PathsMatched)
{
}
