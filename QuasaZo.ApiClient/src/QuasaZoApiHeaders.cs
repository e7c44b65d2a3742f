namespace QuasaZo.ApiClient;

/// <summary>HTTP headers used by the QuasaZo public CI / API gateway contract.</summary>
public static class QuasaZoApiHeaders
{
    /// <summary>Raw QuasaZo API secret (<c>pk_live_*</c> / <c>pk_test_*</c>).</summary>
    public const string CiApiKey = "x-ci-api-key";
}
