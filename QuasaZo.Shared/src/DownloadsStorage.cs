namespace QuasaZo.Shared;

/// <summary>
/// Canonical links for downloads published via CI to the production blob storage account
/// (container <c>downloads</c>).
/// </summary>
public static class DownloadsStorage
{
    /// <summary>Blob account origin that hosts the public downloads tree.</summary>
    public const string BlobOrigin = "https://downloads.example";

    /// <summary>Production web origin.</summary>
    public const string ProductionSiteOrigin = "https://app.example";

    /// <summary>
    /// Accepts the origin with or without trailing slashes or a trailing /api segment, compared
    /// case-insensitively.
    /// </summary>
    public static bool IsProductionPublicSite(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }

        var normalized = origin.Trim().TrimEnd('/');
        if (normalized.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four characters of "/api" so an API base URL matches the site origin.
            normalized = normalized[..^4];
        }

        return string.Equals(normalized, ProductionSiteOrigin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Default manifest URL when no override is configured (dev or production).</summary>
    public static string ManifestUrl(string product)
    {
        // Throws on null or blank product rather than producing a URL with an empty segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        return $"{BlobOrigin}/downloads/{product}/index.json";
    }

    /// <summary>Rewrites a root-relative download URL to the blob origin when <paramref name="url" /> starts with <c>/downloads/</c>.</summary>
    public static string RewriteToBlob(string url)
    {
        // Null or blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        // Ordinal match: only an exact lowercase /downloads/ prefix is rewritten; absolute URLs
        // pass through.
        if (url.StartsWith("/downloads/", StringComparison.Ordinal))
        {
            return BlobOrigin + url;
        }

        return url;
    }

    /// <summary>
    /// Optional manifest URL for the agent installer UI and API. An explicit override always wins.
    /// Otherwise production uses blob storage and other sites resolve relative to their own
    /// deployed downloads tree.
    /// </summary>
    public static string? ResolveAgentManifestUrl(string? configuredManifestUrl, string? publicSiteUrl)
    {
        var explicitManifest = configuredManifestUrl?.Trim();
        if (!string.IsNullOrWhiteSpace(explicitManifest))
        {
            return explicitManifest;
        }

        // Trailing slashes are removed so the appended path does not get a double slash.
        var siteOrigin = publicSiteUrl?.Trim().TrimEnd('/');
        if (IsProductionPublicSite(siteOrigin))
        {
            return ManifestUrl("agent");
        }

        // Without a site origin there is nothing to resolve against, so no manifest URL is
        // returned.
        if (string.IsNullOrWhiteSpace(siteOrigin))
        {
            return null;
        }

        return $"{siteOrigin}/downloads/agent/index.json";
    }
}
