namespace QuasaZo.Shared;

/// <summary>
/// Sorts search queries into brand and non-brand clusters, so a deploy report can tell lost
/// brand demand apart from lost rankings.
/// </summary>
public static class GscQueryClusterHelper
{
    public const string Brand = "brand";
    public const string NonBrand = "non-brand";

    /// <summary>
    /// The hint may be a name ("Acme"), a host or a URL ("https://www.acme.test"): a host is
    /// reduced to its first label after "www.". A query is brand when it contains the brand with
    /// spaces, dashes and dots ignored ("acme shoes", "ac-me"); with no usable hint every query
    /// is non-brand.
    /// </summary>
    public static string Classify(string query, string? siteBrandHint)
    {
        ArgumentNullException.ThrowIfNull(query);
        var brand = Compact(BrandName(siteBrandHint));
        return brand.Length > 0 && Compact(query).Contains(brand, StringComparison.Ordinal)
            ? Brand
            : NonBrand;
    }

    private static string BrandName(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint))
            return string.Empty;

        var host = CrawlSiteKeys.Normalize(hint);
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];

        // A dotted host names the brand in its first label; a plain name is the brand itself.
        var dot = host.IndexOf('.');
        return dot > 0 ? host[..dot] : host;
    }

    private static string Compact(string text) =>
        string.Concat(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant));
}
