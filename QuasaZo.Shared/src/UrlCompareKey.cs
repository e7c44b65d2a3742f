namespace QuasaZo.Utilities;

/// <summary>
/// How two crawl runs are lined up page by page: by full URL on the same site, or by path alone
/// when comparing different hosts (for example staging against production).
/// </summary>
public enum CrawlCompareMode
{
    SameSite = 0,
    PathAligned
}

/// <summary>
/// Reduces a URL or path to the key that runs, diffs and search-console rows are matched on.
/// </summary>
public static class UrlCompareKey
{
    /// <summary>
    /// Keeps only the path: scheme, host, port, query and fragment are dropped, a trailing slash
    /// is trimmed (the root stays "/") and a missing leading slash is added. Case is kept, since
    /// callers compare keys OrdinalIgnoreCase. The result is its own key, so normalizing twice
    /// changes nothing: "https://a.test/Blog/?p=1" and "/Blog" both give "/Blog".
    /// </summary>
    public static string NormalizePath(string urlOrPath)
    {
        ArgumentNullException.ThrowIfNull(urlOrPath);
        var value = urlOrPath.Trim();

        // A root-relative path is read as a path before trying an absolute URI, because on Unix
        // "/a" also parses as an absolute file URI.
        if (!value.StartsWith('/')
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return NormalizePath(uri);
        }

        var end = value.IndexOfAny(['?', '#']);
        return TrimPath(end >= 0 ? value[..end] : value);
    }

    public static string NormalizePath(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        return url.IsAbsoluteUri ? TrimPath(url.AbsolutePath) : NormalizePath(url.OriginalString);
    }

    private static string TrimPath(string path)
    {
        path = path.TrimEnd('/');
        return path.StartsWith('/') ? path : "/" + path;
    }
}
