/*
 * Each public method builds a relative path, with escaped id segments and a query made only of
 * non-empty parameters, and passes it to one send routine. That routine resolves the path against
 * the base address fixed in the constructor, adds the API key according to the auth mode and
 * deserializes the JSON answer. A non-success status throws QuasaZoApiException carrying the
 * status code and the error body when it parses. A success whose body deserializes to null also
 * throws. Calls are made once, with no retries.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuasaZo.Shared;

namespace QuasaZo.ApiClient;

/// <summary>
/// Typed calls to the public <c>ci/v1</c> API. The caller owns the <see cref="HttpClient"/>, so one
/// client can be shared or faked; the base address and credentials come from the options alone.
/// </summary>
public sealed class QuasaZoApiClient
{
    private readonly HttpClient _http;
    private readonly QuasaZoClientOptions _options;
    private readonly Uri _baseAddress;

    public QuasaZoApiClient(HttpClient http, QuasaZoClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);

        _http = http;
        _options = options;
        // Resolved once here, so a bad BaseUrl fails before any request is sent.
        _baseAddress = options.ResolveBaseAddress();
    }

    public Task<List<JobSiteDirectoryItemDto>> ListSitesAsync(CancellationToken ct = default)
        => SendAsync<List<JobSiteDirectoryItemDto>>(HttpMethod.Get, "ci/v1/sites", null, ct);

    /// <summary>
    /// For example, site "a b" with a null limit and cursor gives "ci/v1/runs?site=a%20b".
    /// </summary>
    public Task<AgentRunsPageDto> ListRunsAsync(string? site, int? limit, string? cursor, CancellationToken ct = default)
        => SendAsync<AgentRunsPageDto>(HttpMethod.Get, "ci/v1/runs" + Query(("site", site), ("limit", limit?.ToString()), ("cursor", cursor)), null, ct);

    /// <summary>
    /// When includePages is false the parameter is left out rather than sent as false.
    /// </summary>
    public Task<CrawlJobDto> GetRunAsync(string runId, bool includePages, CancellationToken ct = default)
        => SendAsync<CrawlJobDto>(HttpMethod.Get, $"ci/v1/runs/{Segment(runId)}" + Query(("includePages", includePages ? "true" : null)), null, ct);

    public Task<AgentRunSummaryDto> GetRunSummaryAsync(string runId, int? limit, CancellationToken ct = default)
        => SendAsync<AgentRunSummaryDto>(HttpMethod.Get, $"ci/v1/runs/{Segment(runId)}/summary" + Query(("limit", limit?.ToString())), null, ct);

    /// <summary>Throws a 404 <see cref="QuasaZoApiException"/> when the run has no baseline.</summary>
    public Task<CrawlRunDiffDto> GetRunDiffAsync(string runId, CancellationToken ct = default)
        => SendAsync<CrawlRunDiffDto>(HttpMethod.Get, $"ci/v1/runs/{Segment(runId)}/diff", null, ct);

    /// <summary>
    /// The severity is sent as the enum member name produced by ToString.
    /// </summary>
    public Task<AgentFindingsPageDto> ListFindingsAsync(
        string runId,
        FindingSeverity? severity,
        string? check,
        string? urlPrefix,
        int? limit,
        string? cursor,
        CancellationToken ct = default)
        => SendAsync<AgentFindingsPageDto>(
            HttpMethod.Get,
            $"ci/v1/runs/{Segment(runId)}/findings" + Query(
                ("severity", severity?.ToString()),
                ("check", check),
                ("urlPrefix", urlPrefix),
                ("limit", limit?.ToString()),
                ("cursor", cursor)),
            null,
            ct);

    public Task<CrawlJobSummaryDto> StartScanAsync(AgentScanStartRequestDto request, CancellationToken ct = default)
    {
        // Throws before any request is made; the body is serialized with the shared API JSON
        // options.
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync<CrawlJobSummaryDto>(HttpMethod.Post, "ci/v1/scans", JsonContent.Create(request, options: ApiJson.Options), ct);
    }

    public Task<CrawlJobSummaryDto> GetScanAsync(string scanId, CancellationToken ct = default)
        => SendAsync<CrawlJobSummaryDto>(HttpMethod.Get, $"ci/v1/scans/{Segment(scanId)}", null, ct);

    /// <summary>
    /// The cancel call is a POST without a body.
    /// </summary>
    public Task<CrawlJobSummaryDto> CancelScanAsync(string scanId, CancellationToken ct = default)
        => SendAsync<CrawlJobSummaryDto>(HttpMethod.Post, $"ci/v1/scans/{Segment(scanId)}/cancel", null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string relativePath, HttpContent? content, CancellationToken ct)
    {
        // Relative paths have no leading slash, so they resolve under the ".../api/" base.
        using var request = new HttpRequestMessage(method, new Uri(_baseAddress, relativePath)) { Content = content };
        // In Bearer mode the Authorization header is set from ApiKey as it stands. In any other
        // mode the key header is added only when a key is present, so an empty key sends no
        // credential at all.
        if (_options.AuthMode == QuasaZoApiAuthMode.Bearer)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
        }
        else if (!string.IsNullOrEmpty(_options.ApiKey))
        {
            request.Headers.Add(QuasaZoApiHeaders.CiApiKey, _options.ApiKey);
        }

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is null when it cannot be parsed, so callers must rely on the status
            // code.
            throw new QuasaZoApiException((int)response.StatusCode, await TryReadErrorAsync(response, ct).ConfigureAwait(false));
        }

        // A literal JSON null body in a success response ends up here, giving an exception with a
        // success status and no error body.
        return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, ct).ConfigureAwait(false)
            ?? throw new QuasaZoApiException((int)response.StatusCode, null);
    }

    private static async Task<ApiErrorDto?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ApiErrorDto>(ApiJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Proxies and gateways answer with HTML or an empty body; the status code still tells.
            return null;
        }
    }

    /// <summary>
    /// Escapes the whole id, so "a/b" becomes "a%2Fb" and cannot add path segments or begin a
    /// query.
    /// </summary>
    private static string Segment(string id) => Uri.EscapeDataString(id);

    /// <summary>Leaves out null parameters so the API applies its own defaults.</summary>
    private static string Query(params (string Name, string? Value)[] parameters)
    {
        // Empty strings are dropped as well as nulls. For example, limit "10" and a null cursor
        // give "?limit=10", and all-empty parameters give an empty string.
        var parts = parameters
            .Where(p => !string.IsNullOrEmpty(p.Value))
            .Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value!))
            .ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }
}
