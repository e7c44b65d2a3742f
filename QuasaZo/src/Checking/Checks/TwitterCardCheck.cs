using AngleSharp.Dom;
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

/// <summary>
/// Twitter Cards: checks for the presence of the primary Twitter Card meta tags using the
/// canonical <c>name</c> attribute form defined by Twitter's documentation
/// (https://developer.x.com/en/docs/x-for-websites/cards/overview/abouts-cards). Open Graph tags
/// (<c>og:title</c>, <c>og:description</c>, <c>og:image</c>) are validated separately by
/// <see cref="OpenGraphCheck"/>.
/// </summary>
public sealed class TwitterCardCheck : ICheck
{
    private static readonly string[] RequiredNames =
    {
        "twitter:card",
        "twitter:title",
        "twitter:description",
        "twitter:image",
    };

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        var findings = new List<Finding>();
        var presentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tags using property="twitter:..." instead of name are not selected, so they count as
        // missing.
        foreach (var meta in context.Document.QuerySelectorAll("meta[name]"))
        {
            var name = meta.GetAttribute("name")?.Trim();
            var content = meta.GetAttribute("content")?.Trim();
            // A tag with an empty or whitespace-only content counts as absent. Names are lowered
            // so that "Twitter:Card" matches the lowercase RequiredNames entries.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(content))
            {
                presentNames.Add(name.ToLowerInvariant());
            }
        }

        // All missing names go into one warning, listed in RequiredNames order.
        var missing = RequiredNames.Where(name => !presentNames.Contains(name)).ToArray();
        if (missing.Length > 0)
        {
            var tagWord = missing.Length == 1 ? "tag" : "tags";
            findings.Add(new Finding(
                Severity.Warning,
                "Twitter Card",
                $"Missing Twitter Card {tagWord}: " + string.Join(", ", missing)));
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
