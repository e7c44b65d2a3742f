/*
 * Collects Open Graph meta tags into a case-insensitive map and warns for each of the five
 * required properties that is missing. When og:url is present, it warns if that URL does not match
 * the canonical link's href or, without one, the page's own absolute URL. PageUrlComparer does the
 * matching, with the page URL passed along as well.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class OpenGraphCheck : ICheck
{
    private static readonly string[] RequiredProperties =
    [
        "og:title",
        "og:type",
        "og:url",
        "og:description",
        "og:image"
    ];

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        List<Finding> findings = [];
        Dictionary<string, string> openGraph = new(StringComparer.OrdinalIgnoreCase);
        var properties = context.Document.QuerySelectorAll("meta[property]");

        foreach (var meta in properties)
        {
            string? property = meta.GetAttribute("property")?.Trim();
            string? content = meta.GetAttribute("content")?.Trim();
            // Tags with an empty property or empty content are ignored, so an og:title with blank
            // content counts as missing.
            if (string.IsNullOrEmpty(property) || string.IsNullOrEmpty(content))
            {
                continue;
            }

            // TryAdd keeps the first occurrence; a repeated og:image later in the document does
            // not replace it.
            openGraph.TryAdd(property.ToLowerInvariant(), content);
        }

        foreach (string required in RequiredProperties)
        {
            if (!openGraph.ContainsKey(required))
            {
                findings.Add(new Finding(
                    Severity.Warning,
                    "Open Graph",
                    $"Missing <meta property=\"{required}\"> tag"));
            }
        }

        if (openGraph.TryGetValue("og:url", out string? ogUrl))
        {
            string? canonicalHref = context.Document
                .QuerySelector("link[rel='canonical']")?.GetAttribute("href")?.Trim();
            // A missing href, or one that trims to empty, falls back to the absolute page URL.
            string pageReference = !string.IsNullOrEmpty(canonicalHref)
                ? canonicalHref
                : context.Url.AbsoluteUri;

            if (!PageUrlComparer.EqualsNormalized(context.Url, ogUrl, pageReference))
            {
                findings.Add(new Finding(
                    Severity.Warning,
                    "Open Graph",
                    "Open Graph URL does not match canonical",
                    ogUrl));
            }
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
