namespace QuasaZo.ApiClient;

/// <summary>
/// Configuration for HTTP calls to QuasaZo's public API (<c>/api/ci/v1/*</c>).
/// </summary>
public sealed class QuasaZoClientOptions
{
    public const string DefaultProductionBaseUrl = "https://service.example/api";
    public const string DefaultStagingBaseUrl = "https://staging.service.example/api";

    /// <summary>Raw API key (<c>pk_live_*</c> / <c>pk_test_*</c>), or user Auth0 JWT material.</summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Defaults to CiApiKeyHeader, the enum's zero value.
    /// </summary>
    public QuasaZoApiAuthMode AuthMode { get; set; }

    /// <summary>Origin prefix ending with <c>/api</c>, trailing slash optional.</summary>
    public string BaseUrl { get; set; } = DefaultProductionBaseUrl;

    /// <summary>Reads <c>QUASAZO_API_KEY</c> / <c>QUASAZO_API_BASE_URL</c>. <c>BaseUrl</c> must end with <c>/api</c>.</summary>
    public static QuasaZoClientOptions FromEnvironment()
    {
        var key = Environment.GetEnvironmentVariable(QuasaZoApiEnvironment.ApiKey);
        var baseRaw = Environment.GetEnvironmentVariable(QuasaZoApiEnvironment.BaseUrl);
        // Blank or whitespace-only variables count as unset: the key becomes null and BaseUrl
        // falls back to production.
        return new QuasaZoClientOptions
        {
            ApiKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim(),
            BaseUrl = string.IsNullOrWhiteSpace(baseRaw) ? DefaultProductionBaseUrl : baseRaw.Trim()
        };
    }

    /// <summary>
    /// Validation runs here, not in the setters, so BaseUrl can be assigned in any order and fails
    /// only when the client resolves it.
    /// </summary>
    internal Uri ResolveBaseAddress()
    {
        if (string.IsNullOrWhiteSpace(BaseUrl))
        {
            throw new InvalidOperationException("BaseUrl is required.");
        }

        var trimmed = BaseUrl.Trim().TrimEnd('/');
        // The trailing slash is appended so the returned Uri ends in "/api/", letting relative
        // paths like "ci/v1/..." resolve under /api instead of replacing its last segment.
        if (!Uri.TryCreate(trimmed + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException($"BaseUrl '{BaseUrl}' is not a valid absolute http/https URL.");
        }

        // Avoid <origin>/ci/v1/... (wrong) when only the site origin is configured.
        if (!trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"BaseUrl '{BaseUrl}' must end with /api (e.g. {DefaultProductionBaseUrl}). " +
                "GitHub Action secrets use the site origin without /api; QUASAZO_API_BASE_URL and --base-url require /api.");
        }

        return uri;
    }
}
