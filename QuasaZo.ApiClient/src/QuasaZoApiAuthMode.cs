namespace QuasaZo.ApiClient;

/// <summary>How the HTTP client attaches credentials to QuasaZo API requests.</summary>
public enum QuasaZoApiAuthMode
{
    /// <summary>Header <c>x-ci-api-key</c> (preferred for CI and service automation).</summary>
    CiApiKeyHeader = 0,

    /// <summary>The <c>ApiKey</c> string is sent as <c>Authorization: Bearer …</c> (user tokens or legacy bearer-shaped keys).</summary>
    Bearer = 1
}
