namespace QuasaZo.ApiClient;

/// <summary>Canonical environment variable names for QuasaZo API clients.</summary>
public static class QuasaZoApiEnvironment
{
    /// <summary>
    /// Read by FromEnvironment; values are trimmed, and blanks are ignored.
    /// </summary>
    public const string ApiKey = "QUASAZO_API_KEY";
    public const string BaseUrl = "QUASAZO_API_BASE_URL";
}
