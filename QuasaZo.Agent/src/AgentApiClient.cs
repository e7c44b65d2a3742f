using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using QuasaZo.Shared;

namespace QuasaZo.Agent;

/// <summary>
/// The agent's calls to the hosted service's <c>/api/agents/...</c> routes. Auth refusals come back
/// as <see cref="AgentAuthErrorDto"/> so the runner can decide between recovery and stopping;
/// other failures are retried up to MaxHttpRetries times and then reported as a plain failure,
/// never thrown, so one bad call does not end the runner.
/// </summary>
internal sealed class AgentApiClient : IDisposable
{
    private const string CredentialHeader = "X-QuasaZo-Agent-Credential";
    private const string RefreshSecretHeader = "X-QuasaZo-Agent-Refresh-Secret";

    private readonly HttpClient _httpClient;
    private readonly int _maxHttpRetries;
    private readonly TimeSpan _retryBaseDelay;
    private readonly ILogger<AgentApiClient> _logger;

    public AgentApiClient(IOptions<AgentRunnerOptions> options, ILogger<AgentApiClient> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        var o = options.Value;
        // ApiBaseUrl is the site origin, so every path below starts with "api/". A malformed one
        // leaves no base address, so the first request fails instead of the host's start.
        Uri.TryCreate(o.ApiBaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress);
        _httpClient = new HttpClient { BaseAddress = baseAddress };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(AgentMetadata.UserAgent);
        _maxHttpRetries = Math.Max(0, o.MaxHttpRetries);
        _retryBaseDelay = TimeSpan.FromSeconds(Math.Max(0, o.EnrollmentRetryBaseDelaySeconds));
        _logger = logger;
    }

    /// <summary>
    /// The agent id of the route; the runner sets it once enrollment or the credential names it.
    /// </summary>
    public string AgentId { get; set; } = string.Empty;

    public async Task<AgentEnrollResponseDto?> EnrollAsync(
        string enrollmentToken,
        AgentEnrollRequestDto request,
        CancellationToken cancellationToken)
        => (await SendAsync<AgentEnrollResponseDto>(
                "api/agents/enroll",
                request,
                h => h.Authorization = new AuthenticationHeaderValue("Bearer", enrollmentToken),
                cancellationToken).ConfigureAwait(false)).Body;

    public async Task<AgentHeartbeatAttemptResult> TryHeartbeatAsync(
        string credentialToken,
        AgentHeartbeatRequestDto request,
        CancellationToken cancellationToken)
    {
        var response = await SendAsync<AgentHeartbeatResponseDto>(
            AgentPath("heartbeat"), request, Credential(credentialToken), cancellationToken).ConfigureAwait(false);
        return new AgentHeartbeatAttemptResult(response.Ok, response.AuthError);
    }

    public async Task<AgentClaimAttemptResult> TryClaimAsync(
        string credentialToken,
        AgentClaimRequestDto request,
        CancellationToken cancellationToken)
    {
        var response = await SendAsync<AgentClaimResponseDto>(
            AgentPath("claim"), request, Credential(credentialToken), cancellationToken).ConfigureAwait(false);
        return new AgentClaimAttemptResult(response.Body, response.AuthError);
    }

    /// <summary>
    /// Sends the credential when there is one and the refresh secret when there is one, so an
    /// expired credential can still be renewed through the secret.
    /// </summary>
    public async Task<AgentRefreshCredentialAttemptResult> TryRefreshCredentialAsync(
        string? credentialToken,
        string? refreshSecret,
        CancellationToken cancellationToken)
    {
        var response = await SendAsync<AgentEnrollResponseDto>(
            AgentPath("refresh-credential"),
            null,
            h =>
            {
                if (!string.IsNullOrWhiteSpace(credentialToken))
                    h.Add(CredentialHeader, credentialToken);
                if (!string.IsNullOrWhiteSpace(refreshSecret))
                    h.Add(RefreshSecretHeader, refreshSecret);
            },
            cancellationToken).ConfigureAwait(false);
        return new AgentRefreshCredentialAttemptResult(response.Body, response.AuthError);
    }

    public async Task<bool> TryReportProgressAsync(
        string credentialToken,
        AgentReportProgressRequestDto request,
        CancellationToken cancellationToken)
        => (await SendAsync<object>(
                AgentPath("progress"), request, Credential(credentialToken), cancellationToken).ConfigureAwait(false)).Ok;

    public async Task<AgentReportPagesChunkResponseDto?> TryReportPagesChunkAsync(
        string credentialToken,
        AgentReportPagesChunkRequestDto request,
        CancellationToken cancellationToken)
        => (await SendAsync<AgentReportPagesChunkResponseDto>(
                AgentPath("report/pages"), request, Credential(credentialToken), cancellationToken).ConfigureAwait(false)).Body;

    /// <summary>The final or failure report of a claimed job.</summary>
    public async Task<bool> TryReportAsync(
        string credentialToken,
        AgentReportRequestDto request,
        CancellationToken cancellationToken)
        => (await SendAsync<object>(
                AgentPath("report"), request, Credential(credentialToken), cancellationToken).ConfigureAwait(false)).Ok;

    public void Dispose() => _httpClient.Dispose();

    private string AgentPath(string action) => $"api/agents/{Uri.EscapeDataString(AgentId)}/{action}";

    private static Action<HttpRequestHeaders> Credential(string credentialToken)
        => h => h.Add(CredentialHeader, credentialToken);

    /// <summary>
    /// 401 and 403 are not retried: their <see cref="AgentAuthErrorDto"/> body is handed back. Any
    /// other non-success answer or network error is retried with a doubling delay. A body is read
    /// only when <typeparamref name="T"/> is not <see cref="object"/>.
    /// </summary>
    private async Task<(bool Ok, T? Body, AgentAuthErrorDto? AuthError)> SendAsync<T>(
        string path,
        object? body,
        Action<HttpRequestHeaders> authenticate,
        CancellationToken cancellationToken)
        where T : class
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, path);
                if (body is not null)
                    request.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
                authenticate(request.Headers);

                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var result = typeof(T) == typeof(object)
                        ? null
                        : await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, cancellationToken).ConfigureAwait(false);
                    return (true, result, null);
                }

                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    var authError = await ReadAuthErrorAsync(response, cancellationToken).ConfigureAwait(false);
                    return (false, null, authError);
                }

                _logger.LogDebug("POST {Path} answered {StatusCode}.", path, (int)response.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                _logger.LogDebug(ex, "POST {Path} failed.", path);
            }

            if (attempt >= _maxHttpRetries)
            {
                _logger.LogWarning("POST {Path} failed after {Attempts} attempt(s).", path, attempt + 1);
                return (false, null, null);
            }

            await Task.Delay(_retryBaseDelay * Math.Pow(2, attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A refusal without a readable reason is no auth error the runner can act on.</summary>
    private static async Task<AgentAuthErrorDto?> ReadAuthErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<AgentAuthErrorDto>(ApiJson.Options, cancellationToken)
                .ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(error?.Reason) ? null : error;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
